using System.ComponentModel;


namespace torneTec.CmnDSValueAccess
{
    /// <summary>
    /// Provides CAN replay information.<br></br>
    /// Calling GetParameter 
    /// with "VARNAME" "CAN_START_REPLAY" on a CAN device starts a CAN replay when:
    /// <ul>
    /// <li>A replay file was configured accordingly (Callas Config, tab "CAN Replay"). A duration of "0 sec" doesn't
    /// start a replay. </li>
    /// <li>The <see cref="BusConnectionSettings.DeviceSettingsData"/> parameter is set to a value &gt; (-1). Then this
    /// value defines the index to the replay file selected on "CAN" tab in Callas Config.</li>
    /// <li>GSM is in "Online" state (<see cref="IValueAccessService.GoOnline(string)"/>)</li>
    /// </ul>
    /// This class is returned on calling GetParameter 
    /// with "VARNAME" "CAN_REPLAY_INFO" on a CAN device.
    /// </summary>
    public class DSCCanReplayInfo
    {
        /// <summary>
        /// Plain data holder with no validation. A new instance reports 0 and false for everything
        /// until the setters are called.
        /// </summary>
        double replayTimeLeft;
        uint replayMessagesLeft;
        uint numTxErrors;
        uint numRxErrors;
        uint numRx;
        int replayPass;
        double replayActiveTime;
        bool replayConditionsValid;
        /// <summary>
        /// Time left until stop of the replay. Retriggered on each replay start.
        /// </summary>
        [Category("Information")]
        [Description("Time interval to go in [sec]")]
        [ReadOnly(true)]
        public double ReplayTimeLeft
        {
            // The value is in seconds. ReadOnly(true) only stops editing in a property grid; code
            // can still assign through the public setter.
            get { return replayTimeLeft; }
            set { replayTimeLeft = value; }
        }
        /// <summary>
        /// Number of messages left to send until stop of the replay. Retriggered on each replay start.
        /// </summary>
        [Category("Information")]
        [Description("Number of messages to go")]
        [ReadOnly(true)]
        public uint ReplayMessagesLeft
        {
            // This is unsigned, so it cannot hold a negative count.
            get { return replayMessagesLeft; }
            set { replayMessagesLeft = value; }
        }
        /// <summary>
        /// Number of transmission errors reported by the CAN adapter
        /// </summary>
        [Category("Information")]
        [Description("Number of tx errors reported by the CAN adapter")]
        [ReadOnly(true)]
        public uint NumTxErrors
        {
            get { return numTxErrors; }
            set { numTxErrors = value; }
        }
        /// <summary>
        /// Number of receiving errors reported by the internal CAN monitor loop
        /// </summary>
        [Category("Information")]
        [Description("Number of rx errors reported by the internal CAN monitor loop")]
        [ReadOnly(true)]
        public uint NumRxErrors
        {
            get { return numRxErrors; }
            set { numRxErrors = value; }
        }
        /// <summary>
        /// Number of received CAN messages is increased by the internal CAN 
        /// monitor loop when a replay started.
        /// </summary>
        [Category("Information")]
        [Description("Number of rx reported by the internal CAN monitor loop")]
        [ReadOnly(true)]
        public uint NumRx
        {
            // This count only grows while a replay is running, as described above.
            get { return numRx; }
            set { numRx = value; }
        }
        /// <summary>
        /// Current replay pass
        /// </summary>
        [Category("Information")]
        [Description("Current replay pass.")]
        [ReadOnly(true)]
        public int ReplayPass
        {
            // Unlike the counters, this is a signed int.
            get { return replayPass; }
            set { replayPass = value; }
        }
        /// <summary>
        /// Current replay up time
        /// </summary>
        [Category("Information")]
        [Description("Current replay up time [sec].")]
        [ReadOnly(true)]
        public double ReplayActiveTime
        {
            get { return replayActiveTime; }
            set { replayActiveTime = value; }
        }
        /// <summary>
        /// Indicates if the time/pass conditions set in Callas Config are true
        /// </summary>
        [Category("Information")]
        [Description("True if duration and pass conditions are both fullfilled.")]
        [ReadOnly(true)]
        public bool ReplayConditionsValid
        {
            // The value is stored exactly as given; this class never computes it from the other
            // fields.
            get { return replayConditionsValid; }
            set { replayConditionsValid = value; }
        }
    }

}
