/*
 * Stores two time stamps, a latency, and a slope and offset pair as one mutable record. It does no
 * arithmetic on them, so whoever fills it in must keep any relation between the values.
 */
namespace torneTec.CmnDSValueAccess
{
    public class TimestampItem
    {
        private long timeStampX;
        private long timeStampY;

        private double slopeB;
        private double offsetA;

        private long latency;

        /// <summary>
        /// The argument order differs from the field order: latency comes first and offsetA last,
        /// so positional calls must follow this signature.
        /// </summary>
        public TimestampItem(long latency, long timeStampX, long timeStampY, double slopeB, double offsetA)
        {
            this.offsetA = offsetA;
            this.slopeB = slopeB;
            this.latency = latency;
            this.timeStampX = timeStampX;
            this.timeStampY = timeStampY;
        }

        public double Offset
        {
            get { return offsetA; }
            set { offsetA = value; }
        }

        public double Slope
        {
            get { return slopeB; }
            set { slopeB = value; }
        }

        public long Latency
        {
            get { return latency; }
            set { latency = value; }
        }

        public long TimeStampX
        {
            get { return timeStampX; }
            set { timeStampX = value; }
        }

        public long TimeStampY
        {
            get { return timeStampY; }
            set { timeStampY = value; }
        }
    }
}
