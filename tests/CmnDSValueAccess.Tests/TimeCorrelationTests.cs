/*
 * Tests the host-to-target timestamp correlation with exact pairs on a straight line, in TimeSpan
 * ticks. Estimation in either direction needs at least three pairs. The store drops its oldest
 * pair once it is past capacity, enumerates oldest first and dequeues the oldest. Logging writes
 * Python or MATLAB text only while it runs, and the whole-store export writes every pair held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using torneTec.CmnDSValueAccess;
using Xunit;

namespace CmnDSValueAccess.Tests
{
    public class TimeCorrelationTests
    {
        private static long Sec(double seconds)
        {
            // Ticks are 100 ns, so 1 s gives 10,000,000.
            return TimeSpan.FromSeconds(seconds).Ticks;
        }

        // host time x, target time y = 1000 s + 2 * x
        private static void Enqueue(DSCTimestampCorrection corr, params double[] hostSeconds)
        {
            foreach (double x in hostSeconds)
            {
                // Host stamps are shifted by 100 s and latency is 0, so x = 4 gives host 104 s and
                // target 1008 s.
                corr.enqueueTimeStampPair(Sec(100 + x), Sec(1000 + 2 * x), 0);
            }
        }

        [Fact]
        public void EstimatesEachWayOnlyFromThreePairs()
        {
            DSCTimestampCorrection corr = new DSCTimestampCorrection(10);
            long estimate;
            Enqueue(corr, 0, 1);
            // Two pairs are too few for an estimate.
            Assert.False(corr.estimateYFromX(Sec(104), out estimate));

            Enqueue(corr, 2);
            Assert.True(corr.estimateYFromX(Sec(104), out estimate));
            // Host 104 s gives x = 4 and target 1000 + 8 = 1008 s; target 1006 s gives x = 3 and
            // host 103 s.
            Assert.Equal(Sec(1008), estimate);
            Assert.True(corr.estimateXFromY(Sec(1006), out estimate));
            Assert.Equal(Sec(103), estimate);

            corr.clearData();
            Assert.Equal(0ul, corr.Count());
            // After clearData the store is empty and estimating fails again.
            Assert.False(corr.estimateXFromY(Sec(1006), out estimate));
        }

        [Fact]
        public void DropsTheOldestPairPastCapacity()
        {
            DSCTimestampCorrection corr = new DSCTimestampCorrection(3);
            // Four pairs at capacity 3: the host 100 s pair is dropped, leaving 101 to 103 s,
            // oldest first.
            Enqueue(corr, 0, 1, 2, 3);

            Assert.Equal(3ul, corr.Count());
            List<long> hostTimes = new List<long>();
            foreach (TimestampItem item in corr)
            {
                hostTimes.Add(item.TimeStampX);
            }
            Assert.Equal(new[] { Sec(101), Sec(102), Sec(103) }, hostTimes);
            long x, y, latency;
            Assert.True(corr.dequeueTimeStampPair(out x, out y, out latency));
            // Dequeue takes the oldest pair left, x = 1, whose target is 1002 s.
            Assert.Equal(Sec(1002), y);
        }

        private static int Count(string file, string text)
        {
            // Splitting on the text gives one more piece than there are occurrences.
            return File.ReadAllText(file).Split(new[] { text }, StringSplitOptions.None).Length - 1;
        }

        [Fact]
        public void LogsThePairsWhileLoggingRunsAndWritesWhatItHolds()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                DSCTimestampCorrection corr = new DSCTimestampCorrection(10);
                corr.startLogging(Path.Combine(dir, "log.py"), LoggingType.PYFILE, 60.0);
                // Pairs x = 0 to 3 are queued while the Python log runs, and the assertion below
                // expects two append lines in it.
                Enqueue(corr, 0, 1, 2, 3);
                corr.stopLogging();
                // This pair is queued with logging stopped, so neither log holds it.
                Enqueue(corr, 4);
                corr.startLogging(Path.Combine(dir, "log.m"), LoggingType.MFILE, 60.0);
                // Only this pair goes to log.m, with target 1000 + 2 * 5 = 1010.
                Enqueue(corr, 5);
                corr.stopLogging();
                // Capacity 10 keeps all six pairs, so both exports hold six lines each.
                corr.toMFile(Path.Combine(dir, "all.m"));
                corr.toPyFile(Path.Combine(dir, "all.py"));

                Assert.Equal(2, Count(Path.Combine(dir, "log.py"), "x_vec.append"));
                Assert.Contains("plt.show()", File.ReadAllText(Path.Combine(dir, "log.py")));
                Assert.Equal(1, Count(Path.Combine(dir, "log.m"), "x_vec       =[ x_vec"));
                Assert.Contains("y_vec       =[ y_vec       1010.0000000000 ];", File.ReadAllText(Path.Combine(dir, "log.m")));
                Assert.Equal(6, Count(Path.Combine(dir, "all.m"), "x_vec       =[ x_vec"));
                Assert.Contains("legend('latency');", File.ReadAllText(Path.Combine(dir, "all.m")));
                Assert.Equal(6, Count(Path.Combine(dir, "all.py"), "yE_vec.append"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
