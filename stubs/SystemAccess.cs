// Stand-in for the device access of the native value access core: real-time systems (single processor, DS2510,
// multiprocessor, SCALEXIO) and PC bus interfaces (CAN, LIN, FlexRay), working on the virtual hardware model.
// Not the original device drivers.
using System;
using System.Collections.Generic;

namespace torneTec.CmnDSValueAccessCore
{
    public interface IRTSystemAccess
    {
        int initForPHSBusPlatformWithDsDAQ(string boardName, bool netConnection);
        int initForPHSBusMPPlatformWithDsDAQ(List<string> boardNames, bool netConnection);
        int initForScalexio(string ipAddress, string applicationImageFilePath);
        int initForScalexioMCMultiApp(string ipAddress, List<string> applicationUUIDs);
        int initForDsCanApi(string vendorName, string interfaceName, uint serialNumber, byte btr0, byte btr1, uint controllerIndex);
        int initForDsLinApi(string vendorName, string interfaceName, uint serialNumber, uint controllerIndex, uint baudrate, int protocolMajorVersion, int protocolMinorVersion);
        int initForDsFlxApi(string vendorName, string interfaceName, string serialNumber, uint controllerIndex);

        bool readWriteIsEmulated();
        int readByAddr(ref IVariableAddrInfo addrInfo);
        int writeByAddr(IVariableAddrInfo addrInfo);
        bool getHostAndTargetTime(ref long hostTime, ref long targetTime, ref long latency);

        int prepareCANorLINBusCapture(string boardName, int hostServiceId, IBusMonitoringData[] busMonitoringData,
            IVariableAddrInfo[] id, IVariableAddrInfo[] service, IVariableAddrInfo[] data1, IVariableAddrInfo[] data2);
        int startCANorLINBusCapture(string boardName, int hostServiceId, IBusMonitoringData[] busMonitoringData);
        int getCANorLINCapture(string boardName, int hostServiceId, IBusMonitoringData[] busMonitoringData);
        /// <summary>A null board name and a host service of -1 mean all captures.</summary>
        int stopCANorLINCapture(string boardName, int hostServiceId);
        int isPreparedCANorLINCapture(string boardName, int hostServiceId);
        int isActiveCANorLINCapture(string boardName, int hostServiceId);
        void flushToStart();
        void reset();
    }

    /// <summary>
    /// Common part of the stand-in devices: the connected nodes, typed memory access by board name, captures by board
    /// and host service, time of host and target. The init calls a device does not support fail (0).
    /// </summary>
    public abstract class VirtualSystemAccess : IRTSystemAccess
    {
        private readonly Dictionary<string, VirtualCapture> captures = new Dictionary<string, VirtualCapture>();
        protected readonly Dictionary<string, VirtualNode> nodes = new Dictionary<string, VirtualNode>();

        public virtual int initForPHSBusPlatformWithDsDAQ(string boardName, bool netConnection) { return 0; }
        public virtual int initForPHSBusMPPlatformWithDsDAQ(List<string> boardNames, bool netConnection) { return 0; }
        public virtual int initForScalexio(string ipAddress, string applicationImageFilePath) { return 0; }
        public virtual int initForScalexioMCMultiApp(string ipAddress, List<string> applicationUUIDs) { return 0; }
        public virtual int initForDsCanApi(string vendorName, string interfaceName, uint serialNumber, byte btr0, byte btr1, uint controllerIndex) { return 0; }
        public virtual int initForDsLinApi(string vendorName, string interfaceName, uint serialNumber, uint controllerIndex, uint baudrate, int protocolMajorVersion, int protocolMinorVersion) { return 0; }
        public virtual int initForDsFlxApi(string vendorName, string interfaceName, string serialNumber, uint controllerIndex) { return 0; }

        /// <summary>Connects the boards of those names; fails when one is absent.</summary>
        protected int ConnectBoards(IEnumerable<string> boardNames)
        {
            nodes.Clear();
            foreach (string name in boardNames)
            {
                VirtualBoard board = VirtualHardware.GetBoard(name);
                if (board == null)
                {
                    nodes.Clear();
                    return 0;
                }
                nodes[name] = board;
            }
            return nodes.Count > 0 ? 1 : 0;
        }

        public virtual bool readWriteIsEmulated()
        {
            return false;
        }

        private VirtualBoard BoardOf(IVariableAddrInfo addrInfo)
        {
            VirtualNode node;
            if (addrInfo.BoardName == null || !nodes.TryGetValue(addrInfo.BoardName, out node) || !node.Present)
                return null;
            return node as VirtualBoard;
        }

        public int readByAddr(ref IVariableAddrInfo addrInfo)
        {
            VirtualBoard board = BoardOf(addrInfo);
            return board != null && board.ReadValue(addrInfo) ? 1 : 0;
        }

        public int writeByAddr(IVariableAddrInfo addrInfo)
        {
            VirtualBoard board = BoardOf(addrInfo);
            return board != null && board.WriteValue(addrInfo) ? 1 : 0;
        }

        /// <summary>Host time in precision timer ticks, target time in ticks of the first connected node's clock.</summary>
        public bool getHostAndTargetTime(ref long hostTime, ref long targetTime, ref long latency)
        {
            foreach (VirtualNode node in nodes.Values)
            {
                return node.GetHostAndTargetTime(ref hostTime, ref targetTime, ref latency);
            }
            return false;
        }

        /// <summary>The node and channel whose frames a capture takes.</summary>
        protected virtual VirtualNode CaptureSource(string boardName, int hostServiceId, out string channel)
        {
            VirtualNode node;
            nodes.TryGetValue(boardName ?? "", out node);
            VirtualBoard board = node as VirtualBoard;
            channel = board == null ? null : board.ChannelOf(hostServiceId);
            return board;
        }

        private static string Key(string boardName, int hostServiceId)
        {
            return boardName + "/" + hostServiceId;
        }

        /// <summary>Whether a capture key is meant; a null board name with host service -1 means all.</summary>
        private static bool Meant(string key, string boardName, int hostServiceId)
        {
            return (boardName == null && hostServiceId == -1) || key == Key(boardName, hostServiceId);
        }

        public int prepareCANorLINBusCapture(string boardName, int hostServiceId, IBusMonitoringData[] busMonitoringData,
            IVariableAddrInfo[] id, IVariableAddrInfo[] service, IVariableAddrInfo[] data1, IVariableAddrInfo[] data2)
        {
            string channel;
            VirtualNode node = CaptureSource(boardName, hostServiceId, out channel);
            if (node == null || captures.ContainsKey(Key(boardName, hostServiceId)))
                return 0;
            captures[Key(boardName, hostServiceId)] = new VirtualCapture(node, channel);
            return 1;
        }

        public int startCANorLINBusCapture(string boardName, int hostServiceId, IBusMonitoringData[] busMonitoringData)
        {
            VirtualCapture capture;
            if (!captures.TryGetValue(Key(boardName, hostServiceId), out capture))
                return 0;
            capture.Start();
            return 1;
        }

        public int getCANorLINCapture(string boardName, int hostServiceId, IBusMonitoringData[] busMonitoringData)
        {
            VirtualCapture capture;
            if (!captures.TryGetValue(Key(boardName, hostServiceId), out capture) || !capture.Active)
                return 0;
            foreach (IBusFrame frame in capture.TakeAll())
            {
                busMonitoringData[0].MonitoringRingBuffer.Enqueue(frame);
            }
            return 1;
        }

        public int stopCANorLINCapture(string boardName, int hostServiceId)
        {
            int stopped = 0;
            foreach (string key in new List<string>(captures.Keys))
            {
                if (Meant(key, boardName, hostServiceId))
                {
                    captures[key].Stop();
                    captures.Remove(key);
                    stopped = 1;
                }
            }
            return stopped;
        }

        public int isPreparedCANorLINCapture(string boardName, int hostServiceId)
        {
            VirtualCapture capture;
            return captures.TryGetValue(Key(boardName, hostServiceId), out capture) && !capture.Active ? 1 : 0;
        }

        public int isActiveCANorLINCapture(string boardName, int hostServiceId)
        {
            foreach (KeyValuePair<string, VirtualCapture> pair in captures)
            {
                if (pair.Value.Active && Meant(pair.Key, boardName, hostServiceId))
                    return 1;
            }
            return 0;
        }

        public void flushToStart()
        {
        }

        public void reset()
        {
            stopCANorLINCapture(null, -1);
            nodes.Clear();
        }
    }

    /// <summary>A single processor board (DS1005, DS1006, MABX) or a DS2510, addressed by board name or IP address.</summary>
    public class DSCRTSystemAccess : VirtualSystemAccess
    {
        public override int initForPHSBusPlatformWithDsDAQ(string boardName, bool netConnection)
        {
            return ConnectBoards(new string[] { boardName });
        }

        public override int initForScalexio(string ipAddress, string applicationImageFilePath)
        {
            return ConnectBoards(new string[] { ipAddress });
        }
    }

    /// <summary>A multiprocessor system (member boards) or a SCALEXIO system (its applications, named by UUID).</summary>
    public class DSCRTMPSystemAccess : VirtualSystemAccess
    {
        public override int initForPHSBusMPPlatformWithDsDAQ(List<string> boardNames, bool netConnection)
        {
            return ConnectBoards(boardNames);
        }

        public override int initForScalexioMCMultiApp(string ipAddress, List<string> applicationUUIDs)
        {
            if (VirtualHardware.GetBoard(ipAddress) == null)
                return 0;
            return ConnectBoards(applicationUUIDs);
        }
    }

    /// <summary>A channel of a PC bus interface; captures take every frame of its bus channel.</summary>
    public class DSCPCSystemAccess : VirtualSystemAccess
    {
        private VirtualInterface usedInterface;
        private uint usedBaudrate;

        private int Open(string vendorName, string interfaceName, string serialNumber, uint controllerIndex, uint baudrate)
        {
            usedInterface = VirtualHardware.FindInterface(vendorName, interfaceName, serialNumber, controllerIndex);
            if (usedInterface == null || usedInterface.Channel == null)
            {
                usedInterface = null;
                return 0;
            }
            usedBaudrate = baudrate;
            nodes[usedInterface.Name] = usedInterface;
            return 1;
        }

        /// <summary>The baud rate from the bus timing registers, for a 16 MHz controller clock.</summary>
        public static uint BaudrateFromBTR(byte btr0, byte btr1)
        {
            uint prescaler = (uint)(btr0 & 0x3F) + 1;
            uint quanta = 3u + (uint)(btr1 & 0x0F) + (uint)((btr1 >> 4) & 0x07);
            return 16000000u / (2u * prescaler * quanta);
        }

        public override int initForDsCanApi(string vendorName, string interfaceName, uint serialNumber, byte btr0, byte btr1, uint controllerIndex)
        {
            return Open(vendorName, interfaceName, serialNumber.ToString(), controllerIndex, BaudrateFromBTR(btr0, btr1));
        }

        public override int initForDsLinApi(string vendorName, string interfaceName, uint serialNumber, uint controllerIndex, uint baudrate, int protocolMajorVersion, int protocolMinorVersion)
        {
            return Open(vendorName, interfaceName, serialNumber.ToString(), controllerIndex, baudrate);
        }

        public override int initForDsFlxApi(string vendorName, string interfaceName, string serialNumber, uint controllerIndex)
        {
            return Open(vendorName, interfaceName, serialNumber, controllerIndex, 0);
        }

        public override bool readWriteIsEmulated()
        {
            return true;
        }

        protected override VirtualNode CaptureSource(string boardName, int hostServiceId, out string channel)
        {
            channel = usedInterface == null ? null : usedInterface.Channel;
            return usedInterface;
        }

        public string getUsedAdapterTypeName()
        {
            return usedInterface == null ? "" : usedInterface.InterfaceName;
        }

        public uint getUsedHwSerialNumber()
        {
            uint serialNumber;
            return usedInterface != null && uint.TryParse(usedInterface.SerialNumber, out serialNumber) ? serialNumber : 0;
        }

        public uint getUsedBaudrate()
        {
            return usedInterface == null ? 0 : usedBaudrate;
        }

        public uint getUsedControllerIndex()
        {
            return usedInterface == null ? 0 : usedInterface.ControllerIndex;
        }
    }
}
