/*
 * Routes value, bus-DAQ and CAN-status receivers to one DSCPlatformWatcher per platform name,
 * creating a watcher the first time a platform is named and dropping it once it has no clients.
 * Each public call takes myLock to guard four dictionaries: platform to watcher, and each receiver
 * kind to the watcher serving it. Lifecycle and online calls take myDelayLock before myLock, and
 * timestamps are recorded under myTimeStampLock. Online and measurement notifications stamp a time
 * on each real change and then forward start or stop to every watcher. One-shot reads and writes
 * register a temporary receiver, use it, and remove it before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.Common.ValueAccess;
using torneTec.CmnDSValueAccessCore;
using System.Threading;
using System.Runtime.CompilerServices;

using torneTec.InterfaceDefinitions.PlatformManagement;
using torneTec.CmnDSValueAccess.ValueAccessService;

namespace torneTec.CmnDSValueAccess
{
    // Class DSCValueAccess
    public class DSCValueAccess : IScalarValueAccess, IBusDAQAccess, IDSCanStatusAccess, IValueAccessNotifications, INameHelperService
    {
        /// <summary>
        /// Holds one watcher per platform name. setupWatcher fills it; pruning, going offline and
        /// NotifyShutdown empty it.
        /// </summary>
        private readonly Dictionary<string, DSCPlatformWatcher> platformDict = new Dictionary<string, DSCPlatformWatcher>();
        /// <summary>
        /// Maps each registered receiver to the watcher that serves it, so removal and buffer
        /// access need no platform name. Dictionary.Add throws on a receiver that is already
        /// present, so each receiver can be registered only once.
        /// </summary>
        private readonly Dictionary<IValueChangedReceiver, DSCPlatformWatcher> valueChangedReceiversDict = new Dictionary<IValueChangedReceiver, DSCPlatformWatcher>();
        /// <summary>
        /// Bus-DAQ counterpart of valueChangedReceiversDict. TryStartPolling and
        /// ConfigureUpdateRate also use it to find a receiver's watcher.
        /// </summary>
        private readonly Dictionary<IBusDAQReceiver, DSCPlatformWatcher> busDAQReceiversDict = new Dictionary<IBusDAQReceiver, DSCPlatformWatcher>();
        /// <summary>
        /// CAN-status counterpart of valueChangedReceiversDict. Its keys are receivers registered
        /// under a CAN device name.
        /// </summary>
        private readonly Dictionary<IDSCanStatusReceiver, DSCPlatformWatcher> canStatusReceiversDict = new Dictionary<IDSCanStatusReceiver, DSCPlatformWatcher>();

        /// <summary>
        /// NotifyShutdown sets this flag and NotifyStartup clears it. While it is set, the add,
        /// read and write entry points throw before touching any dictionary.
        /// </summary>
        private bool shutdown = false;
        /// <summary>
        /// NotifyOnlineState2 writes this only when the online state actually changes. setupWatcher
        /// hands it to each new watcher, so a platform first named while online learns when online
        /// began.
        /// </summary>
        private IPCTimestamp timeStampToolOnlineStart;
        /// <summary>
        /// Holds the last offline time, or null if the tool has never gone offline. NotifyShutdown
        /// passes it to the remaining watchers.
        /// </summary>
        private IPCTimestamp timeStampToolOnlineStop;
        /// <summary>
        /// Only DelayThreadGlobalPlatformAccessAllowed assigns this, after the watchers have been
        /// told. Comparing it with an incoming flag therefore detects a real transition.
        /// </summary>
        private bool toolOnline;
        private GSMStateEventHandler gsmStateEventHandler;

        /// <summary>
        /// NotifyMeasurementState2 stamps these on a change of measurement state. The start stamp
        /// also goes to newly created watchers.
        /// </summary>
        private IPCTimestamp timeStampToolMeasuresStart;
        private IPCTimestamp timeStampToolMeasuresStop;
        /// <summary>
        /// NotifyMeasurementState2 sets this after forwarding DaqStart or DaqStop. Repeated
        /// notifications with the same flag therefore reach no watcher.
        /// </summary>
        private bool toolMeasures;

        /// <summary>
        /// Guards the dictionaries and flags. Monitor is reentrant, so public methods may call each
        /// other on the same thread while holding it.
        /// </summary>
        private readonly object myLock = new object();
        /// <summary>
        /// Serializes the lifecycle and online-state methods. They take it before myLock, and that
        /// order must be kept to avoid deadlock.
        /// </summary>
        private readonly object myDelayLock = new object();
        /// <summary>
        /// Held only briefly while timestamps are compared and assigned. It is released before any
        /// other lock is taken.
        /// </summary>
        private readonly object myTimeStampLock = new object();

        private readonly IErrorLogger errorLogger;
        private readonly IExperimentPlatformAccess platformAccess;
        private readonly SynchronizationContext syncContext;

        private CPrecisionTimer perfTimer = new CPrecisionTimer();

        /// <summary>
        /// Captures SynchronizationContext.Current of the constructing thread, which is null on a
        /// thread without one. The same context is handed to the error logger and to every watcher
        /// created later.
        /// </summary>
        public DSCValueAccess(IExperimentPlatformAccess platformAccess)
        {
            this.platformAccess = platformAccess;
            this.syncContext = SynchronizationContext.Current;

            // The logger is started here and started again by NotifyStartup and
            // NotifyStartupWithoutGSM.
            errorLogger = new ErrorLogger(syncContext);
            errorLogger.Startup();
            DiagnosticOutput.SetErrorLogger(errorLogger);
        }

        /// <summary>
        /// Registers a CAN-status receiver using the CAN device name as the platform key and
        /// returns the config built for it. Any failure is logged and rethrown wrapped with the
        /// method name.
        /// </summary>
        public DSCCanStatusConfig addDSCanStatusWatcher(string canDeviceName, IDSCanStatusReceiver receiver)
        {
            DSCCanStatusConfig config;
            try
            {
                tryEnter(myLock);
                if (shutdown)
                {
                    throw new System.Exception("Shutdown in progress.");
                }
                if (receiver == null)
                {
                    throw new System.Exception("Receiver argument null.");
                }
                config = new DSCCanStatusConfig();
                config.CanDeviceName = canDeviceName;

                DSCPlatformWatcher watcher = null;
                IBusDAQRawDataAccess canMmRawDataAccess = null;
                // The node count only matters if this call creates the watcher. An existing
                // watcher for the same name keeps the count it was created with.
                setupWatcher(canDeviceName, config, receiver, out watcher, out canMmRawDataAccess, 1); // only 1 node alowed per CAN device (CAN MM)
            }
            catch (Exception exc)
            {
                logError(exc.Message, 1);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess addDSCanStatusWatcher >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myLock);
            }
            return config;
        }

        public void remDSCanStatusWatcher(IDSCanStatusReceiver client)
        {
            // Removes the receiver's mapping first, then detaches it from its watcher, then prunes
            // watchers left without clients. An unregistered client only logs a warning and
            // returns; the finally block still releases the lock.
            try
            {
                tryEnter(myLock);
                DSCPlatformWatcher watcher;
                if (!canStatusReceiversDict.TryGetValue(client, out watcher))
                {
                    logError("remDSCanStatusWatcher: WARNING tried to remove non registered client.", 2);
                    return;
                }
                canStatusReceiversDict.Remove(client);
                if (!watcher.remDSCanStatusWatcher(client))
                {
                    throw new System.Exception("remDSCanStatusWatcher failed.");
                }
                tryToRemoveUnusedPlatforms();
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 3);
                throw new System.Exception("[CmnDSValueAccess]>>DSCValueAccess remDSCanStatusWatcher >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myLock);
            }
        }

        /// <summary>
        /// Looks up the receiver's watcher and delegates the buffered write to it. Any exception,
        /// including a receiver that is not registered, yields false; the method takes no lock
        /// itself.
        /// </summary>
        private bool writeValueAsync(IValueChangedReceiver client, object value)
        {
            try
            {
                DSCPlatformWatcher watcher = valueChangedReceiversDict[client];
                return watcher.writeValueToBuffer(client, value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the receiver's current buffered value through its watcher. A missing mapping or
        /// any exception yields false. ReadValue and ReadValue2 call it while holding myLock.
        /// </summary>
        private bool readValueFromBuffer(IValueChangedReceiver client, ref object value)
        {
            try
            {
                DSCPlatformWatcher watcher = valueChangedReceiversDict[client];
                return watcher.readValueFromBuffer(client, ref value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds or creates the watcher for platformName, then registers the receiver according to
        /// the runtime type of config. A bus-DAQ config is tested first, then a value-access
        /// config, then a CAN-status config, and the receiver is recorded in the matching
        /// dictionary. With a null receiver it only ensures the watcher exists, as GetBoardName and
        /// GetPlatformConfiguration need. The caller must hold myLock.
        /// </summary>
        private void setupWatcher(string platformName, object config, object receiver, out DSCPlatformWatcher theWatcher, out IBusDAQRawDataAccess theBusDaqRawDataAccess, uint numNodes)
        {
            theWatcher = null;
            theBusDaqRawDataAccess = null;

            DSCPlatformWatcher watcher = null;
            try
            {
                if (!platformDict.TryGetValue(platformName, out watcher))
                {
                    // The new watcher starts in step with the tool because it receives the current
                    // online and measurement flags and their start stamps.
                    watcher = new DSCPlatformWatcher(platformName, platformAccess, numNodes, syncContext, toolOnline, timeStampToolOnlineStart, toolMeasures, timeStampToolMeasuresStart);
                    if (watcher == null)
                    {
                        throw new System.Exception("watcher.new failed.");
                    }
                    // When the receiver is non-null, a config of any other type, including null,
                    // falls through to the "config cast failed" exception.
                    if (receiver != null)
                    {
                        DSCCANMMBusDaqConfig configBD = config as DSCCANMMBusDaqConfig;

                        if (configBD != null)
                        {
                            theBusDaqRawDataAccess = watcher.addBusDAQWatcher(receiver as IBusDAQReceiver, configBD);
                            if (theBusDaqRawDataAccess == null)
                            {
                                throw new System.Exception("watcher.addBusDAQWatcher failed.");
                            }
                            busDAQReceiversDict.Add(receiver as IBusDAQReceiver, watcher);
                        }
                        else
                        {
                            DSCValueAccessConfig configVA = config as DSCValueAccessConfig;
                            if (configVA != null)
                            {
                                if (!watcher.addVariableWatcher(receiver as IValueChangedReceiver, configVA))
                                {
                                    throw new System.Exception("watcher.addVariableWatcher failed.");
                                }
                                valueChangedReceiversDict.Add(receiver as IValueChangedReceiver, watcher);
                            }
                            else
                            {
                                DSCCanStatusConfig configCS = config as DSCCanStatusConfig;
                                if (configCS != null)
                                {
                                    if (!watcher.addDSCanStatusWatcher(receiver as IDSCanStatusReceiver, configCS))
                                    {
                                        throw new System.Exception("watcher.addDSCanStatusWatcher failed.");
                                    }
                                    canStatusReceiversDict.Add(receiver as IDSCanStatusReceiver, watcher);
                                }
                                else
                                {
                                    throw new System.Exception("config cast failed.");
                                }
                            }
                        }
                    }
                    // The new watcher enters platformDict only after its receiver registered
                    // successfully. If registration throws, the new watcher is not kept.
                    platformDict.Add(platformName, watcher);
                }
                else
                {
                    // This branch reuses the existing watcher and applies the same type dispatch
                    // as the creation branch above.
                    if (receiver != null)
                    {
                        DSCCANMMBusDaqConfig configBD = config as DSCCANMMBusDaqConfig;

                        if (configBD != null)
                        {
                            theBusDaqRawDataAccess = watcher.addBusDAQWatcher(receiver as IBusDAQReceiver, configBD);
                            if (theBusDaqRawDataAccess == null)
                            {
                                throw new System.Exception("watcher.addBusDAQWatcher failed.");
                            }
                            busDAQReceiversDict.Add(receiver as IBusDAQReceiver, watcher);
                        }
                        else
                        {
                            DSCValueAccessConfig configVA = config as DSCValueAccessConfig;
                            if (configVA != null)
                            {
                                if (!watcher.addVariableWatcher(receiver as IValueChangedReceiver, configVA))
                                {
                                    throw new System.Exception("watcher.addVariableWatcher failed.");
                                }
                                valueChangedReceiversDict.Add(receiver as IValueChangedReceiver, watcher);
                            }
                            else
                            {
                                DSCCanStatusConfig configCS = config as DSCCanStatusConfig;
                                if (configCS != null)
                                {
                                    if (!watcher.addDSCanStatusWatcher(receiver as IDSCanStatusReceiver, configCS))
                                    {
                                        throw new System.Exception("watcher.addDSCanStatusWatcher failed.");
                                    }
                                    canStatusReceiversDict.Add(receiver as IDSCanStatusReceiver, watcher);
                                }
                                else
                                {
                                    throw new System.Exception("config cast failed.");
                                }
                            }
                        }
                    }
                }
                // The out parameters are set only on success. On an exception both stay null and a
                // wrapped exception carrying the platform name is thrown.
                theWatcher = watcher;
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 4);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess setupWatcher for " + platformName + " >> " + exc.Message, exc);
            }
        }

        /// <summary>
        /// Requires the tool to be online and not shutting down. It splits the path into its
        /// platform part and a normalized path, ensures a watcher exists for platformName, and asks
        /// that watcher for the board name of the parsed platform part. Errors are only logged, so
        /// a failure returns null with busConnection false.
        /// </summary>
        public string GetBoardName(string platformName, string variablePathWithPlatform, out string variablePathNorm, out bool busConnection)
        {
            busConnection = false;
            variablePathNorm = "";
            string retVal = null;
            try
            {
                tryEnter(myLock);
                if (shutdown)
                {
                    throw new System.Exception("Shutdown in progress.");
                }
                if (!toolOnline)
                {
                    throw new System.Exception("Must be Online.");
                }

                string platformNameCh = "";
                DSCPlatformObjectAccessHelper.HandleVariablePath(variablePathWithPlatform, out platformNameCh, out variablePathNorm);

                DSCPlatformWatcher watcher = null;
                IBusDAQRawDataAccess canMmRawDataAccess = null;
                // No receiver is passed, so this either reuses the watcher or creates one with no
                // client attached.
                setupWatcher(platformName, null, null, out watcher, out canMmRawDataAccess, 1); // only one node alowed per CAN device (CAN MM)

                retVal = watcher.BoardName(platformNameCh, out busConnection);
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 5);
            }
            finally
            {
                Monitor.Exit(myLock);
            }
            return retVal;
        }

        /// <summary>
        /// Uses the same preconditions and watcher lookup as GetBoardName. The configuration is
        /// fetched after myLock is released, and on any error the method logs and returns null.
        /// </summary>
        public IDSCPlatformInfo GetPlatformConfiguration(string platformName)
        {
            IDSCPlatformInfo retVal = null;
            DSCPlatformWatcher watcher = null;
            try
            {
                tryEnter(myLock);
                if (shutdown)
                {
                    throw new System.Exception("Shutdown in progress.");
                }
                if (!toolOnline)
                {
                    throw new System.Exception("Must be Online.");
                }

                IBusDAQRawDataAccess canMmRawDataAccess = null;
                setupWatcher(platformName, null, null, out watcher, out canMmRawDataAccess, 1); // only one node alowed per CAN device (CAN MM)
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 6);
            }
            finally
            {
                Monitor.Exit(myLock);
            }
            // watcher is null here if a precondition or setupWatcher threw.
            if (watcher != null)
            {
                retVal = watcher.GetPlatformConfiguration();
            }
            return retVal;
        }

        #region IValueAccessNotifications IF

        /// <summary>
        /// Clears the shutdown flag, restarts the logger and creates a GSM handler bound to this
        /// instance. It takes both locks in the standard order.
        /// </summary>
        public void NotifyStartup()
        {
            try
            {
                tryEnter(myDelayLock);
                tryEnter(myLock);
                shutdown = false;
                errorLogger.Startup();
                gsmStateEventHandler = new GSMStateEventHandler(this);
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 7);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess NotifyStartup >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myLock);
                Monitor.Exit(myDelayLock);
            }
        }

        /// <summary>
        /// Sets shutdown, stops the logger and GSM handler, then removes every bus-DAQ, value and
        /// CAN-status receiver through the public removal methods. Each group's errors are
        /// swallowed and its dictionary is cleared anyway. Any watchers still present are told
        /// online stop and the platform map is emptied.
        /// </summary>
        public void NotifyShutdown()
        {
            try
            {
                tryEnter(myDelayLock);
                tryEnter(myLock);
                shutdown = true;

                errorLogger.Shutdown();
                if (gsmStateEventHandler != null)
                {
                    gsmStateEventHandler.Shutdown();
                    gsmStateEventHandler = null;
                }

                try
                {
                    // The keys are copied because remBusDAQWatcher removes entries from
                    // busDAQReceiversDict. Enumerating the dictionary directly while it changes
                    // would throw InvalidOperationException.
                    List<IBusDAQReceiver> busDaqReceivers = new List<IBusDAQReceiver>(busDAQReceiversDict.Keys);
                    foreach (IBusDAQReceiver client in busDaqReceivers)
                    {
                        // Re-entering myLock inside the removal call works because Monitor is
                        // reentrant. Each removal also prunes watchers that no longer have
                        // clients.
                        remBusDAQWatcher(client);
                    }
                }
                catch { }
                finally
                {
                    // Clearing in finally empties the map even if a removal threw partway through
                    // the loop.
                    busDAQReceiversDict.Clear();
                }

                try
                {
                    List<IValueChangedReceiver> receivers = new List<IValueChangedReceiver>(valueChangedReceiversDict.Keys);
                    foreach (IValueChangedReceiver client in receivers)
                    {
                        RemoveVariableWatcher(client);
                    }
                }
                catch { }
                finally
                {
                    valueChangedReceiversDict.Clear();
                }

                try
                {
                    List<IDSCanStatusReceiver> receivers = new List<IDSCanStatusReceiver>(canStatusReceiversDict.Keys);
                    foreach (IDSCanStatusReceiver client in receivers)
                    {
                        remDSCanStatusWatcher(client);
                    }
                }
                catch { }
                finally
                {
                    canStatusReceiversDict.Clear();
                }
                try
                {
                    // Only watchers that pruning did not drop remain here, for example those
                    // created without receivers or whose removal failed.
                    foreach (DSCPlatformWatcher watcher in platformDict.Values)
                    {
                        watcher.NotifyOnlineStop(timeStampToolOnlineStop, true);
                    }
                }
                catch { }
                finally
                {
                    platformDict.Clear();
                }
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 8);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess Shutdown >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myLock);
                Monitor.Exit(myDelayLock);
            }
        }

        /// <summary>
        /// Prunes client-less watchers first. If the named platform still has a watcher, it is
        /// pre-stopped and stopped with a fresh timestamp but kept in platformDict.
        /// </summary>
        public void NotifyPlatformRemoved(string platformName)
        {
            try
            {
                tryEnter(myDelayLock);
                tryEnter(myLock);
                tryToRemoveUnusedPlatforms();
                if (platformDict.ContainsKey(platformName))
                {
                    platformDict[platformName].PreNotifyOnlineStop();
                    platformDict[platformName].NotifyOnlineStop(new DSCPCTimestamp(), true);
                }
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 9);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess RemovePlatform >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myLock);
                Monitor.Exit(myDelayLock);
            }
        }

        /// <summary>
        /// Does nothing; online transitions are handled by NotifyOnlineState2.
        /// </summary>
        public void NotifyOnlineState(bool flag)
        {
        }

        /// <summary>
        /// Stamps the start or stop time only when flag differs from toolOnline, then applies the
        /// transition under myDelayLock. For example, with the tool offline, flag true stamps a
        /// start time; a repeated true adds no stamp and changes nothing further.
        /// </summary>
        public void NotifyOnlineState2(bool flag)
        {
            try
            {
                // This lock is released before myDelayLock is taken, so it is never held together
                // with the other locks here.
                tryEnter(myTimeStampLock);
                if (flag)
                {
                    if (toolOnline != flag)
                    {
                        timeStampToolOnlineStart = new DSCPCTimestamp();
                    }
                }
                else
                {
                    if (toolOnline != flag)
                    {
                        timeStampToolOnlineStop = new DSCPCTimestamp();
                    }
                }
            }
            finally
            {
                Monitor.Exit(myTimeStampLock);
            }
            try
            {
                tryEnter(myDelayLock);
                // The callee enters myDelayLock again, which is allowed because Monitor is
                // reentrant on the same thread.
                DelayThreadGlobalPlatformAccessAllowed(flag);
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 10);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess NotifyOnlineState >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myDelayLock);
            }
        }

        /// <summary>
        /// Does nothing; measurement transitions are handled by NotifyMeasurementState2.
        /// </summary>
        public void NotifyMeasuremenetState(bool flag)
        {
        }

        /// <summary>
        /// Stamps the measurement start or stop time on a change. Then, under both locks, it
        /// forwards DaqStart or DaqStop to every watcher, but only when flag differs from
        /// toolMeasures.
        /// </summary>
        public void NotifyMeasurementState2(bool flag)
        {
            try
            {
                tryEnter(myTimeStampLock);
                if (flag)
                {
                    if (toolMeasures != flag)
                    {
                        timeStampToolMeasuresStart = new DSCPCTimestamp();
                    }
                }
                else
                {
                    if (toolMeasures != flag)
                    {
                        timeStampToolMeasuresStop = new DSCPCTimestamp();
                    }
                }
            }
            finally
            {
                Monitor.Exit(myTimeStampLock);
            }
            try
            {
                tryEnter(myDelayLock);
                tryEnter(myLock);
                // A duplicate notification skips the loop, so no watcher sees a second start or
                // stop.
                if (toolMeasures != flag)
                {
                    foreach (DSCPlatformWatcher watcher in platformDict.Values)
                    {
                        if (flag)
                        {
                            watcher.NotifyDaqStart(timeStampToolMeasuresStart);
                        }
                        else
                        {
                            watcher.NotifyDaqStop(timeStampToolMeasuresStop);
                        }
                    }
                }
                toolMeasures = flag;
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 11);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess NotifyMeasuremenetState >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myLock);
                Monitor.Exit(myDelayLock);
            }
        }

        /// <summary>
        /// Same as NotifyStartup except that no GSM handler is created and the field is set to
        /// null.
        /// </summary>
        public void NotifyStartupWithoutGSM()
        {
            try
            {
                tryEnter(myDelayLock);
                tryEnter(myLock);
                shutdown = false;
                errorLogger.Startup();
                gsmStateEventHandler = null;
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 12);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess NotifyStartup >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myLock);
                Monitor.Exit(myDelayLock);
            }
        }

        #endregion

        // helper methods
        private void tryToRemoveUnusedPlatforms()
        {
            // Called with myLock held. Keys are collected first because removing from platformDict
            // while enumerating its Keys would throw. Each watcher without clients is pre-stopped,
            // stopped with a fresh timestamp and the true flag, then removed.
            List<string> platformsToRemove = new System.Collections.Generic.List<string>();
            foreach (string key in platformDict.Keys)
            {
                if (!platformDict[key].hasClients())
                {
                    platformDict[key].PreNotifyOnlineStop();
                    platformDict[key].NotifyOnlineStop(new DSCPCTimestamp(), true);
                    platformsToRemove.Add(key);
                }
            }
            foreach (string entry in platformsToRemove)
            {
                platformDict.Remove(entry);
            }
        }

        /// <summary>
        /// Applies an online transition while holding myDelayLock throughout. When going offline,
        /// every watcher is pre-notified and myLock is briefly released so threads waiting on it
        /// can finish. On any change, going online starts every watcher, and going offline removes
        /// watchers without clients and stops the others while keeping them. toolOnline is updated
        /// last.
        /// </summary>
        private void DelayThreadGlobalPlatformAccessAllowed(bool flag)
        {
            // In the .NET Framework this marks the following try block as a constrained execution
            // region.
            RuntimeHelpers.PrepareConstrainedRegions();

            try
            {
                tryEnter(myDelayLock);
                tryEnter(myLock);
                if (toolOnline && !flag)
                {
                    foreach (DSCPlatformWatcher watcher in platformDict.Values)
                    {
                        watcher.PreNotifyOnlineStop();
                    }
                    // A single Exit fully releases myLock only because the caller in this class
                    // holds myDelayLock but not myLock. myDelayLock stays held, so no other
                    // lifecycle call can interleave during the gap.
                    Monitor.Exit(myLock);
                    // Sleep(0) gives up the rest of the time slice to any other ready thread.
                    Thread.Sleep(0);
                    tryEnter(myLock);
                }
                if (toolOnline != flag)
                {
                    List<string> platformsToRemove = new System.Collections.Generic.List<string>();
                    foreach (string key in platformDict.Keys)
                    {
                        if (flag)
                        {
                            platformDict[key].NotifyOnlineStart(timeStampToolOnlineStart, false);
                        }
                        else
                        {
                            // Example: platform A has receivers and platform B has none. B is
                            // stopped with true and removed, while A is stopped with false and
                            // stays registered.
                            if (!platformDict[key].hasClients())
                            {
                                platformDict[key].NotifyOnlineStop(timeStampToolOnlineStop, true);
                                platformsToRemove.Add(key);
                            }
                            else
                            {
                                platformDict[key].NotifyOnlineStop(timeStampToolOnlineStop, false);
                            }
                        }
                    }
                    foreach (string entry in platformsToRemove)
                    {
                        platformDict.Remove(entry);
                    }
                }
                toolOnline = flag;
            }
            catch (ThreadAbortException)
            {
                Thread.ResetAbort();
                return;
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 13);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess DelayThreadGlobalPlatformAccessAllowed >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myLock);
                Monitor.Exit(myDelayLock);
            }
        }

        #region IScalarValueAccess IF
        /// <summary>
        /// Builds a value-access config from the platform, path and receiver, then registers it
        /// through setupWatcher. A second registration of the same receiver throws from
        /// Dictionary.Add and is rethrown wrapped.
        /// </summary>
        public void AddVariableWatcher(IValueChangedReceiver receiver, string variablePath, string platformName)
        {
            try
            {
                tryEnter(myLock);
                if (shutdown)
                {
                    throw new System.Exception("Shutdown in progress.");
                }
                if (receiver == null)
                {
                    throw new System.Exception("Receiver argument null.");
                }
                DSCValueAccessConfig config = new DSCValueAccessConfig(platformName, variablePath, receiver);

                DSCPlatformWatcher watcher = null;
                IBusDAQRawDataAccess canMmRawDataAccess = null;
                setupWatcher(platformName, config, receiver, out watcher, out canMmRawDataAccess, 1); // only 1 node alowed per CAN device (CAN MM)
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 14);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess AddVariableWatcher >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myLock);
            }
        }

        public void RemoveVariableWatcher(IValueChangedReceiver client)
        {
            // Follows the same pattern as the CAN-status removal: an unknown client only logs a
            // warning, and otherwise the mapping is dropped, the watcher detaches the client, and
            // unused platforms are pruned.
            try
            {
                tryEnter(myLock);
                DSCPlatformWatcher watcher;
                if (!valueChangedReceiversDict.TryGetValue(client, out watcher))
                {
                    logError("RemoveVariableWatcher: WARNING tried to remove non registered client.", 15);
                    return;
                }
                valueChangedReceiversDict.Remove(client);
                if (!watcher.remVariableWatcher(client))
                {
                    throw new System.Exception("remVariableWatcher failed.");
                }
                tryToRemoveUnusedPlatforms();
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 16);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess RemoveVariableWatcher >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myLock);
            }
        }

        /// <summary>
        /// Performs a one-shot read by registering a fresh DSCValueChangedReceiver, reading the
        /// watcher's buffer for it, and removing it. The nested calls re-enter myLock, so the whole
        /// sequence is atomic with respect to other callers.
        /// </summary>
        public object ReadValue(string variablePath, string platformName)
        {
            object retVal = null;
            try
            {
                tryEnter(myLock);
                if (shutdown)
                {
                    throw new System.Exception("Shutdown in progress.");
                }
                IValueChangedReceiver watcherRec = new DSCValueChangedReceiver();
                AddVariableWatcher(watcherRec, variablePath, platformName);
                // Starts with a non-null placeholder because the value is passed by ref; it is set
                // back to null when the read fails.
                retVal = new object();
                if (!readValueFromBuffer(watcherRec, ref retVal))
                {
                    retVal = null;
                    RemoveVariableWatcher(watcherRec);
                    throw new System.Exception("readValueFromBuffer for " + platformName + " " + variablePath + " failed.");
                }
                // Removing the temporary receiver lets pruning drop a watcher that was created
                // only for this read.
                RemoveVariableWatcher(watcherRec);
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 17);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess ReadValue >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myLock);
            }
            return retVal;
        }

        /// <summary>
        /// Registers a temporary receiver, fetches the config that the watcher stored for it, sets
        /// ValueToWrite and asks the watcher to write it. The temporary receiver is removed on both
        /// success and failure.
        /// </summary>
        public void WriteValue(string variablePath, string platformName, object value)
        {
            try
            {
                tryEnter(myLock);
                if (shutdown)
                {
                    throw new System.Exception("Shutdown in progress.");
                }

                IValueChangedReceiver watcherRec = new DSCValueChangedReceiver();
                AddVariableWatcher(watcherRec, variablePath, platformName);

                // This lookup cannot miss, because AddVariableWatcher has just added the mapping
                // or thrown.
                DSCPlatformWatcher watcher = valueChangedReceiversDict[watcherRec];
                DSCValueAccessConfig config = watcher.dictValueChangedConfigs[watcherRec];
                config.ValueToWrite = value;

                if (!watcher.writeValueToPlatform(config))
                {
                    RemoveVariableWatcher(watcherRec);
                    throw new System.Exception("writeValueToPlatform for " + platformName + " " + variablePath + " failed.");
                }
                RemoveVariableWatcher(watcherRec);
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 18);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess WriteValue >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myLock);
            }
        }
        #endregion

        /// <summary>
        /// Differs from AddVariableWatcher only in that the variable is described by varConfig and
        /// the config's path is left null.
        /// </summary>
        public void AddVariableWatcher2(IValueChangedReceiver receiver, DSCVariableConfig varConfig, string platformName)
        {
            try
            {
                tryEnter(myLock);
                if (shutdown)
                {
                    throw new System.Exception("Shutdown in progress.");
                }
                if (receiver == null)
                {
                    throw new System.Exception("Receiver argument null.");
                }
                DSCValueAccessConfig config = new DSCValueAccessConfig(platformName, null, receiver);
                config.VarConfig = varConfig;

                DSCPlatformWatcher watcher = null;
                IBusDAQRawDataAccess canMmRawDataAccess = null;
                setupWatcher(platformName, config, receiver, out watcher, out canMmRawDataAccess, 1); // only 1 node alowed per CAN device (CAN MM)
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 19);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess AddVariableWatcher >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myLock);
            }
        }

        /// <summary>
        /// Performs the same one-shot read as ReadValue, with the variable identified by varConfig.
        /// </summary>
        public object ReadValue2(DSCVariableConfig varConfig, string platformName)
        {
            object retVal = null;
            try
            {
                tryEnter(myLock);
                if (shutdown)
                {
                    throw new System.Exception("Shutdown in progress.");
                }
                IValueChangedReceiver watcherRec = new DSCValueChangedReceiver();
                AddVariableWatcher2(watcherRec, varConfig, platformName);
                retVal = new object();
                if (!readValueFromBuffer(watcherRec, ref retVal))
                {
                    retVal = null;
                    RemoveVariableWatcher(watcherRec);
                    throw new System.Exception("readValueFromBuffer for " + platformName + " failed.");
                }
                RemoveVariableWatcher(watcherRec);
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 20);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess ReadValue2 >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myLock);
            }
            return retVal;
        }

        /// <summary>
        /// Performs the same one-shot write as WriteValue, with the variable identified by
        /// varConfig.
        /// </summary>
        public void WriteValue2(DSCVariableConfig varConfig, string platformName, object value)
        {
            try
            {
                tryEnter(myLock);
                if (shutdown)
                {
                    throw new System.Exception("Shutdown in progress.");
                }

                IValueChangedReceiver watcherRec = new DSCValueChangedReceiver();
                AddVariableWatcher2(watcherRec, varConfig, platformName);

                DSCPlatformWatcher watcher = valueChangedReceiversDict[watcherRec];
                DSCValueAccessConfig config = watcher.dictValueChangedConfigs[watcherRec];
                config.ValueToWrite = value;

                if (!watcher.writeValueToPlatform(config))
                {
                    RemoveVariableWatcher(watcherRec);
                    throw new System.Exception("writeValueToPlatform for " + platformName + " failed.");
                }
                RemoveVariableWatcher(watcherRec);
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 21);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess WriteValue2 >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myLock);
            }
        }

        // IBusDAQAccess
        public void remBusDAQWatcher(IBusDAQReceiver client)
        {
            try
            {
                // Removes a bus-DAQ receiver with the same sequence as the other removals: warn
                // and return if unknown, otherwise drop the mapping, detach the receiver from its
                // watcher, and prune.
                tryEnter(myLock);
                DSCPlatformWatcher watcher;
                if (!busDAQReceiversDict.TryGetValue(client, out watcher))
                {
                    logError("remBusDAQWatcher: WARNING tried to remove non registered client.", 22);
                    return;
                }
                busDAQReceiversDict.Remove(client);
                if (!watcher.remBusDAQWatcher(client))
                {
                    throw new System.Exception("remBusDAQWatcher failed.");
                }
                tryToRemoveUnusedPlatforms();
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 23);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess remBusDAQWatcher >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myLock);
            }
        }

        /// <summary>
        /// Returns false for an unregistered receiver. Any exception is logged and also yields
        /// false.
        /// </summary>
        public bool TryStartPolling(IBusDAQReceiver receiver)
        {
            bool result = false;
            try
            {
                tryEnter(myLock);
                if (busDAQReceiversDict.ContainsKey(receiver))
                {
                    DSCPlatformWatcher watcher = busDAQReceiversDict[receiver];
                    result = watcher.TryStartPolling();
                }
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 27);
            }
            finally
            {
                Monitor.Exit(myLock);
            }
            return result;
        }
        /// <summary>
        /// Forwards the update rate in milliseconds unchanged to the receiver's watcher. An unknown
        /// receiver or an exception yields false.
        /// </summary>
        public bool ConfigureUpdateRate(IBusDAQReceiver receiver, int updateRateMS)
        {
            bool result = false;
            try
            {
                tryEnter(myLock);
                if (busDAQReceiversDict.ContainsKey(receiver))
                {
                    DSCPlatformWatcher watcher = busDAQReceiversDict[receiver];
                    result = watcher.ConfigureCycle(receiver, updateRateMS);
                }
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 24);
            }
            finally
            {
                Monitor.Exit(myLock);
            }
            return result;
        }

        /// <summary>
        /// Builds a bus-DAQ config whose ID, SERVICE, DATA1 and DATA2 lists each hold one variable
        /// config per name, then registers it. It returns the raw-data access from the watcher.
        /// Example: three ID names give a node count of 3, which applies only if the platform's
        /// watcher is created by this call. A null array throws during its loop and is rethrown
        /// wrapped.
        /// </summary>
        public IBusDAQRawDataAccess addBusDAQWatcher(string platformName, int hostServiceId, string[] variableNameID, string[] variableNameSERVICE, string[] variableNameDATA1, string[] variableNameDATA2, IBusDAQReceiver receiver)
        {
            try
            {
                tryEnter(myLock);
                if (shutdown)
                {
                    throw new System.Exception("Shutdown in progress.");
                }
                if (receiver == null)
                {
                    throw new System.Exception("Receiver argument null.");
                }
                DSCCANMMBusDaqConfig config = new DSCCANMMBusDaqConfig(receiver, hostServiceId);

                DSCVariableConfig varConfig = null;
                config.VarConfigForID.Clear();
                foreach (string variableName in variableNameID)
                {
                    varConfig = new DSCVariableConfig(platformName, variableName);
                    config.VarConfigForID.Add(varConfig);
                }

                config.VarConfigForSERVICE.Clear();
                foreach (string variableName in variableNameSERVICE)
                {
                    varConfig = new DSCVariableConfig(platformName, variableName);
                    config.VarConfigForSERVICE.Add(varConfig);
                }

                config.VarConfigForDATA1.Clear();
                foreach (string variableName in variableNameDATA1)
                {
                    varConfig = new DSCVariableConfig(platformName, variableName);
                    config.VarConfigForDATA1.Add(varConfig);
                }

                config.VarConfigForDATA2.Clear();
                foreach (string variableName in variableNameDATA2)
                {
                    varConfig = new DSCVariableConfig(platformName, variableName);
                    config.VarConfigForDATA2.Add(varConfig);
                }

                DSCPlatformWatcher watcher = null;
                IBusDAQRawDataAccess canMmRawDataAccess = null;
                setupWatcher(platformName, config, receiver, out watcher, out canMmRawDataAccess, (uint)variableNameID.Length); // nodes is equal the number of CAN IDs
                return canMmRawDataAccess;
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 25);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess addBusDAQWatcher >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myLock);
            }
        }

        /// <summary>
        /// Adds the caller's variable configs to the four lists directly instead of building new
        /// ones. Each config's VariablePath is set to null, which changes the caller's objects.
        /// </summary>
        public IBusDAQRawDataAccess addBusDAQWatcher2(string platformName, int hostServiceId, DSCVariableConfig[] variableConfigID, DSCVariableConfig[] variableConfigSERVICE, DSCVariableConfig[] variableConfigDATA1, DSCVariableConfig[] variableConfigDATA2, IBusDAQReceiver receiver)
        {
            try
            {
                tryEnter(myLock);
                if (shutdown)
                {
                    throw new System.Exception("Shutdown in progress.");
                }
                if (receiver == null)
                {
                    throw new System.Exception("Receiver argument null.");
                }
                DSCCANMMBusDaqConfig config = new DSCCANMMBusDaqConfig(receiver, hostServiceId);

                config.VarConfigForID.Clear();
                foreach (DSCVariableConfig c in variableConfigID)
                {
                    c.VariablePath = null;
                    config.VarConfigForID.Add(c);
                }

                config.VarConfigForSERVICE.Clear();
                foreach (DSCVariableConfig c in variableConfigSERVICE)
                {
                    c.VariablePath = null;
                    config.VarConfigForSERVICE.Add(c);
                }

                config.VarConfigForDATA1.Clear();
                foreach (DSCVariableConfig c in variableConfigDATA1)
                {
                    c.VariablePath = null;
                    config.VarConfigForDATA1.Add(c);
                }

                config.VarConfigForDATA2.Clear();
                foreach (DSCVariableConfig c in variableConfigDATA2)
                {
                    c.VariablePath = null;
                    config.VarConfigForDATA2.Add(c);
                }

                DSCPlatformWatcher watcher = null;
                IBusDAQRawDataAccess canMmRawDataAccess = null;
                setupWatcher(platformName, config, receiver, out watcher, out canMmRawDataAccess, (uint)variableConfigID.Length); // nodes is equal the number of CAN IDs
                return canMmRawDataAccess;
            }
            catch (System.Exception exc)
            {
                logError(exc.Message, 26);
                throw new Exception("[CmnDSValueAccess]>>DSCValueAccess addBusDAQWatcher2 >> " + exc.Message, exc);
            }
            finally
            {
                Monitor.Exit(myLock);
            }
        }

        /// <summary>
        /// Returns the DSCValueAccess already registered with the GSM service lookup. Otherwise it
        /// creates one over the experiment platform service, starts it (which creates its GSM
        /// handler), and registers it under the class GUID.
        /// </summary>
        public static DSCValueAccess GetService()
        {
            DSCValueAccess valueAccess = GSMStateEventHandler.GetService<DSCValueAccess>();
            if (valueAccess == null)
            {
                IExperimentPlatformAccess expService = GSMStateEventHandler.GetService<IExperimentPlatformAccess>();

                valueAccess = new DSCValueAccess(expService);
                valueAccess.NotifyStartup();

                torneTec.Common.ServiceProviderInterfaces.ISpServiceProvider serviceProvider = new torneTec.Common.ServiceProvider.ServiceProviderClass();
                serviceProvider.RegisterService(valueAccess, typeof(DSCValueAccess).GUID);

                return valueAccess;
            }
            return valueAccess;
        }

        /// <summary>
        /// Blocks with no timeout until the lock is acquired.
        /// </summary>
        private void tryEnter(object lockingObject)
        {
            Monitor.Enter(lockingObject);
        }

        // Methods for logging
        private void logError(string text, long errorCode)
        {
            // Forwards the text to DiagnosticOutput under the ValueAccess category with -1.
            DiagnosticOutput.DiagnosticMessage("ValueAccess", text, -1);
        }

        private string watcherCountText()
        {
            // Formats the three receiver counts, for example "VW=2 BW=0 CANStatW=1".
            return String.Format("VW={0} BW={1} CANStatW={2}",
                valueChangedReceiversDict.Count,
                busDAQReceiversDict.Count,
                canStatusReceiversDict.Count);
        }
    }
}
