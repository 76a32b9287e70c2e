/*
 * Exercises the shared value-access service started by Host against simulated boards. It checks
 * reads and writes, watchers, the online state, error reporting and shutdown. Most tests reuse the
 * instance that Host.Start returns, so values and state set in one test carry into the next. For
 * that reason the tests restore the state they change and write a known value before asserting.
 * Errors are reported asynchronously on standard error, so those tests redirect Console.Error and
 * poll it for the expected text.
 */
using System;
using System.IO;
using System.Threading;
using torneTec.CmnDSValueAccess;
using torneTec.Common.ServiceProvider;
using torneTec.Common.ServiceProviderInterfaces;
using Xunit;

namespace CmnDSValueAccess.Tests
{
    public class ValueAccessTests
    {
        /// <summary>
        /// Written by several tests against the same shared service, so each test writes it before
        /// relying on its value.
        /// </summary>
        private const string Counter = "DS1006()://Model Root/Counter";

        [Fact]
        public void GetServiceStartsOneServiceAndRegistersIt()
        {
            DSCValueAccess service = Host.Start();

            Assert.Same(service, DSCValueAccess.GetService());
            ISpServices services = new ServiceProviderClass().Services;
            int registered = 0;
            for (int i = 0; i < services.Count; i++)
            {
                // Matches by reference, so the test fails if the same instance is registered twice
                // or not at all.
                registered += services.Item(i).Service == service ? 1 : 0;
            }
            Assert.Equal(1, registered);
        }

        [Fact]
        public void ReadsOnlyWhileTheToolIsOnline()
        {
            DSCValueAccess service = Host.Start();
            Host.SetState(1, 0);
            // xUnit's Assert.Throws<Exception> requires the exact Exception type, not a subclass.
            Assert.Throws<Exception>(() => service.ReadValue(Counter, "DS1006"));

            Host.SetState(1, 1);
            service.WriteValue(Counter, "DS1006", 7);
            Assert.Equal(7L, service.ReadValue(Counter, "DS1006"));

            Host.SetState(1, 0);
            Assert.Throws<Exception>(() => service.ReadValue(Counter, "DS1006"));
            // Restores the state that lets later tests, which share the service, read and write.
            Host.SetState(1, 1);
        }

        [Theory]
        [InlineData("DS1006")]
        [InlineData("DS1005")]
        [InlineData("MABX")]
        public void WrittenValuesAreReadBackFromTheTarget(string platform)
        {
            DSCValueAccess service = Host.Start();
            string root = platform + "()://Model Root/";

            service.WriteValue(root + "Counter", platform, -42);
            service.WriteValue(root + "Gain", platform, 2.5);
            DSCVariableConfig pointed = new DSCVariableConfig(platform, root + "Pointed");
            service.WriteValue2(pointed, platform, 0.75);

            Assert.Equal(-42L, service.ReadValue(root + "Counter", platform));
            Assert.Equal(2.5, service.ReadValue2(new DSCVariableConfig(platform, root + "Gain"), platform));
            Assert.Equal(0.75, service.ReadValue(root + "Pointed", platform));
            // Reads four raw bytes from the board, whose name is the lowercased platform plus
            // "_1", for example "mabx_1" for MABX. 0.75 is exactly representable as a float, so
            // exact equality holds after the round trip.
            Assert.Equal(0.75f, BitConverter.ToSingle(torneTec.CmnDSValueAccessCore.VirtualHardware.GetBoard(platform.ToLower() + "_1").Read(0x304, 4), 0));
        }

        [Fact]
        public void WatcherPostsFirstValueAndEachChangeUntilRemoved()
        {
            DSCValueAccess service = Host.Start();
            // Sets a known starting value so the watcher's first post does not depend on earlier
            // tests.
            service.WriteValue(Counter, "DS1006", 1);
            Receiver receiver = new Receiver();

            service.AddVariableWatcher(receiver, Counter, "DS1006");
            Assert.Equal(1L, receiver.Next());
            service.WriteValue(Counter, "DS1006", 1);
            // Writing an unchanged value posts nothing, and the test treats "none" as nothing
            // arriving within the wait.
            Assert.Equal("none", receiver.Next(2500));
            service.WriteValue(Counter, "DS1006", 2);
            Assert.Equal(2L, receiver.Next());

            service.RemoveVariableWatcher(receiver);
            service.WriteValue(Counter, "DS1006", 3);
            Assert.Equal("none", receiver.Next(2500));
        }

        [Fact]
        public void UnknownPlatformOrVariableFailsAndIsReported()
        {
            Host.Start();
            // Uses its own instance, started, shut down and started again, so the failures below
            // come from that restarted instance.
            DSCValueAccess service = new DSCValueAccess(Host.Platforms);
            service.NotifyStartupWithoutGSM();
            service.NotifyShutdown();
            service.NotifyStartupWithoutGSM();
            // Marks this instance online, so the failures tested here are not the offline failures
            // seen in ReadsOnlyWhileTheToolIsOnline.
            service.NotifyOnlineState2(true);
            StringWriter messages = new StringWriter();
            TextWriter stderr = Console.Error;
            // Synchronized because errors are written from another thread while this one reads the
            // buffer.
            Console.SetError(TextWriter.Synchronized(messages));
            try
            {
                Exception unknown = Assert.Throws<Exception>(() => service.ReadValue("Nowhere()://Model Root/Counter", "Nowhere"));
                Assert.Contains("Platform Nowhere not found", unknown.Message);
                Assert.Throws<Exception>(() => service.ReadValue("DS1006()://Model Root/Missing", "DS1006"));
                // Polls up to 50 times at 100 ms, about five seconds, for the asynchronously
                // written error line.
                for (int i = 0; i < 50 && !messages.ToString().Contains("PlatformPropertyAccess | 2"); i++)
                {
                    Thread.Sleep(100);
                }
            }
            finally
            {
                Console.SetError(stderr);
                service.NotifyShutdown();
            }
            // Asserts the full formatted line, including its prefix and the component and code
            // text.
            Assert.Contains("Error CmnDSValueAccess 71/550 #1: PlatformPropertyAccess | 2", messages.ToString());
        }

        private class SubmittingContext : SynchronizationContext
        {
            public readonly ManualResetEventSlim InSubmit = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Release = new ManualResetEventSlim();

            /// <summary>
            /// Runs the callback, signals InSubmit and then blocks until Release. This holds the
            /// logger in the middle of a submit so an error can be logged meanwhile.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state)
            {
                d(state);
                InSubmit.Set();
                Release.Wait();
            }
        }

        [Fact]
        public void ErrorLoggedWhileTheLoggerSubmitsIsSentToo()
        {
            SubmittingContext mainThread = new SubmittingContext();
            torneTec.CmnDSValueAccess.ValueAccessService.ErrorLogger logger = new torneTec.CmnDSValueAccess.ValueAccessService.ErrorLogger(mainThread);
            StringWriter messages = new StringWriter();
            TextWriter stderr = Console.Error;
            Console.SetError(TextWriter.Synchronized(messages));
            try
            {
                logger.Startup();
                Assert.True(mainThread.InSubmit.Wait(4000));
                // Logged while the earlier submit is still blocked inside Send. The test requires
                // that this error is still written out after release.
                logger.LogError("LateComponent", "late", 5);
                mainThread.Release.Set();
                for (int i = 0; i < 30 && !messages.ToString().Contains("LateComponent | 5"); i++)
                {
                    Thread.Sleep(100);
                }
            }
            finally
            {
                Console.SetError(stderr);
                logger.Shutdown();
            }
            Assert.Contains("LateComponent | 5", messages.ToString());
        }

        [Fact]
        public void GetBoardNameSplitsTheVariablePath()
        {
            DSCValueAccess service = Host.Start();
            string path;
            bool busConnection;

            // Splits "DS1005()://Model Root/Gain" into board "ds1005_1" and path "Model
            // Root/Gain".
            Assert.Equal("ds1005_1", service.GetBoardName("DS1005", "DS1005()://Model Root/Gain", out path, out busConnection));
            Assert.Equal("Model Root/Gain", path);
            Assert.True(busConnection);
            // Backslashes are converted first so Path.GetFileName also splits the path on
            // non-Windows systems.
            Assert.Equal("ds1005.trc", Path.GetFileName(service.GetPlatformConfiguration("DS1005").TRCFilePath.Replace('\\', '/')));
        }

        [Fact]
        public void ShutdownReleasesWatchersUntilStartedAgain()
        {
            DSCValueAccess service = Host.Start();
            Receiver receiver = new Receiver();
            service.AddVariableWatcher(receiver, Counter, "DS1006");
            Assert.NotEqual("none", receiver.Next());

            service.NotifyShutdown();
            Assert.Throws<Exception>(() => service.ReadValue(Counter, "DS1006"));
            // After the restart, reads and writes work again, but the watcher added before the
            // shutdown receives nothing.
            service.NotifyStartup();

            service.WriteValue(Counter, "DS1006", 5);
            Assert.Equal(5L, service.ReadValue(Counter, "DS1006"));
            service.WriteValue(Counter, "DS1006", 6);
            Assert.Equal("none", receiver.Next(2500));
        }
    }
}
