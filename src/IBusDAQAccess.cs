using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using torneTec.CmnDSValueAccessCore;

namespace torneTec.CmnDSValueAccess
{
  // Please regard, that the interface between CCP's CanWatcher and CmnSetupPart's CanWatcher
  // has been cumbersome to define. So this interface will surely change!
  // Please don't stick to it!!
  [Description("Interface defines how a bus daq watcher can register/unregister.")]
  public interface IBusDAQAccess
  {
    /// <summary>
    /// The time conversion members of IBusDAQRawDataAccess need this to have been called first;
    /// false means polling did not start.
    /// </summary>
    bool TryStartPolling(IBusDAQReceiver receiver);

    /// <summary>
    /// Rate is given in milliseconds and set per receiver; false means the rate was not applied.
    /// </summary>
    bool ConfigureUpdateRate(IBusDAQReceiver receiver, int updateRateMS);

    [Description("Call might block until FetchData() from RT system has finished.")]
    void remBusDAQWatcher(IBusDAQReceiver receiver);

    /// <summary>
    /// The four name arrays give the ID, SERVICE, DATA1 and DATA2 variables on the given platform
    /// and host service.
    /// </summary>
    [Description("Call might block until FetchData() from RT system has finished.")]
    IBusDAQRawDataAccess addBusDAQWatcher(string platformName,
                                          int hostServiceId,
                                          string[] variableNameID,
                                          string[] variableNameSERVICE,
                                          string[] variableNameDATA1,
                                          string[] variableNameDATA2,
                                          IBusDAQReceiver receiver);

    /// <summary>
    /// Same registration as addBusDAQWatcher, but each variable is passed as a DSCVariableConfig
    /// instead of a name.
    /// </summary>
    [Description("Call might block until FetchData() from RT system has finished.")]
    IBusDAQRawDataAccess addBusDAQWatcher2(string platformName,
                                          int hostServiceId,
                                          DSCVariableConfig[] variableConfigID,
                                          DSCVariableConfig[] variableConfigSERVICE,
                                          DSCVariableConfig[] variableConfigDATA1,
                                          DSCVariableConfig[] variableConfigDATA2,
                                          IBusDAQReceiver receiver);
  }

  // Please regard, that the interface between CCP's CanWatcher and CmnSetupPart's CanWatcher
  // has been cumbersome to define. So this interface will surely change!
  // Please don't stick to it!!
  [Description("Interface defines how new bus DAQ data is passed to a consumer.")]
  public interface IBusDAQReceiver
  {
    /// <summary>
    /// IBusDAQRawDataAccess.Copy() copies data and accessor functions, so it can make the copy this
    /// call requires; shared consumer state needs locking because calls arrive on any thread.
    /// </summary>
    [Description("Informs the consumer about new bus daq data. Call can come out of any thread, BusData must be copied.")]
    void NewBusDAQData(List<IBusDAQRawDataAccess> busDAQRawData);
  }

  // Please regard, that the interface between CCP's CanWatcher and CmnSetupPart's CanWatcher
  // has been cumbersome to define. So this interface will surely change!
  // Please don't stick to it!!
  [Description("Interface defines how new bus DAQ data was read.")]
  public interface IBusDAQRawDataAccess
  {
    string PlatformTypeDescription { get; }

    IBusDAQEvents BusDaqEvents { get; }

    /// <summary>
    /// The _PerfT members are performance counter values; this one holds the offset of RT
    /// simulation time against host time.
    /// </summary>
    long RTSimTimeMinusHostTime_PerfT { get; set; }

    long CapturePoint_PerfT { get; set; }

    long TransportDelayMax_PerfT { get; set; }

    // copy data AND all accessor functions
    IBusDAQRawDataAccess Copy();

    // owned by ValueAccess (TryStartPolling() first needed!)
    double TSecFromI64(long ts);

    long I64FromTSec(double tsec);

    long Now_PCOnlineTS();

    long Now_PCDaqTS();

    DateTime DateTime_TS(long pcOnlineT);

    bool ApplicationTime2PCOnlineT(double appT, out double pcOnlineT);

    /// <summary>
    /// PerfTFromPCOnlineTS converts the other way; together they map between the PCOnline and
    /// performance counter domains.
    /// </summary>
    long PCOnlineTSFromPerfT(long perfT);

    long PerfTFromPCOnlineTS(long pcOnlineT);

    long PCDaq_TS(long pcOnlineT);

    /// <summary>
    /// Upper bound for the index passed to the Get*Frame calls.
    /// </summary>
    [Description("Number of Messages which can be read.")]
    uint NumMessages();

    eBusType BusType { get; }

    // @pcGlobalTS is as in PCOnline domain (owned by ValueAccess)!
    ICanFrame GetCanFrame(uint index, ref double pcGlobalTimeStamp);

    /// <summary>
    /// The timestamp written back through the ref parameter is in the PCOnline domain, as for
    /// GetCanFrame.
    /// </summary>
    ILinFrame GetLinFrame(uint index, ref double pcGlobalTimeStamp);

    IFlxFrame GetFlxFrame(uint index, ref double pcGlobalTimeStamp);
  }
}
