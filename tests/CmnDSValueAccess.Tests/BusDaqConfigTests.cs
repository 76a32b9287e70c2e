/*
 * Checks the bus DAQ configuration types without any hardware. The tests cover four things: how
 * the bus type follows from platform type and host service ID, how a configuration is split per
 * board and copied, how an online start resets the DAQ events, and how bus DAQ messages convert
 * performance-counter ticks into online, DAQ and date times. Each test builds its own objects, so
 * no state is shared between them.
 */
using System;
using System.Collections.Generic;
using torneTec.CmnDSValueAccess;
using torneTec.CmnDSValueAccessCore;
using Xunit;

namespace CmnDSValueAccess.Tests
{
    public class BusDaqConfigTests
    {
        /// <summary>
        /// The cases expect the following. The three monitoring platforms give their own bus at
        /// service 0. DS1006, MABX and MultiProcessor map 31, 30 and 29 to CAN, LIN and FlexRay.
        /// SCALEXIO and DS2510 map 63, 62 and 61 to the same buses. DS1005 at 63, DS2510 at 31 and
        /// platform None give no bus.
        /// </summary>
        [Theory]
        [InlineData(PlatformInfoType.CanMonitoring, 0, eBusType.eBusTypeCAN)]
        [InlineData(PlatformInfoType.LinMonitoring, 0, eBusType.eBusTypeLIN)]
        [InlineData(PlatformInfoType.FlexRayMonitoring, 0, eBusType.eBusTypeFLX)]
        [InlineData(PlatformInfoType.Ds1006, 31, eBusType.eBusTypeCAN)]
        [InlineData(PlatformInfoType.MABX, 30, eBusType.eBusTypeLIN)]
        [InlineData(PlatformInfoType.MultiProcessor, 29, eBusType.eBusTypeFLX)]
        [InlineData(PlatformInfoType.Ds1005, 63, eBusType.eBusTypeNone)]
        [InlineData(PlatformInfoType.Scalexio, 63, eBusType.eBusTypeCAN)]
        [InlineData(PlatformInfoType.Ds2510, 62, eBusType.eBusTypeLIN)]
        [InlineData(PlatformInfoType.Scalexio, 61, eBusType.eBusTypeFLX)]
        [InlineData(PlatformInfoType.Ds2510, 31, eBusType.eBusTypeNone)]
        [InlineData(PlatformInfoType.None, 31, eBusType.eBusTypeNone)]
        public void BusTypeFollowsPlatformAndHostService(PlatformInfoType platformType, int hostService, eBusType expected)
        {
            Assert.Equal(expected, DSCCANMMBusDaqConfig.GetBusType(platformType, hostService));
        }

        /// <summary>
        /// Split groups the configs by BoardName, so this helper sets only that and the path; the
        /// first constructor argument is always "MP".
        /// </summary>
        private static DSCVariableConfig OnBoard(string board, string path)
        {
            DSCVariableConfig config = new DSCVariableConfig("MP", path);
            config.BoardName = board;
            return config;
        }

        [Fact]
        public void SplitGivesOneConfigPerBoard()
        {
            // The 31 is the host service ID, which the split configs must keep (see the assertion
            // on B2).
            DSCCANMMBusDaqConfig config = new DSCCANMMBusDaqConfig(new DSCBusDAQReceiver(), 31);
            config.VarConfigForID.Add(OnBoard("B1", "id1"));
            config.VarConfigForID.Add(OnBoard("B2", "id2"));
            config.VarConfigForID.Add(OnBoard("B1", "id3"));
            config.VarConfigForSERVICE.Add(OnBoard("B2", "service2"));
            config.CycleMS = 200;

            Dictionary<string, DSCCANMMBusDaqConfig> split = config.Split();
            // Clearing the copy's ID list must leave the original with its three entries, so Copy
            // may not share that list.
            DSCCANMMBusDaqConfig copy = config.Copy();
            copy.VarConfigForID.Clear();
            Assert.Equal(3, config.VarConfigForID.Count);
            Assert.Equal(200, split["B1"].CycleMS);

            // B1 keeps id1 and id3 in insertion order, and B2 gets only the service entry.
            Assert.Equal(new[] { "B1", "B2" }, split.Keys);
            Assert.Equal(new[] { "id1", "id3" }, split["B1"].VarConfigForID.ConvertAll(c => c.VariablePath));
            Assert.Empty(split["B1"].VarConfigForSERVICE);
            Assert.Equal("service2", split["B2"].VarConfigForSERVICE[0].VariablePath);
            Assert.Equal(31, split["B2"].HostServiceId);
            // B1 has no DATA1 configs, so its DATA1 address info array is expected to be null
            // rather than empty.
            Assert.Null(split["B1"].getDATA1AddrInfoArray());

            DSCBusDAQResults results = new DSCBusDAQResults();
            results.Add(split["B1"], PlatformInfoType.MultiProcessor, new DSCBusDAQEvents());
            // Adding a result inside the loop must not break the enumeration: the loop sees the
            // one result, adds a second, and the count ends at 2.
            foreach (DSCBusDAQResult result in results)
            {
                results.Add(config, PlatformInfoType.MultiProcessor, new DSCBusDAQEvents());
            }
            Assert.Equal(2, results.Count);
        }

        [Fact]
        public void OnlineStartClearsDaqEventsAndCopyIsDeep()
        {
            DSCBusDAQEvents events = new DSCBusDAQEvents();
            events.NotifyOnlineStart(new DSCPCTimestamp(100));
            events.NotifyDaqStart(new DSCPCTimestamp(200));
            events.NotifyDaqStop(new DSCPCTimestamp(300));

            // The copy is taken after start 200 and stop 300, so the later start at 400 must not
            // show up in it.
            IBusDAQEvents copy = events.Copy();
            events.NotifyDaqStart(new DSCPCTimestamp(400));
            Assert.Equal(new long[] { 200 }, copy.DaqStartPerfTs);
            Assert.Equal(new long[] { 300 }, copy.DaqStopPerfTs);
            Assert.Equal(100, copy.OnlineStartTimestamp.PerfT);

            // A new online start after an online stop empties both DAQ lists, clears the latest
            // start and sets the online stop back to -1.
            events.NotifyOnlineStop(new DSCPCTimestamp(500));
            events.NotifyOnlineStart(new DSCPCTimestamp(600));
            Assert.Empty(events.DaqStartTimestamps);
            Assert.Empty(events.DaqStopTimestamps);
            Assert.Null(events.LatestDaqStartTimestamp);
            Assert.Equal(-1, events.OnlineStopTimestamp.PerfT);
        }

        [Fact]
        public void BusDaqMessagesConvertTimesAgainstTheOnlineAndDaqStart()
        {
            DSCBusDAQMessages.SelfTest();
            DSCBusDAQMessages messages = new DSCBusDAQMessages(eBusType.eBusTypeCAN, new DSCBusDAQEvents());
            // Before any online start, both conversions give -1.
            Assert.Equal(-1, messages.PCOnlineTSFromPerfT(5000));
            Assert.Equal(-1, messages.PCDaq_TS(5000));

            messages.BusDaqEvents.NotifyOnlineStart(new DSCPCTimestamp(1000));
            messages.BusDaqEvents.NotifyDaqStart(new DSCPCTimestamp(1500));
            // Trace with 1e7 ticks per second: 10.0 s is 100000000 ticks, minus this offset gives
            // 80000000, minus the online start 1000 gives 79999000, which is 7.9999 s.
            messages.RTSimTimeMinusHostTime_PerfT = 20000000;
            double pcOnlineT;
            Assert.True(messages.ApplicationTime2PCOnlineT(10.0, out pcOnlineT));

            Assert.Equal(7.9999, pcOnlineT, 9);
            // 5000 minus the online start 1000 is 4000, and the next line turns it back; as a DAQ
            // time it is 5000 minus the DAQ start 1500, so 3500.
            Assert.Equal(4000, messages.PCOnlineTSFromPerfT(5000));
            Assert.Equal(5000, messages.PerfTFromPCOnlineTS(4000));
            Assert.Equal(3500, messages.PCDaq_TS(4000));
            // The expected date is the online start 1000 taken as DateTime ticks plus 10000000
            // ticks, that is one second.
            Assert.Equal(new DateTime(1000).AddSeconds(1), messages.DateTime_TS(10000000));
            Assert.Equal(25000000, messages.I64FromTSec(messages.TSecFromI64(25000000)));
            Assert.Equal(eBusType.eBusTypeCAN, messages.BusType);
        }
    }
}
