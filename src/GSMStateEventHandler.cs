using System;

namespace torneTec.CmnDSValueAccess
{
    /// <summary>
    /// Registered as a GSM state sink in the constructor. Call Shutdown() to unregister it.
    /// </summary>
    class GSMStateEventHandler : torneTec.GlobalStateManagerInternalLib5.IGlobalStateDataSink
    {
        #region private members

        /// <summary>
        /// GSM service proxy.
        /// </summary>
        torneTec.GlobalStateManagerInternalLib5.IGlobalStateCCPoint gsmStateService;

        /// <summary>
        /// GSM service cookie
        /// </summary>
        int globalStateCookie = -1;

        /// <summary>
        /// IValueAccessNotifications client
        /// </summary>
        IValueAccessNotifications client;

        #endregion

        #region .ctors

        public GSMStateEventHandler(IValueAccessNotifications client)
        {
            // The callbacks forward to client, so it is assigned before the handler registers
            // itself.
            this.client = client;
            // Register GSM events
            Guid gsmGuid = typeof(torneTec.GlobalStateManagerInternalLib5.IGlobalStateDataSink).GUID;
            gsmStateService = GetService<torneTec.GlobalStateManagerInternalLib5.IGlobalStateCCPoint>();
            // The returned cookie is the only handle Shutdown() has for unregistering.
            gsmStateService.AdviseForState(ref gsmGuid, this, -1, 25000, out globalStateCookie);
        }

        #endregion

        #region other

        /// <summary>
        /// Retrieves services from COM-Service provider.
        /// </summary>
        /// <typeparam name="T">Type of requestes service</typeparam>
        /// <returns>Requested service of type "T"</returns>
        public static T GetService<T>()
        {
            // Return value
            T retVal = default(T);

            // Instance of the <c>COM Service Provider</c> implementation class.
            torneTec.Common.ServiceProvider.ServiceProvider serviceProvider =
                new torneTec.Common.ServiceProvider.ServiceProviderClass();

            // Retrieves all services objects of the STP2 core.
            for (int nServIndex = 0; nServIndex < serviceProvider.Services.Count && retVal == null; nServIndex++)
            {
                // Reference to the desired service description.
                torneTec.Common.ServiceProviderInterfaces.ISpService spService = serviceProvider.Services.Item(nServIndex);

                // If found that service object in the list.
                if (spService.Service is T)
                {
                    // Casts the COM-service object to its interface.
                    retVal = (T)spService.Service;
                    // Leaves the loop.
                    break;
                }
            }

            // If no registered service implements T, this returns default(T), which is null for
            // interface types.
            return retVal;
        }

        #endregion

        #region called from within ValueAccess

        /// <summary>
        /// Cleanup routine to remove the GSM event handlers.
        /// </summary>
        public void Shutdown()
        {
            // This guard lets Shutdown() be called more than once; later calls skip UnadviseState.
            if (this.gsmStateService != null)
            {
                this.gsmStateService.UnadviseState(this.globalStateCookie);
            }
            // Once the cookie and service are cleared, a second Shutdown() does nothing.
            this.globalStateCookie = -1;
            this.gsmStateService = null;
            this.client = null;
        }

        #endregion

        #region IGlobalStateDataSink Members

        /// <summary>
        /// Called after the GSM state has changed
        /// </summary>
        /// <param name="stateID">ActiveState_Op = 1, Measurement = 2</param>
        /// <param name="newValue">New state</param>
        /// <param name="oldValue">Old state</param>
        /// <param name="param1">Param 1</param>
        /// <param name="param2">Param 2</param>
        /// <param name="param3">Param 3</param>
        public void OnPostStateChange(int stateID, int newValue, int oldValue, object param1, object param2, object param3)
        {
            // Procedure on "Online Off"
            if (stateID == 1 && newValue <= oldValue &&
                oldValue > newValue)
            {
                // The condition comes down to newValue < oldValue. Only a drop in state 1 reports
                // "online off"; an unchanged value reports nothing.
                client.NotifyOnlineState2(false);
            }
            // Procedure on "Measurement Stop"
            if (stateID == 2 && newValue <= oldValue &&
                oldValue > newValue)
            {
                // As above, only a drop in state 2 reports "measurement stopped".
                client.NotifyMeasurementState2(false);
            }
        }

        /// <summary>
        /// Called before the GSM state has changed
        /// </summary>
        /// <param name="stateID">ActiveState_Op = 1, Measurement = 2</param>
        /// <param name="newValue">New state</param>
        /// <param name="oldValue">Old state</param>
        /// <param name="param1">Param 1</param>
        /// <param name="param2">Param 2</param>
        /// <param name="param3">Param 3</param>
        public void OnPreStateChange(int stateID, int newValue, int oldValue, object param1, object param2, object param3)
        {
            // Procedure on "OnlineOff"
            if (stateID == 1 && newValue <= oldValue)
            {
            }
            // Procedure on "MeasurementStop"
            if (stateID == 2 && newValue <= oldValue)
            {
            }
        }

        /// <summary>
        /// Called after the GSM state has changed
        /// </summary>
        /// <param name="stateID">ActiveState_Op = 1, Measurement = 2</param>
        /// <param name="newValue">New state</param>
        /// <param name="oldValue">Old state</param>
        /// <param name="param1">Param 1</param>
        /// <param name="param2">Param 2</param>
        /// <param name="param3">Param 3</param>
        public void OnStateChange(int stateID, int newValue, int oldValue, object param1, object param2, object param3)
        {
            // Procedure on "OnlineOn"
            if (stateID == 1 && newValue > oldValue)
            {
                // Only a rise in state 1 reports "online on". The matching "off" is sent from
                // OnPostStateChange, not from this method.
                this.client.NotifyOnlineState2(true);
            }
            else if (stateID == 1 && newValue <= oldValue &&
                oldValue > newValue)
            {
            }
            // Procedure on "MeasurementRunning"
            if (stateID == 2 && newValue > oldValue)
            {
                // Only a rise in state 2 reports "measurement running".
                this.client.NotifyMeasurementState2(true);
            }
            else if (stateID == 2 && newValue <= oldValue &&
                oldValue > newValue)
            {
            }
        }


        #endregion
    }
}
