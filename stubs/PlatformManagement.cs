// Stand-in for the host tool's platform management: the platforms of the active experiment, their information
// (board name, IP address, serial number, connection) and the settings of bus monitoring platforms.
// Filled by whoever plays the host (example, tests); not the host's code.
using System.Collections.Generic;
using torneTec.PlatformManagement.Automation;

namespace torneTec.PlatformManagement.Automation
{
    public enum PlatformType
    {
        None,
        Ds1005,
        Ds1006,
        Mabx,
        Mpm,
        Scalexio,
        CanMon,
        LinMon,
        FlexRayMon
    }

    public enum InterfaceConnectionType
    {
        Bus,
        Ethernet
    }

    public enum ConnectionState
    {
        Disconnected,
        Connected
    }

    public enum PlatformInformation
    {
        BoardName,
        IPAddress,
        SerialNumber,
        InterfaceConnectionType,
        ConnectionState
    }

    public enum LINProtocolVersion
    {
        Protocol_1_3,
        Protocol_2_0,
        Protocol_2_1,
        Protocol_2_2
    }

    public interface IPlatformInformation
    {
        object GetPlatformInformation(PlatformInformation information);
    }

    public class PmVendor
    {
        public string Name { get; set; }
    }

    public class PmInterface
    {
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public PmVendor Vendor { get; set; }
    }

    /// <summary>A channel (CAN, LIN) or controller (FlexRay) of a bus interface.</summary>
    public class PmChannel
    {
        public PmInterface Interface { get; set; }
        public int ControllerIndex { get; set; }
    }

    public class PmSelection
    {
        public PmChannel Channel { get; set; }
        public PmChannel Controller { get; set; }
    }

    public class PmInterfaceSelection
    {
        public bool AutomaticAssignment { get; set; }
        public PmSelection SelectedChannel { get; set; }
        public PmSelection SelectedController { get; set; }
    }

    public class PmCANSettings
    {
        public int BaudRate { get; set; }
        public byte BTR0 { get; set; }
        public byte BTR1 { get; set; }
    }

    public class PmLINSettings
    {
        public int BaudRate { get; set; }
        public LINProtocolVersion ProtocolVersion { get; set; }
    }

    public interface IPmCANMonitoringPlatform
    {
        PmInterfaceSelection InterfaceSelection { get; }
        PmCANSettings CANSettings { get; }
    }

    public interface IPmLINMonitoringPlatform
    {
        PmInterfaceSelection InterfaceSelection { get; }
        PmLINSettings LINSettings { get; }
    }

    public interface IPmFlexRayMonitoringPlatform
    {
        PmInterfaceSelection InterfaceSelection { get; }
    }
}

namespace torneTec.InterfaceDefinitions.PlatformManagement
{
    public interface IPlatformObject
    {
        PlatformType ProvidedPlatformType { get; }

        string PoExperimentName { get; }

        object PoInternalInterfaces { get; }

        /// <summary>The member platforms of a group platform (multiprocessor system, SCALEXIO with several applications).</summary>
        List<IPlatformObject> PoChildPlatforms { get; }
    }

    public interface IExperimentPlatformAccess
    {
        IPlatformObject GetPlatform(string platformName);
    }

    /// <summary>The platforms of the active experiment, found by name.</summary>
    public class ExperimentPlatformAccess : IExperimentPlatformAccess
    {
        private readonly Dictionary<string, IPlatformObject> platforms = new Dictionary<string, IPlatformObject>();

        public IPlatformObject GetPlatform(string platformName)
        {
            IPlatformObject platform;
            lock (platforms)
            {
                platforms.TryGetValue(platformName, out platform);
            }
            return platform;
        }

        public void Add(IPlatformObject platform)
        {
            lock (platforms)
            {
                platforms[platform.PoExperimentName] = platform;
            }
        }
    }

    /// <summary>A platform of the experiment; a bus monitoring platform also has its interface selection and settings.</summary>
    public class PlatformObject : IPlatformObject, IPlatformInformation, IPmCANMonitoringPlatform, IPmLINMonitoringPlatform, IPmFlexRayMonitoringPlatform
    {
        public PlatformObject(string name, PlatformType type, object internalInterfaces)
        {
            PoExperimentName = name;
            ProvidedPlatformType = type;
            PoInternalInterfaces = internalInterfaces;
            PoChildPlatforms = new List<IPlatformObject>();
            Information = new Dictionary<PlatformInformation, object>();
            Information[PlatformInformation.ConnectionState] = ConnectionState.Connected;
            InterfaceSelection = new PmInterfaceSelection();
            CANSettings = new PmCANSettings();
            LINSettings = new PmLINSettings();
        }

        public PlatformType ProvidedPlatformType { get; private set; }
        public string PoExperimentName { get; private set; }
        public object PoInternalInterfaces { get; set; }
        public List<IPlatformObject> PoChildPlatforms { get; private set; }

        public Dictionary<PlatformInformation, object> Information { get; private set; }
        public PmInterfaceSelection InterfaceSelection { get; private set; }
        public PmCANSettings CANSettings { get; private set; }
        public PmLINSettings LINSettings { get; private set; }

        public object GetPlatformInformation(PlatformInformation information)
        {
            object value;
            Information.TryGetValue(information, out value);
            return value;
        }
    }
}
