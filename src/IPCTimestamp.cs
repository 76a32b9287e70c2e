/*--
Interface for a class for read-only access to the PC timestamps of
different events.

Assumption:

- a timestamp consists of a DateTime (Determined by the wall clock and read only once)

- the DateTime allows to determine the time at which a certain performance counter timestamp
was created (Property "PerfTimestamp").

- the performance counter timestamp allows to compare two timestamps regarding their timewise
order, i.e.

  (PerfTimestamp1 > PerfTimestamp2) == TimestampEvent1 occured later than TimestampEvent2.
--*/


using System;

namespace torneTec.CmnDSValueAccess
{
  /// <summary>
  /// Order events by PerfT, not DateTime; the DateTime is read once from the wall clock and only
  /// anchors the performance counter value.
  /// </summary>
  public interface IPCTimestamp
  {
    IPCTimestamp Copy();

    DateTime DateTime { get; }

    long PerfT { get; }
  }
}
