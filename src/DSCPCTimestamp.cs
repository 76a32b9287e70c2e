using System;

namespace torneTec.CmnDSValueAccess
{
    /// <summary>
    /// Concrete implementation of IPCTimestamp wrapping the torneTec.CmnDSValueAccessCore.CPrecisionTimer
    /// as implementation class.
    /// </summary>
    public class DSCPCTimestamp : IPCTimestamp
    {
        #region private members

        // The base timestamp comes from torneTec.CmnDSValueAccessCore.CPrecisionTimer.
        CmnDSValueAccessCore.CPrecisionTimer perfTimer = new CmnDSValueAccessCore.CPrecisionTimer();
        // Performance timer tick counter.
        // Initialized with (-1) means timer counter is not set.
        long perfT = -1;

        #endregion

        #region .ctors

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="perfT">Timestamp value</param>
        public DSCPCTimestamp(long perfT)
        {
            // The value is stored without checks; (-1) is used elsewhere to mean "not set".
            this.perfT = perfT;
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public DSCPCTimestamp()
        {
            // The field initializer creates perfTimer before this body runs, so the current
            // high-res tick count can be taken here.
            perfT = perfTimer.NowHighResTicks();
        }

        #endregion

        #region IPCTimestamp

        /// <summary>
        /// Copy this timestamp.
        /// </summary>
        /// <returns>Ts copy</returns>
        public IPCTimestamp Copy()
        {
            // Only the tick value is copied. The copy creates its own timer but does not read it.
            return new DSCPCTimestamp(PerfT);
        }

        /// <summary>
        /// Converts timestamp value to date/time.
        /// </summary>
        /// <returns>Date/time</returns>
        public DateTime DateTime
        {
            // perfT is interpreted as DateTime ticks. For the (-1) "not set" value the DateTime
            // constructor throws ArgumentOutOfRangeException, so check PerfT first.
            get { return new DateTime(perfT); }
        }

        /// <summary>
        /// Timestamp value as hi res tick counter
        /// </summary>
        public long PerfT
        {
            get { return perfT; }
        }

        #endregion
    }
}
