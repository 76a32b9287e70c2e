/*
 * Keeps a lock-guarded registry of bus DAQ results keyed by board name and host service. Add
 * splits a configuration into per-board parts. For each part it reuses a registered result whose
 * key matches, or creates one with a new message store. It then returns those message stores as
 * raw data accessors. Lookups, removal, clearing, counting and enumeration take the same lock.
 */
using System;
using System.Collections.Generic;

namespace torneTec.CmnDSValueAccess
{
  public class DSCBusDAQResults
  {
    private List<DSCBusDAQResult> results = new List<DSCBusDAQResult>();
    private Object myLock=new Object();

    public List<IBusDAQRawDataAccess> Add(DSCCANMMBusDaqConfig busDaqCfg, 
      PlatformInfoType platformType, IBusDAQEvents busDaqEvents)
    {
      lock (myLock)
      {
        List<IBusDAQRawDataAccess> busDAQResults = new List<IBusDAQRawDataAccess>();
        // In the BusDAQ Config, the board name can be in the form:
        // "CAN1_CANlocal/Baudrate=500000/SampleDifference=1"
        // Here we need only the board name "CAN1_CANlocal"
        Dictionary<String, DSCCANMMBusDaqConfig> boardNames = busDaqCfg.Split();
        foreach (KeyValuePair<String, DSCCANMMBusDaqConfig> kvp in boardNames)
        {
          // Reusing a matching entry means a second Add for the same board and host service
          // returns the same message store instead of a duplicate. The stored configuration is not
          // replaced.
          DSCBusDAQResult result = Find(kvp.Key, kvp.Value.HostServiceId);
          if (result == null)
          {
            // The bus type is worked out from the platform and host service only when a new entry
            // is created.
            CmnDSValueAccessCore.eBusType busType = DSCCANMMBusDaqConfig.GetBusType(platformType, kvp.Value.HostServiceId);
            result = new DSCBusDAQResult(kvp.Value, new DSCBusDAQMessages(busType, busDaqEvents));
            results.Add(result);
          }                   
          // Every split board contributes one accessor, whether its entry was reused or new.
          busDAQResults.Add(result.BusDaqMessages);
        }
        return busDAQResults;
      }
    }

    /// <summary>
    /// Returns false when no entry matches the board name and host service.
    /// </summary>
    public bool Remove(String BoardName, int HostService)
    {
      lock (myLock)
      {
        bool removed = false;        
        DSCBusDAQResult result = Find(BoardName, HostService);
        if (result != null)
        {
          results.Remove(result);
          removed = true;
        }
        return removed;
      }
    }

    public void Clear()
    {
      lock (myLock)
      {
        results.Clear();
      }
    }

    /// <summary>
    /// Searches the list in order and returns the first entry whose board name and host service
    /// both match, or null. Add and the list overload call this while already holding the lock,
    /// which works because C# locks are reentrant for the same thread.
    /// </summary>
    public DSCBusDAQResult Find(String BoardName, int HostService)
    {
      lock (myLock)
      {
        DSCBusDAQResult fret = null;
        foreach (DSCBusDAQResult actres in results)
        {
          if ((actres.BoardName == BoardName) && (actres.HostService == HostService))
          {
            fret = actres;
            break;
          }
        }
        return fret;
      }
    }

    /// <summary>
    /// Board names with no entry are skipped, so the returned list can be shorter than the input.
    /// </summary>
    public List<DSCBusDAQResult> Find(List<String> BoardNames, int HostService)
    {
      lock (myLock)
      {
        List<DSCBusDAQResult> found = new List<DSCBusDAQResult>();
        foreach (String BoardName in BoardNames)
        {
          DSCBusDAQResult result = Find(BoardName, HostService);
          if (result != null)
            found.Add(result); 
        }
        return found;
      }        
    }

    public int Count
    {
      get
      {
        lock (myLock)
        {
          return results.Count;
        }
      }
    }

    public System.Collections.IEnumerator GetEnumerator()
    {
      lock (myLock)
      {
        // Enumerates a copy taken under the lock, so later Add, Remove or Clear calls do not
        // disturb an enumeration already in progress.
        return new List<DSCBusDAQResult>(results).GetEnumerator();
      }
    }
  }
}
