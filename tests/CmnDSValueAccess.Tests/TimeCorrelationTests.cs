using System;
using System.Collections.Generic;
using torneTec.CmnDSValueAccess;
using Xunit;

namespace CmnDSValueAccess.Tests
{
    public class TimeCorrelationTests
    {
        private static long Sec(double seconds)
        {
            return TimeSpan.FromSeconds(seconds).Ticks;
        }

        // host time x, target time y = 1000 s + 2 * x
        private static void Enqueue(DSCTimestampCorrection corr, params double[] hostSeconds)
        {
            foreach (double x in hostSeconds)
            {
                corr.enqueueTimeStampPair(Sec(100 + x), Sec(1000 + 2 * x), 0);
            }
        }

        [Fact]
        public void EstimatesEachWayOnlyFromThreePairs()
        {
            DSCTimestampCorrection corr = new DSCTimestampCorrection(10);
            long estimate;
            Enqueue(corr, 0, 1);
            Assert.False(corr.estimateYFromX(Sec(104), out estimate));

            Enqueue(corr, 2);
            Assert.True(corr.estimateYFromX(Sec(104), out estimate));
            Assert.Equal(Sec(1008), estimate);
            Assert.True(corr.estimateXFromY(Sec(1006), out estimate));
            Assert.Equal(Sec(103), estimate);

            corr.clearData();
            Assert.Equal(0ul, corr.Count());
            Assert.False(corr.estimateXFromY(Sec(1006), out estimate));
        }

        [Fact]
        public void DropsTheOldestPairPastCapacity()
        {
            DSCTimestampCorrection corr = new DSCTimestampCorrection(3);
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
            Assert.Equal(Sec(1002), y);
        }
    }
}
