/*
 * Caches clock-conversion parameters read from a reference clock and uses them to turn target
 * timestamps into seconds on the PC timebase. update runs the read on the thread that owns the
 * given synchronization context, so all six fields are refreshed together there. Until the first
 * update, every field holds -1.
 */
namespace torneTec.CmnDSValueAccess
{
    using System.Threading;


    public class DSCTimestampSync
    {

        private System.Threading.SynchronizationContext mainThreadSyncContext;

        private torneTec.Common.InterfaceDefinitions.DeviceInterfacesLib.IReferenceClock referenceClock;
        
        private long pcStartTime = -1;
        public long PcStartTime
        {
            get
            {
                return pcStartTime;
            }
        }

        private long pcFreq = -1;
        public long PcFreq
        {
            get
            {
                return pcFreq;
            }
        }

        private long targetStart = -1;

        public long TargetStart
        {
            get
            {
                return targetStart;
            }
        }
        private long targetFreq = -1;
        public long TargetFreq
        {
            get
            {
                return targetFreq;
            }
        }
        
        private double slope = -1;
        public double Slope
        {
            get
            {
                return slope;
            }
        }

        private double intercept = -1;

        public double Intercept
        {
            get
            {
                return intercept;
            }
        }

       

        public DSCTimestampSync(SynchronizationContext mainThreadSyncContext, torneTec.Common.InterfaceDefinitions.DeviceInterfacesLib.IReferenceClock referenceClock)
        {
            this.referenceClock = referenceClock;
                
            this.mainThreadSyncContext = mainThreadSyncContext;
        }

        private void updateMainThread(object unused)
        {
            // The out arguments write slope and intercept straight into the fields.
            referenceClock.GetConversionParameters(out slope, out intercept);
            pcStartTime = referenceClock.PCStartTime;
            targetStart = referenceClock.TargetStartTime;
            targetFreq = referenceClock.TargetFrequency;
            pcFreq = referenceClock.PCFrequency;
          
        }


        public void update()
        {
            // Send blocks the caller until updateMainThread has finished on the context's thread,
            // so the fields are current when update returns.
            mainThreadSyncContext.Send(new SendOrPostCallback(updateMainThread), null);
            
        }



        private double toGlobalTime(long localTimestamp)
        {
            double relTimestamp = localTimestamp - targetStart;

            // Worked example: localTimestamp 1500, targetStart 500, intercept 0, slope 2 and
            // pcFreq 1000 give relTimestamp 1000, then 500, then a result of 0.5.
            double noInterceptOrSlopeSecondsInTarget = ((relTimestamp - intercept) / slope);

            return noInterceptOrSlopeSecondsInTarget/pcFreq;
        }
    }
}
