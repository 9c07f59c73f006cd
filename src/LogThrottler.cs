using System;

namespace Syvatia.Plugin
{
    internal static class LogThrottler
    {
        /// <summary>
        /// At most one message per window of the given seconds. Messages inside the window are
        /// dropped, not queued. The first call always logs because the field starts at MinValue.
        /// </summary>
        public static bool ShouldLog(ref DateTime lastLogUtc, double seconds)
        {
            DateTime now = DateTime.UtcNow;
            if ((now - lastLogUtc).TotalSeconds < seconds)
            {
                return false;
            }

            lastLogUtc = now;
            return true;
        }
    }
}
