/*
 * Pairs one bus DAQ configuration with the message store created for it. The host service and
 * board name are read from the configuration each time they are requested, so they change if it
 * changes.
 */
using System;

namespace torneTec.CmnDSValueAccess
{
  public class DSCBusDAQResult
  {
    DSCBusDAQMessages busDaqMessages;

    public int HostService
    {
      get { return busDaqCfg.HostServiceId; }
    }

    public String BoardName
    {
      // Takes the board name from the entry at index 0 of VarConfigForID.
      get { return busDaqCfg.VarConfigForID[0].BoardName; }
    }

    public DSCBusDAQResult(DSCCANMMBusDaqConfig _busDaqCfg, DSCBusDAQMessages _busDaqMessages)
    {
      busDaqMessages = _busDaqMessages;
      busDaqCfg = _busDaqCfg;

    }

    public DSCCANMMBusDaqConfig BusDAQConfig
    {
      get { return busDaqCfg; }
    }

    public DSCBusDAQMessages BusDaqMessages
    {
      get { return busDaqMessages; }
    }

    private DSCCANMMBusDaqConfig busDaqCfg;
  }
}
