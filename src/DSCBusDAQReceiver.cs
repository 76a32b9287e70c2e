/*
 * Implements the bus DAQ receiver callback as a no-op that ignores every delivered batch.
 */
using System.Collections.Generic;

namespace torneTec.CmnDSValueAccess
{
  public class DSCBusDAQReceiver : IBusDAQReceiver
  {
    public void NewBusDAQData(List<IBusDAQRawDataAccess> busDAQRawData)
    {
      //nothing
    }
  }
}
