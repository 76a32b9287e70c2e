/*
 * Connects one experiment platform to bus-measurement, CAN-status and value-change clients and
 * keeps that connection alive. Clients register through the add and rem methods, and a
 * registration may trigger CheckAndStartPolling. When the platform is connected and no error flag
 * is set, that call builds a hardware access object for the platform type, prepares the bus
 * captures and starts a timeStep worker thread. Each cycle the worker correlates host and target
 * time, pulls captured bus messages and hands copies to their receivers, performs buffered writes,
 * and polls watched variables, posting changes to the main thread's SynchronizationContext. A
 * background reconnect thread posts a reconnect attempt to the main thread every ten seconds while
 * clients exist, and the Notify methods switch the tool's online and measurement state. All shared
 * state is guarded by one Monitor lock, which the same thread may enter again while already
 * holding it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using torneTec.CmnDSValueAccessCore;
using torneTec.Common.ValueAccess;

namespace torneTec.CmnDSValueAccess
{
    /// <summary>
    /// This Class connects to the Platform with the Hardware access. It manages the
    /// watcher for the Bus Measurement <see cref="IBusDAQReceiver"/> and 
    /// watcher for the Value Notification <see cref="IValueChangedReceiver"/>.
    /// </summary>
    internal class DSCPlatformWatcher
    {
        private string platformName;
        /// <summary>
        /// Refreshed from the helper in the constructor and again on every connect attempt; it
        /// selects which setup method connectAndStartPolling runs and whether the constructor marks
        /// this as a monitoring platform.
        /// </summary>
        private PlatformInfoType platformType;
        /// <summary>
        /// Either the unit-test helper or the real helper, chosen in the constructor. It supplies
        /// the configuration, the connection state, variable resolution and the ToolOnline and
        /// ToolMeasures flags that the polling checks read.
        /// </summary>
        private IPlatformInformationAccess platformObjectAccessHelper;

        /// <summary>
        /// Null until a setup method for the platform type creates it. cleanup sets it back to
        /// null, so the next connectAndStartPolling builds a fresh one; while it is non-null, a
        /// connect attempt reuses it instead.
        /// </summary>
        private IRTSystemAccess realtimeSystemAccess;

        /// <summary>
        /// Rebuilt from the registered bus DAQ configs on every connect attempt; the worker thread
        /// reads captured messages through its entries, one per board and host service.
        /// </summary>
        private DSCBusDAQResults busDaqResults;
        /// <summary>
        /// Keyed by client; Dictionary.Add throws for a client that is already present, and the add
        /// methods catch that, log it and report failure.
        /// </summary>
        private Dictionary<IBusDAQReceiver, DSCCANMMBusDaqConfig> busDaqConfigsDict;
        private Dictionary<IValueChangedReceiver, DSCValueAccessConfig> valueChangedConfigsDict;
        private Dictionary<IDSCanStatusReceiver, DSCCanStatusConfig> canStatusConfigsDict;
        /// <summary>
        /// Set by logError and by connectAndStartPollingErrorHandler. While it is true, DAQEnabled
        /// is false, so CheckAndStartPolling stops polling instead of connecting. It is cleared by
        /// the Notify online methods and at the end of a completed connect.
        /// </summary>
        private bool errorState;
        /// <summary>
        /// Set when the worker thread exits because of a failure. The next CheckAndStartPolling
        /// then takes its stop branch, which clears the flag again so that a later attempt can
        /// reconnect.
        /// </summary>
        private bool threadError;
        /// <summary>
        /// True while the worker thread should keep running. The thread checks it at the start of
        /// each cycle and again right after taking the lock; IsPolling reports it.
        /// </summary>
        private bool threadLoop;
        /// <summary>
        /// Keeps autoReconnectStep looping. NotifyOnlineStop clears it, and the loop notices only
        /// after its current ten-second sleep.
        /// </summary>
        private bool autoReconnectThreadLoop;
        /// <summary>
        /// The most recently started reconnect thread. An older reconnect thread leaves its loop as
        /// soon as it finds that it is no longer the one stored here.
        /// </summary>
        private Thread reconnectThread;
        /// <summary>
        /// While true, the worker keeps capturing and polling but delivers neither bus data nor
        /// value-change notifications to clients.
        /// </summary>
        private bool stopNotification;
        /// <summary>
        /// Time of the last failed connect; connectAndStartPolling refuses a new attempt within one
        /// second of it. The initial value lies far enough in the past that the first attempt is
        /// never throttled, and the online-start paths restore it.
        /// </summary>
        private DateTime lastConnectErrorDateTime = new DateTime(1969, 10, 1);
        /// <summary>
        /// Guards every mutable field here. The public methods, the worker and the reconnect thread
        /// all take it through Monitor, and because a Monitor may be entered again by the thread
        /// that holds it, the nested path from CheckAndStartPolling into connectAndStartPolling
        /// does not block.
        /// </summary>
        private Object myLock;

        /// <summary>
        /// Sleep period of the worker loop. It is recomputed each cycle from the smallest CycleMS
        /// of the bus DAQ configs and clamped to the range from MinCycleMS to MaxCycleMS.
        /// </summary>
        private int cycleTimeMS;

        // Use this SynchronizationContext to notify the MainThread
        private System.Threading.SynchronizationContext mainThreadSyncContext;

        /// <summary>
        /// Holds the online and DAQ start and stop timestamps. The worker distributes bus data only
        /// once OnlineStartTimestamp.PerfT is above -1.
        /// </summary>
        private IBusDAQEvents busDaqEvents;
        /// <summary>
        /// True for CAN, LIN and FlexRay monitoring platforms. For these, external online start and
        /// stop notices are ignored while the tool is online, and connectAndStartPolling raises an
        /// internal online start itself.
        /// </summary>
        private bool ignoreExternalOnlineNotification;
        /// <summary>
        /// Queried from the access object after each connect. When true, the core read and write
        /// methods succeed without touching the hardware, and readWriteAccessAllowed always grants
        /// access.
        /// </summary>
        private bool readWriteAccessEmulated;

        /// <summary>
        /// Collects host and target time pairs for correlation. It is cleared on every connect and
        /// whenever a backward jump of target or application time is detected.
        /// </summary>
        private DSCTimestampCorrection timeCorr;

        /// <summary>
        /// Picks the helper by whether platformAccess implements IPlatformInfoUnitTestAccess,
        /// initialises all shared state, then replays the tool's current online and measurement
        /// state through NotifyOnlineStart and NotifyDaqStart.
        /// </summary>
        public DSCPlatformWatcher(string platformName, torneTec.InterfaceDefinitions.PlatformManagement.IExperimentPlatformAccess platformAccess, uint numNodes, SynchronizationContext mainThreadSyncContext, bool toolOnline, IPCTimestamp toolOnlineStartTS, bool toolMeasures, IPCTimestamp toolMeasuresStartTS)
        {
            if (platformAccess is IPlatformInfoUnitTestAccess)
            {
                platformObjectAccessHelper = new DSCPlatformInfoUnitTestAccess(platformName, platformAccess, mainThreadSyncContext, toolOnline, toolMeasures);
            }
            else
            {
                platformObjectAccessHelper = new DSCPlatformObjectAccessHelper(platformName, platformAccess, mainThreadSyncContext, toolOnline, toolMeasures);
            }
            this.mainThreadSyncContext = mainThreadSyncContext;

            this.busDaqEvents = new DSCBusDAQEvents();

            this.realtimeSystemAccess = null;
            this.platformName = platformName;
            this.platformType = PlatformInfoType.None;
            // The type must be known before the monitoring check below; the out parameter
            // overwrites the None set just above when the helper succeeds.
            this.platformObjectAccessHelper.getPlatformType(out this.platformType);
            this.busDaqResults = new DSCBusDAQResults();
            this.busDaqConfigsDict = new Dictionary<IBusDAQReceiver, DSCCANMMBusDaqConfig>();
            this.valueChangedConfigsDict = new Dictionary<IValueChangedReceiver, DSCValueAccessConfig>();
            this.canStatusConfigsDict = new Dictionary<IDSCanStatusReceiver, DSCCanStatusConfig>();
            this.errorState = false;
            this.threadLoop = false;
            this.threadError = false;
            this.stopNotification = false;
            // The lock has to exist before the Notify calls at the end of the constructor, because
            // both of them enter it.
            this.myLock = new Object();

            this.cycleTimeMS = DSCCANMMBusDaqConfig.MaxCycleMS;

            this.autoReconnectThreadLoop = false;

            this.timeCorr = new DSCTimestampCorrection(360);

            logToMFile("DSCPlatformWatcher Logging", 0);

            // Only the three bus-monitoring types get their online state from
            // connectAndStartPolling's internal NotifyOnlineStart; every other type reacts to
            // external online notices.
            if ((PlatformInfoType.CanMonitoring == platformType) ||  (PlatformInfoType.LinMonitoring == platformType) || (PlatformInfoType.FlexRayMonitoring == platformType))
                this.ignoreExternalOnlineNotification = true;
            else
                this.ignoreExternalOnlineNotification = false;

            // Passed as an external request. For a non-monitoring platform this can already
            // connect and start the worker and reconnect threads inside the constructor; for a
            // monitoring platform it is only logged.
            if (toolOnline)
                this.NotifyOnlineStart(toolOnlineStartTS, false);

            if (toolMeasures)
                this.NotifyDaqStart(toolMeasuresStartTS);
        }

        /// <summary>
        /// A plain blocking Monitor.Enter; every caller pairs it with Monitor.Exit in a finally
        /// block, so the lock is released on every exit path.
        /// </summary>
        private void tryEnter(object lockingObject)
        {
            System.Threading.Monitor.Enter(lockingObject);
        }

        /// <summary>
        /// Forwards to the helper under the lock. If the helper throws, null is returned and the
        /// exception is only logged, which also sets errorState.
        /// </summary>
        public IDSCPlatformInfo GetPlatformConfiguration()
        {
            IDSCPlatformInfo platformConfiguration = null;

            try
            {
                this.tryEnter(myLock);

                platformConfiguration = platformObjectAccessHelper.GetPlatformConfiguration();
            }
            catch (Exception ex)
            {
                logError("GetPlatformConfiguration Exception: " + ex.Message, 1);
            }
            finally
            {
                System.Threading.Monitor.Exit(myLock);
            }

            return platformConfiguration;
        }


        /// <summary>
        /// Returns the board name for a sub-platform and, through busConnection, the inverse of the
        /// helper's interface connection type: a helper value of true yields busConnection false.
        /// If an exception occurs, busConnection stays false and null is returned.
        /// </summary>
        public String BoardName(String subPlatformName, out Boolean busConnection)
        {
            busConnection = false;

            string boardName = null;

            try
            {
                this.tryEnter(myLock);

                bool intConnType;
                this.platformObjectAccessHelper.getInterfaceConnectionType(out intConnType);

                busConnection = !intConnType;

                boardName = platformObjectAccessHelper.BoardName(subPlatformName);
            }
            catch (Exception ex)
            {
                logError("BoardName Exception: " + ex.Message, 2);
            }
            finally
            {
                System.Threading.Monitor.Exit(myLock);
            }

            return boardName;
        }

        /// <summary>
        /// Called ahead of an online stop. It sets stopNotification, so the worker keeps running
        /// but stops delivering data to clients. For a monitoring platform that is still online the
        /// call is ignored, which matches the rule in NotifyOnlineStop.
        /// </summary>
        public void PreNotifyOnlineStop()
        {
            try
            {
                this.tryEnter(myLock);

                if (this.ignoreExternalOnlineNotification)
                    if (this.platformObjectAccessHelper.ToolOnline == true)
                        return;

                // no more getDSCBusDAQData calls from DsCAN.dll available:
                this.stopNotification = true;
            }
            catch (Exception ex)
            {
                logError("PreNotifyOnlineStop Exception: " + ex.Message, 3);
            }
            finally
            {
                System.Threading.Monitor.Exit(myLock);
            }
        }

        /// <summary>
        /// Records the stop timestamp when one is given. Unless the stop is forced, it then skips
        /// the shutdown for a monitoring platform that is still online. Otherwise it marks the tool
        /// offline, clears errorState and both loop flags, and releases the hardware through
        /// cleanup; the worker and reconnect threads end when they next check their flags.
        /// </summary>
        public void NotifyOnlineStop(IPCTimestamp ts, Boolean forceShutdown)
        {
            try
            {
                this.tryEnter(myLock);

                if (ts != null)
                {
                    this.busDaqEvents.NotifyOnlineStop(ts);
                    logInfo("NotifyOnlineStop with Timestamp: " + ts.DateTime.ToString("HH:mm:ss:ffffff"));
                }
                else
                    logInfo("NotifyOnlineStop without Timestamp");

                // connectAndStartPolling passes forceShutdown true when a monitoring platform
                // loses its connection, so that case bypasses the ignore rule below.
                if (!forceShutdown)
                    if (this.ignoreExternalOnlineNotification)
                        if (this.platformObjectAccessHelper.ToolOnline == true)
                        {
                            logInfo("IGNORE NotifyOnlineStop");
                            return;
                        }

                this.platformObjectAccessHelper.ToolOnline = false;

                this.errorState = false;
                this.autoReconnectThreadLoop = false;
                this.threadLoop = false;

                this.cleanup();
            }
            catch (Exception ex)
            {
                logError("NotifyOnlineStop Exception: " + ex.Message, 4);
            }
            finally
            {
                System.Threading.Monitor.Exit(myLock);
            }
        }

        /// <summary>
        /// Call this method if you are interested in bus measurement
        /// results again.
        /// </summary>
        public void NotifyOnlineStart(IPCTimestamp ts, Boolean internalRequest)
        {
            try
            {
                this.tryEnter(myLock);

                // Clearing errorState first means an earlier failure does not block the
                // CheckAndStartPolling call below or the next one.
                this.errorState = false;

                // Internal requests come from connectAndStartPolling, which already holds the lock
                // and goes on connecting by itself, so no polling start is triggered here.
                // Resetting lastConnectErrorDateTime lets a later attempt pass the one-second
                // throttle.
                if (internalRequest)
                {
                    // for internal requests the logfile is ready 
                    // so we can enqueue the OnlineEvents:
                    //
                    this.busDaqEvents.NotifyOnlineStart(ts);
                    logInfo("NotifyOnlineStart internal with Timestamp: " + ts.DateTime.ToString("HH:mm:ss:ffffff"));
                    this.platformObjectAccessHelper.ToolOnline = true;

                    this.lastConnectErrorDateTime = new DateTime(1969, 10, 1);
                }
                else
                {
                    // On monitoring platforms the external start is only logged; ToolOnline and
                    // the event timestamps are left to the internal start raised during connect.
                    if (this.ignoreExternalOnlineNotification)
                    {
                        logInfo("NotifyOnlineStart external IGNORED, Timestamp: " + ts.DateTime.ToString("HH:mm:ss:ffffff"));
                        // ignore this external notification
                        // there will be internal ImpEx calls anyway
                    }
                    else
                    {
                        // for external requests the logfile is not ready yet 
                        // for the time recalculation there are two options:
                        // 1. we must start the watcher thread here (after logfile is ready)
                        //    the disadvantage is a hang where Impex is finished yet
                        // 2. we use approx. tool-online-timestamps
                        // we will start with option 2:
                        this.busDaqEvents.NotifyOnlineStart(ts);
                        logInfo("NotifyOnlineStart external with Timestamp: " + ts.DateTime.ToString("HH:mm:ss:ffffff"));
                        this.platformObjectAccessHelper.ToolOnline = true;

                        this.lastConnectErrorDateTime = new DateTime(1969, 10, 1);

                        // Non-monitoring platforms try to connect right away. A failure shows up
                        // only in errorState and the log, not as an exception to the caller.
                        this.CheckAndStartPolling();
                    }
                }
            }
            catch (Exception ex)
            {
                logError("NotifyOnlineStart Exception: " + ex.Message, 5);
            }
            finally
            {
                System.Threading.Monitor.Exit(myLock);
            }
        }

        /// <summary>
        /// Call this method for DAQ meas. start.
        /// </summary>
        public void NotifyDaqStart(IPCTimestamp ts)
        {
            try
            {
                this.tryEnter(myLock);

                // Records the DAQ start timestamp and sets ToolMeasures; unlike the online start,
                // this does not start polling.
                this.busDaqEvents.NotifyDaqStart(ts);
                logInfo("NotifyDaqStart with Timestamp: " + ts.DateTime.ToString("HH:mm:ss:ffffff"));

                this.platformObjectAccessHelper.ToolMeasures = true;
            }
            catch (Exception ex)
            {
                logError("NotifyDaqStart Exception: " + ex.Message, 6);
            }
            finally
            {
                System.Threading.Monitor.Exit(myLock);
            }
        }

        /// <summary>
        /// Call this method when measurement data capturing is no longer needed.
        /// </summary>
        public void NotifyDaqStop(IPCTimestamp ts)
        {
            try
            {
                this.tryEnter(myLock);

                // Records the DAQ stop timestamp and clears ToolMeasures; captures and the worker
                // thread keep running.
                this.busDaqEvents.NotifyDaqStop(ts);
                logInfo("NotifyDaqStop with Timestamp: " + ts.DateTime.ToString("HH:mm:ss:ffffff"));

                this.platformObjectAccessHelper.ToolMeasures = false;
            }
            catch (Exception ex)
            {
                logError("NotifyDaqStop Exception: " + ex.Message, 7);
            }
            finally
            {
                System.Threading.Monitor.Exit(myLock);
            }
        }


        /// <summary>
        /// Releases the hardware access. It stops an active capture, queried and stopped with null
        /// and -1 rather than a specific board and host service, tells each CAN-status client
        /// registered for this platform name that it is offline, and resets the access object.
        /// Exceptions are swallowed, and the finally block always drops the reference so the next
        /// connect builds a fresh one. With no access object it does nothing, so status clients are
        /// not told twice.
        /// </summary>
        private void cleanup()
        {
            if (this.realtimeSystemAccess != null)
            {
                try
                {
                    if (1 == this.realtimeSystemAccess.isActiveCANorLINCapture(null, -1))
                        this.realtimeSystemAccess.stopCANorLINCapture(null, -1);

                    foreach (IDSCanStatusReceiver client in this.DsCANStatusConfigsDict.Keys)
                    {
                        // Only clients whose CanDeviceName equals this platform's name are
                        // notified; the others are registered for a different device name.
                        if (this.DsCANStatusConfigsDict[client].CanDeviceName == this.platformName)
                            // send a notification
                            client.IsOffline(this.platformName);
                    }

                    this.realtimeSystemAccess.reset();
                }
                catch { }// ignore
                finally
                {
                    this.realtimeSystemAccess = null;
                }
            }
        }

        /// <summary>
        /// The setters replace the dictionary that the locked code iterates; the properties
        /// themselves do not take the lock.
        /// </summary>
        private Dictionary<IBusDAQReceiver, DSCCANMMBusDaqConfig> dictBusDaqConfigs
        {
            get { return busDaqConfigsDict; }
            set { busDaqConfigsDict = value; }
        }

        public Dictionary<IValueChangedReceiver, DSCValueAccessConfig> dictValueChangedConfigs
        {
            get { return valueChangedConfigsDict; }
            set { valueChangedConfigsDict = value; }
        }

        public Dictionary<IDSCanStatusReceiver, DSCCanStatusConfig> DsCANStatusConfigsDict
        {
            get { return canStatusConfigsDict; }
            set { canStatusConfigsDict = value; }
        }

        /// <summary>
        /// Every message is tagged with the sender name PlatformWatcher and suffixed with "
        /// &gt;&gt;Platform:" plus the platform name, so messages from several watchers can be told
        /// apart.
        /// </summary>
        private void logInfo(string text)
        {
            DiagnosticOutput.DiagnosticMessage("PlatformWatcher", text + " >>Platform:" + platformName, -1);
        }

        /// <summary>
        /// Writes a framed list of the current capture entries, with board and host service, after
        /// each change to busDaqResults.
        /// </summary>
        private void logCaptures(string sender)
        {
            logInfo(" ----- <" + sender + "> --- CAPTURES --------------");

            foreach (DSCBusDAQResult busDaqResult in this.busDaqResults)
            {
                logInfo(" -->> Board=<" + busDaqResult.BoardName + ">, Hostservice=<" + busDaqResult.HostService + ">");
            }

            logInfo(" -------------------------------------------------------");
        }

        /// <summary>
        /// Besides logging, every call sets errorState, so any logged failure disables DAQEnabled
        /// until a Notify online method or a completed connect clears it. errorCode is not part of
        /// the output.
        /// </summary>
        private void logError(string text, long errorCode)
        {
            errorState = true;
            DiagnosticOutput.DiagnosticMessage("PlatformWatcher", text + " >>Platform:" + platformName, -1);
        }

        private void logToMFile(string text, int id)
        {
        }

        #region connectAndStartPolling
        /// <summary>
        /// The common failure path of the connect logic: it stamps the failure time for the
        /// one-second throttle, sets errorState and clears the worker loop flag. A null message
        /// records the failure without logging anything.
        /// </summary>
        private void connectAndStartPollingErrorHandler(string message)
        {
            this.lastConnectErrorDateTime = System.DateTime.Now;
            this.errorState = true;
            this.threadLoop = false;
            if (message != null)
                logError("connectAndStartPolling: " + message, 8);
        }

        /// <summary>
        /// Reads and validates each CAN adapter parameter in turn and stops at the first missing or
        /// invalid one. Serial number and controller index must be non-negative, and both
        /// bit-timing bytes must be non-zero. Each failure is reported here and then, with a second
        /// message, by the caller.
        /// </summary>
        private bool setupCANMonitoringPlatform()
        {
            int serialNumber = -1;
            string vendorName = null;
            string interfaceName = null;
            int controllerIndex = -1;
            byte BTR0 = 0;
            byte BTR1 = 0;

            if (!this.platformObjectAccessHelper.getSerialNumber(ref serialNumber))
            {
                connectAndStartPollingErrorHandler("SerialNumber not found.");
                return false;
            }
            // Checked before the uint casts below, so the cast only ever receives a non-negative
            // value.
            if (serialNumber < 0)
            {
                connectAndStartPollingErrorHandler("SerialNumber invalid.");
                return false;
            }

            if (!this.platformObjectAccessHelper.getVendorName(ref vendorName))
            {
                connectAndStartPollingErrorHandler("VendorName not found.");
                return false;
            }

            if (!this.platformObjectAccessHelper.getInterfaceName(ref interfaceName))
            {
                connectAndStartPollingErrorHandler("InterfaceName not found.");
                return false;
            }

            if (!this.platformObjectAccessHelper.getControllerIndex(ref controllerIndex))
            {
                connectAndStartPollingErrorHandler("ControllerIndex not found.");
                return false;
            }
            if (controllerIndex < 0)
            {
                connectAndStartPollingErrorHandler("Invalid ControllerIndex found.");
                return false;
            }

            if (!this.platformObjectAccessHelper.getBTR0(ref BTR0))
            {
                connectAndStartPollingErrorHandler("BTR0 not found.");
                return false;
            }
            if (BTR0 == 0)
            {
                connectAndStartPollingErrorHandler("Invalid BTR0 found.");
                return false;
            }

            if (!this.platformObjectAccessHelper.getBTR1(ref BTR1))
            {
                connectAndStartPollingErrorHandler("BTR1 not found.");
                return false;
            }
            if (BTR1 == 0)
            {
                connectAndStartPollingErrorHandler("Invalid BTR1 found.");
                return false;
            }

            // use dsCAN.dll:
            this.realtimeSystemAccess = new DSCPCSystemAccess();

            // A result of 0 from the init call means failure; any other value counts as success.
            int result = this.realtimeSystemAccess.initForDsCanApi(vendorName, interfaceName, (uint)serialNumber, BTR0, BTR1,
                                                                (uint)controllerIndex);
            if (result == 0)
            {
                connectAndStartPollingErrorHandler("init CAN adapter failed for " + this.platformName);
                return false;
            }

            // inform callers:
            DSCPCSystemAccess impl = this.realtimeSystemAccess as DSCPCSystemAccess;
            logInfo("IsConnected: " + impl.getUsedAdapterTypeName() + " #" + impl.getUsedHwSerialNumber() + " " + impl.getUsedBaudrate() + "[Baud] Used Chan:" + impl.getUsedControllerIndex() + " Configured Chan:" + controllerIndex + ")");
            if (impl != null)
            {
                // On success, every CAN-status client registered under this platform name receives
                // IsOnline with the adapter type, serial number, baud rate and channel that the
                // access object reports as used, rather than the configured channel shown in the
                // log above.
                foreach (IDSCanStatusReceiver client in this.DsCANStatusConfigsDict.Keys)
                {
                    if (this.DsCANStatusConfigsDict[client].CanDeviceName == this.platformName)
                        // send a notification
                        client.IsOnline(this.platformName,
                                        impl.getUsedAdapterTypeName(), 
                                        vendorName,
                                        interfaceName, 
                                        impl.getUsedHwSerialNumber(),
                                        impl.getUsedBaudrate(), 
                                        impl.getUsedControllerIndex());
                }
            }

            return true;
        }

        
        /// <summary>
        /// Follows the same validation chain as the CAN setup, but the LIN baud rate and the
        /// protocol version and subversion only have to be present and are not range-checked. No
        /// CAN-status client is notified here.
        /// </summary>
        private bool setupLINMonitoringPlatform()
        {
            int serialNumber = -1;
            string vendorName = null;
            string interfaceName = null;
            int controllerIndex = -1;
            int baudrate = -1;
            int linProtocolVersion = -1;
            int linProtocolSubVersion = -1;

            if (!this.platformObjectAccessHelper.getSerialNumber(ref serialNumber))
            {
                connectAndStartPollingErrorHandler("SerialNumber not found.");
                return false;
            }
            if (serialNumber < 0)
            {
                connectAndStartPollingErrorHandler("SerialNumber invalid.");
                return false;
            }

            if (!this.platformObjectAccessHelper.getVendorName(ref vendorName))
            {
                connectAndStartPollingErrorHandler("VendorName not found.");
                return false;
            }

            if (!this.platformObjectAccessHelper.getInterfaceName(ref interfaceName))
            {
                connectAndStartPollingErrorHandler("InterfaceName not found.");
                return false;
            }

            if (!this.platformObjectAccessHelper.getControllerIndex(ref controllerIndex))
            {
                connectAndStartPollingErrorHandler("ControllerIndex not found.");
                return false;
            }
            if (controllerIndex < 0)
            {
                connectAndStartPollingErrorHandler("Invalid ControllerIndex found.");
                return false;
            }

            if (!this.platformObjectAccessHelper.getBaudrate(ref baudrate))
            {
                connectAndStartPollingErrorHandler("Baudrate for LIN not found.");
                return false;
            }

            if (!this.platformObjectAccessHelper.getLINProtocolVersion(ref linProtocolVersion, ref linProtocolSubVersion))
            {
                connectAndStartPollingErrorHandler("Protocol Version for LIN not found.");
                return false;
            }


            // use dsLin.dll:
            this.realtimeSystemAccess = new DSCPCSystemAccess();

            int result = this.realtimeSystemAccess.initForDsLinApi(vendorName, interfaceName, (uint)serialNumber,
                                                                (uint)controllerIndex, (uint)baudrate, linProtocolVersion, linProtocolSubVersion);

            if (result == 0)
            {
                connectAndStartPollingErrorHandler("init LIN adapter failed for " + this.platformName);
                return false;
            }

            // inform callers:
            DSCPCSystemAccess impl = this.realtimeSystemAccess as DSCPCSystemAccess;
            logInfo("IsOnline: " + impl.getUsedAdapterTypeName() + " #" + impl.getUsedHwSerialNumber() + " " + impl.getUsedBaudrate() + "[Baud] Used Chan:" + impl.getUsedControllerIndex() + " Configured Chan:" + controllerIndex + ")");

            return true;
        }


        /// <summary>
        /// The FlexRay serial number is a string and only has to be non-null; no baud rate is read.
        /// A result of 0 from initForDsFlxApi is treated as failure.
        /// </summary>
        private bool setupFLXMonitoringPlatform()
        {
            string serialNumber = null;
            string vendorName = null;
            string interfaceName = null;
            int controllerIndex = -1;

            if (!this.platformObjectAccessHelper.getSerialNumberString(ref serialNumber))
            {
                connectAndStartPollingErrorHandler("SerialNumber not found.");
                return false;
            }
            if (serialNumber == null)
            {
                connectAndStartPollingErrorHandler("SerialNumber invalid.");
                return false;
            }

            if (!this.platformObjectAccessHelper.getVendorName(ref vendorName))
            {
                connectAndStartPollingErrorHandler("VendorName not found.");
                return false;
            }

            if (!this.platformObjectAccessHelper.getInterfaceName(ref interfaceName))
            {
                connectAndStartPollingErrorHandler("InterfaceName not found.");
                return false;
            }

            if (!this.platformObjectAccessHelper.getControllerIndex(ref controllerIndex))
            {
                connectAndStartPollingErrorHandler("ControllerIndex not found.");
                return false;
            }
            if (controllerIndex < 0)
            {
                connectAndStartPollingErrorHandler("Invalid ControllerIndex found.");
                return false;
            }

            // use dsFlx.dll:
            DSCPCSystemAccess flx = new DSCPCSystemAccess();
            this.realtimeSystemAccess = flx;

            int result = this.realtimeSystemAccess.initForDsFlxApi(vendorName, interfaceName, serialNumber, (uint)controllerIndex);

            if (result == 0)
            {
                connectAndStartPollingErrorHandler("init FLX adapter failed for " + this.platformName);
                return false;
            }

            // inform callers:
            logInfo("IsOnline: FLX");

            return true;
        }

        /// <summary>
        /// Connects to a multi-application target by IP address. For a platform group, all child
        /// application UUIDs are passed; otherwise the list holds only this platform's own
        /// ApplicationUUID.
        /// </summary>
        private bool setupScalexioPlatform()
        {
            // get ip address
            string ipAdress = "";
            if (!this.platformObjectAccessHelper.getIPAdress(ref ipAdress))
            {
                connectAndStartPollingErrorHandler("IPAddress not found.");
                return false;
            }

            this.realtimeSystemAccess = new DSCRTMPSystemAccess();

            IDSCPlatformInfo platformConfig = this.platformObjectAccessHelper.GetPlatformConfiguration();
            List<string> connectedApplUUIDs = null;
            // GetPlatformConfiguration on the helper is called directly here, without the lock
            // wrapper, because connectAndStartPolling already holds it.
            if (platformConfig.IsGroup)
            {
                if (!platformObjectAccessHelper.GetChildApplUUIDS(this.platformName, out connectedApplUUIDs))
                {
                    connectAndStartPollingErrorHandler("getScalexio GetChildApplUUIDS failed for " + this.platformName);
                    return false;
                }
            }
            else
            {
                connectedApplUUIDs = new List<string>();
                connectedApplUUIDs.Add(platformConfig.ApplicationUUID);
            }

            // init to Scalexio:
            if (0 == this.realtimeSystemAccess.initForScalexioMCMultiApp(ipAdress, connectedApplUUIDs))
            {
                connectAndStartPollingErrorHandler("initForScalexio failed for " + ipAdress);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Needs both the IP address and the application image file path. It uses the
        /// single-application access class with initForScalexio, where 0 again means failure.
        /// </summary>
        private bool setupDS2510Platform()
        {
            // get ip address
            string ipAdress = "";
            if (!this.platformObjectAccessHelper.getIPAdress(ref ipAdress))
            {
                connectAndStartPollingErrorHandler("IPAddress not found.");
                return false;
            }

            // get application image file path
            string applImgFilePath = "";
            if (!this.platformObjectAccessHelper.GetApplicationImageFilePath(ref applImgFilePath))
            {
                connectAndStartPollingErrorHandler("GetApplicationImageFilePath not found.");
                return false;
            }

            this.realtimeSystemAccess = new DSCRTSystemAccess();

            // init to Scalexio:
            if (0 == this.realtimeSystemAccess.initForScalexio(ipAdress, applImgFilePath))
            {
                connectAndStartPollingErrorHandler("initForScalexio failed for " + ipAdress);
                return false;
            }

            return true;
        }


        /// <summary>
        /// The single-processor setup initialises the access object with this platform's own board
        /// name and the interface connection type read just before.
        /// </summary>
        private bool setupPhsSpPlatform()
        {
            bool connType = false;
            if (false == this.platformObjectAccessHelper.getInterfaceConnectionType(out connType))
            {
                connectAndStartPollingErrorHandler("getInterfaceConnectionType failed.");
                return false;
            }

            this.realtimeSystemAccess = new DSCRTSystemAccess();

            // init to Phs Single Processor:
            if (0 == this.realtimeSystemAccess.initForPHSBusPlatformWithDsDAQ(this.platformObjectAccessHelper.BoardName(this.platformName), 
                                                                              connType))
            {
                connectAndStartPollingErrorHandler("initForPHSBusPlatformWithDsDAQ failed for " + this.platformName);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The multiprocessor setup initialises the access object with the names of all child
        /// boards of this platform, plus the interface connection type; failing to list the boards
        /// ends the setup.
        /// </summary>
        private bool setupPhsMpPlatform()
        {
            bool connType = false;
            if (false == this.platformObjectAccessHelper.getInterfaceConnectionType(out connType))
            {
                connectAndStartPollingErrorHandler("getInterfaceConnectionType failed.");
                return false;
            }

            this.realtimeSystemAccess = new DSCRTMPSystemAccess();

            List<string> boardNames = null;
            if (!this.platformObjectAccessHelper.GetChildBoardNames(this.platformName, out boardNames))
            {
                connectAndStartPollingErrorHandler("GetChildBoardNames failed for " + this.platformName);
                return false;
            }

            // init to Phs Multiple Processor:
            if (0 == this.realtimeSystemAccess.initForPHSBusMPPlatformWithDsDAQ(boardNames,  connType))
            {
                connectAndStartPollingErrorHandler("initForPHSBusMPPlatformWithDsDAQ failed for " + this.platformName);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Performs one connect attempt under the lock. In order, it runs the throttle, the state
        /// checks, variable resolution, the capture list rebuild, the platform-specific setup when
        /// no access object exists, the capture start and finally the launch of the worker thread.
        /// Every failure goes through connectAndStartPollingErrorHandler and returns early;
        /// exceptions from any step, including failed variable resolution, land in the outer catch.
        /// errorState is cleared only when the whole sequence completes.
        /// </summary>
        private void connectAndStartPolling()
        {
            try
            {
                bool isLockTaken = false;
                try
                {
                    // Uses the isLockTaken overload, so the finally releases only a lock that was
                    // actually taken; the caller usually already holds the lock, which Monitor
                    // allows.
                    System.Threading.Monitor.Enter(myLock, ref isLockTaken);

                    this.logToMFile("connectAndStartPolling", 1);
                    this.logToMFile("connectAndStartPolling LOCK Entered", 1);

                    // check reconnect-Timeout:
                    TimeSpan Ts = new TimeSpan(System.DateTime.Now.Ticks - this.lastConnectErrorDateTime.Ticks);
                    if (Ts.TotalMilliseconds < 1000)
                        // it's too early for next connect request
                        return; // maybe later

                    // thread still availabe:
                    if (this.threadLoop == true)
                    {
                        // A running worker means polling is already active, yet reaching this
                        // point still counts as a failure and sets errorState.
                        connectAndStartPollingErrorHandler("TimeStep Thread already running.");
                        return;
                    }

                    // The reconnect thread is started on the first attempt and again after
                    // NotifyOnlineStop has cleared its flag.
                    if (!this.autoReconnectThreadLoop)
                       this.StartAutoReconnect();

                    // check platform:
                    if (!platformObjectAccessHelper.getPlatformType(out this.platformType))
                    {
                        connectAndStartPollingErrorHandler("getPlatformType failed.");
                        return;
                    }

                    // check platform access:
                    if (!platformObjectAccessHelper.getConnected())
                    {
                        // When the platform is not reachable, a monitoring platform still marked
                        // online is forced offline with notifications stopped. That forced stop
                        // clears errorState and the reconnect flag, and the error handler below
                        // then sets errorState again.
                        if (this.ignoreExternalOnlineNotification)
                            if (this.platformObjectAccessHelper.ToolOnline == true)
                            {
                                // stop online and do not try to connect again
                                // (avoid DlgCapablePlatformNotSupported)
                                IPCTimestamp ts = new DSCPCTimestamp();
                                this.stopNotification = true;

                                this.NotifyOnlineStop(ts, true);
                            }

                        connectAndStartPollingErrorHandler("System not connected.");
                        return;
                    }

                    // Monitoring platforms raise their own internal online start with a fresh
                    // timestamp here; it sets ToolOnline, so the check below passes.
                    if (this.ignoreExternalOnlineNotification)
                    {
                        // refresh event TS from global state manager:
                        IPCTimestamp ts = new DSCPCTimestamp();
                        this.NotifyOnlineStart(ts, true);
                    }

                    // check flags:
                    if (this.platformObjectAccessHelper.ToolOnline == false)
                    {
                        connectAndStartPollingErrorHandler(null);
                        return;
                    }

                    // update ValueChanged Config:
                    foreach (DSCValueAccessConfig valueChangedConfig in this.dictValueChangedConfigs.Values)
                    {
                        this.tryResolveScalarVariable(valueChangedConfig.VarConfig);
                        valueChangedConfig.FirstNotificationFlag = true;
                    }

                    // update BusDAQ Configs:
                    foreach (DSCCANMMBusDaqConfig busDaqConfig in this.dictBusDaqConfigs.Values)
                    {
                        tryResolveBusDAQVariables(busDaqConfig);
                    }

                    // Setup new BusDAQ Captures:
                    this.busDaqResults.Clear();
                    foreach (DSCCANMMBusDaqConfig busDaqConfig in this.dictBusDaqConfigs.Values)
                    {
                        this.busDaqResults.Add(busDaqConfig, this.platformType, this.busDaqEvents);
                    }
                    this.logCaptures("connectAndStartPolling()");

                    // connect:
                    if (this.realtimeSystemAccess == null)
                        switch (this.platformType)
                        {
                            case PlatformInfoType.CanMonitoring:
                                {
                                    if (!this.setupCANMonitoringPlatform())
                                    {
                                        connectAndStartPollingErrorHandler("setupCANMonitoringPlatform failed.");
                                        return;
                                    }
                                    break;
                                }
                            case PlatformInfoType.LinMonitoring:
                                {
                                    if (!this.setupLINMonitoringPlatform())
                                    {
                                        connectAndStartPollingErrorHandler("setupLINMonitoringPlatform failed.");
                                        return;
                                    }
                                    break;
                                }
                            case PlatformInfoType.FlexRayMonitoring:
                                {
                                    if (!this.setupFLXMonitoringPlatform())
                                    {
                                        connectAndStartPollingErrorHandler("setupFLXMonitoringPlatform failed.");
                                        return;
                                    }
                                    break;
                                }
                            case PlatformInfoType.Ds1005:
                            case PlatformInfoType.Ds1006:
                            case PlatformInfoType.MABX:
                                {
                                    // use DsDAQbus.dll:
                                    if (!this.setupPhsSpPlatform())
                                    {
                                        connectAndStartPollingErrorHandler("setupPhsSpPlatform failed.");
                                        return;
                                    }
                                    break;
                                }
                            case PlatformInfoType.MultiProcessor:
                                {
                                    // use DsDAQbus.dll:
                                    if (!this.setupPhsMpPlatform())
                                    {
                                        connectAndStartPollingErrorHandler("setupPhsMpPlatform failed.");
                                        return;
                                    }
                                    break;
                                }
                            case PlatformInfoType.Scalexio:
                                {
                                    // use dsRTM.dll:
                                    if (!this.setupScalexioPlatform())
                                    {
                                        connectAndStartPollingErrorHandler("setupScalexioPlatform failed.");
                                        return;
                                    }
                                    break;
                                }
                            case PlatformInfoType.Ds2510:
                                {
                                    // use dsRT.dll:
                                    if (!this.setupDS2510Platform())
                                    {
                                        connectAndStartPollingErrorHandler("setupDS2510Platform failed.");
                                        return;
                                    }
                                    break;
                                }
                            // Any other platform type, including None, cannot be connected.
                            default:
                                {
                                    connectAndStartPollingErrorHandler("Unsupported platform type.");
                                    return;
                                }
                        }

                    // Queried once per connect; the read and write paths consult this cached flag.
                    this.readWriteAccessEmulated = this.realtimeSystemAccess.readWriteIsEmulated();

                    // Prepare and start the Captures:
                    foreach (DSCBusDAQResult busDaqResult in this.busDaqResults)
                    {
                        // Captures that the platform already reports as active are kept; the
                        // others are prepared and started, and any failure ends the attempt.
                        bool busDaqResultInited = (1 == this.realtimeSystemAccess.isActiveCANorLINCapture(busDaqResult.BoardName, busDaqResult.HostService));
                        if (false == busDaqResultInited && false == this.prepareAndStartCANMMCapture(busDaqResult))
                        {
                            connectAndStartPollingErrorHandler("prepareAndStartCapture failed.");
                            return;
                        }

                        // Resetting these to -1 and false forces the worker to derive the
                        // application-to-hardware offset again and restarts backward-jump
                        // detection for this capture.
                        busDaqResult.BusDaqMessages.HwTimeMinusHostTime_PerfT = -1;
                        busDaqResult.BusDaqMessages.LastTargetTime = -1;
                        busDaqResult.BusDaqMessages.LastTApp0 = -1;
                        busDaqResult.BusDaqMessages.AppTimeMinusHWTimeSync = false;
                    }

                    // reset time correlation data:
                    this.timeCorr.clearData();

                    // start the watching thread
                    this.threadLoop = true;

                    // Force new resync on reconnect:
                    this.threadError = false;

                    // Notifications resume here after a PreNotifyOnlineStop or a forced stop.
                    this.stopNotification = false;

                    // The worker is a foreground STA thread named after the platform. It runs
                    // until threadLoop is cleared or a failure makes it return with threadError
                    // set.
                    Thread timeDSCthread = new Thread(timeStep);
                    timeDSCthread.SetApartmentState(ApartmentState.STA);
                    timeDSCthread.Name = "timeStep " + this.platformName;
                    timeDSCthread.Start();
                }
                finally
                {
                    if (isLockTaken)
                        System.Threading.Monitor.Exit(myLock);
                }

                // Reached only when the locked block ran to its end; every early return inside it
                // leaves the method through both finally blocks.
                errorState = false;

                logInfo("### CONNECTED ###");
            }
            catch (Exception ex)
            {
                connectAndStartPollingErrorHandler(ex.Message);
            }
            finally
            {
                this.logToMFile("connectAndStartPolling LOCK Leave", 1);
            }
        }


        /// <summary>
        /// Starts a background STA thread. Storing it in reconnectThread makes any earlier
        /// reconnect thread leave its loop at its next check.
        /// </summary>
        private void StartAutoReconnect()
        {
            this.autoReconnectThreadLoop = true;

            Thread reconnectThread = new Thread(autoReconnectStep);
            this.reconnectThread = reconnectThread;
            reconnectThread.IsBackground = true;
            reconnectThread.SetApartmentState(ApartmentState.STA);
            reconnectThread.Name = "reconnectStep " + this.platformName;
            reconnectThread.Start();
        }

        /// <summary>
        /// Monitoring platforms keep their bus DAQ variables unresolved. For other types, the ID,
        /// SERVICE, DATA1 and DATA2 variable lists are resolved in that order. The first failure is
        /// logged, which sets errorState, and is rethrown wrapped, so callers abort.
        /// </summary>
        public void tryResolveBusDAQVariables(DSCCANMMBusDaqConfig busDaqCfg)
        {
            try
            {
                switch (this.platformType)
                {
                    case PlatformInfoType.CanMonitoring:
                        break; // will be ignored as scalar
                    case PlatformInfoType.LinMonitoring:
                        break; // will be ignored as scalar
                    case PlatformInfoType.FlexRayMonitoring:
                        break; // will be ignored as scalar
                    default:
                        foreach (DSCVariableConfig varConfig in busDaqCfg.VarConfigForID)
                        {
                            this.tryResolveScalarVariable(varConfig);
                        }
                        foreach (DSCVariableConfig varConfig in busDaqCfg.VarConfigForSERVICE)
                        {
                            this.tryResolveScalarVariable(varConfig);
                        }
                        foreach (DSCVariableConfig varConfig in busDaqCfg.VarConfigForDATA1)
                        {
                            this.tryResolveScalarVariable(varConfig);
                        }
                        foreach (DSCVariableConfig varConfig in busDaqCfg.VarConfigForDATA2)
                        {
                            this.tryResolveScalarVariable(varConfig);
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                this.logError(ex.Message, 9);

                throw new Exception("tryResolveBusDAQVariables >> " + ex.Message, ex);
            }
        }


        /// <summary>
        /// Skips a null config or one without a path. The config is passed by reference so the
        /// helper can fill in its address data; a false result is turned into an exception, logged
        /// and rethrown.
        /// </summary>
        private void tryResolveScalarVariable(DSCVariableConfig variableConfig)
        {
            if (variableConfig == null || variableConfig.VariablePath == null)
                return;

            try
            {
                if (!this.platformObjectAccessHelper.ResolveScalarVariable(ref variableConfig))
                {
                    throw new Exception("ResolveScalarVariable for " + this.platformName + " " + variableConfig.VariablePath + " failed.");
                }
            }
            catch (Exception ex)
            {
                this.logError(ex.Message, 10);

                throw new Exception("tryResolveScalarVariable >> " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Consulted by DAQEnabled and by every worker cycle; a true result makes DAQEnabled false
        /// and ends the worker thread with threadError set.
        /// </summary>
        private bool applNotRunning()
        {
            bool ret = true;
            try
            {
                this.tryEnter(myLock);

                // dummy, temporarily disabled
                ret = false;
            }
            catch (Exception ex)
            {
                this.logError("applNotRunning Exception " + ex.Message, 11);
            }
            finally
            {
                System.Threading.Monitor.Exit(myLock);
            }

            return ret;
        }
        
        /// <summary>
        /// Decides and enforces the polling state. With DAQ enabled, it either confirms the running
        /// worker or makes one connect attempt and reports !errorState. Otherwise it releases the
        /// hardware, clears the loop and thread-error flags and returns false. Example: after the
        /// worker exited with threadError, the first call takes the stop branch and returns false,
        /// and a later call can reconnect. Every caller holds the lock; exceptions are logged and
        /// rethrown.
        /// </summary>
        private bool CheckAndStartPolling()
        {
            try
            {
                if (this.DAQEnabled)
                {
                    if (this.IsPolling)
                        return true; // ok we are running
                    else
                    {
                        // restart pooling:
                        this.connectAndStartPolling();
                        return !this.errorState; // ok if errorState == false
                    }
                }
                else
                {
                    this.StopPolling();
                    return false;
                }

            }
            catch (Exception ex)
            {
                this.logError("checkPolling Exception: " + ex.Message, 12);
                throw new Exception("checkPolling >> " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Mirrors threadLoop, which is set just before the worker starts, so it can be true while
        /// the worker is still starting up.
        /// </summary>
        private bool IsPolling
        {
            get { return this.threadLoop; }
        }

        /// <summary>
        /// Requires no error flags, a connected platform and a running application. getConnected
        /// queries the helper again on every evaluation.
        /// </summary>
        private bool DAQEnabled
        {
            get
            {
                return !this.errorState &&
                    !this.threadError &&
                    this.platformObjectAccessHelper.getConnected() &&
                    !this.applNotRunning();
            }
        }

        /// <summary>
        /// cleanup runs before the flags are cleared; the worker sees threadLoop false at its next
        /// check and exits.
        /// </summary>
        private void StopPolling()
        {
            this.cleanup();
            this.threadLoop = false;
            this.threadError = false;
        }

        
        /// <summary>
        /// Refuses a capture that is already prepared or active. Otherwise it prepares the capture
        /// with the config's ID, SERVICE, DATA1 and DATA2 address arrays and the matching
        /// monitoring data buffer, then starts it. Any failure stops the capture if it became
        /// active, logs the error (setting errorState) and returns false.
        /// </summary>
        private bool prepareAndStartCANMMCapture(DSCBusDAQResult busDaqResult)
        {
            bool ret = false;
            try
            {
                this.logToMFile("prepareAndStartCapture", 3);

                bool isPrepared = 1==this.realtimeSystemAccess.isPreparedCANorLINCapture(busDaqResult.BoardName, busDaqResult.HostService);
                bool isActive = 1==this.realtimeSystemAccess.isActiveCANorLINCapture(busDaqResult.BoardName, busDaqResult.HostService);

                if (isPrepared == true)
                    throw new Exception("Capture already prepared.");
                if (isActive == true)
                    throw new Exception("Capture already active.");

                // The buffer comes from the busDaqResults entry for the same board and host
                // service, so the worker later fetches into that same object.
                DSCBusDAQResult localBusDaqResult = this.busDaqResults.Find(busDaqResult.BoardName, busDaqResult.HostService);

                //
                // choose between BusMonitoringData or BusMonitoringData2:
                //
                IBusMonitoringData[] busMonitoringData = new IBusMonitoringData[1];
                busMonitoringData[0] = localBusDaqResult.BusDaqMessages.BusMonitoringData;

                // the same for all nodes
                if (1 == this.realtimeSystemAccess.prepareCANorLINBusCapture(busDaqResult.BoardName, busDaqResult.HostService,
                    busMonitoringData,
                    busDaqResult.BusDAQConfig.getIDAddrInfoArray(),
                    busDaqResult.BusDAQConfig.getSERVICEAddrInfoArray(),
                    busDaqResult.BusDAQConfig.getDATA1AddrInfoArray(),
                    busDaqResult.BusDAQConfig.getDATA2AddrInfoArray()))
                {
                    if (1 == this.realtimeSystemAccess.startCANorLINBusCapture(busDaqResult.BoardName, busDaqResult.HostService, busMonitoringData))
                        ret = true;
                    else
                        throw new Exception("Start CANMMCapture failed.");
                }
                else
                    throw new Exception("Prepare CANMMCapture failed.");
            }
            catch (Exception ex)
            {
                if ((this.realtimeSystemAccess != null) &&
                    (1 == this.realtimeSystemAccess.isActiveCANorLINCapture(
                                       busDaqResult.BoardName,
                                       busDaqResult.HostService)))
                    this.realtimeSystemAccess.stopCANorLINCapture(busDaqResult.BoardName, busDaqResult.HostService);

                // extend message:
                this.logError("prepareAndStartCapture Exception: " + ex.Message, 13);
            }

            return ret;
        }

        /// <summary>
        /// The public entry point for CheckAndStartPolling under the lock; an exception becomes
        /// false and is logged.
        /// </summary>
        public bool TryStartPolling()
        {
            bool ret = false;
            try
            {
                this.tryEnter(myLock);

                ret = this.CheckAndStartPolling();
            }
            catch (Exception ex)
            {
                this.logError("TryStartPolling Exception: " + ex.Message, 42);
            }
            finally
            {
                System.Threading.Monitor.Exit(myLock);
            }

            return ret;
        }

        /// <summary>
        /// Changes a registered client's CycleMS under the lock. The worker picks it up at its next
        /// cycle, where the smallest value across all configs sets the period. An unknown client
        /// returns false.
        /// </summary>
        public bool ConfigureCycle(IBusDAQReceiver client, int cycleMS)
        {
            bool ret = false;
            try
            {
                this.tryEnter(myLock);

                if (this.dictBusDaqConfigs.ContainsKey(client))
                {
                    DSCCANMMBusDaqConfig busCfg = this.dictBusDaqConfigs[client];
                    busCfg.CycleMS = cycleMS;

                    // if I wouldn't set ret = true my ReconfigureCycle method would always return false!!!!!!!!!!
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                this.logError("ConfigureCycle Exception: " + ex.Message, 14);
            }
            finally
            {
                System.Threading.Monitor.Exit(myLock);
            }

            return ret;
        }

        /// <summary>
        /// Registers a bus DAQ client and returns the first data-access object created for its
        /// config, or null. A duplicate client makes Add throw, so the exception is logged and null
        /// comes back. When polling can run, the config's variables are resolved and its captures
        /// are started at once; a failed start removes the client again.
        /// </summary>
        public IBusDAQRawDataAccess addBusDAQWatcher(IBusDAQReceiver client, DSCCANMMBusDaqConfig busDaqCfg)
        {
            List<IBusDAQRawDataAccess> busDaqs = null;
            try
            {
                this.logToMFile("addBusDAQWatcher", 4);

                this.tryEnter(myLock);

                this.logToMFile("addBusDAQWatcher LOCK Enter", 4);

                // Measured before Add, so flushToStart runs only when this is the first bus DAQ
                // client.
                bool dictionaryWasEmpty = (this.dictBusDaqConfigs.Count == 0);

                // always save:
                this.dictBusDaqConfigs.Add(client, busDaqCfg);

                // check WatchTimer & start it:
                if (this.CheckAndStartPolling())
                {
                    // resolve all configured busdaq variables:
                    this.tryResolveBusDAQVariables(busDaqCfg);

                    // update envelopes:
                    busDaqs = this.busDaqResults.Add(busDaqCfg, this.platformType, this.busDaqEvents);
                    this.logCaptures("addBusDAQWatcher()");

                    // Each capture entry for this config's boards and host service that is not yet
                    // active is started if it is only prepared, or prepared and started if it is
                    // neither. A failure removes the client and makes the method return null.
                    foreach (DSCBusDAQResult busDaqResult in busDaqResults.Find(busDaqCfg.BoardNames, busDaqCfg.HostServiceId))
                    {
                        if (this.realtimeSystemAccess.isActiveCANorLINCapture(busDaqResult.BoardName, busDaqResult.HostService) == 0)
                        {
                            if (1 == this.realtimeSystemAccess.isPreparedCANorLINCapture(busDaqResult.BoardName, busDaqResult.HostService))
                            {
                                // start it:
                                IBusMonitoringData[] busMonitoringData = new IBusMonitoringData[1];
                                busMonitoringData[0] = busDaqResult.BusDaqMessages.BusMonitoringData;
                                if (this.realtimeSystemAccess.startCANorLINBusCapture(busDaqResult.BoardName, busDaqResult.HostService, busMonitoringData) == 0)
                                {
                                    busDaqs = null;
                                    logError("startCANorLINBusCapture failed.", 15);
                                    this.dictBusDaqConfigs.Remove(client);
                                }
                            }
                            else
                                // prepare and start:
                                if (!this.prepareAndStartCANMMCapture(busDaqResult))
                                {
                                    busDaqs = null;
                                    logError("!prepareAndStartCANMMCapture.", 16);
                                    this.dictBusDaqConfigs.Remove(client);
                                }
                        }
                    }

                    // flush Configs only if dictionary was empty before
                    if (dictionaryWasEmpty)
                        realtimeSystemAccess.flushToStart();
                }
                else
                {
                    // Without a connection, the capture entries are still created so the client
                    // gets a data-access object now; connectAndStartPolling rebuilds the list from
                    // the configs when it connects later.
                    busDaqs = this.busDaqResults.Add(busDaqCfg, this.platformType, this.busDaqEvents);

                    this.logCaptures("addBusDAQWatcher()");

                    this.logInfo("addBusDAQWatcher:checkPolling returned FALSE.");
                }
            }
            catch (Exception ex)
            {
                this.logError("addBusDAQWatcher Exception: " + ex.Message, 17);
            }
            finally
            {
                this.logToMFile("addBusDAQWatcher Lock Leave", 4);

                System.Threading.Monitor.Exit(myLock);
            }

            // Only the first data-access object is handed back, even when the list holds several.
            if (busDaqs != null && busDaqs.Count > 0)
                return busDaqs[0];
            else
                return null;
        }

        /// <summary>
        /// Counts board and host-service pairs across all configs. Example: configs with boards A
        /// and B on service 3, and board A on service 3, give 2 for (A, 3) and 1 for (B, 3).
        /// </summary>
        private int numConfigsForBoardAndHostService(string boardName, int hostServiceId)
        {
            int ret = 0;
            try
            {
                this.tryEnter(myLock);

                foreach (DSCCANMMBusDaqConfig cfg in this.dictBusDaqConfigs.Values)
                {
                    foreach (string currBoardName in cfg.BoardNames)
                    {
                        if (
                                (cfg.HostServiceId == hostServiceId) &&
                                (currBoardName == boardName)
                            )
                            ret++;
                    }
                }
            }
            catch (Exception ex)
            {
                this.logError("numConfigsForBoardAndHostService Exception: " + ex.Message, 18);
            }
            finally
            {
                System.Threading.Monitor.Exit(myLock);
            }

            return ret;
        }

        /// <summary>
        /// Removes a client and releases its captures once no other config needs them. An unknown
        /// client makes the dictionary indexer throw, which is logged, and false is returned;
        /// otherwise the result is true.
        /// </summary>
        public bool remBusDAQWatcher(IBusDAQReceiver client)
        {
            bool ret = false;
            try
            {
                this.logToMFile("remBusDAQWatcher", 5);

                this.tryEnter(myLock);

                this.logToMFile("remBusDAQWatcher Lock Enter", 5);

                DSCCANMMBusDaqConfig busDaqcfg = this.dictBusDaqConfigs[client];

                // update
                ret = this.dictBusDaqConfigs.Remove(client);
                ret = true;

                foreach (string currBoardName in busDaqcfg.BoardNames)
                {
                    // The count is taken after the removal, so 0 means no remaining client uses
                    // this board and host service; only then are its capture entry and hardware
                    // capture dropped.
                    int num = this.numConfigsForBoardAndHostService(currBoardName, busDaqcfg.HostServiceId);
                    if (num == 0)
                    {
                        this.busDaqResults.Remove(currBoardName, busDaqcfg.HostServiceId);

                        // stop capturing:
                        if (this.realtimeSystemAccess != null &&
                            1 == this.realtimeSystemAccess.isActiveCANorLINCapture(currBoardName, busDaqcfg.HostServiceId))
                        {
                            if (0 == this.realtimeSystemAccess.stopCANorLINCapture(currBoardName, busDaqcfg.HostServiceId))
                                logError("remBusDAQWatcher::stopCANorLINCapture failed.", 19);
                        }
                    }
                }

                this.logCaptures("remBusDAQWatcher()");
            }
            catch (Exception ex)
            {
                this.logError("remBusDAQWatcher Exception: " + ex.Message, 20);
            }
            finally
            {
                this.logToMFile("remBusDAQWatcher Lock Leave", 5);

                System.Threading.Monitor.Exit(myLock);
            }

            return ret;
        }

        /// <summary>
        /// Registers a CAN-status client and fills its status config with the current connection
        /// details. A duplicate client throws in Add, which is logged, and false is returned.
        /// </summary>
        public bool addDSCanStatusWatcher(IDSCanStatusReceiver client, DSCCanStatusConfig statusConfig)
        {
            bool ret = false;
            try
            {
                this.logToMFile("addDSCanStatusWatcher", 14);

                // initialize the online status first:
                this.platformObjectAccessHelper.getConnected();

                this.tryEnter(myLock);

                this.logToMFile("addDSCanStatusWatcher Lock Enter", 14);

                // check WatchTimer & start it:
                this.CheckAndStartPolling();

                // The client is added after the polling attempt, so a connect triggered here
                // notifies only the status clients that were already registered; this one is
                // filled in below instead.
                this.canStatusConfigsDict.Add(client, statusConfig);
                ret = true;

                // never start polling but return IsOffline if not connected:
                
                if (this.realtimeSystemAccess != null)
                {
                    // With an access object, the online details are taken from it through a cast
                    // to DSCPCSystemAccess, the class created by the monitoring setups.
                    statusConfig.Online = true;
                    this.platformObjectAccessHelper.getVendorName(ref statusConfig.VendorName);
                    this.platformObjectAccessHelper.getInterfaceName(ref statusConfig.InterfaceName);

                    statusConfig.UsedBaudrate = (this.realtimeSystemAccess as DSCPCSystemAccess).getUsedBaudrate();
                    statusConfig.UsedCanTypeName = (this.realtimeSystemAccess as DSCPCSystemAccess).getUsedAdapterTypeName();
                    statusConfig.UsedHWSerialNumber = (this.realtimeSystemAccess as DSCPCSystemAccess).getUsedHwSerialNumber();
                    statusConfig.UsedControllerIndex = (this.realtimeSystemAccess as DSCPCSystemAccess).getUsedControllerIndex();
                        
                }
                else
                {
                    // Without a connection the status is reported offline, with empty or zero
                    // fields.
                    statusConfig.VendorName = "";
                    statusConfig.InterfaceName = "";
                    statusConfig.Online = false;
                    statusConfig.UsedBaudrate = 0;
                    statusConfig.UsedCanTypeName = "";
                    statusConfig.UsedHWSerialNumber = 0;
                    statusConfig.UsedControllerIndex = 0;
                }
            }
            catch (Exception ex)
            {
                this.logError("addDSCanStatusWatcher Exception: " + ex.Message, 21);
            }
            finally
            {
                this.logToMFile("addDSCanStatusWatcher Lock Leave", 14);

                System.Threading.Monitor.Exit(myLock);
            }

            return ret;
        }

        /// <summary>
        /// Returns true whether or not the client was registered; it returns false only when an
        /// exception occurs.
        /// </summary>
        public bool remDSCanStatusWatcher(IDSCanStatusReceiver client)
        {
            bool ret = false;
            try
            {
                this.logToMFile("remDSCanStatusWatcher", 15);

                this.tryEnter(myLock);

                this.logToMFile("remDSCanStatusWatcher LOCK Enter", 15);

                ret = this.canStatusConfigsDict.Remove(client);
                ret = true;
            }
            catch (Exception ex)
            {
                this.logError("remDSCanStatusWatcher Exception: " + ex.Message, 22);
            }
            finally
            {
                this.logToMFile("remDSCanStatusWatcher Lock Leave", 15);

                System.Threading.Monitor.Exit(myLock);
            }

            return ret;
        }

        /// <summary>
        /// Registers a value-change client. When access is available, the variable is resolved and
        /// read at once and flagged so the worker posts it on its next cycle.
        /// </summary>
        public bool addVariableWatcher(IValueChangedReceiver client, DSCValueAccessConfig valueAccessConfig)
        {
            bool ret = false;
            try
            {
                this.logToMFile("addVariableWatcher", 6);

                this.tryEnter(myLock);

                // Access is checked before the client is added, so a connect triggered here
                // resolves only the already-registered variables; this one is resolved below.
                bool free2access = this.readWriteAccessAllowed();

                this.logToMFile("addVariableWatcher Lock Enter", 6);

                this.dictValueChangedConfigs.Add(client, valueAccessConfig);
                ret = true;

                // A failed resolution or read is logged and sets errorState, but the client stays
                // registered and true is still returned.
                if (free2access)
                {
                    this.tryResolveScalarVariable(valueAccessConfig.VarConfig);

                    if (!this.readValueFromPlatform(valueAccessConfig))
                        throw new Exception("addVariableWatcher>>readValueFromPlatform failed.");
                    valueAccessConfig.FirstNotificationFlag = true;
                }
            }
            catch (Exception ex)
            {
                this.logError("addVariableWatcher Exception: " + ex.Message, 23);
            }
            finally
            {
                this.logToMFile("addVariableWatcher Lock Leave", 6);

                System.Threading.Monitor.Exit(myLock);
            }

            return ret;
        }

        public bool remVariableWatcher(IValueChangedReceiver client)
        {
            bool ret = false;
            try
            {
                this.logToMFile("remVariableWatcher", 7);

                this.tryEnter(myLock);

                this.logToMFile("remVariableWatcher LOCK Enter", 7);

                ret = this.dictValueChangedConfigs.Remove(client);
                ret = true;
            }
            catch (Exception ex)
            {
                this.logError("remVariableWatcher Exception: " + ex.Message, 24);
            }
            finally
            {
                this.logToMFile("remVariableWatcher Lock Leave", 7);

                System.Threading.Monitor.Exit(myLock);
            }

            return ret;
        }


        /// <summary>
        /// Grants access when polling runs or can be started now, or when reads and writes are
        /// emulated. Calling it can connect, or stop polling, as a side effect.
        /// </summary>
        private bool readWriteAccessAllowed()
        {
            bool free2access = this.CheckAndStartPolling();

            free2access |= this.readWriteAccessEmulated;

            return free2access;
        }


        /// <summary>
        /// Queues a write: the worker performs it on its next cycle through
        /// writeValueToPlatformCore and clears WriteRequest once the platform accepts it. Returns
        /// false when access is denied or the client is unknown.
        /// </summary>
        public bool writeValueToBuffer(IValueChangedReceiver client, Object value)
        {
            bool ret = false;
            try
            {
                this.logToMFile("writeValueToBuffer", 8);

                this.tryEnter(myLock);

                bool free2access = this.readWriteAccessAllowed();

                this.logToMFile("writeValueToBuffer LOCK Enter", 8);

                if (free2access)
                {
                    DSCValueAccessConfig valueChangedConfig = null;
                    if (this.dictValueChangedConfigs.TryGetValue(client, out valueChangedConfig))
                    {
                        if (valueChangedConfig != null)
                        {
                            valueChangedConfig.WriteRequest = true;
                            valueChangedConfig.ValueToWrite = value;
                            ret = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.logError("writeValueToBuffer Exception: " + ex.Message, 25);
                ret = false;
            }
            finally
            {
                this.logToMFile("writeValueToBuffer Lock Leave", 8);

                System.Threading.Monitor.Exit(myLock);
            }

            return ret;
        }


        /// <summary>
        /// Returns the last value the worker read, but only when that read marked it valid;
        /// otherwise value is left untouched and false is returned.
        /// </summary>
        public bool readValueFromBuffer(IValueChangedReceiver client, ref Object value)
        {
            bool ret = false;
            try
            {
                this.logToMFile("readValueFromBuffer", 9);

                this.tryEnter(myLock);

                bool free2access = this.readWriteAccessAllowed();

                this.logToMFile("readValueFromBuffer LOCK Enter", 9);

                if (free2access)
                {
                    DSCValueAccessConfig valueChangedConfig = null;
                    if (this.dictValueChangedConfigs.TryGetValue(client, out valueChangedConfig))
                    {
                        if (valueChangedConfig != null)
                            if (valueChangedConfig.CurrentValueValid)
                            {
                                value = valueChangedConfig.CurrentValue;
                                ret = true;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                this.logError("readValueFromBuffer Exception: " + ex.Message, 26);
                ret = false;
            }
            finally
            {
                this.logToMFile("readValueFromBuffer Lock Leave", 9);

                System.Threading.Monitor.Exit(myLock);
            }

            return ret;
        }

        /// <summary>
        /// A synchronous write for a config, done under the lock and only when access is allowed.
        /// It bypasses the buffer that the worker drains.
        /// </summary>
        public bool writeValueToPlatform(DSCValueAccessConfig valueAccessConfig)
        {
            bool ret = false;
            try
            {
                this.logToMFile("writeValueToPlatform", 10);

                this.tryEnter(myLock);

                bool free2access = this.readWriteAccessAllowed();

                this.logToMFile("writeValueToPlatform LOCK Enter", 10);

                if (free2access)
                    ret = writeValueToPlatformCore(valueAccessConfig);
            }
            catch (Exception ex)
            {
                this.logError("writeValueToPlatform Exception: " + ex.Message, 27);
            }
            finally
            {
                this.logToMFile("writeValueToPlatform Lock Leave", 10);

                System.Threading.Monitor.Exit(myLock);
            }

            return ret;
        }


        /// <summary>
        /// A synchronous read for a config, done under the lock and only when access is allowed;
        /// the result lands in the config's CurrentValue and CurrentValueValid.
        /// </summary>
        public bool readValueFromPlatform(DSCValueAccessConfig valueAccessConfig)
        {
            bool ret = false;
            try
            {
                this.logToMFile("readValueFromPlatform", 11);

                this.tryEnter(myLock);

                bool free2access = this.readWriteAccessAllowed();

                this.logToMFile("readValueFromPlatform LOCK Enter", 11);

                if (free2access)
                    ret = readValueFromPlatformCore(valueAccessConfig);
            }
            catch (Exception ex)
            {
                this.logError("readValueFromPlatform Exception: " + ex.Message, 28);
            }
            finally
            {
                this.logToMFile("readValueFromPlatform Lock Leave", 11);

                System.Threading.Monitor.Exit(myLock);
            }

            return ret;
        }


        /// <summary>
        /// Used by the reconnect thread to decide whether posting a reconnect attempt is
        /// worthwhile. There is no catch here, so an exception reaches the caller.
        /// </summary>
        public bool hasClients()
        {
            bool ret = false;
            try
            {
                this.tryEnter(myLock);

                ret = ((this.busDaqConfigsDict.Count > 0) || (this.valueChangedConfigsDict.Count > 0) || (this.canStatusConfigsDict.Count > 0));
            }
            finally
            {
                System.Threading.Monitor.Exit(myLock);
            }

            return ret;
        }


        /// <summary>
        /// Emulated access reports success without touching the config, so WriteRequest stays set.
        /// Otherwise the value is copied into CurrentValue before writeByAddr is called with the
        /// variable's address info, and WriteRequest is cleared only when the call returns 1.
        /// </summary>
        private bool writeValueToPlatformCore(DSCValueAccessConfig valueAccessConfig)
        {
            bool ret = false;
            int writeByAddrResult = 0;
            try
            {
                if (this.readWriteAccessEmulated)
                {
                    // emulated:
                    ret = true;
                }
                else
                {
                    // reset CurrentValue:
                    valueAccessConfig.CurrentValue = valueAccessConfig.ValueToWrite;

                    writeByAddrResult = this.realtimeSystemAccess.writeByAddr(valueAccessConfig.VarConfig.AddrInfo);

                    if (1 == writeByAddrResult)
                    {
                        // we are done:
                        valueAccessConfig.WriteRequest = false;
                        ret = true;
                    }
                }
            }
            catch (Exception ex)
            {
                this.logError("writeValueToPlatformCore Exception: " + ex.Message, 29);
            }

            return ret;
        }

        /// <summary>
        /// Backs up the previous value when it was valid, then marks the value invalid and reads it
        /// by address. It is marked valid again only when readByAddr returns 1; in emulation it is
        /// simply marked valid.
        /// </summary>
        private bool readValueFromPlatformCore(DSCValueAccessConfig valueAccessConfig)
        {
            bool ret = false;
            try
            {
                valueAccessConfig.backupIfCurrentValueValid();

                if (this.readWriteAccessEmulated)
                {
                    // emulated:
                    valueAccessConfig.CurrentValueValid = true;
                    ret = true;
                }
                else
                {
                    // get value:
                    valueAccessConfig.CurrentValueValid = false;

                    IVariableAddrInfo addrInfo = valueAccessConfig.VarConfig.AddrInfo;
                    int readByAddrResult = this.realtimeSystemAccess.readByAddr(ref addrInfo);

                    if (1 == readByAddrResult)
                    {
                        valueAccessConfig.CurrentValueValid = true;
                        ret = true;
                    }
                }
            }
            catch (Exception ex)
            {
                this.logError("readValueFromPlatformCore Exception: " + ex.Message, 30);
            }

            return ret;
        }

        /// <summary>
        /// Builds a timing diagnostic line from the correlation's offset and slope, writing NaN for
        /// an undefined value. Example: a target time 25,000 above the estimate yields delta=2500,
        /// and a latency of 25,000 ticks is 2.5 ms, which the int cast truncates to 2.
        /// </summary>
        private void enqueueDebugOut(string mess, long hostTime, long targetTime, long latency)
        {
            // generate message:
            string deltaMess = "[TIME] " + mess;
            if (!Double.IsNaN(this.timeCorr.Offset))
                deltaMess += " offset=" + this.timeCorr.Offset;
            else
                deltaMess += " offset=NaN";
            if (!Double.IsNaN(this.timeCorr.Slope))
                deltaMess += " slope=" + this.timeCorr.Slope;
            else
                deltaMess += " slope=NaN";
            long yEstimated = 0;
            if (this.timeCorr.estimateYFromX(hostTime, out yEstimated))
            {
                int delta = (int)((targetTime - yEstimated) / 10);
                deltaMess += " delta=" + delta + "[µs]";
            }
            else
                deltaMess += " estimate failed";

            if (latency > 0)
            {
                int lat = (int)(TimeSpan.FromTicks(latency).TotalSeconds * 1000.0);
                deltaMess += " latency=" + lat + " [ms]";
            }

            logInfo(deltaMess);
        }

        /// <summary>
        /// Feeds one host and target time pair into the correlation and updates every capture's
        /// hardware-minus-host offset. Only the correlation call and these updates run under the
        /// lock here.
        /// </summary>
        private void enqueueTimestamps(long ht, long tt, long latency, DSCBusDAQResults localbusDaqResults)
        {
            try
            {
                this.tryEnter(myLock);

                // correlate:
                this.timeCorr.enqueueTimeStampPair(ht, tt, latency);

                // update all Busses:
                foreach (DSCBusDAQResult busDaqResult in localbusDaqResults)
                {
                    string clearHint = "";

                    // Example: with a last target time of 5,000 and a new one of 1,200, the target
                    // clock went back, so the sync flag and the correlation data are reset; a last
                    // time of -1 disables the check.
                    bool backwardJump = (busDaqResult.BusDaqMessages.LastTargetTime >= 0 && tt < busDaqResult.BusDaqMessages.LastTargetTime);

                    if (backwardJump)
                        logInfo("enqueueTimestamps: current target time < last target time.");

                    // did the simulation start again?
                    if (backwardJump)
                    {
                        // reset
                        busDaqResult.BusDaqMessages.LastTargetTime = -1;
                        busDaqResult.BusDaqMessages.AppTimeMinusHWTimeSync = false;
                        this.timeCorr.clearData();
                        clearHint = " <clear data> ";
                    }
                    busDaqResult.BusDaqMessages.LastTargetTime = tt;

                    // HwTimeMinusHostTime_PerfT holds the current target-minus-host offset; the
                    // worker adds the application-to-hardware offset to it.
                    busDaqResult.BusDaqMessages.HwTimeMinusHostTime_PerfT = tt - ht;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(myLock);
            }
        }

        // be sure we are not locked:
        private void timeStep()
        {
            // The worker loop started by connectAndStartPolling. Each cycle it checks the stop and
            // connection flags without the lock, then, under the lock, correlates time, fetches
            // and distributes bus messages, and performs pending writes and value polls;
            // afterwards it sleeps for the rest of the cycle. Any failure ends the thread with
            // threadError set.
            try
            {
                this.logToMFile("timeStep Initial", 12);

                // A single-element array reused for every capture; its element is replaced for
                // each capture in each cycle.
                IBusMonitoringData[] busMonitoringData = new IBusMonitoringData[1];

                // BusDAQ non-common Events:
                Dictionary<IBusDAQReceiver, List<IBusDAQRawDataAccess>> busDaqList = new Dictionary<IBusDAQReceiver, List<IBusDAQRawDataAccess>>();

                CPrecisionTimer highResTimer = new CPrecisionTimer();

                while (true)
                {
                    // sync with cycleTimeMS
                    int loopBegin = Environment.TickCount;

                    // nonserialize part:
                    RuntimeHelpers.PrepareConstrainedRegions();

                    this.logToMFile("timeStep", 12);

                    this.logToMFile("timeStep LOCK Enter", 12);

                    // Checked before taking the lock, so a stop requested while the previous cycle
                    // slept ends the thread without waiting for the lock.
                    if (!this.threadLoop)
                    {
                        this.logToMFile("timeStep RETURN1", 12);

                        // exit the thread
                        return;
                    }

                    // System availabe?
                    if (!this.platformObjectAccessHelper.getConnected())
                    {
                        // These checks before the lock end the thread with threadError set, which
                        // makes the next CheckAndStartPolling stop polling and clear the flag.
                        this.logInfo("timeStep: System " + this.platformName + " not connected.");
                        this.threadError = true;
                        // exit the thread
                        return; // while
                    }

                    // check if an application is running
                    if (this.applNotRunning())
                    {
                        this.logInfo("timeStep: Application not running.");
                        this.threadError = true;
                        // exit the thread
                        return; // while
                    }

                    // check again:
                    if (this.platformObjectAccessHelper.ToolOnline == false)
                    {
                        this.logInfo("timeStep: Platform Access not allowed.");
                        this.threadError = true;
                        // exit the thread
                        return; // while
                    }

                    // serialize part:
                    try
                    {
                        // Everything from here to the finally runs under the lock; the finally
                        // releases it on every return as well.
                        this.tryEnter(myLock);

                        // stopped while waiting for the lock:
                        if (!this.threadLoop)
                            return;

                        // Example: configs with CycleMS values of 50 and 20, both inside the
                        // allowed range, give a 20 ms period; with no configs the period stays at
                        // MaxCycleMS.
                        this.cycleTimeMS = DSCCANMMBusDaqConfig.MaxCycleMS;
                        foreach (KeyValuePair<IBusDAQReceiver, DSCCANMMBusDaqConfig> pair in this.busDaqConfigsDict)
                        {
                            this.cycleTimeMS = Math.Min(this.cycleTimeMS, pair.Value.CycleMS);
                        }

                        // limit cycleTime to:
                        this.cycleTimeMS = Math.Max(this.cycleTimeMS, DSCCANMMBusDaqConfig.MinCycleMS);
                        this.cycleTimeMS = Math.Min(this.cycleTimeMS, DSCCANMMBusDaqConfig.MaxCycleMS);

                        long hostTimeTicks = 0;
                        long targetTimeTicks = 0;
                        long latency = 0;
                        // correlation:
                        if (this.timeCorr.Count() == 0 || (this.timeCorr.SecondsSinceLastEnqueue > 0.999))
                        {
                            // A new time pair is taken in the first cycle after the correlation
                            // data was cleared, and after that at most about once per second.
                            if (this.realtimeSystemAccess.getHostAndTargetTime(ref hostTimeTicks, ref targetTimeTicks, ref latency))
                            {
                                this.enqueueTimestamps(hostTimeTicks, targetTimeTicks, latency, this.busDaqResults);
                            }
                        }

                        // no locking outside the timeCorr.enqueueTimeStampPair, because other 
                        // timestamps will be handled in parallel by this.watchTimer_Tick

                        // check initial application time:
                        if (this.busDaqEvents.OnlineStartTimestamp.PerfT > -1)
                        {
                            // Bus data is fetched and distributed only after an online-start
                            // timestamp has been recorded.
                            busDaqList.Clear();

                            foreach (DSCBusDAQResult busDaqResult in this.busDaqResults)
                            {
                                DSCBusDAQMessages busDaqMessages = busDaqResult.BusDaqMessages;

                                busMonitoringData[0] = busDaqMessages.BusMonitoringData;

                                // set some back reference to this:
                                busDaqMessages.PlatformTypeDescription = this.platformName + " [" + this.platformType.ToString() + "]";

                                // adjust BusMon data:
                                busDaqMessages.CapturePoint_PerfT = highResTimer.NowHighResTicks();
                                // The maximum transport delay is one cycle: a 20 ms period gives
                                // 0.02 s, converted to PerfT ticks.
                                busDaqMessages.TransportDelayMax_PerfT = busDaqMessages.I64FromTSec(cycleTimeMS / 1000.0);

                                if (1 == this.realtimeSystemAccess.isActiveCANorLINCapture(busDaqResult.BoardName, busDaqResult.HostService))
                                {
                                    this.logToMFile("timeStep getCANorLINCapture", 12);

                                    // A failed fetch from an active capture ends the thread.
                                    if (this.realtimeSystemAccess.getCANorLINCapture(busDaqResult.BoardName, busDaqResult.HostService, busMonitoringData) == 0)
                                    {
                                        this.logError("timeStep: getCANorLINCapture failed.", 34);
                                        this.threadError = true;
                                        // exit the thread
                                        return; // while
                                    }

                                    // start with AH
                                    if (!busDaqMessages.AppTimeMinusHWTimeSync && this.timeCorr.Count() > 0 && busDaqMessages.BusMonitoringData.MonitoringRingBuffer.Count > 0)
                                    {
                                        // The application-minus-hardware offset is taken once,
                                        // from the first sample after time correlation exists and
                                        // messages have arrived. A NaN sample leaves the capture
                                        // unsynchronised, so the next cycle tries again.
                                        double tAppMinusTHW = busDaqMessages.BusMonitoringData.TAppMinusTHWSample;

                                        if (!Double.IsNaN(tAppMinusTHW))
                                        {
                                            busDaqResult.BusDaqMessages.LastTApp0 = -1;
                                            busDaqMessages.AppTimeMinusHWTimeSync_PerfT = highResTimer.SecondsToTicks(tAppMinusTHW);
                                            busDaqMessages.AppTimeMinusHWTimeSync = true;

                                            this.logInfo("timeStep set tApp - tHW   to " + highResTimer.TicksToSeconds(busDaqMessages.AppTimeMinusHWTimeSync_PerfT) + " [sec].");
                                            this.logInfo("timeStep     tHW  - tHost is " + highResTimer.TicksToSeconds(busDaqMessages.HwTimeMinusHostTime_PerfT) + " [sec].");
                                            this.logInfo("timeStep     tApp - tHost is " + highResTimer.TicksToSeconds(busDaqMessages.HwTimeMinusHostTime_PerfT + busDaqMessages.AppTimeMinusHWTimeSync_PerfT) + " [sec].");
                                        }
                                    }

                                    if (busDaqMessages.AppTimeMinusHWTimeSync)
                                    {
                                        // Example: tHW minus tHost of 2 s and tApp minus tHW of
                                        // -0.5 s give an application-minus-host offset of 1.5 s.
                                        busDaqMessages.RTSimTimeMinusHostTime_PerfT = busDaqMessages.HwTimeMinusHostTime_PerfT +
                                        busDaqMessages.AppTimeMinusHWTimeSync_PerfT;

                                        if (busDaqMessages.BusMonitoringData.MonitoringRingBuffer.Count > 0)
                                        {
                                            // Example: a previous TApp0 of 12.0 s followed by 0.3
                                            // s means the application clock went back, so the sync
                                            // flag, the last target time and the correlation data
                                            // are reset and a new offset is derived.
                                            double tApp0 = busDaqMessages.BusMonitoringData.TApp0;

                                            // detect backward jump of application clock:
                                            if (busDaqResult.BusDaqMessages.LastTApp0 >= 0 && busDaqResult.BusDaqMessages.LastTApp0 > tApp0)
                                            {
                                                this.logInfo("timeStep AppTime=" + tApp0 + " < " + busDaqResult.BusDaqMessages.LastTApp0);
                                                this.logInfo("timeStep AppTime Backward Step detected, new sync needed.");

                                                busDaqMessages.AppTimeMinusHWTimeSync = false;
                                                busDaqResult.BusDaqMessages.LastTargetTime = -1;
                                                this.timeCorr.clearData();
                                            }
                                            else
                                                busDaqResult.BusDaqMessages.LastTApp0 = tApp0;
                                        }
                                    }

                                    this.logToMFile("timeStep NumBusMessages(node_0)==" + busDaqMessages.NumMessages(), 12);

                                    // Messages are handed out only after sync and while
                                    // notifications are enabled. Each receiver whose config has
                                    // the same host service and lists this board gets its own copy
                                    // of the messages.
                                    if (!this.stopNotification && busDaqMessages.AppTimeMinusHWTimeSync)
                                    {
                                        foreach ( DSCCANMMBusDaqConfig busDaqConfig in this.dictBusDaqConfigs.Values)
                                        {
                                            // A receiver is added with an empty list even when
                                            // none of its boards match, so it is still called
                                            // below with that empty list.
                                            if (!busDaqList.ContainsKey(busDaqConfig.BusDAQReceiver))
                                                busDaqList.Add(busDaqConfig.BusDAQReceiver, new List<IBusDAQRawDataAccess>());

                                            // add new messages:
                                            if (busDaqResult.HostService == busDaqConfig.HostServiceId)
                                            {
                                                // Comment: it's a little overhead to waste a (possible unnecessary) busDaqResult environment copy for
                                                // all BusDaqConfigs, but after thinking about a nicer solution I decided to
                                                // let it like this, because it's hard to kepp count of the remaining receivers
                                                foreach (string currBoardName in busDaqConfig.BoardNames)
                                                {
                                                    if (busDaqResult.BoardName == currBoardName)
                                                        busDaqList[busDaqConfig.BusDAQReceiver].Add(busDaqMessages.Copy());
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // non-CoreLib part:
                            foreach (KeyValuePair<IBusDAQReceiver, List<IBusDAQRawDataAccess>> pair in busDaqList)
                            {
                                this.logToMFile("timeStep NewBusDAQData", 12);
                                // NewBusDAQData runs on this worker thread while the lock is held.
                                pair.Key.NewBusDAQData(pair.Value);
                            }
                            busDaqList.Clear();
                        }

                        // all measured values:
                        foreach (DSCBusDAQResult busDaqResult in this.busDaqResults)
                        {
                            // Monitoring buffers are emptied every cycle, whether or not their
                            // messages were distributed, so the next fetch holds only new
                            // messages.
                            busDaqResult.BusDaqMessages.BusMonitoringData.Clear();
                        }

                        // Pending writes run before this cycle's reads, so a written value is read
                        // back in the same cycle; a failed write ends the thread.
                        foreach (DSCValueAccessConfig valueChangedConfig in this.dictValueChangedConfigs.Values)
                        {
                            if (valueChangedConfig.WriteRequest)
                            {
                                this.logToMFile("timeStep writeValueToPlatformCore", 12);

                                if (!writeValueToPlatformCore(valueChangedConfig))
                                {
                                    this.logError("timeStep: writeValueToPlatformCore failed.", 35);
                                    this.threadError = true;
                                    // exit the thread
                                    return; // while
                                }
                            }
                        }
                        // non-CoreLib part:
                        foreach (DSCValueAccessConfig valueChangedConfig in this.dictValueChangedConfigs.Values)
                        {
                            // Configs whose receiver is a DSCValueChangedReceiver are skipped
                            // here. The others are read every cycle, and a failed read ends the
                            // thread.
                            this.logToMFile("timeStep readValueFromPlatformCore", 12);

                            // this value access might be intended to watch a busDAQVariable
                            // in this case do not handle it again!
                            if (!(valueChangedConfig.ValueChangedReceiver is DSCValueChangedReceiver))
                            {
                                // read 
                                if (!readValueFromPlatformCore(valueChangedConfig))
                                {
                                    this.logError("timeStep: readValueFromPlatformCore failed.", 36);
                                    this.threadError = true;
                                    // exit the thread
                                    return; // while
                                }
                                // notify
                                if (valueChangedConfig.ValueHasChanged() || valueChangedConfig.FirstNotificationFlag)
                                {
                                    // While notifications are stopped, FirstNotificationFlag stays
                                    // set, so the value is still posted once notifications resume.
                                    if (!this.stopNotification)
                                    {
                                        this.logToMFile("timeStep ValueChanged", 12);

                                        // Post queues ValueChanged on the main thread's
                                        // SynchronizationContext, so the receiver runs there
                                        // asynchronously, outside this lock.
                                        this.mainThreadSyncContext.Post(valueChangedConfig.ValueChangedReceiver.ValueChanged, valueChangedConfig.CurrentValue);
                                        valueChangedConfig.FirstNotificationFlag = false;
                                    }
                                }
                            }
                        }
                    } // end of serialize part
                    catch (System.Threading.ThreadAbortException ex)
                    {
                        // ResetAbort cancels the pending abort, so the thread can log the error
                        // and leave through the normal return path.
                        Thread.ResetAbort();

                        this.logError("timeStep Inner ThreadAbortException: " + ex.Message, 37);
                        this.threadError = true;
                        // exit the thread
                        return;
                    }
                    catch (Exception ex)
                    {
                        this.logError("timeStep Inner Exception: " + ex.Message, 38);
                        this.threadError = true;
                        // exit the thread
                        return; // while
                    }
                    finally
                    {
                        this.logToMFile("timeStep LOCK Leave", 12);

                        System.Threading.Monitor.Exit(myLock);
                    }

                    // Example: a 30 ms period with 5 ms of work sleeps 25 ms; with 25 ms of work,
                    // the remaining 5 ms is below the 10 ms minimum of one third of the period, so
                    // the thread sleeps 10 ms.
                    int loopEnd = Environment.TickCount;
                    int delta = 0;
                    // Environment.TickCount can wrap to a negative value; in that case delta stays
                    // 0 rather than becoming negative.
                    if (loopEnd > loopBegin)
                        delta = loopEnd - loopBegin;
                    int minSleepTime = this.cycleTimeMS / 3;
                    int maxSleepTime = this.cycleTimeMS - delta;
                    if (maxSleepTime < minSleepTime)
                        Thread.Sleep(minSleepTime);
                    else
                        Thread.Sleep(maxSleepTime);
                } // end of while loop

            } // end of outer try block
            catch (Exception ex)
            {
                // whole thread catch:
                this.logError("timeStep Outer Exception: " + ex.Message, 39);
                this.threadError = true;
            }

            this.logToMFile("timeStep END", 12);
        }

        /// <summary>
        /// Callback posted by the reconnect thread, so the connect attempt runs on the main thread;
        /// it takes the lock and runs CheckAndStartPolling.
        /// </summary>
        private void Reconnect(Object state)
        {
            bool isLockTaken = false;
            try
            {
                Monitor.Enter(myLock, ref isLockTaken);

                this.CheckAndStartPolling();
            }
            finally
            {
                if (isLockTaken)
                {
                    Monitor.Exit(myLock);
                }
            }
        }

        #endregion

        //#############################################################################

        #region autoReconnectStep

        // be sure we are not locked:
        private void autoReconnectStep()
        {
            this.logToMFile("reconnectStep Initial", 13);

            // Loops while the flag is set and this thread is still the current reconnect thread.
            // Every ten seconds it posts a reconnect attempt if any client is registered.
            while (this.autoReconnectThreadLoop && this.reconnectThread == Thread.CurrentThread)
            {
                RuntimeHelpers.PrepareConstrainedRegions();

                // The attempt is posted instead of run here, so the connect and the threads it
                // starts originate from the main thread's context.
                if (this.hasClients())
                {
                    // connectAndStartPolling must work in MainThread context
                    // To avoid a Invalid Cross Thread Call
                    this.mainThreadSyncContext.Post(Reconnect, new Object());
                }

                try
                {
                    // Taking and releasing the lock with no work in between makes the loop wait
                    // until any current holder, such as the worker, is done.
                    this.logToMFile("reconnectStep", 13);

                    // take the lock:
                    this.tryEnter(myLock);

                    this.logToMFile("reconnectStep LOCK Enter", 13);
                }
                catch (System.Threading.ThreadAbortException ex)
                {
                    this.logError("reconnectStep ThreadAbortException: " + ex.Message, 40);
                    Thread.ResetAbort();
                    // After an abort, the flag is cleared and the loop ends; a later connect
                    // attempt can start a new reconnect thread.
                    this.autoReconnectThreadLoop = false;
                    break;
                }
                catch (Exception ex)
                {
                    this.logError("reconnectStep Exception: " + ex.Message, 41);
                }
                finally
                {
                    this.logToMFile("reconnectStep Lock Leave", 13);

                    System.Threading.Monitor.Exit(myLock);

                    // Sleeping in the finally spaces attempts ten seconds apart even after an
                    // exception; a cleared flag is noticed only after this sleep.
                    Thread.Sleep(10 * 1000);
                }
            } // end of while loop
        }

        #endregion
    }
}
