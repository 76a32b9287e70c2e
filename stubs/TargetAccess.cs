// Stand-in for the target access wrapper (CmnDSValueAccessDTAWrapper) and for the CAN adapter used by CAN replay
// (DCIAdapterBusNav), working on the virtual hardware model. Not the original native wrappers.
using System;
using System.Collections.Generic;
using System.Threading;
using torneTec.CmnDSValueAccessCore;

namespace CmnDSValueAccessDTAWrapper
{
    public interface IApplicationId
    {
        string MemberApplicationName { get; }

        void Init_PHS(string platformName, string boardName, string sdfFilePath, bool netConnection);
        void Init_PHS_Child(string platformName, string boardName, string processorName, bool netConnection);
        void Init_ScalexioSC(string platformName, string ipAddress, string applicationUUID);
        void Init_ScalexioMC(string platformName, string ipAddress);
        void Init_ScalexioMC_Child(string platformName, string applicationUUID);
        void Init_DS2510(string platformName, string ipAddress, string sdfFilePath);
    }

    /// <summary>Names an application on the target: the platform (member) name and the board that runs it.</summary>
    public class ApplicationId : IApplicationId
    {
        public string MemberApplicationName { get; private set; }

        /// <summary>Board name, IP address or application UUID: the virtual board that runs the application.</summary>
        public string BoardName { get; private set; }

        private void Init(string platformName, string boardName)
        {
            MemberApplicationName = platformName;
            BoardName = boardName;
        }

        public void Init_PHS(string platformName, string boardName, string sdfFilePath, bool netConnection) { Init(platformName, boardName); }
        public void Init_PHS_Child(string platformName, string boardName, string processorName, bool netConnection) { Init(platformName, boardName); }
        public void Init_ScalexioSC(string platformName, string ipAddress, string applicationUUID) { Init(platformName, applicationUUID); }
        public void Init_ScalexioMC(string platformName, string ipAddress) { Init(platformName, ipAddress); }
        public void Init_ScalexioMC_Child(string platformName, string applicationUUID) { Init(platformName, applicationUUID); }
        public void Init_DS2510(string platformName, string ipAddress, string sdfFilePath) { Init(platformName, ipAddress); }
    }

    /// <summary>What one captured variable gave since the last fetch: sample times (application time) and values.</summary>
    public interface IDTACaptureResultManaged
    {
        double[] TimeStamps { get; }
        ulong[] Values { get; }
    }

    public class DTACaptureResultManaged : IDTACaptureResultManaged
    {
        public double[] TimeStamps { get; set; }
        public ulong[] Values { get; set; }
    }

    public interface IDTACaptureManaged
    {
        bool Prepare(int daqServiceId, double duration, IVariableAddrInfo[] variables);
        bool Start();
        List<IDTACaptureResultManaged> FetchData();
        bool Stop();
        void Cleanup();
    }

    /// <summary>A capture of the bus frames that the board's model sends for a host service, as four results.</summary>
    public class DTACaptureManaged : IDTACaptureManaged
    {
        private readonly VirtualBoard board;
        private VirtualCapture capture;
        private int variableCount;

        public DTACaptureManaged(VirtualBoard board)
        {
            this.board = board;
        }

        public bool Prepare(int daqServiceId, double duration, IVariableAddrInfo[] variables)
        {
            if (capture != null || variables == null)
                return false;
            variableCount = variables.Length;
            capture = new VirtualCapture(board, board.ChannelOf(daqServiceId));
            return true;
        }

        public bool Start()
        {
            if (capture == null)
                return false;
            capture.Start();
            return true;
        }

        public List<IDTACaptureResultManaged> FetchData()
        {
            List<IDTACaptureResultManaged> results = new List<IDTACaptureResultManaged>();
            if (capture == null || !capture.Active)
                return results;
            List<IBusFrame> frames = capture.TakeAll();
            for (int v = 0; v < variableCount; v++)
            {
                DTACaptureResultManaged result = new DTACaptureResultManaged { TimeStamps = new double[frames.Count], Values = new ulong[frames.Count] };
                for (int i = 0; i < frames.Count; i++)
                {
                    result.TimeStamps[i] = frames[i].ApplicationTimestamp;
                    result.Values[i] = DSCBusMonitoringData.ToMMValues(frames[i])[v];
                }
                results.Add(result);
            }
            return results;
        }

        public bool Stop()
        {
            if (capture == null || !capture.Active)
                return false;
            capture.Stop();
            return true;
        }

        public void Cleanup()
        {
            if (capture != null)
                capture.Stop();
            capture = null;
        }
    }

    public interface IDTAApplicationManaged
    {
        bool Init(IApplicationId id, List<IApplicationId> childs);
        IDTACaptureManaged CreateCapture(IApplicationId id);
        void Reset();
        bool GetHostAndTargetTime(IApplicationId id, ref long hostTime, ref long targetTime, ref long latency);
        bool ReadByAddr(IApplicationId id, ref IVariableAddrInfo vAddrInfo);
        bool WriteByAddr(IApplicationId id, IVariableAddrInfo vAddrInfo);
    }

    /// <summary>The connection to an application and its member applications on the virtual target.</summary>
    public class DSCDTAApplicationManaged : IDTAApplicationManaged
    {
        private readonly Dictionary<string, VirtualBoard> boards = new Dictionary<string, VirtualBoard>();

        public bool Init(IApplicationId id, List<IApplicationId> childs)
        {
            Reset();
            List<IApplicationId> ids = new List<IApplicationId>();
            ids.Add(id);
            if (childs != null)
                ids.AddRange(childs);
            foreach (IApplicationId appId in ids)
            {
                VirtualBoard board = VirtualHardware.GetBoard(((ApplicationId)appId).BoardName);
                if (board == null)
                {
                    Reset();
                    return false;
                }
                boards[appId.MemberApplicationName] = board;
            }
            return true;
        }

        private VirtualBoard BoardOf(IApplicationId id)
        {
            VirtualBoard board;
            boards.TryGetValue(id.MemberApplicationName, out board);
            return board != null && board.Present ? board : null;
        }

        public IDTACaptureManaged CreateCapture(IApplicationId id)
        {
            VirtualBoard board = BoardOf(id);
            return board == null ? null : new DTACaptureManaged(board);
        }

        public void Reset()
        {
            boards.Clear();
        }

        public bool GetHostAndTargetTime(IApplicationId id, ref long hostTime, ref long targetTime, ref long latency)
        {
            VirtualBoard board = BoardOf(id);
            return board != null && board.GetHostAndTargetTime(ref hostTime, ref targetTime, ref latency);
        }

        public bool ReadByAddr(IApplicationId id, ref IVariableAddrInfo vAddrInfo)
        {
            VirtualBoard board = BoardOf(id);
            return board != null && board.ReadValue(vAddrInfo);
        }

        public bool WriteByAddr(IApplicationId id, IVariableAddrInfo vAddrInfo)
        {
            VirtualBoard board = BoardOf(id);
            return board != null && board.WriteValue(vAddrInfo);
        }
    }
}

namespace torneTec.CmnDSValueAccessCore
{
    /// <summary>What the CAN adapter tells its client.</summary>
    public interface IBusNavNotification
    {
        void ReplayFinished();
    }

    public interface IDCIAdapterBusNav
    {
        bool isOnline();
        void goOffline();
        string getUsedAdapterTypeName();
        uint getUsedHwSerialNumber();
        uint getUsedBaudrate();
        uint getUsedControllerIndex();
        uint NumRx();
        uint NumRxErrors();
        uint NumTx();
        uint NumTxErrors();
        int replayPass();
        double replayActiveTime();
        bool replayConditionsValid();
        bool startMonitoring(IBusFrameRingBuffer monitorRingBuffer, int cycleMS);
        bool stopMonitoring();
        bool startReplay(int numPasses, double duration, IBusFrameRingBuffer replayRingBuffer, int cycleMS, IBusNavNotification client);
        bool stopReplay();
    }

    /// <summary>
    /// A CAN adapter channel on the virtual bus. Monitoring records every frame of its channel, its own included.
    /// A replay sends the frames of the replay ring buffer in time stamp order, keeping their relative times, for the
    /// given passes (0: no limit) or until the duration (0: no limit) ends; the last pass takes them out of the buffer.
    /// </summary>
    public class DCIAdapterBusNav : IDCIAdapterBusNav
    {
        private readonly VirtualInterface iface;
        private readonly uint baudrate;
        private IBusFrameRingBuffer monitorBuffer;
        private Thread replayThread;
        private readonly ManualResetEvent stopRequested = new ManualResetEvent(false);
        private DateTime replayStart;
        private int numPasses;
        private double duration;
        private int pass;
        private int numRx;
        private int numTx;

        public DCIAdapterBusNav(string vendorName, string interfaceName, uint serialNumber, uint baudrate, uint controllerIndex)
        {
            iface = VirtualHardware.FindInterface(vendorName, interfaceName, serialNumber.ToString(), controllerIndex);
            this.baudrate = baudrate;
        }

        public DCIAdapterBusNav(uint serialNumber, uint baudrate, uint controllerIndex)
            : this(null, null, serialNumber, baudrate, controllerIndex)
        {
        }

        public bool isOnline()
        {
            return iface != null && iface.Present && iface.Channel != null;
        }

        public void goOffline()
        {
            stopReplay();
            stopMonitoring();
        }

        public string getUsedAdapterTypeName() { return isOnline() ? iface.InterfaceName : ""; }
        public uint getUsedHwSerialNumber() { return isOnline() ? Convert.ToUInt32(iface.SerialNumber) : 0; }
        public uint getUsedBaudrate() { return isOnline() ? baudrate : 0; }
        public uint getUsedControllerIndex() { return isOnline() ? iface.ControllerIndex : 0; }
        public uint NumRx() { return (uint)numRx; }
        public uint NumRxErrors() { return 0; }
        public uint NumTx() { return (uint)numTx; }
        public uint NumTxErrors() { return 0; }
        public int replayPass() { return pass; }

        public double replayActiveTime()
        {
            return replayThread == null ? 0.0 : (DateTime.Now - replayStart).TotalSeconds;
        }

        public bool replayConditionsValid()
        {
            return replayThread != null && (numPasses <= 0 || pass <= numPasses) && (duration <= 0 || replayActiveTime() <= duration);
        }

        public bool startMonitoring(IBusFrameRingBuffer monitorRingBuffer, int cycleMS)
        {
            if (!isOnline())
                return false;
            if (monitorBuffer == null)
                VirtualHardware.Listen(iface.Channel, OnFrame);
            monitorBuffer = monitorRingBuffer;
            return true;
        }

        private void OnFrame(IBusFrame frame)
        {
            double now = iface.NowSeconds;
            if (monitorBuffer != null && monitorBuffer.Enqueue(BusFrame.CopyOf(frame, now, now)))
                Interlocked.Increment(ref numRx);
        }

        public bool stopMonitoring()
        {
            if (monitorBuffer == null)
                return false;
            VirtualHardware.Unlisten(iface.Channel, OnFrame);
            monitorBuffer = null;
            return true;
        }

        public bool startReplay(int numPasses, double duration, IBusFrameRingBuffer replayRingBuffer, int cycleMS, IBusNavNotification client)
        {
            if (!isOnline() || (replayThread != null && replayThread.IsAlive) || replayRingBuffer.Count == 0)
                return false;
            this.numPasses = numPasses;
            this.duration = duration;
            stopRequested.Reset();
            pass = 1;
            numTx = 0;
            replayStart = DateTime.Now;
            replayThread = new Thread(() => Replay(replayRingBuffer, client));
            replayThread.IsBackground = true;
            replayThread.Start();
            return true;
        }

        private void Replay(IBusFrameRingBuffer buffer, IBusNavNotification client)
        {
            List<IBusFrame> frames = new List<IBusFrame>();
            for (uint i = 0; i < buffer.Count; i++)
                frames.Add(buffer.Peek(i));
            frames.Sort((a, b) => a.HardwareTimestamp.CompareTo(b.HardwareTimestamp));
            double t0 = frames[0].HardwareTimestamp;
            for (; !stopRequested.WaitOne(0) && replayConditionsValid(); pass++)
            {
                DateTime passStart = DateTime.Now;
                bool lastPass = pass == numPasses || (numPasses <= 0 && duration <= 0);
                foreach (IBusFrame frame in frames)
                {
                    TimeSpan wait = TimeSpan.FromSeconds(frame.HardwareTimestamp - t0) - (DateTime.Now - passStart);
                    if ((wait > TimeSpan.Zero && stopRequested.WaitOne(wait)) || stopRequested.WaitOne(0) || !replayConditionsValid())
                        break;
                    VirtualHardware.PutFrame(iface.Channel, new BusFrame(frame.Id, frame.BusId, eDirection.eDirectionTx, frame.Data, 0, 0));
                    Interlocked.Increment(ref numTx);
                    if (lastPass)
                        buffer.Dequeue();
                }
                if (lastPass)
                    break;
            }
            if (client != null)
                client.ReplayFinished();
        }

        public bool stopReplay()
        {
            Thread thread = replayThread;
            if (thread == null)
                return false;
            stopRequested.Set();
            thread.Join();
            return true;
        }
    }
}
