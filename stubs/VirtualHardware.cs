// Stand-in for the real-time hardware: one small virtual hardware model shared by the stand-in devices.
// Boards (processor boards, SCALEXIO systems and applications) have a memory and a clock; bus interfaces sit on
// channels. A frame put on a channel reaches every capture listening there. Whoever plays the host (example, tests)
// fills the model. Not a simulation of real devices.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace torneTec.CmnDSValueAccessCore
{
    /// <summary>A board or interface with its own clock, running from its creation.</summary>
    public class VirtualNode
    {
        private readonly Stopwatch clock = Stopwatch.StartNew();

        public VirtualNode(string name)
        {
            Name = name;
            Present = true;
        }

        public string Name { get; private set; }

        /// <summary>False while the device is switched off or unplugged.</summary>
        public bool Present { get; set; }

        public double NowSeconds
        {
            get { return clock.Elapsed.TotalSeconds; }
        }

        public long NowTicks
        {
            get { return clock.Elapsed.Ticks; }
        }

        /// <summary>Host time in precision timer ticks and this node's time in ticks, read together.</summary>
        public bool GetHostAndTargetTime(ref long hostTime, ref long targetTime, ref long latency)
        {
            if (!Present)
                return false;
            CPrecisionTimer timer = new CPrecisionTimer();
            long before = timer.NowHighResTicks();
            targetTime = NowTicks;
            hostTime = timer.NowHighResTicks();
            latency = hostTime - before;
            return true;
        }
    }

    /// <summary>A processor board or a real-time application: memory, clock and the bus channels of its model.</summary>
    public class VirtualBoard : VirtualNode
    {
        private readonly Dictionary<uint, byte> memory = new Dictionary<uint, byte>();

        public VirtualBoard(string name) : base(name)
        {
        }

        public byte[] Read(uint address, int count)
        {
            byte[] bytes = new byte[count];
            lock (memory)
            {
                for (int i = 0; i < count; i++)
                {
                    memory.TryGetValue(address + (uint)i, out bytes[i]);
                }
            }
            return bytes;
        }

        public void Write(uint address, byte[] bytes)
        {
            lock (memory)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    memory[address + (uint)i] = bytes[i];
                }
            }
        }

        /// <summary>Where the value lies: the address plus offset, or, dereferenced once, the held pointer plus offset.</summary>
        private uint ValueAddress(IVariableAddrInfo info)
        {
            uint address = info.AddressU32;
            for (int i = 0; i < info.DereferenceDepthU16; i++)
            {
                address = BitConverter.ToUInt32(Read(address, 4), 0);
            }
            return address + info.Offset0U32;
        }

        public bool ReadValue(IVariableAddrInfo info)
        {
            DSCVariableAddrInfo value = info as DSCVariableAddrInfo;
            int size = DSCVariableAddrInfo.SizeOf(info.getType());
            if (value == null || !info.Valid || size == 0)
            {
                return false;
            }
            value.FromBytes(Read(ValueAddress(info), size));
            return true;
        }

        public bool WriteValue(IVariableAddrInfo info)
        {
            DSCVariableAddrInfo value = info as DSCVariableAddrInfo;
            if (value == null || !info.Valid || DSCVariableAddrInfo.SizeOf(info.getType()) == 0)
            {
                return false;
            }
            Write(ValueAddress(info), value.ToBytes());
            return true;
        }

        /// <summary>The channel on which the model sends the frames of a host service.</summary>
        public string ChannelOf(int hostServiceId)
        {
            return Name + "/" + hostServiceId;
        }

        /// <summary>The model sends a frame; it reaches the captures of this board for the host service.</summary>
        public void PutFrame(int hostServiceId, IBusFrame frame)
        {
            VirtualHardware.PutFrame(ChannelOf(hostServiceId), frame);
        }
    }

    /// <summary>A channel (controller) of a PC bus interface, connected to a bus channel.</summary>
    public class VirtualInterface : VirtualNode
    {
        public VirtualInterface(string vendor, string interfaceName, string serialNumber, uint controllerIndex, string channel)
            : base(interfaceName + " #" + serialNumber + "/" + controllerIndex)
        {
            Vendor = vendor;
            InterfaceName = interfaceName;
            SerialNumber = serialNumber;
            ControllerIndex = controllerIndex;
            Channel = channel;
        }

        public string Vendor { get; private set; }
        public string InterfaceName { get; private set; }
        public string SerialNumber { get; private set; }
        public uint ControllerIndex { get; private set; }
        /// <summary>The bus channel the interface is connected to, null when it is not connected.</summary>
        public string Channel { get; set; }
    }

    /// <summary>Frames seen on a channel since the capture started, stamped with the clock of the capturing node.</summary>
    public class VirtualCapture
    {
        private readonly List<IBusFrame> pending = new List<IBusFrame>();
        private readonly VirtualNode node;
        private readonly string channel;

        public VirtualCapture(VirtualNode node, string channel)
        {
            this.node = node;
            this.channel = channel;
        }

        public bool Active { get; private set; }

        public void Start()
        {
            if (!Active)
            {
                Active = true;
                VirtualHardware.Listen(channel, OnFrame);
            }
        }

        public void Stop()
        {
            Active = false;
            VirtualHardware.Unlisten(channel, OnFrame);
        }

        private void OnFrame(IBusFrame frame)
        {
            double now = node.NowSeconds;
            lock (pending)
            {
                pending.Add(BusFrame.CopyOf(frame, now, now));
            }
        }

        public List<IBusFrame> TakeAll()
        {
            lock (pending)
            {
                List<IBusFrame> frames = new List<IBusFrame>(pending);
                pending.Clear();
                return frames;
            }
        }
    }

    public static class VirtualHardware
    {
        private static readonly Dictionary<string, VirtualBoard> boards = new Dictionary<string, VirtualBoard>();
        private static readonly List<VirtualInterface> interfaces = new List<VirtualInterface>();
        private static readonly Dictionary<string, List<Action<IBusFrame>>> listeners = new Dictionary<string, List<Action<IBusFrame>>>();

        public static VirtualBoard AddBoard(string name)
        {
            lock (boards)
            {
                VirtualBoard board = new VirtualBoard(name);
                boards[name] = board;
                return board;
            }
        }

        /// <summary>The board of that name, null when there is none or it is not present.</summary>
        public static VirtualBoard GetBoard(string name)
        {
            VirtualBoard board = null;
            lock (boards)
            {
                if (name != null)
                    boards.TryGetValue(name, out board);
            }
            return board != null && board.Present ? board : null;
        }

        public static VirtualInterface AddInterface(string vendor, string interfaceName, string serialNumber, uint controllerIndex, string channel)
        {
            VirtualInterface iface = new VirtualInterface(vendor, interfaceName, serialNumber, controllerIndex, channel);
            lock (interfaces)
            {
                interfaces.Add(iface);
            }
            return iface;
        }

        /// <summary>The present interface channel matching; a null vendor or interface name matches any.</summary>
        public static VirtualInterface FindInterface(string vendor, string interfaceName, string serialNumber, uint controllerIndex)
        {
            lock (interfaces)
            {
                return interfaces.Find(i => i.Present && (vendor == null || i.Vendor == vendor) && (interfaceName == null || i.InterfaceName == interfaceName)
                    && i.SerialNumber == serialNumber && i.ControllerIndex == controllerIndex);
            }
        }

        /// <summary>Puts a frame on a channel, as another node of the bus would: every listener there gets it.</summary>
        public static void PutFrame(string channel, IBusFrame frame)
        {
            List<Action<IBusFrame>> receivers;
            lock (listeners)
            {
                if (channel == null || !listeners.TryGetValue(channel, out receivers))
                    return;
                receivers = new List<Action<IBusFrame>>(receivers);
            }
            receivers.ForEach(r => r(frame));
        }

        public static void Listen(string channel, Action<IBusFrame> receiver)
        {
            lock (listeners)
            {
                if (channel == null)
                    return;
                if (!listeners.ContainsKey(channel))
                    listeners[channel] = new List<Action<IBusFrame>>();
                listeners[channel].Add(receiver);
            }
        }

        public static void Unlisten(string channel, Action<IBusFrame> receiver)
        {
            lock (listeners)
            {
                if (channel != null && listeners.ContainsKey(channel))
                    listeners[channel].Remove(receiver);
            }
        }
    }
}
