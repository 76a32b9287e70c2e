/*
 * Tests the service against platforms grouped under a parent and against single ones: a
 * multiprocessor group of two DS1006 members, a SCALEXIO group with two applications, a single
 * SCALEXIO application and a platform described as DS2510. All of them are added once to the
 * shared host platform list. A variable path has the form member()://path, and the platform name
 * passed with it selects the group that holds the member. The tests write, read and watch
 * variables, then check the bytes that land on the virtual boards and the configuration the
 * service reports. A last test skips the host platforms and uses a hand-written platform access
 * that resolves every scalar variable to one fixed address.
 */
using System;
using System.Collections.Generic;
using torneTec.CmnDSValueAccess;
using torneTec.CmnDSValueAccessCore;
using torneTec.Common.DataTypes;
using torneTec.Common.InterfaceDefinitions.ComponentManagementLib;
using torneTec.InterfaceDefinitions.PlatformManagement;
using torneTec.PlatformManagement.Automation;
using Xunit;

namespace CmnDSValueAccess.Tests
{
    public class PlatformKindsTests
    {
        /// <summary>
        /// Static guard, so the platforms are added only once, even though this class and
        /// ReplayAndTargetAccessTests both call Start.
        /// </summary>
        private static bool added;

        /// <summary>
        /// The application carries uuid as metadata "ID" plus device info with the processor and
        /// service ID. The board is named after the uuid when one is given, otherwise after the
        /// lower-cased name, e.g. "Slave" gives "slave_board".
        /// </summary>
        private static PlatformObject Member(string name, PlatformType type, string uuid, string processor, int serviceID)
        {
            PlatformObject member = new PlatformObject(name, type, new Device(Host.Application(name.ToLower())
                .SetMetaInformation("ID", uuid).AddDeviceInfo("DS1006", processor, serviceID)));
            Host.AddBoard(uuid ?? name.ToLower() + "_board");
            member.Information[PlatformInformation.BoardName] = uuid ?? name.ToLower() + "_board";
            return member;
        }

        /// <summary>A multiprocessor system, a SCALEXIO with one and one with two applications, a DS2510.</summary>
        internal static DSCValueAccess Start()
        {
            DSCValueAccess service = Host.Start();
            if (added)
                return service;
            added = true;
            // The group has no device of its own, and its board name matches the board that Member
            // creates for "Master".
            PlatformObject mp = new PlatformObject("MP", PlatformType.Mpm, null);
            mp.Information[PlatformInformation.BoardName] = "master_board";
            mp.Information[PlatformInformation.InterfaceConnectionType] = InterfaceConnectionType.Bus;
            mp.PoChildPlatforms.Add(Member("Master", PlatformType.Ds1006, null, "master", 1));
            mp.PoChildPlatforms.Add(Member("Slave", PlatformType.Ds1006, null, "slave", 2));
            Host.Platforms.Add(mp);

            // The group's board is named after its IP and is created bare, without the pointer
            // that Host.AddBoard writes; its members get boards named after their uuids.
            PlatformObject multi = new PlatformObject("SCALEXIO", PlatformType.Scalexio, new Device(null));
            multi.Information[PlatformInformation.IPAddress] = "127.0.0.2";
            multi.PoChildPlatforms.Add(Member("App1", PlatformType.Scalexio, "uuid-app1", null, 0));
            multi.PoChildPlatforms.Add(Member("App2", PlatformType.Scalexio, "uuid-app2", null, 0));
            VirtualHardware.AddBoard("127.0.0.2");
            Host.Platforms.Add(multi);

            // A member used directly as a top-level platform; it has a uuid-named board from
            // Member and a bare board named after its IP.
            PlatformObject single = Member("ScalexioSingle", PlatformType.Scalexio, "uuid-single", null, 0);
            single.Information[PlatformInformation.IPAddress] = "127.0.0.4";
            VirtualHardware.AddBoard("127.0.0.4");
            Host.Platforms.Add(single);

            // Typed as Scalexio but carrying "DS2510" device info; ConfigurationListsTheMembers
            // expects it to be reported as Ds2510. Its board is named after its IP and gets the
            // pointer at 0x200.
            PlatformObject ds2510 = new PlatformObject("DS2510", PlatformType.Scalexio, new Device(Host.Application("ds2510").AddDeviceInfo("DS2510", null, 0)));
            ds2510.Information[PlatformInformation.IPAddress] = "127.0.0.3";
            Host.AddBoard("127.0.0.3");
            Host.Platforms.Add(ds2510);
            return service;
        }

        /// <summary>
        /// Each case gives the platform, the member addressed inside it (a single platform uses its
        /// own name) and the board the bytes must land on.
        /// </summary>
        [Theory]
        [InlineData("MP", "Slave", "slave_board")]
        [InlineData("SCALEXIO", "App2", "uuid-app2")]
        [InlineData("ScalexioSingle", "ScalexioSingle", "uuid-single")]
        [InlineData("DS2510", "DS2510", "127.0.0.3")]
        public void MemberVariablesAreWrittenReadAndWatched(string platform, string member, string board)
        {
            DSCValueAccess service = Start();
            string counter = member + "()://Model Root/Counter";
            Receiver receiver = new Receiver();

            // Pointed goes through the pointer at 0x200, and the check reads the float at 0x304, 4
            // bytes past the 0x300 target that AddBoard stored.
            service.WriteValue(member + "()://Model Root/Pointed", platform, 1.5);
            Assert.Equal(1.5, service.ReadValue(member + "()://Model Root/Pointed", platform));
            Assert.Equal(1.5f, BitConverter.ToSingle(VirtualHardware.GetBoard(board).Read(0x304, 4), 0));

            // The counter is set to 1 before the watcher is added, so the first posted value is 1;
            // posted values arrive as long, hence 1L and 2L.
            service.WriteValue(counter, platform, 1);
            service.AddVariableWatcher(receiver, counter, platform);
            Assert.Equal(1L, receiver.Next());
            service.WriteValue(counter, platform, 2);
            Assert.Equal(2L, receiver.Next());
            // The service is shared by the whole run, so the watcher is removed before the test
            // ends.
            service.RemoveVariableWatcher(receiver);
        }

        [Fact]
        public void ConfigurationListsTheMembers()
        {
            DSCValueAccess service = Start();
            string path;
            bool busConnection;

            IDSCPlatformInfo mp = service.GetPlatformConfiguration("MP");
            Assert.True(mp.IsGroup);
            Assert.Equal(PlatformInfoType.MultiProcessor, mp.PlatformType);
            // Board names come in member order; the processor name comes back upper-cased ("slave"
            // gives "SLAVE"), and the service ID is the 2 passed to Member.
            Assert.Equal(new[] { "master_board", "slave_board" }, mp.GetChildBoardNames());
            Assert.Equal("SLAVE", mp.GetProcessorNameFor("Slave"));
            Assert.Equal(2, mp.GetServiceIDFor("Slave"));
            // The member is taken from the "Slave()" prefix of the path, so the board is the
            // slave's and not the group's master_board.
            Assert.Equal("slave_board", service.GetBoardName("MP", "Slave()://Model Root/Gain", out path, out busConnection));

            IDSCPlatformInfo scalexio = service.GetPlatformConfiguration("SCALEXIO");
            Assert.True(scalexio.IsGroup);
            Assert.Equal(new[] { "uuid-app1", "uuid-app2" }, scalexio.GetChildApplicationUUIDs());
            // The board for App1 is the group's IP and not App1's own uuid board.
            Assert.Equal("127.0.0.2", scalexio.GetBoardNameFor("App1"));

            IDSCPlatformInfo single = service.GetPlatformConfiguration("ScalexioSingle");
            Assert.False(single.IsGroup);
            Assert.Equal("uuid-single", single.ApplicationUUID);

            IDSCPlatformInfo ds2510 = service.GetPlatformConfiguration("DS2510");
            Assert.Equal(PlatformInfoType.Ds2510, ds2510.PlatformType);
            Assert.Equal("127.0.0.3", ds2510.BoardName);
        }

        [Fact]
        public void PathNamingNoMemberFails()
        {
            DSCValueAccess service = Start();
            // The message names both the group and the full path of the member that isn't found.
            Exception error = Assert.Throws<Exception>(() => service.ReadValue("Nobody()://Model Root/Counter", "MP"));
            Assert.Contains("readValueFromBuffer for MP Nobody()://Model Root/Counter failed.", error.Message);
        }

        /// <summary>
        /// Acts as both the platform access and the platform object: GetPlatformObject returns
        /// itself for any name, and GetPlatform returns null. resolveScalarVariable maps every
        /// variable to a UInt16 at 0x40 on unit_board, and every multiprocessor method reports
        /// failure.
        /// </summary>
        private class UnitTestPlatforms : IExperimentPlatformAccess, IPlatformInfoUnitTestAccess, IPlatformInfoUnitTest
        {
            public IPlatformObject GetPlatform(string platformName) { return null; }
            public IPlatformInfoUnitTest GetPlatformObject(string platformName) { return this; }

            public bool IsVirtual { get; set; }
            public bool Connected { get; set; }
            public bool Active { get; set; }
            public int SerialNumber { get; set; }
            public string SerialNumberString { get; set; }
            public string InterfaceName { get; set; }
            public string VendorName { get; set; }
            public int ControllerIndex { get; set; }
            public string ApplicationImageFilePath { get; set; }
            public string IPAdress { get; set; }
            public PlatformType PlatformType { get; set; }
            public InterfaceConnectionType ConnectionType { get; set; }
            public byte BTR0 { get; set; }
            public byte BTR1 { get; set; }
            public int Baudrate { get; set; }
            public int LINProtocolMajorVersion { get; set; }
            public int LINProtocolMinorVersion { get; set; }
            public string SPBoardName { get { return "unit_board"; } }
            public string SPProcessorName { get { return "unit"; } }

            public bool resolveScalarVariable(ref DSCVariableConfig varConfig)
            {
                varConfig.BoardName = SPBoardName;
                varConfig.AddrInfo.setType(BaseType.UInt16);
                varConfig.AddrInfo.AddressU32 = 0x40;
                varConfig.AddrInfo.Valid = true;
                return true;
            }

            public bool resolveScalarMPVariable(ref DSCVariableConfig varConfig) { return false; }
            public string MPBoardName(string processorName) { return null; }
            public bool getMPBoardNames(string platformName, out List<string> boardNames) { boardNames = null; return false; }
            public IDSCPlatformInfo GetPlatformConfiguration() { return new DSCPlatformInfo("Unit", null, PlatformInfoType.Ds1006); }
        }

        [Fact]
        public void UnitTestAccessReadsAndWrites()
        {
            Host.Start();
            VirtualHardware.AddBoard("unit_board");
            // Built directly, apart from the host's singleton; Host.Start still runs first and
            // installs the synchronization context on this thread.
            DSCValueAccess service = new DSCValueAccess(new UnitTestPlatforms { Connected = true, PlatformType = PlatformType.Ds1006 });
            // Start without the global state manager, then go online before any access; shutdown
            // follows in finally.
            service.NotifyStartupWithoutGSM();
            service.NotifyOnlineState2(true);
            try
            {
                // 513 is 0x0201, so the UInt16 is stored little-endian as bytes 1, 2 at 0x40 and
                // reads back as 513ul.
                service.WriteValue("Unit()://Model Root/Any", "Unit", 513);
                Assert.Equal(513ul, service.ReadValue("Unit()://Model Root/Any", "Unit"));
                Assert.Equal(new byte[] { 1, 2 }, VirtualHardware.GetBoard("unit_board").Read(0x40, 2));
            }
            finally
            {
                // Shuts down this separately made service even when an assertion fails.
                service.NotifyShutdown();
            }
        }
    }
}
