/*
 * Holds process-wide counters for total RAS bytes sent and received per second. InitializeCounters
 * creates each counter separately and only if it is still null. It swallows any failure, so either
 * property may remain null and callers must check it. FinalizeCounters disposes both counters but
 * leaves the properties set, so a later InitializeCounters does not recreate them.
 */
using System;
using System.Diagnostics;

namespace ZentaVik.VPNServices.RAS
{
    using ZalbeLio.Helpers;

    public static class PerformanceCounters
    {
        #region Properties

        public static PerformanceCounter SendCounter { get; private set; }

        public static PerformanceCounter ReceiveCounter { get; private set; }

        #endregion

        #region Methods

        public static void InitializeCounters()
        {
            try
            {
                if (SendCounter == null)
                {
                    SendCounter = new PerformanceCounter("RAS Total", "Bytes Transmitted/Sec");
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (ReceiveCounter == null)
                {
                    ReceiveCounter = new PerformanceCounter("RAS Total", "Bytes Received/Sec");
                }
            }
            catch (Exception)
            {
            }
        }

        public static void FinalizeCounters()
        {
            SendCounter?.Dispose();
            ReceiveCounter?.Dispose();
        }

        #endregion
    }
}
