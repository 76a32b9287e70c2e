/*
 * Maps platform configurations to application identifiers and runs bus-capture sessions through
 * one DTA application object. GetRootId and GetChildIds build identifiers according to the
 * platform type. Init resets all state, creates a fresh application and records whether it
 * connected. Captures are registered per identifier and DAQ service, then started, fetched into a
 * bus monitoring data sink as CAN or LIN records, stopped and removed, each step finding the
 * capture by a string key. Reset cleans up every capture and the application, so Init must succeed
 * again before new captures are accepted.
 */
using System;
using System.Collections.Generic;
using torneTec.CmnDSValueAccessCore;
using CmnDSValueAccessDTAWrapper;
using ApplicationId = CmnDSValueAccessDTAWrapper.ApplicationId;

namespace torneTec.CmnDSValueAccess
{
  public interface IPlatformBusMonitoring
  {
    IApplicationId GetRootId(IDSCPlatformInfo cfg);
    List<IApplicationId> GetChildIds(IDSCPlatformInfo cfg);

    bool Init( IApplicationId id, List<IApplicationId> childs );

    bool AddBusCapture( IApplicationId id, int daqServiceId, IVariableAddrInfo vAddrInfoId, IVariableAddrInfo vAddrInfoService, IVariableAddrInfo vAddrInfoData1, IVariableAddrInfo vAddrInfoData2 );
    bool RemBusCapture( IApplicationId id, int daqServiceId );

    bool StartBusCapture(IApplicationId id, int daqServiceId);
    bool FetchCanMMData(IApplicationId id, int daqServiceId, IBusMonitoringData busMonitoringData);
    bool FetchLinMMData(IApplicationId id, int daqServiceId, IBusMonitoringData busMonitoringData);
    bool StopBusCapture(IApplicationId id, int daqServiceId);

    void Reset();

    bool GetHostAndTargetTime(IApplicationId id, ref long hostTime, ref long targetTime, ref long latency);
    bool ReadByAddr(IApplicationId id, ref IVariableAddrInfo vAddrInfo);
    bool WriteByAddr(IApplicationId id, IVariableAddrInfo vAddrInfo);
  }

  public class PlatformBusMonitoring : IPlatformBusMonitoring
  {
    public PlatformBusMonitoring( )
    {
      // The application is created here as well as in Init, so that Init's first call to Reset
      // does not reach a null application.
      _connected      = false;
      _dtaApplication = new DSCDTAApplicationManaged();
      _captures       = new Dictionary<string, IDTACaptureManaged>();
    }

    /// <summary>
    /// Returns null for None and the pure monitoring types, so callers must handle a missing root.
    /// A grouped Scalexio platform uses the multi-core initializer, while a single one is
    /// identified by its application UUID.
    /// </summary>
    public IApplicationId GetRootId( IDSCPlatformInfo cfg )
    {
      IApplicationId root = null;
      switch(cfg.PlatformType)
      {
        case PlatformInfoType.None:
        case PlatformInfoType.CanMonitoring:
        case PlatformInfoType.LinMonitoring:
        case PlatformInfoType.FlexRayMonitoring:
          break;

        case PlatformInfoType.MABX:
        case PlatformInfoType.Ds1005:
        case PlatformInfoType.Ds1006:
        case PlatformInfoType.MultiProcessor:
          root = new ApplicationId();
          root.Init_PHS( cfg.PlatformName, cfg.BoardName, cfg.SDFFilePath, cfg.NetConnection );
          break;

        case PlatformInfoType.Scalexio:
          root = new ApplicationId();
          if(cfg.IsGroup)
          {
            root.Init_ScalexioMC( cfg.PlatformName, cfg.BoardName );
          }
          else
          {
            root.Init_ScalexioSC( cfg.PlatformName, cfg.BoardName, cfg.ApplicationUUID );
          }
          break;

        case PlatformInfoType.Ds2510:
          root = new ApplicationId();
          root.Init_DS2510( cfg.PlatformName, cfg.BoardName, cfg.SDFFilePath );
          break;
      }
      return root;
    }

    /// <summary>
    /// Returns null rather than an empty list for every type except MultiProcessor and grouped
    /// Scalexio. In those two cases one identifier is built per configured child, in the order
    /// GetChilds yields them.
    /// </summary>
    public List<IApplicationId> GetChildIds( IDSCPlatformInfo cfg )
    {
      List<IApplicationId> childs = null;
      switch(cfg.PlatformType)
      {
        case PlatformInfoType.None:
        case PlatformInfoType.CanMonitoring:
        case PlatformInfoType.LinMonitoring:
        case PlatformInfoType.FlexRayMonitoring:
          break;

        case PlatformInfoType.MABX:
        case PlatformInfoType.Ds1005:
        case PlatformInfoType.Ds1006:
        case PlatformInfoType.Ds2510:
          break;

        case PlatformInfoType.MultiProcessor:
          childs = new List<IApplicationId>();
          foreach(IDSCPlatformInfo child in cfg.GetChilds())
          {
            IApplicationId node = new ApplicationId();
            node.Init_PHS_Child( child.PlatformName, child.BoardName, child.ProcessorName, child.NetConnection );
            childs.Add(node);
          }
          break;

        case PlatformInfoType.Scalexio:
          if(cfg.IsGroup)
          {
            childs = new List<IApplicationId>();
            foreach(IDSCPlatformInfo child in cfg.GetChilds())
            {
              IApplicationId node = new ApplicationId();
              node.Init_ScalexioMC_Child( child.PlatformName, child.ApplicationUUID );
              childs.Add(node);
            }
          }
          break;
      }
      return childs;
    }

    public bool Init( IApplicationId id, List<IApplicationId> childs )
    {
      // Reset runs first, so captures from an earlier connection are cleaned up and _connected
      // stays false if the new Init fails.
      Reset();

      // A new application object replaces the one that was just reset.
      _dtaApplication = new DSCDTAApplicationManaged();
      _connected      = _dtaApplication.Init( id, childs );
      return _connected;
    }

    public bool AddBusCapture( IApplicationId id, int daqServiceId, IVariableAddrInfo vAddrInfoId, IVariableAddrInfo vAddrInfoService, IVariableAddrInfo vAddrInfoData1, IVariableAddrInfo vAddrInfoData2  )
    {
      // Captures are refused before a successful Init and after Reset.
      if(!_connected)
      {
        return false;
      }
      string key = GetCaptureKey( id, daqServiceId );
      // A duplicate key returns false and leaves the existing capture untouched.
      if(_captures.ContainsKey(key))
      {
        return false;
      }
      IDTACaptureManaged capture = _dtaApplication.CreateCapture(id);
      if(capture == null)
      {
        return false;
      }
      // The four address infos always go in this fixed order. Both fetch methods expect exactly
      // four results back and pass them on by position.
      IVariableAddrInfo[] arr = new IVariableAddrInfo[4] { vAddrInfoId, vAddrInfoService, vAddrInfoData1, vAddrInfoData2 };
      bool prepared = capture.Prepare( daqServiceId, 0.0, arr );
      // Only a prepared capture is stored, so every other method only ever finds prepared
      // captures.
      if(prepared)
      {
        _captures.Add( key, capture );
        return true;
      }
      return false;
    }

    public bool RemBusCapture( IApplicationId id, int daqServiceId )
    {
      string key = GetCaptureKey( id, daqServiceId );
      if (_captures.ContainsKey(key))
      {
        // Cleanup runs while the capture is still reachable, before its entry is dropped.
        _captures[key].Cleanup();
        _captures.Remove(key);
        return true;
      }
      return false;
    }

    public bool StartBusCapture( IApplicationId id, int daqServiceId )
    {
      string key = GetCaptureKey( id, daqServiceId );
      if (_captures.ContainsKey(key))
      {
        // An unknown key and a failed Start both return false, so a caller cannot tell them apart.
        if(_captures[key].Start())
        {
          return true;
        }
      }
      return false;
    }

    public bool FetchCanMMData( IApplicationId id, int daqServiceId, IBusMonitoringData busMonitoringData )
    {
      string key = GetCaptureKey( id, daqServiceId );
      if( _captures.ContainsKey( key ) )
      {
        // Any result count other than four returns false, and nothing is enqueued.
        List<IDTACaptureResultManaged> results = _captures[key].FetchData();
        if(results.Count != 4)
        {
          return false;
        }
        return busMonitoringData.EnqueueCanMMCapture( results[0], results[1], results[2], results[3] );
      }
      return false;
    }

    public bool FetchLinMMData( IApplicationId id, int daqServiceId, IBusMonitoringData busMonitoringData )
    {
      string key = GetCaptureKey( id, daqServiceId );
      if( _captures.ContainsKey( key ) )
      {
        List<IDTACaptureResultManaged> results = _captures[key].FetchData();
        if(results.Count != 4)
        {
          return false;
        }
        return busMonitoringData.EnqueueLinMMCapture( results[0], results[1], results[2], results[3] );
      }
      return false;
    }

    public bool StopBusCapture( IApplicationId id, int daqServiceId )
    {
      string key = GetCaptureKey( id, daqServiceId );
      if (_captures.ContainsKey(key))
      {
        if(_captures[key].Stop())
        {
          return true;
        }
      }
      return false;
    }

    public void Reset()
    {
      // Each capture is cleaned up before the dictionary is cleared. With no captures the loop
      // does nothing.
      foreach( KeyValuePair<string, IDTACaptureManaged> capture in _captures )
      {
        capture.Value.Cleanup();
      }
      _captures.Clear();

      _dtaApplication.Reset();
      _connected = false;
    }

    #region IBusMonitoring Members

    /// <summary>
    /// These three calls delegate straight to the application and do not check _connected.
    /// </summary>
    public bool GetHostAndTargetTime( IApplicationId id, ref long hostTime, ref long targetTime, ref long latency )
    {
      return _dtaApplication.GetHostAndTargetTime( id, ref hostTime, ref targetTime, ref latency );
    }

    public bool ReadByAddr( IApplicationId id, ref IVariableAddrInfo vAddrInfo )
    {
      return _dtaApplication.ReadByAddr( id, ref vAddrInfo );
    }

    public bool WriteByAddr( IApplicationId id, IVariableAddrInfo vAddrInfo )
    {
      return _dtaApplication.WriteByAddr( id, vAddrInfo );
    }
    #endregion

    private static string GetCaptureKey( IApplicationId id, int daqServiceId )
    {
      // For example, member application name "App" and service 3 give the key "App_3". Identifiers
      // with the same member application name therefore share keys for the same service.
      return id.MemberApplicationName + "_" + daqServiceId;
    }

    /// <summary>
    /// Keyed by GetCaptureKey. Entries stay here until RemBusCapture or Reset cleans them up.
    /// </summary>
    readonly Dictionary<string, IDTACaptureManaged> _captures;
    /// <summary>
    /// True only after the application's Init reported success, and set back to false by Reset.
    /// </summary>
    bool _connected;
    IDTAApplicationManaged _dtaApplication;
  }
}
