/*
 * Wraps one CAN bus adapter that replays frames from one ring buffer while recording bus traffic
 * into a second one. GoOnline creates the adapter and GoOffline releases it. StartReplay starts
 * monitoring before replay, and StopReplay stops both. StartReplay returns false until GoOnline
 * has succeeded. Every member that touches the adapter holds myLock, and the status members fall
 * back to zero, false or an empty string while offline. Both ring buffers live as long as the
 * object, so their contents and filters survive reconnecting.
 */
using System;

using torneTec.CmnDSValueAccessCore;

namespace torneTec.CmnDSValueAccess
{
    public class DSCCanReplay : ICanReplay
    {
        /// <summary>
        /// Null whenever offline. Every read or write of it happens under myLock, so a status query
        /// cannot see an adapter while it is being replaced or released.
        /// </summary>
        private IDCIAdapterBusNav   replayAdapter = null;
        /// <summary>
        /// Readonly and built once with the arguments 1000 and the CAN bus type. Every StartReplay
        /// call hands this same instance to startReplay, so it keeps its frames and filters across
        /// GoOnline and GoOffline.
        /// </summary>
        private readonly IBusFrameRingBuffer replayRingBuffer = new DSCBusFrameRingBuffer(1000, eBusType.eBusTypeCAN);
        /// <summary>
        /// Handed to the adapter's startMonitoring by StartReplay. MonitorRingBuffer exposes this
        /// same instance to callers rather than a copy.
        /// </summary>
        private readonly IBusFrameRingBuffer monitorRingBuffer = new DSCBusFrameRingBuffer(1000, eBusType.eBusTypeCAN);
        private readonly Object myLock = new Object ();                                                                                                 


        #region -- CANReplayCallbacks --

        /// <summary>
        /// Reads the buffer's time stamp range directly without myLock, so it answers even while
        /// offline.
        /// </summary>
        public double ReplayTimeLeft()
        {
            return replayRingBuffer.TimeStampRange;
        }

        public uint UsedHWSerialNumber
        {
            get
            {
                // Returns 0 when offline, which callers cannot tell apart from an adapter that
                // reports 0.
                lock (myLock)
                {
                    if (replayAdapter != null)
                        return replayAdapter.getUsedHwSerialNumber();
                    return 0;
                }
            }
        }

        public uint UsedControllerIndex
        {
            get
            {
                lock (myLock)
                {
                    if (replayAdapter != null)
                        return replayAdapter.getUsedControllerIndex();
                    return 0;
                }
            }
        }

        public uint UsedBaudrate
        {
            get
            {
                lock (myLock)
                {
                    if (replayAdapter != null)
                        return replayAdapter.getUsedBaudrate();
                    return 0;
                }
            }
        }

        public string UsedCanTypeName
        {
            get
            {
                lock (myLock)
                {
                    if (replayAdapter != null)
                        return replayAdapter.getUsedAdapterTypeName();
                    return "";
                }
            }
        }

        public IBusFrameRingBuffer ReplayRingBuffer
        {
            get 
            {
                return replayRingBuffer;
            }
        }

        public IBusFrameRingBuffer MonitorRingBuffer
        {
            get 
            {
                return monitorRingBuffer;
            }
        }

        public double ReplayActiveTime()
        {
            lock (myLock)
            {
                if (replayAdapter != null)
                    return replayAdapter.replayActiveTime();
                else
                    return 0;
            }
        }

        public int ReplayPass()
        {
            lock (myLock)
            {
                if (replayAdapter != null)
                    return replayAdapter.replayPass();
                else
                    return 0;
            }
        }

        /// <summary>
        /// Counts the frames still in the replay buffer, again without myLock and without needing
        /// an adapter.
        /// </summary>
        public uint ReplayMessagesLeft()
        {
            return replayRingBuffer.Count;
        }

        public uint NumTx()
        {
            lock (myLock)
            {
                if (replayAdapter != null)
                    return replayAdapter.NumTx();
                else
                    return 0;
            }
        }

        public uint NumTxErrors()
        {
            lock (myLock)
            {
                if (replayAdapter != null)
                    return replayAdapter.NumTxErrors();
                else
                    return 0;
            }
        }

        public uint NumRx()
        {
            lock (myLock)
            {
                if (replayAdapter != null)
                    return replayAdapter.NumRx();
                else
                    return 0;
            }
        }

        public uint NumRxErrors()
        {
            lock (myLock)
            {
                if (replayAdapter != null)
                    return replayAdapter.NumRxErrors();
                else
                    return 0;
            }
        }

        public bool ReplayConditionsValid()
        {
            lock (myLock)
            {
                if (replayAdapter != null)
                    return replayAdapter.replayConditionsValid();
                else
                    return false;
            }
        }

        #endregion

        #region -- Methods --
        /// <summary>
        /// Connects by vendor and interface name. The lock is re-entrant, so the nested GoOffline
        /// calls run on the same thread without deadlock. The first of them releases any previous
        /// adapter before a new one is built.
        /// </summary>
        public bool GoOnline(string sVendorName, string sInterfaceName, uint uHWSerial, uint uBaudrate, uint uControllerIndex)
        {
            lock (myLock)
            {
                GoOffline();
                replayAdapter = new DCIAdapterBusNav(sVendorName, sInterfaceName, uHWSerial, uBaudrate, uControllerIndex);
                // An adapter that fails to come online is still released through GoOffline. This
                // leaves replayAdapter null, so later status calls return defaults.
                if (replayAdapter.isOnline() == false)
                {
                    GoOffline();
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Follows the same sequence as the named overload, but selects the hardware by serial
        /// number, baud rate and controller index alone.
        /// </summary>
        public bool GoOnline(uint uHWSerial, uint uBaudrate, uint uControllerIndex)
        {
            lock (myLock)
            {
                GoOffline();
                replayAdapter = new DCIAdapterBusNav(uHWSerial, uBaudrate, uControllerIndex);
                if (replayAdapter.isOnline() == false)
                {
                    GoOffline();
                    return false;
                }
                return true;
            }
        }
        
        /// <summary>
        /// Calling it while already offline only reassigns null.
        /// </summary>
        public void GoOffline()
        {
            lock (myLock)
            {
                if (replayAdapter != null)
                {
                    replayAdapter.goOffline();
                }
                replayAdapter = null;
            }
        }

        /// <summary>
        /// Returns false without touching the buffers when offline. Monitoring into
        /// monitorRingBuffer starts first, with the argument 200. Only if that succeeds is replay
        /// started from replayRingBuffer, with the argument 2 and the optional client.
        /// </summary>
        public bool StartReplay(int numPasses, double duration, IBusNavNotification client)
        {
            lock (myLock)
            {
                if (replayAdapter == null)
                    return false;
                //start monitoring
                if (!replayAdapter.startMonitoring(monitorRingBuffer, 200)) 
                    return false;
                bool result = replayAdapter.startReplay(numPasses, duration, replayRingBuffer, 2, client);
                //on failing startReplay stop Monitoring
                if (!result) 
                    replayAdapter.stopMonitoring();
                return result;
            }//lock (myLock)
        }

        /// <summary>
        /// Passes a null client to the full overload, so no notification object is handed to the
        /// adapter.
        /// </summary>
        public bool StartReplay(int numPasses, double duration)
        {
            return StartReplay(numPasses, duration, null);
        }

        public bool StopReplay()
        {
            lock (myLock)
            {
                if (replayAdapter == null)
                    return false;
                // Monitoring is stopped first and its outcome is not reported. The return value
                // reflects only stopReplay.
                replayAdapter.stopMonitoring();
                return replayAdapter.stopReplay();
            }
        }

        //add a new pass filter to filter my ringbuffer
        public bool addPassFilter(eDirection direction, uint busIDLower, uint busIDUpper, int frameIDLower, int frameIDUpper)
        {
            if (replayRingBuffer == null)
                return false;
            // Filters act only on replayRingBuffer, not on monitorRingBuffer. They are set without
            // myLock, so they can be changed whether the object is online or offline.
            return replayRingBuffer.addPassFilter(direction, busIDLower, busIDUpper, frameIDLower, frameIDUpper);
        }

        //add a new block filter to filter my ringbuffer
        public bool addBlockFilter(eDirection direction, uint busIDLower, uint busIDUpper, int frameIDLower, int frameIDUpper)
        {
            if (replayRingBuffer == null)
                return false;
            return replayRingBuffer.addBlockFilter(direction, busIDLower, busIDUpper, frameIDLower, frameIDUpper);
        }

        //clear all filters on replay ring buffer
        public bool clearFilters()
        {
            if (replayRingBuffer == null)
                return false;
            replayRingBuffer.ClearFilters();
            // Always reports success at this point, since ClearFilters gives no result.
            return true;
        }
        #endregion
         
    }
}
