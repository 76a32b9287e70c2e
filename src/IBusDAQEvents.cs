// Description: class for storing timestamp events from DAQ

using System;

using System.Collections.Generic;

namespace torneTec.CmnDSValueAccess
{
  /// <summary>
  /// Exposed per raw data object through IBusDAQRawDataAccess.BusDaqEvents.
  /// </summary>
  public interface IBusDAQEvents
  {
    void Clear();

    IBusDAQEvents Copy();

    List<DateTime> DaqStartDateTimes { get; }

    List<DateTime> DaqStopDateTimes { get; }

    /// <summary>
    /// IPCTimestamp carries a DateTime and a long PerfT, the same element types as the DateTimes
    /// and PerfTs lists.
    /// </summary>
    List<IPCTimestamp> DaqStartTimestamps { get; }

    List<IPCTimestamp> DaqStopTimestamps { get; }

    List<long> DaqStartPerfTs { get; }

    List<long> DaqStopPerfTs { get; }

    IPCTimestamp OnlineStartTimestamp { get; }

    IPCTimestamp OnlineStopTimestamp { get; }

    IPCTimestamp LatestDaqStartTimestamp { get; }

    /// <summary>
    /// Each notify method takes an IPCTimestamp, the type the online and latest-start properties
    /// return.
    /// </summary>
    void NotifyDaqStart(IPCTimestamp ts);

    void NotifyDaqStop(IPCTimestamp ts);

    void NotifyOnlineStart(IPCTimestamp ts);

    void NotifyOnlineStop(IPCTimestamp ts);
  }
}
