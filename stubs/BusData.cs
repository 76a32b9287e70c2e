// Working replacement for the bus data part of the native value access core (CmnDSValueAccessCore): bus frames,
// the frame ring buffer with its filters, monitoring data built from captures, FlexRay controller config types.
// Not the original core.
using System;
using System.Collections.Generic;
using CmnDSValueAccessDTAWrapper;

namespace torneTec.CmnDSValueAccessCore
{
    public enum eBusType
    {
        eBusTypeNone = 0,
        eBusTypeCAN = 1,
        eBusTypeLIN = 2,
        eBusTypeFLX = 3
    }

    [Flags]
    public enum eDirection
    {
        eDirectionRx = 1,
        eDirectionTx = 2,
        eDirectionRxTx = 3
    }

    public enum FlxChannelType
    {
        None,
        A,
        B,
        AB
    }

    public interface IFlxControllerConfig
    {
    }

    public interface IBusFrame
    {
        /// <summary>CAN or LIN identifier, FlexRay slot.</summary>
        int Id { get; }
        uint BusId { get; }
        eDirection Direction { get; }
        byte[] Data { get; }
        /// <summary>Seconds on the clock of the interface or board that saw the frame.</summary>
        double HardwareTimestamp { get; }
        /// <summary>Seconds of application (model) time.</summary>
        double ApplicationTimestamp { get; }
    }

    public interface ICanFrame : IBusFrame
    {
    }

    public interface ILinFrame : IBusFrame
    {
    }

    public interface IFlxFrame : IBusFrame
    {
    }

    public class BusFrame : ICanFrame, ILinFrame, IFlxFrame
    {
        public BusFrame(int id, uint busId, eDirection direction, byte[] data, double hardwareTimestamp, double applicationTimestamp)
        {
            Id = id;
            BusId = busId;
            Direction = direction;
            Data = (byte[])data.Clone();
            HardwareTimestamp = hardwareTimestamp;
            ApplicationTimestamp = applicationTimestamp;
        }

        public int Id { get; private set; }
        public uint BusId { get; private set; }
        public eDirection Direction { get; private set; }
        public byte[] Data { get; private set; }
        public double HardwareTimestamp { get; private set; }
        public double ApplicationTimestamp { get; private set; }

        public static BusFrame CopyOf(IBusFrame f, double hardwareTimestamp, double applicationTimestamp)
        {
            return new BusFrame(f.Id, f.BusId, f.Direction, f.Data, hardwareTimestamp, applicationTimestamp);
        }
    }

    public interface IBusFrameRingBuffer
    {
        uint Count { get; }
        /// <summary>Seconds between the oldest and the newest frame (hardware time stamps).</summary>
        double TimeStampRange { get; }
        eBusType BusType { get; }

        bool addPassFilter(eDirection direction, uint busIDLower, uint busIDUpper, int frameIDLower, int frameIDUpper);
        bool addBlockFilter(eDirection direction, uint busIDLower, uint busIDUpper, int frameIDLower, int frameIDUpper);
        void ClearFilters();

        /// <summary>Adds a frame that the filters let pass, dropping the oldest when full; false when filtered out.</summary>
        bool Enqueue(IBusFrame frame);
        IBusFrame Dequeue();
        IBusFrame Peek(uint index);
        void Clear();
    }

    /// <summary>
    /// Frames in arrival order with a fixed capacity. With pass filters a frame must match one of them;
    /// a frame matching a block filter is not taken.
    /// </summary>
    public class DSCBusFrameRingBuffer : IBusFrameRingBuffer
    {
        private class Filter
        {
            public eDirection Direction;
            public uint BusLower, BusUpper;
            public int IdLower, IdUpper;

            public bool Matches(IBusFrame f)
            {
                return (Direction & f.Direction) != 0 && f.BusId >= BusLower && f.BusId <= BusUpper && f.Id >= IdLower && f.Id <= IdUpper;
            }
        }

        private readonly LinkedList<IBusFrame> frames = new LinkedList<IBusFrame>();
        private readonly List<Filter> passFilters = new List<Filter>();
        private readonly List<Filter> blockFilters = new List<Filter>();
        private readonly uint capacity;

        public DSCBusFrameRingBuffer(uint capacity, eBusType busType)
        {
            this.capacity = capacity;
            BusType = busType;
        }

        public eBusType BusType { get; private set; }

        public uint Count
        {
            get { lock (frames) { return (uint)frames.Count; } }
        }

        public double TimeStampRange
        {
            get
            {
                lock (frames)
                {
                    return frames.Count == 0 ? 0.0 : frames.Last.Value.HardwareTimestamp - frames.First.Value.HardwareTimestamp;
                }
            }
        }

        public bool addPassFilter(eDirection direction, uint busIDLower, uint busIDUpper, int frameIDLower, int frameIDUpper)
        {
            return AddFilter(passFilters, direction, busIDLower, busIDUpper, frameIDLower, frameIDUpper);
        }

        public bool addBlockFilter(eDirection direction, uint busIDLower, uint busIDUpper, int frameIDLower, int frameIDUpper)
        {
            return AddFilter(blockFilters, direction, busIDLower, busIDUpper, frameIDLower, frameIDUpper);
        }

        private bool AddFilter(List<Filter> filters, eDirection direction, uint busIDLower, uint busIDUpper, int frameIDLower, int frameIDUpper)
        {
            if (busIDLower > busIDUpper || frameIDLower > frameIDUpper)
            {
                return false;
            }
            lock (frames)
            {
                filters.Add(new Filter { Direction = direction, BusLower = busIDLower, BusUpper = busIDUpper, IdLower = frameIDLower, IdUpper = frameIDUpper });
            }
            return true;
        }

        public void ClearFilters()
        {
            lock (frames)
            {
                passFilters.Clear();
                blockFilters.Clear();
            }
        }

        public bool Enqueue(IBusFrame frame)
        {
            lock (frames)
            {
                if ((passFilters.Count > 0 && !passFilters.Exists(f => f.Matches(frame))) || blockFilters.Exists(f => f.Matches(frame)))
                {
                    return false;
                }
                if (capacity == 0)
                {
                    return false;
                }
                if (frames.Count >= capacity)
                {
                    frames.RemoveFirst();
                }
                frames.AddLast(frame);
                return true;
            }
        }

        public IBusFrame Dequeue()
        {
            lock (frames)
            {
                if (frames.Count == 0)
                {
                    return null;
                }
                IBusFrame frame = frames.First.Value;
                frames.RemoveFirst();
                return frame;
            }
        }

        public IBusFrame Peek(uint index)
        {
            lock (frames)
            {
                if (index >= frames.Count)
                {
                    return null;
                }
                LinkedListNode<IBusFrame> node = frames.First;
                for (uint i = 0; i < index; i++)
                {
                    node = node.Next;
                }
                return node.Value;
            }
        }

        public void Clear()
        {
            lock (frames)
            {
                frames.Clear();
            }
        }
    }

    public interface IBusMonitoringData
    {
        IBusFrameRingBuffer MonitoringRingBuffer { get; }
        /// <summary>Application time of the oldest frame.</summary>
        double TApp0 { get; }
        /// <summary>Application minus hardware time of the oldest frame, NaN without frames.</summary>
        double TAppMinusTHWSample { get; }

        ICanFrame GetCopyOfCanFrame(uint index);
        ILinFrame GetCopyOfLinFrame(uint index);
        IFlxFrame GetCopyOfFlxFrame(uint index);
        void Clear();

        bool EnqueueCanMMCapture(IDTACaptureResultManaged id, IDTACaptureResultManaged service, IDTACaptureResultManaged data1, IDTACaptureResultManaged data2);
        bool EnqueueLinMMCapture(IDTACaptureResultManaged id, IDTACaptureResultManaged service, IDTACaptureResultManaged data1, IDTACaptureResultManaged data2);
    }

    /// <summary>
    /// Captured frames of one bus. A multi-message capture of a real-time model gives four results sampled together:
    /// ID (frame identifier), SERVICE (bits 0-7 bus id, bits 8-15 data length, bits 16-17 direction),
    /// DATA1 (data bytes 0-3) and DATA2 (data bytes 4-7), little endian; the sample time is the application time.
    /// </summary>
    public class DSCBusMonitoringData : IBusMonitoringData
    {
        private readonly DSCBusFrameRingBuffer ringBuffer;

        public DSCBusMonitoringData(uint capacity, eBusType busType)
        {
            ringBuffer = new DSCBusFrameRingBuffer(capacity, busType);
        }

        public IBusFrameRingBuffer MonitoringRingBuffer
        {
            get { return ringBuffer; }
        }

        public double TApp0
        {
            get
            {
                IBusFrame first = ringBuffer.Peek(0);
                return first == null ? double.NaN : first.ApplicationTimestamp;
            }
        }

        public double TAppMinusTHWSample
        {
            get
            {
                IBusFrame first = ringBuffer.Peek(0);
                return first == null ? double.NaN : first.ApplicationTimestamp - first.HardwareTimestamp;
            }
        }

        public ICanFrame GetCopyOfCanFrame(uint index)
        {
            return ringBuffer.BusType == eBusType.eBusTypeCAN ? CopyOf(index) : null;
        }

        public ILinFrame GetCopyOfLinFrame(uint index)
        {
            return ringBuffer.BusType == eBusType.eBusTypeLIN ? CopyOf(index) : null;
        }

        public IFlxFrame GetCopyOfFlxFrame(uint index)
        {
            return ringBuffer.BusType == eBusType.eBusTypeFLX ? CopyOf(index) : null;
        }

        private BusFrame CopyOf(uint index)
        {
            IBusFrame frame = ringBuffer.Peek(index);
            return frame == null ? null : BusFrame.CopyOf(frame, frame.HardwareTimestamp, frame.ApplicationTimestamp);
        }

        public void Clear()
        {
            ringBuffer.Clear();
        }

        public bool EnqueueCanMMCapture(IDTACaptureResultManaged id, IDTACaptureResultManaged service, IDTACaptureResultManaged data1, IDTACaptureResultManaged data2)
        {
            return EnqueueMMCapture(eBusType.eBusTypeCAN, id, service, data1, data2);
        }

        public bool EnqueueLinMMCapture(IDTACaptureResultManaged id, IDTACaptureResultManaged service, IDTACaptureResultManaged data1, IDTACaptureResultManaged data2)
        {
            return EnqueueMMCapture(eBusType.eBusTypeLIN, id, service, data1, data2);
        }

        private bool EnqueueMMCapture(eBusType busType, IDTACaptureResultManaged id, IDTACaptureResultManaged service, IDTACaptureResultManaged data1, IDTACaptureResultManaged data2)
        {
            int n = id.Values.Length;
            if (ringBuffer.BusType != busType || service.Values.Length != n || data1.Values.Length != n || data2.Values.Length != n)
            {
                return false;
            }
            for (int i = 0; i < n; i++)
            {
                ulong s = service.Values[i];
                byte[] data = new byte[8];
                BitConverter.GetBytes((uint)data1.Values[i]).CopyTo(data, 0);
                BitConverter.GetBytes((uint)data2.Values[i]).CopyTo(data, 4);
                Array.Resize(ref data, (int)Math.Min(8, (s >> 8) & 0xFF));
                double t = id.TimeStamps[i];
                ringBuffer.Enqueue(new BusFrame((int)id.Values[i], (uint)(s & 0xFF), (eDirection)((s >> 16) & 3), data, t, t));
            }
            return true;
        }

        /// <summary>The four capture values (ID, SERVICE, DATA1, DATA2) that describe a frame, as a model would sample them.</summary>
        public static ulong[] ToMMValues(IBusFrame frame)
        {
            byte[] data = new byte[8];
            Array.Copy(frame.Data, data, Math.Min(8, frame.Data.Length));
            ulong service = frame.BusId & 0xFF | (ulong)Math.Min(8, frame.Data.Length) << 8 | (ulong)frame.Direction << 16;
            return new ulong[] { (ulong)frame.Id, service, BitConverter.ToUInt32(data, 0), BitConverter.ToUInt32(data, 4) };
        }
    }
}
