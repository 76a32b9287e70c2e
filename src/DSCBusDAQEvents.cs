using System;
using System.Collections.Generic;

namespace torneTec.CmnDSValueAccess
{
    /// <summary>
    /// Concrete implementation of IBusDAQEvents
    /// </summary>
    public class DSCBusDAQEvents : IBusDAQEvents
    {
        #region private members

        // Online start time
        // Initialized with -1.
        IPCTimestamp onlineStartTimestamp;

        // Online stop time
        // Initialized with -1.
        IPCTimestamp onlineStopTimestamp;

        // List of all daq start timestamps
        List<IPCTimestamp> daqStartTimestamps;

        // List of all daq stop timestamps
        List<IPCTimestamp> daqStopTimestamps;

        // Lock object for synchronizing access from different threads
        object myLock = new object();

        #endregion

        #region .ctors

        /// <summary>
        /// Ctor
        /// </summary>
        public DSCBusDAQEvents()
        {
            // Clear() creates both lists and the "not set" timestamps, so after construction the
            // lists are never null and the Notify methods can add to them directly.
            Clear();
        }

        #endregion

        #region Object model

        /// <summary>
        /// Clears the list of all available DAqStart/DAQStop events.
        /// </summary>
        public void Clear()
        {
            // Synchronize access because the collections are altered.
            lock (myLock)
            {
                // A (-1) timestamp means "not set". It is an object, not null, so callers of
                // OnlineStartTimestamp and OnlineStopTimestamp must check PerfT == -1 rather than
                // test for null.
                onlineStartTimestamp = new DSCPCTimestamp(-1);
                onlineStopTimestamp = new DSCPCTimestamp(-1);
                // Fresh lists are assigned instead of clearing the old ones in place. Lists handed
                // out earlier by DaqStartTimestamps or DaqStopTimestamps therefore keep their old
                // entries.
                daqStartTimestamps = new List<IPCTimestamp>();
                daqStopTimestamps = new List<IPCTimestamp>();
            }
        }

        /// <summary>
        /// Copy the bus DAq event information to a new instance.
        /// </summary>
        /// <returns>Copy of this instance</returns>
        public IBusDAQEvents Copy()
        {
            // Synchronize access because the collections are altered.
            lock (myLock)
            {
                // The copy has its own lock, so filling it never contends with myLock. The getters
                // used below take myLock again, which works because C# locks are re-entrant on the
                // same thread.
                DSCBusDAQEvents bdaqe = new DSCBusDAQEvents();
                // Order matters: NotifyOnlineStart resets the online stop time and empties both
                // DAQ lists. Online start must therefore be replayed first, or the stop time and
                // the copied events would be wiped.
                bdaqe.NotifyOnlineStart(OnlineStartTimestamp.Copy());
                bdaqe.NotifyOnlineStop(OnlineStopTimestamp.Copy());

                // The Notify methods copy each timestamp again, so the new instance shares no
                // timestamp objects with this one.
                foreach (IPCTimestamp ts in DaqStartTimestamps)
                {
                    bdaqe.NotifyDaqStart(ts.Copy());
                }
                foreach (IPCTimestamp ts in DaqStopTimestamps)
                {
                    bdaqe.NotifyDaqStop(ts.Copy());
                }

                return bdaqe;
            }
        }

        /// <summary>
        /// Returns the online start event timestamp. Its value is (-1) if
        /// NotifyOnlineStart wasn't called yet.
        /// </summary>
        public IPCTimestamp OnlineStartTimestamp
        {
            get
            {
                // Synchronize access because the collections are altered.
                lock (myLock)
                {
                    // Returns the stored instance itself, not a copy.
                    return onlineStartTimestamp;
                }
            }
        }

        /// <summary>
        /// Returns the online stop event timestamp. Its value is (-1) if
        /// NotifyOnlineStop wasn't called yet.
        /// </summary>
        public IPCTimestamp OnlineStopTimestamp
        {
            get
            {
                // Synchronize access because the collections are altered.
                lock (myLock)
                {
                    return onlineStopTimestamp;
                }
            }
        }

        /// <summary>
        /// Returns the last DAQStart event timestamp or null if no
        /// DAQStart event has been stored.
        /// </summary>
        public IPCTimestamp LatestDaqStartTimestamp
        {
            get 
            {
                // Synchronize access because the collections are altered.
                lock (myLock)
                {
                    if (daqStartTimestamps == null)
                        return null;

                    if (daqStartTimestamps.Count == 0)
                        return null;

                    // "Latest" means the most recently added entry, not the largest timestamp
                    // value. Entries are kept in call order and are never sorted.
                    return daqStartTimestamps[daqStartTimestamps.Count - 1];
                }
            }
        }

        /// <summary>
        /// Returns the list of all DAQStart events sorted by their appearances
        /// (i.e. old events are at list start and new ones at list end).
        /// </summary>
        public List<Int64> DaqStartPerfTs
        {
            get 
            {
                // Synchronize access because the collections are altered.
                lock (myLock)
                {
                    if (DaqStartTimestamps == null)
                        return null;
                    
                    // Builds a new list, so callers can change the result without touching the
                    // stored events.
                    List<Int64> retlist = new List<long>();
                    foreach(IPCTimestamp ts in DaqStartTimestamps)
                    {
                        retlist.Add(ts.PerfT);
                    }

                    return retlist;
                }
            }
        }

        /// <summary>
        /// Returns the list of all DAQStop events sorted by their appearances
        /// (i.e. old events are at list start and new ones at list end).
        /// </summary>
        public List<Int64> DaqStopPerfTs
        {
            get 
            {
                // Synchronize access because the collections are altered.
                lock (myLock)
                {
                    if (DaqStopTimestamps == null)
                        return null;

                    List<Int64> retlist = new List<long>();
                    foreach (IPCTimestamp ts in DaqStopTimestamps)
                    {
                        retlist.Add(ts.PerfT);
                    }

                    return retlist;
                }
            }
        }

        /// <summary>
        /// Returns the list of all DAQStart event timestamps sorted by their appearances
        /// (i.e. old events are at list start and new ones at list end).
        /// </summary>
        public List<IPCTimestamp> DaqStartTimestamps
        {
            get
            {
                // Synchronize access because the collections are altered.
                lock (myLock)
                {
                    // Returns the live internal list. The lock covers only reading the field, so
                    // enumerating the list later is not synchronized with NotifyDaqStart. A later
                    // NotifyOnlineStart empties this same list, while Clear() leaves it unchanged.
                    return daqStartTimestamps;
                }
            }
        }

        /// <summary>
        /// Returns the list of all DAQStop event timestamps sorted by their appearances
        /// (i.e. old events are at list start and new ones at list end).
        /// </summary>
        public List<IPCTimestamp> DaqStopTimestamps
        {
            get
            {
                // Synchronize access because the collections are altered.
                lock (myLock)
                {
                    return daqStopTimestamps;
                }
            }
        }

        /// <summary>
        /// Returns the list of all DAQStart event times sorted by their appearences
        /// (i.e. old events are at list start and new ones at list end).
        /// </summary>
        public List<DateTime> DaqStartDateTimes
        {
            get 
            {
                // Synchronize access because the collections are altered.
                lock (myLock)
                {
                    if (DaqStartTimestamps == null)
                        return null;

                    List<DateTime> retlist = new List<DateTime>();
                    foreach (IPCTimestamp ts in DaqStartTimestamps)
                    {
                        retlist.Add(ts.DateTime);
                    }

                    return retlist;
                }
            }
        }

        /// <summary>
        /// Returns the list of all DAQStop event times sorted by their appearances
        /// (i.e. old events are at list start and new ones at list end).
        /// </summary>
        public List<DateTime> DaqStopDateTimes
        {
            get
            {
                // Synchronize access because the collections are altered.
                lock (myLock)
                {
                    if (DaqStopTimestamps == null)
                        return null;

                    List<DateTime> retlist = new List<DateTime>();
                    foreach (IPCTimestamp ts in DaqStopTimestamps)
                    {
                        retlist.Add(ts.DateTime);
                    }

                    return retlist;
                }
            }
        }

        /// <summary>
        /// Call this method to designate the ONLINESTART event.
        /// </summary>
        /// <param name="ts">Timestamp</param>
        public void NotifyOnlineStart(IPCTimestamp ts)
        {
            // Synchronize access because the collections are altered.
            lock (myLock)
            {
                // A null timestamp is ignored and the stored state is left as it was.
                if (ts == null)
                    return;

                // Online start begins a new session: the stop time goes back to (-1) and both DAQ
                // lists are emptied in place. Unlike Clear(), this also empties lists that callers
                // obtained earlier.
                onlineStartTimestamp = ts.Copy();
                onlineStopTimestamp = new DSCPCTimestamp(-1);
                daqStartTimestamps.Clear();
                daqStopTimestamps.Clear();
            }
        }

        /// <summary>
        /// Call this method to designate the ONLINESTOP event.
        /// </summary>
        /// <param name="ts">Timestamp</param>
        public void NotifyOnlineStop(IPCTimestamp ts)
        {
            // Synchronize access because the collections are altered.
            lock (myLock)
            {
                if (ts == null)
                    return;

                // Only the stop time changes; recorded DAQ events are kept. It may also be set
                // before any online start, and a later NotifyOnlineStart resets it to (-1).
                onlineStopTimestamp = ts.Copy();
            }
        }

        /// <summary>
        /// Call this method to designate a DAQSTART event. Each event will be stored
        /// and could be retrieved with the DaqStartTimestamps or DaqStartPerfTs
        /// properties.
        /// </summary>
        /// <param name="ts">Timestamp</param>
        public void NotifyDaqStart(IPCTimestamp ts)
        {
            // Synchronize access because the collections are altered.
            lock (myLock)
            {
                if (ts == null)
                    return;
                
                // The value is neither ordered nor checked for duplicates; every call appends one
                // entry.
                daqStartTimestamps.Add(ts.Copy());
            }
        }

        /// <summary>
        /// Call this method to designate a DAQSTOP event. Each event will be stored
        /// and could be retrieved with the DaqStopTimestamps or DaqStopPerfTs
        /// properties.
        /// </summary>
        /// <param name="ts">Timestamp</param>
        public void NotifyDaqStop(IPCTimestamp ts)
        {
            // Synchronize access because the collections are altered.
            lock (myLock)
            {
                if (ts == null)
                    return;

                daqStopTimestamps.Add(ts.Copy());
            }
        }

        #endregion
    }
}
