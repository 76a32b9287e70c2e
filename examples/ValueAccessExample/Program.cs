// Plays the host tool for the value access service: registers the host's (stand-in) services with one DS1006
// platform and a CAN monitoring platform, starts the service, goes online and measures, writes, reads and watches
// variables, monitors CAN frames, then stops.
using System;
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

namespace ValueAccessExample
{
    internal class Program
    {
        /// <summary>
        /// Receives the values reported for the watched Counter variable and prints each value it
        /// is given.
        /// </summary>
        private class PrintingReceiver : IValueChangedReceiver
        {
            public void ValueChanged(object value)
            {
                Console.WriteLine("  watched Counter: " + value);
            }
        }

        /// <summary>
        /// Prints every CAN frame in each batch handed to NewBusDAQData.
        /// </summary>
        private class PrintingBusReceiver : IBusDAQReceiver
        {
            public void NewBusDAQData(List<IBusDAQRawDataAccess> busDAQRawData)
            {
                foreach (IBusDAQRawDataAccess data in busDAQRawData)
                {
                    // NumMessages() is evaluated again on each pass, and the unsigned index
                    // matches the index type that GetCanFrame takes.
                    for (uint i = 0; i < data.NumMessages(); i++)
                    {
                        double pcTime = 0;
                        // GetCanFrame fills pcTime through the ref argument, which is why it needs
                        // an initial value.
                        ICanFrame frame = data.GetCanFrame(i, ref pcTime);
                        // X3 pads the id to at least three hex digits, and BitConverter joins the
                        // bytes with dashes. For example, a frame with id 0x120 and data {0x11,
                        // 0x00} prints as "120 [11-00]".
                        Console.WriteLine(string.Format("  CAN frame 0x{0:X3} [{1}] at {2:F3} s after online", frame.Id, BitConverter.ToString(frame.Data), pcTime));
                    }
                }
            }
        }

        /// <summary>
        /// The part before "://" names the platform "DS1006", the same name passed as the platform
        /// argument on every value access call.
        /// </summary>
        private const string Counter = "DS1006()://Model Root/Counter";
        private const string Gain = "DS1006()://Model Root/Gain";

        private static void Main()
        {
            // Installs a default SynchronizationContext on the main thread so that
            // SynchronizationContext.Current is not null there; the default context posts
            // callbacks to the thread pool.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());

            // The target: a DS1006 board running an application with a few variables.
            VirtualHardware.AddBoard("ds1006_1");
            // The offsets leave no overlap for these sizes: the Float64 Gain takes 0x1000 to
            // 0x1007, the Int32 Counter takes 0x1008 to 0x100B, and the UInt8 Mode sits at 0x100C.
            VariableDescription application = new VariableDescription("demo")
                .AddVariable("Model Root/Gain", BaseType.Float64, 0x1000)
                .AddVariable("Model Root/Counter", BaseType.Int32, 0x1008)
                .AddVariable("Model Root/Mode", BaseType.UInt8, 0x100C)
                .AddRelatedFile("sdf", "demo.sdf")
                .AddRelatedFile("trc", "demo.trc")
                .AddRelatedFile("ApplicationImage", "demo.x86")
                .AddRasterInfo(0.001);
            PlatformObject ds1006 = new PlatformObject("DS1006", PlatformType.Ds1006, new Device(application));
            // This board name must equal the one registered with VirtualHardware.AddBoard above.
            ds1006.Information[PlatformInformation.BoardName] = "ds1006_1";
            ds1006.Information[PlatformInformation.InterfaceConnectionType] = InterfaceConnectionType.Bus;

            // A CAN monitoring platform on channel 1 of a virtual CAN interface, connected to the bus "vehicle-can".
            VirtualHardware.AddInterface("torneTec", "DCI-CAN", "4711", 1, "vehicle-can");
            PlatformObject canMonitor = new PlatformObject("CAN Monitor", PlatformType.CanMon, null);
            // Vendor, interface name, serial number and controller index repeat the values given
            // to VirtualHardware.AddInterface.
            PmChannel channel = new PmChannel { Interface = new PmInterface { Name = "DCI-CAN", SerialNumber = "4711", Vendor = new PmVendor { Name = "torneTec" } }, ControllerIndex = 1 };
            canMonitor.InterfaceSelection.SelectedChannel = new PmSelection { Channel = channel };
            canMonitor.CANSettings.BTR0 = 0x01;
            canMonitor.CANSettings.BTR1 = 0x1C;

            // The host's services.
            ExperimentPlatformAccess platforms = new ExperimentPlatformAccess();
            platforms.Add(ds1006);
            platforms.Add(canMonitor);
            GlobalStateManager gsm = new GlobalStateManager();
            ServiceProviderClass serviceProvider = new ServiceProviderClass();
            // Each service is registered under the GUID of its interface, and all three are
            // registered before DSCValueAccess.GetService is called.
            serviceProvider.RegisterService(platforms, typeof(IExperimentPlatformAccess).GUID);
            serviceProvider.RegisterService(gsm, typeof(IGlobalStateCCPoint).GUID);
            serviceProvider.RegisterService(new ProjectManager(Path.Combine(Path.GetTempPath(), "ValueAccessExample")), typeof(IDSProjectManager).GUID);

            DSCValueAccess valueAccess = DSCValueAccess.GetService();
            // The same two states are set back to 0 in reverse order before shutdown.
            gsm.SetState(1, 1);
            gsm.SetState(2, 1);
            Console.WriteLine("online, measuring");

            valueAccess.WriteValue(Gain, "DS1006", 2.5);
            valueAccess.WriteValue("DS1006()://Model Root/Mode", "DS1006", 3);
            // Reads back the values just written, so Gain should show 2.5 and Mode should show 3.
            Console.WriteLine("Gain read back: " + valueAccess.ReadValue(Gain, "DS1006"));
            Console.WriteLine("Mode read back: " + valueAccess.ReadValue("DS1006()://Model Root/Mode", "DS1006"));

            PrintingReceiver receiver = new PrintingReceiver();
            valueAccess.AddVariableWatcher(receiver, Counter, "DS1006");
            // The pauses before and between the writes of 10, 20 and 30 give the watcher time to
            // report each value.
            Thread.Sleep(1500);
            for (int i = 1; i <= 3; i++)
            {
                valueAccess.WriteValue(Counter, "DS1006", i * 10);
                Thread.Sleep(1500);
            }
            // The watcher is removed by passing the same receiver instance that was added.
            valueAccess.RemoveVariableWatcher(receiver);

            string path;
            bool busConnection;
            // The board name is the return value, and the path comes back through the out
            // parameter.
            Console.WriteLine("board of " + Gain + ": " + valueAccess.GetBoardName("DS1006", Gain, out path, out busConnection) + ", path " + path);
            IDSCPlatformInfo config = valueAccess.GetPlatformConfiguration("DS1006");
            Console.WriteLine("configuration: " + config.PlatformType + " board " + config.BoardName + " processor " + config.ProcessorName + " base period " + config.BaseTaskSamplingPeriod);

            PrintingBusReceiver busReceiver = new PrintingBusReceiver();
            string[] board = { "CAN Monitor" };
            // The same single-element array is passed for all four array parameters.
            valueAccess.addBusDAQWatcher("CAN Monitor", 0, board, board, board, board, busReceiver);
            valueAccess.ConfigureUpdateRate(busReceiver, 100);
            Console.WriteLine("frames put on vehicle-can as the receiver got them:");
            for (int i = 0; i < 3; i++)
            {
                // Puts frames with ids 0x120, 0x121 and 0x122 on the bus the monitor is connected
                // to, and the second data byte carries the loop index.
                VirtualHardware.PutFrame("vehicle-can", new BusFrame(0x120 + i, 1, eDirection.eDirectionRx, new byte[] { 0x11, (byte)i }, 0, 0));
                Thread.Sleep(300);
            }
            // The wait after the last frame gives the receiver time to get it before the watcher
            // is removed.
            Thread.Sleep(500);
            valueAccess.remBusDAQWatcher(busReceiver);

            gsm.SetState(2, 0);
            gsm.SetState(1, 0);
            // NotifyShutdown is called only after both states have been reset.
            valueAccess.NotifyShutdown();
            Console.WriteLine("offline, service shut down");
        }
    }
}
