/*
 * Collects error reports from any thread and forwards them as internal-error messages through a
 * message handler, running on the thread of a given SynchronizationContext. LogError queues an
 * entry and signals a background thread started by Startup. That thread marshals Submit onto the
 * context with Send, and Submit snapshots and clears the queue, then submits one message per
 * entry. Shutdown stops the loop and waits up to a second for the thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;


namespace torneTec.CmnDSValueAccess.ValueAccessService
{

    /// <summary>
    /// Holds one reported error until Submit turns it into a message built from Component and
    /// InternalCode.
    /// </summary>
    public class ErrorContainer
    {
        public ErrorContainer(string component, string text, long internalCode)
        {
            Component = component;
            Text = text;
            InternalCode = internalCode;
        }

        public string Component { get; set; }

        public string Text { get; set; }

        public long InternalCode { get; set; }
    }

    public class ErrorLogger : CmnDSValueAccessCore.IErrorLogger
    {

        readonly Common.MessageHandler.DotNetAdapter.IMessageHandler _messageHandler;
        readonly List<ErrorContainer> _errors;
        readonly object _lock;
        readonly SynchronizationContext _syncContext;
        readonly object _wait;
        /// <summary>
        /// _signaled keeps a pulse that arrives while the worker is not waiting, so a LogError
        /// during Submit is not lost. It is read and written only under _wait.
        /// </summary>
        bool _signaled;
        bool _runThread;
        Thread _thread;

        public ErrorLogger(SynchronizationContext syncContext)
        {
            _messageHandler = new Common.MessageHandler.DotNetAdapter.MessageHandlerBase();
            var initError = new Messages.IDS_VALUE_ACCESS_INTERNAL_ERROR("", "0");
            _messageHandler.InitializeMessageHandler(initError.MainModuleNumber, initError.SubModuleNumber, initError.ModuleName);

            _syncContext = syncContext;
            _errors = new List<ErrorContainer>();
            _lock = new object();
            _wait = new object();
        }

        public void LogError(string component, string errorText, long componentInternalErrorCode)
        {
            lock (_lock)
            {
                _errors.Add(new ErrorContainer(component, errorText, componentInternalErrorCode));
                Monitor.Enter(_wait);
                _signaled = true;
                Monitor.Pulse(_wait);
                Monitor.Exit(_wait);
            }
        }

        public void Startup()
        {
            lock (_lock)
            {
                // Repeated calls while running do nothing.
                if (_runThread) return;

                _runThread = true;
                _thread = new Thread(SubmitThread);
                _thread.SetApartmentState(ApartmentState.STA);
                _thread.Name = "SubmitThread";
                _thread.Start();
            }
        }

        public void Shutdown()
        {
            lock (_lock)
            {
                if (!_runThread) return;

                // Clearing _runThread before the pulse makes the woken worker skip Submit and
                // leave its loop; entries still queued are not submitted.
                _runThread = false;

                Monitor.Enter(_wait);
                _signaled = true;
                Monitor.Pulse(_wait);
                Monitor.Exit(_wait);

                // Waits at most one second, and drops the thread reference even if the thread has
                // not finished.
                _thread.Join(1000);
                _thread = null;
            }
        }

        private void SubmitThread()
        {
            try
            {
                // SendOrPostCallback needs to be called at least once, else the thread needs to wait forever. 
                _syncContext.Send(Submit, null);

                while (_runThread)
                {
                    Monitor.Enter(_wait);
                    while (!_signaled) Monitor.Wait(_wait);
                    _signaled = false;
                    Monitor.Exit(_wait);

                    if (_runThread)
                    {
                        _syncContext.Send(Submit, null);
                    }
                }
            }
            catch (ThreadAbortException)
            {
                //reset the abort and leave thread gracefully
                Thread.ResetAbort();
            }
            catch (Exception)
            {
                // No chance to report it.
            }
        }

        private void Submit(object ignore)
        {
            List<ErrorContainer> errorsCopy = null;

            lock (_lock)
            {
                // Copies and clears under _lock, then submits outside it, so LogError callers are
                // not blocked while messages are sent.
                errorsCopy = new List<ErrorContainer>(_errors);
                _errors.Clear();
            }

            foreach (ErrorContainer e in errorsCopy)
            {
                Messages.IDS_VALUE_ACCESS_INTERNAL_ERROR msg =
                    new Messages.IDS_VALUE_ACCESS_INTERNAL_ERROR(e.Component, e.InternalCode.ToString());
                _messageHandler.SubmitAndForgetChildMessage(msg.MessageCode, msg.Severity, msg.DialogFormat, msg.Parameters, null);
            }
        }
    }
}
