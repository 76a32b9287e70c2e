/*
 * Builds the shared test host: one value-access service per test run, wired through a service
 * provider to the experiment platform list, a global state manager and a project manager, with
 * three processor platforms that each have a virtual board. Monitoring adds bus monitoring
 * platforms on virtual interface channels. The two receiver classes buffer what the service
 * delivers into blocking collections, so a test thread can wait for each item with a timeout.
 * Start must run before a test uses the service, and because the static state carries over from
 * test to test, test parallelization is turned off for the assembly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using torneTec.CmnDSValueAccess;
using torneTec.CmnDSValueAccessCore;
using torneTec.Common.BasicVarDesc;
using torneTec.Common.DataTypes;
using torneTec.Common.InterfaceDefinitions.ComponentManagementLib;
using torneTec.Common.ServiceProvider;
using torneTec.Common.ValueAccess;
using torneTec.GlobalStateManagerInternalLib5;
using torneTec.InterfaceDefinitions.PlatformManagement;
using torneTec.PlatformManagement.Automation;
using torneTec.ProjectExperimentInternalLib5;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CmnDSValueAccess.Tests
{
    /// <summary>Plays the host tool: its services, once for the test run, and the platforms of the experiment.</summary>
    internal static class Host
    {
        /// <summary>
        /// Static, so platforms added by any test class stay in this list for the rest of the run.
        /// </summary>
        public static readonly ExperimentPlatformAccess Platforms = new ExperimentPlatformAccess();
        public static readonly GlobalStateManager Gsm = new GlobalStateManager();
        /// <summary>
        /// Null until the first Start; every later Start returns this same instance.
        /// </summary>
        private static DSCValueAccess service;

        /// <summary>The application every processor platform runs: an int, a double and a pointer to a float.</summary>
        public static VariableDescription Application(string name)
        {
            // Counter sits at 0x100 and the 8-byte Gain at 0x108, while the four UInt32 CAN
            // variables are spaced 4 bytes apart from 0x400 to 0x40C; the related file names come
            // from the lower-cased application name, e.g. ds1006.sdf.
            return new VariableDescription(name)
                .AddVariable("Model Root/Counter", BaseType.Int32, 0x100)
                .AddVariable("Model Root/Gain", BaseType.Float64, 0x108)
                .AddVariable("Model Root/Pointed", BaseType.Float32, 0x200, 4, VDAddressModeConstants.Explicit)
                .AddVariable("Model Root/CAN/ID", BaseType.UInt32, 0x400)
                .AddVariable("Model Root/CAN/SERVICE", BaseType.UInt32, 0x404)
                .AddVariable("Model Root/CAN/DATA1", BaseType.UInt32, 0x408)
                .AddVariable("Model Root/CAN/DATA2", BaseType.UInt32, 0x40C)
                .AddRelatedFile("sdf", name + ".sdf")
                .AddRelatedFile("trc", name + ".trc")
                .AddRasterInfo(0.001);
        }

        /// <summary>A board whose application holds at 0x200 a pointer to 0x300.</summary>
        public static void AddBoard(string boardName)
        {
            // The 4 bytes of the unsigned value 0x300 go to address 0x200, which is where
            // Application places the explicit-address variable Pointed.
            VirtualHardware.AddBoard(boardName).Write(0x200, BitConverter.GetBytes(0x300u));
        }

        public static PlatformObject AddProcessorPlatform(string name, PlatformType type, string boardName)
        {
            // The board is created first, so the board name stored on the platform below names a
            // board that exists.
            AddBoard(boardName);
            // The application takes the lower-cased platform name, e.g. "DS1006" gives "ds1006".
            PlatformObject platform = new PlatformObject(name, type, new Device(Application(name.ToLower())));
            platform.Information[PlatformInformation.BoardName] = boardName;
            platform.Information[PlatformInformation.InterfaceConnectionType] = InterfaceConnectionType.Bus;
            Platforms.Add(platform);
            return platform;
        }

        public static DSCValueAccess Start()
        {
            // Each call installs a plain context on the calling thread, since the test runner can
            // call Start from different threads; the base context runs posted callbacks on the
            // thread pool.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            // Only the first call registers the services and adds the three platforms, and it does
            // both before GetService is called.
            if (service == null)
            {
                ServiceProviderClass serviceProvider = new ServiceProviderClass();
                // Each service is registered under the GUID of its interface type.
                serviceProvider.RegisterService(Platforms, typeof(IExperimentPlatformAccess).GUID);
                serviceProvider.RegisterService(Gsm, typeof(IGlobalStateCCPoint).GUID);
                // The project manager works in the system temp directory.
                serviceProvider.RegisterService(new ProjectManager(Path.GetTempPath()), typeof(IDSProjectManager).GUID);
                AddProcessorPlatform("DS1006", PlatformType.Ds1006, "ds1006_1");
                AddProcessorPlatform("DS1005", PlatformType.Ds1005, "ds1005_1");
                AddProcessorPlatform("MABX", PlatformType.Mabx, "mabx_1");
                service = DSCValueAccess.GetService();
            }
            // This runs on every Start and not only the first, so each test begins with state 1 at
            // value 1 even when an earlier test changed it.
            SetState(1, 1);
            return service;
        }

        public static void SetState(int stateID, int value)
        {
            // The value is only set when it differs, so repeated Start calls issue no set for an
            // unchanged value.
            if (Gsm.GetState(stateID) != value)
            {
                Gsm.SetState(stateID, value);
            }
        }
    }

    /// <summary>A bus monitoring platform on a new virtual interface channel of vendor "Vendor".</summary>
    internal static class Monitoring
    {
        /// <summary>
        /// Registers a virtual interface of vendor "Vendor" and then a platform without a device,
        /// whose channel selection and controller selection share one PmChannel matching that
        /// interface name, serial and controller index.
        /// </summary>
        public static PlatformObject Add(string name, PlatformType type, string interfaceName, string serial, int controllerIndex, string channel)
        {
            VirtualHardware.AddInterface("Vendor", interfaceName, serial, (uint)controllerIndex, channel);
            PlatformObject platform = new PlatformObject(name, type, null);
            PmChannel selected = new PmChannel { Interface = new PmInterface { Name = interfaceName, SerialNumber = serial, Vendor = new PmVendor { Name = "Vendor" } }, ControllerIndex = controllerIndex };
            platform.InterfaceSelection.SelectedChannel = new PmSelection { Channel = selected };
            platform.InterfaceSelection.SelectedController = new PmSelection { Controller = selected };
            platform.CANSettings.BTR0 = 0x01;
            platform.CANSettings.BTR1 = 0x1C;
            platform.LINSettings.BaudRate = 19200;
            platform.LINSettings.ProtocolVersion = LINProtocolVersion.Protocol_2_1;
            Host.Platforms.Add(platform);
            return platform;
        }
    }

    /// <summary>Keeps a copy of each frame delivered by bus DAQ, with its PC time stamp.</summary>
    internal class BusReceiver : IBusDAQReceiver
    {
        /// <summary>
        /// Written by the thread that delivers DAQ data and taken by the test thread; each entry
        /// pairs a frame with its PC time stamp.
        /// </summary>
        public readonly BlockingCollection<Tuple<IBusFrame, double>> Frames = new BlockingCollection<Tuple<IBusFrame, double>>();
        public IBusDAQEvents LastEvents;

        /// <summary>
        /// Each raw data block overwrites LastEvents, so after a call it holds the events of the
        /// last block; the frames are then read by index.
        /// </summary>
        public void NewBusDAQData(List<IBusDAQRawDataAccess> busDAQRawData)
        {
            foreach (IBusDAQRawDataAccess data in busDAQRawData)
            {
                LastEvents = data.BusDaqEvents;
                for (uint i = 0; i < data.NumMessages(); i++)
                {
                    // -1 is the stamp that gets stored if the getter leaves the value unchanged.
                    double pcTime = -1;
                    // CAN and LIN pick their own getters, and every other bus type is read as
                    // FlexRay.
                    IBusFrame frame = data.BusType == eBusType.eBusTypeCAN ? data.GetCanFrame(i, ref pcTime)
                        : data.BusType == eBusType.eBusTypeLIN ? (IBusFrame)data.GetLinFrame(i, ref pcTime) : data.GetFlxFrame(i, ref pcTime);
                    Frames.Add(Tuple.Create(frame, pcTime));
                }
            }
        }

        /// <summary>
        /// Returns null after 4 s with no frame, and drops the time stamp.
        /// </summary>
        public IBusFrame Next(int timeoutMs = 4000)
        {
            Tuple<IBusFrame, double> frame;
            return Frames.TryTake(out frame, timeoutMs) ? frame.Item1 : null;
        }
    }

    /// <summary>Collects what a watcher posts.</summary>
    internal class Receiver : IValueChangedReceiver
    {
        public readonly BlockingCollection<object> Values = new BlockingCollection<object>();

        public void ValueChanged(object value)
        {
            Values.Add(value);
        }

        public object Next(int timeoutMs = 3000)
        {
            object value;
            // A timeout yields the string "none" instead of null, so a failing Assert.Equal shows
            // "none" as the actual value.
            return Values.TryTake(out value, timeoutMs) ? value : "none";
        }
    }
}
