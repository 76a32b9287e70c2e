/*
 * Tests CAN replay on a virtual interface: filters applied when frames are queued, a ring buffer
 * of 1000 frames, stopping and going offline. They also test platform bus monitoring, covering
 * capture channels, reads and writes by address on a single platform and on a group member, and
 * failure on a board that doesn't exist. Two smaller tests round-trip a FlexRay controller
 * configuration through XML and check that timestamp sync reads its clock parameters through the
 * synchronization context it is given. The replay tests build their own objects, while the
 * monitoring tests use the shared service from Host or PlatformKindsTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CmnDSValueAccessDTAWrapper;
using torneTec.CmnDSValueAccess;
using torneTec.CmnDSValueAccessCore;
using torneTec.Common.DataTypes;
using torneTec.Common.InterfaceDefinitions.DeviceInterfacesLib;
using Xunit;

namespace CmnDSValueAccess.Tests
{
    public class ReplayAndTargetAccessTests
    {
        /// <summary>
        /// Polls up to 100 times at 50 ms, about 5 s, and returns silently on timeout, leaving the
        /// next assertions to fail.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void ReplaySendsTheFramesTheFiltersPass()
        {
            // The interface serial is the string "5001", and GoOnline gets it as the number 5001.
            VirtualHardware.AddInterface("Vendor", "DCI-CAN", "5001", 1, "replay-bus");
            DSCCanReplay replay = new DSCCanReplay();
            Assert.True(replay.GoOnline("Vendor", "DCI-CAN", 5001, 500000, 1));
            Assert.Equal(500000u, replay.UsedBaudrate);
            // Blocks the ID range 0x101 to 0x101. Of the frames 0x100 to 0x103 at 0, 0.05, 0.10
            // and 0.15 s, the queue keeps three, and the time left is 0.15 - 0 = 0.15 s, so the
            // filter already applies when a frame is queued.
            Assert.True(replay.addBlockFilter(eDirection.eDirectionRxTx, 0, 255, 0x101, 0x101));
            for (int i = 0; i < 4; i++)
            {
                replay.ReplayRingBuffer.Enqueue(new BusFrame(0x100 + i, 1, eDirection.eDirectionRx, new byte[] { (byte)i }, 0.05 * i, 0.05 * i));
            }
            Assert.Equal(3u, replay.ReplayMessagesLeft());
            Assert.Equal(0.15, replay.ReplayTimeLeft(), 6);

            Assert.True(replay.StartReplay(1, 0));
            // The wait also requires NumRx to reach 3, and the monitor buffer then holds the three
            // sent IDs in order.
            WaitFor(() => replay.ReplayMessagesLeft() == 0 && replay.NumRx() == 3);
            Assert.Equal(3u, replay.NumTx());
            Assert.Equal(3u, replay.MonitorRingBuffer.Count);
            Assert.Equal(new[] { 0x100, 0x102, 0x103 }, new[] { replay.MonitorRingBuffer.Peek(0).Id, replay.MonitorRingBuffer.Peek(1).Id, replay.MonitorRingBuffer.Peek(2).Id });

            Assert.True(replay.clearFilters());
            // With the filters cleared, the second frame is 30 s after the first, so stopping
            // after the first send leaves one frame unsent.
            replay.ReplayRingBuffer.Enqueue(new BusFrame(0x101, 1, eDirection.eDirectionRx, new byte[0], 0, 0));
            replay.ReplayRingBuffer.Enqueue(new BusFrame(0x102, 1, eDirection.eDirectionRx, new byte[0], 30, 30));
            Assert.True(replay.StartReplay(1, 0));
            WaitFor(() => replay.NumTx() == 1);
            Assert.True(replay.StopReplay());
            Assert.Equal(1u, replay.NumTx());
            Assert.Equal(1u, replay.ReplayMessagesLeft());
            // Going offline resets the sent count to 0.
            replay.GoOffline();
            Assert.Equal(0u, replay.NumTx());
        }

        [Fact]
        public void GoOnlineOnAnAbsentInterfaceFails()
        {
            DSCCanReplay replay = new DSCCanReplay();
            // No virtual interface has serial 9999, so the replay stays offline with an empty CAN
            // type name and can't start.
            Assert.False(replay.GoOnline(9999, 500000, 0));
            Assert.Equal("", replay.UsedCanTypeName);
            Assert.False(replay.StartReplay(1, 0));
        }

        [Fact]
        public void ReplayRingBufferDropsTheOldestFrameWhenFull()
        {
            DSCCanReplay replay = new DSCCanReplay();
            // 1001 frames with IDs 0 to 1000 go into a buffer that holds 1000, so ID 0 is dropped
            // and ID 1 is at the head.
            for (int i = 0; i <= 1000; i++)
            {
                replay.ReplayRingBuffer.Enqueue(new BusFrame(i, 1, eDirection.eDirectionRx, new byte[0], i, i));
            }
            Assert.Equal(1000u, replay.ReplayMessagesLeft());
            Assert.Equal(1, replay.ReplayRingBuffer.Peek(0).Id);
            // A Tx-only pass filter makes Enqueue refuse the Rx frame and return false.
            Assert.True(replay.addPassFilter(eDirection.eDirectionTx, 0, 255, 0, 0x7FF));
            Assert.False(replay.ReplayRingBuffer.Enqueue(new BusFrame(5, 1, eDirection.eDirectionRx, new byte[0], 0, 0)));
        }

        /// <summary>
        /// A valid Int16 address record for DS1006, holding an address and a value.
        /// </summary>
        private static IVariableAddrInfo Int16At(uint address, long value)
        {
            IVariableAddrInfo info = new DSCVariableAddrInfo("DS1006");
            info.setType(BaseType.Int16);
            info.AddressU32 = address;
            info.ValueS64 = value;
            info.Valid = true;
            return info;
        }

        [Fact]
        public void BusMonitoringThroughTargetAccessCapturesReadsAndWrites()
        {
            DSCValueAccess service = Host.Start();
            PlatformBusMonitoring monitoring = new PlatformBusMonitoring();
            IDSCPlatformInfo config = service.GetPlatformConfiguration("DS1006");
            IApplicationId root = monitoring.GetRootId(config);
            Assert.True(monitoring.Init(root, monitoring.GetChildIds(config)));

            IVariableAddrInfo any = Int16At(0, 0);
            // The same record is passed for all four capture arguments; adding channel 31 a second
            // time fails.
            Assert.True(monitoring.AddBusCapture(root, 31, any, any, any, any));
            Assert.False(monitoring.AddBusCapture(root, 31, any, any, any, any));
            Assert.True(monitoring.StartBusCapture(root, 31));
            // A frame placed on channel 31 of ds1006_1 is fetched into a buffer of 100, keeping
            // its ID, bus 2 and 5-byte payload.
            VirtualHardware.GetBoard("ds1006_1").PutFrame(31, new BusFrame(0x123, 2, eDirection.eDirectionRx, new byte[] { 1, 2, 3, 4, 5 }, 0, 0));
            DSCBusMonitoringData data = new DSCBusMonitoringData(100, eBusType.eBusTypeCAN);
            Assert.True(monitoring.FetchCanMMData(root, 31, data));
            ICanFrame frame = data.GetCopyOfCanFrame(0);
            Assert.Equal(0x123, frame.Id);
            Assert.Equal(2u, frame.BusId);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, frame.Data);

            Assert.True(monitoring.WriteByAddr(root, Int16At(0x500, -3)));
            // A fresh record with value 0 gets -3 through the ref read, which shows the write
            // landed at 0x500.
            IVariableAddrInfo read = Int16At(0x500, 0);
            Assert.True(monitoring.ReadByAddr(root, ref read));
            Assert.Equal(-3, read.ValueS64);
            long host = 0, target = 0, latency = 0;
            Assert.True(monitoring.GetHostAndTargetTime(root, ref host, ref target, ref latency));

            Assert.True(monitoring.StopBusCapture(root, 31));
            Assert.True(monitoring.RemBusCapture(root, 31));
            // Once the channel is removed, fetching from it fails.
            Assert.False(monitoring.FetchCanMMData(root, 31, data));
        }

        [Fact]
        public void BusMonitoringConnectsTheMembersOfAGroup()
        {
            DSCValueAccess service = PlatformKindsTests.Start();
            PlatformBusMonitoring monitoring = new PlatformBusMonitoring();
            IDSCPlatformInfo config = service.GetPlatformConfiguration("MP");

            List<IApplicationId> children = monitoring.GetChildIds(config);
            // The children come back in the order PlatformKindsTests added them.
            Assert.Equal(new[] { "Master", "Slave" }, children.ConvertAll(c => c.MemberApplicationName));
            Assert.True(monitoring.Init(monitoring.GetRootId(config), children));
            Assert.True(monitoring.WriteByAddr(children[1], Int16At(0x510, 9)));
            // 9 written as a little-endian Int16 to the Slave member lands as bytes 9, 0 on
            // slave_board.
            Assert.Equal(new byte[] { 9, 0 }, VirtualHardware.GetBoard("slave_board").Read(0x510, 2));

            // An ID naming a board with no virtual board, so Init and adding a capture both fail.
            IApplicationId absent = new CmnDSValueAccessDTAWrapper.ApplicationId();
            absent.Init_PHS("Absent", "no_board", null, false);
            Assert.False(monitoring.Init(absent, null));
            Assert.False(monitoring.AddBusCapture(absent, 31, null, null, null, null));
        }

        [Fact]
        public void FlexRayControllerConfigSurvivesTheFile()
        {
            // Each value is checked after a round trip through a temp file, which is deleted in
            // finally.
            FlxControllerConfig config = new FlxControllerConfig { pChannel = FlxChannelType.AB, fGdBit = 0.1f, sGdCycle = 5000, bPSingleSlotEnabled = true, iPMicroPerCycle = 200000, byGColdStartAttempts = 8 };
            string file = Path.GetTempFileName();
            try
            {
                Assert.True(config.XmlSerialize(file));
                FlxControllerConfig read = FlxControllerConfig.XmlDeserialize(file);
                Assert.Equal(FlxChannelType.AB, read.pChannel);
                Assert.Equal(0.1f, read.fGdBit);
                Assert.Equal(5000, read.sGdCycle);
                Assert.True(read.bPSingleSlotEnabled);
                Assert.Equal(200000, read.iPMicroPerCycle);
                Assert.Equal(8, read.byGColdStartAttempts);
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Counts Send calls and then runs the callback on the calling thread through the base
        /// Send.
        /// </summary>
        private class CountingContext : SynchronizationContext
        {
            public int Sends;

            public override void Send(SendOrPostCallback d, object state)
            {
                Sends++;
                base.Send(d, state);
            }
        }

        [Fact]
        public void TimestampSyncTakesTheClockParametersOnTheMainThread()
        {
            ReferenceClock clock = new ReferenceClock(VirtualHardware.AddBoard("sync_board"));
            CountingContext mainThread = new CountingContext();
            DSCTimestampSync sync = new DSCTimestampSync(mainThread, clock);

            // Exactly one Send is expected, so update reads the clock parameters through the given
            // context; both frequencies are 10,000,000, the slope is 1, and the intercept is the
            // target start minus the PC start.
            sync.update();

            Assert.Equal(1, mainThread.Sends);
            Assert.Equal(clock.PCStartTime, sync.PcStartTime);
            Assert.Equal(clock.TargetStartTime, sync.TargetStart);
            Assert.Equal(10000000, sync.TargetFreq);
            Assert.Equal(10000000, sync.PcFreq);
            Assert.Equal(1.0, sync.Slope);
            Assert.Equal(clock.TargetStartTime - clock.PCStartTime, sync.Intercept);
        }
    }
}
