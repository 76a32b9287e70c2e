/*
 * Runs bus data acquisition end to end through DSCValueAccess over the virtual hardware. A
 * monitoring platform is registered, a BusReceiver is added as a watcher, frames are put on a
 * virtual channel, and the test checks the frames, times and DAQ events the receiver gets. The
 * status test checks online and offline calls against the platform's connection state. Every test
 * removes its watchers, because the channel listeners are static and would otherwise get the
 * frames of later tests.
 */
using System;
using System.Collections.Concurrent;
using torneTec.CmnDSValueAccess;
using torneTec.CmnDSValueAccessCore;
using torneTec.InterfaceDefinitions.PlatformManagement;
using torneTec.PlatformManagement.Automation;
using Xunit;

namespace CmnDSValueAccess.Tests
{
    public class BusDaqTests
    {
        private static readonly string[] None = new string[0];

        /// <summary>
        /// The second data byte is fixed at 0xA5, so each check covers the whole two-byte payload.
        /// </summary>
        private static BusFrame Frame(int id, byte data)
        {
            return new BusFrame(id, 1, eDirection.eDirectionRx, new byte[] { data, 0xA5 }, 0, 0);
        }

        /// <summary>
        /// The platform name goes in for all four path arrays at host service 0, and the watcher
        /// must exist and accept an update rate of 100.
        /// </summary>
        private static IBusDAQRawDataAccess AddMonitor(DSCValueAccess service, string platform, IBusDAQReceiver receiver)
        {
            string[] board = { platform };
            IBusDAQRawDataAccess access = service.addBusDAQWatcher(platform, 0, board, board, board, board, receiver);
            Assert.NotNull(access);
            Assert.True(service.ConfigureUpdateRate(receiver, 100));
            return access;
        }

        [Fact]
        public void CanMonitoringDeliversTheBusFramesInOrderWithPcTimeStamps()
        {
            DSCValueAccess service = Host.Start();
            Monitoring.Add("CAN1", PlatformType.CanMon, "CAN-IF", "1234", 1, "can-bus-1");
            BusReceiver receiver = new BusReceiver();
            IBusDAQRawDataAccess access = AddMonitor(service, "CAN1", receiver);
            Assert.True(service.TryStartPolling(receiver));

            // The time is read before the frames are sent, so each frame's PC online time should
            // be (sent minus online start PerfT) / 1e7 seconds, give or take 0.1.
            long sent = new CPrecisionTimer().NowHighResTicks();
            for (int i = 0; i < 3; i++)
            {
                VirtualHardware.PutFrame("can-bus-1", Frame(0x100 + i, (byte)i));
            }
            for (int i = 0; i < 3; i++)
            {
                Tuple<IBusFrame, double> frame;
                // Each frame may take up to 4000 ms; the IDs 0x100, 0x101 and 0x102 must arrive in
                // that order.
                Assert.True(receiver.Frames.TryTake(out frame, 4000));
                Assert.Equal(0x100 + i, frame.Item1.Id);
                Assert.Equal(new byte[] { (byte)i, 0xA5 }, frame.Item1.Data);
                double expected = (sent - access.BusDaqEvents.OnlineStartTimestamp.PerfT) / 1e7;
                Assert.InRange(frame.Item2, expected - 0.1, expected + 0.1);
            }

            // Once the watcher is removed, a frame on the same channel must not arrive within 1500
            // ms.
            service.remBusDAQWatcher(receiver);
            VirtualHardware.PutFrame("can-bus-1", Frame(0x200, 0));
            Assert.Null(receiver.Next(1500));
        }

        [Theory]
        [InlineData(PlatformType.LinMon, "LIN1")]
        [InlineData(PlatformType.FlexRayMon, "FLX1")]
        public void LinAndFlexRayMonitoringDeliverTheirFrames(PlatformType type, string platform)
        {
            DSCValueAccess service = Host.Start();
            Monitoring.Add(platform, type, platform + "-IF", "77", 0, platform + "-bus");
            BusReceiver receiver = new BusReceiver();
            AddMonitor(service, platform, receiver);

            VirtualHardware.PutFrame(platform + "-bus", Frame(0x21, 7));
            IBusFrame frame = receiver.Next();
            // The watcher is removed before the asserts, so a failed assert leaves no listener on
            // the channel.
            service.remBusDAQWatcher(receiver);
            Assert.Equal(0x21, frame.Id);
            Assert.Equal(new byte[] { 7, 0xA5 }, frame.Data);
        }

        [Fact]
        public void ModelFramesOfHostService31ArriveWithTheMeasurementEvents()
        {
            DSCValueAccess service = Host.Start();
            const string can = "DS1006()://Model Root/CAN/";
            BusReceiver receiver = new BusReceiver();
            Assert.NotNull(service.addBusDAQWatcher("DS1006", 31, new[] { can + "ID" }, new[] { can + "SERVICE" }, new[] { can + "DATA1" }, new[] { can + "DATA2" }, receiver));
            service.ConfigureUpdateRate(receiver, 100);
            VirtualBoard board = VirtualHardware.GetBoard("ds1006_1");
            try
            {
                Host.SetState(2, 1);
                // The frame on host service 30 must not reach the receiver: the next frame is
                // 0x310 from service 31.
                board.PutFrame(30, Frame(0x300, 3));
                board.PutFrame(31, Frame(0x310, 1));
                Assert.Equal(0x310, receiver.Next().Id);
                // After SetState(2, 1) the receiver's events must hold one DAQ start and no stop;
                // after SetState(2, 0) there must be one stop.
                Assert.Single(receiver.LastEvents.DaqStartTimestamps);
                Assert.Empty(receiver.LastEvents.DaqStopTimestamps);

                Host.SetState(2, 0);
                board.PutFrame(31, Frame(0x311, 2));
                Assert.Equal(new byte[] { 2, 0xA5 }, receiver.Next().Data);
                Assert.Single(receiver.LastEvents.DaqStopTimestamps);
            }
            finally
            {
                // The finally block resets the state and removes the watcher even when an assert
                // fails, so the 100 ms check after it finds nothing.
                Host.SetState(2, 0);
                service.remBusDAQWatcher(receiver);
            }
            Assert.Null(receiver.Next(100));
        }

        private class StatusReceiver : IDSCanStatusReceiver
        {
            public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();

            public void IsOnline(string deviceName, string usedCanTypeName, string vendorName, string interfaceName, uint usedSerial, uint usedBaudrate, uint usedControllerIndex)
            {
                Calls.Add("online " + deviceName + " " + usedSerial + " " + usedBaudrate);
            }

            public void IsOffline(string deviceName)
            {
                Calls.Add("offline " + deviceName);
            }

            /// <summary>
            /// The wait is 4000 ms, and on timeout it returns "none", so a failed assert shows the
            /// missing call.
            /// </summary>
            public string Next()
            {
                string call;
                return Calls.TryTake(out call, 4000) ? call : "none";
            }
        }

        [Fact]
        public void CanStatusFollowsTheInterface()
        {
            DSCValueAccess service = Host.Start();
            Monitoring.Add("CAN2", PlatformType.CanMon, "CAN-IF", "2345", 2, "can-bus-2");
            StatusReceiver present = new StatusReceiver();
            // The returned config keeps its values after the watcher is removed; the serial "2345"
            // must read as 2345 and the baud rate as 250000, which the test never sets.
            DSCCanStatusConfig status = service.addDSCanStatusWatcher("CAN2", present);
            service.remDSCanStatusWatcher(present);
            Assert.True(status.Online);
            Assert.Equal("CAN-IF", status.UsedCanTypeName);
            Assert.Equal(2345u, status.UsedHWSerialNumber);
            Assert.Equal(250000u, status.UsedBaudrate);
            Assert.Equal(2u, status.UsedControllerIndex);

            PlatformObject can3 = Monitoring.Add("CAN3", PlatformType.CanMon, "CAN-IF", "3456", 0, "can-bus-3");
            can3.Information[PlatformInformation.ConnectionState] = ConnectionState.Disconnected;
            StatusReceiver away = new StatusReceiver();
            // With CAN3 disconnected, the new status watcher must report offline.
            Assert.False(service.addDSCanStatusWatcher("CAN3", away).Online);

            can3.Information[PlatformInformation.ConnectionState] = ConnectionState.Connected;
            BusReceiver busReceiver = new BusReceiver();
            AddMonitor(service, "CAN3", busReceiver);
            // After reconnecting, adding a bus monitor on CAN3 must send the status watcher an
            // online call with serial 3456 and baud rate 250000.
            Assert.Equal("online CAN3 3456 250000", away.Next());

            // Removing the platform must give the watcher an offline call.
            service.NotifyPlatformRemoved("CAN3");
            Assert.Equal("offline CAN3", away.Next());
            service.remBusDAQWatcher(busReceiver);
            service.remDSCanStatusWatcher(away);
        }
    }
}
