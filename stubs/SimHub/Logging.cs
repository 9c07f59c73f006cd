// Stand-in for the host's logging entry point (SimHub.Logging): the plug-in writes through
// Logging.Current. Whoever plays the host configures log4net; unconfigured, nothing is written.
using log4net;

namespace SimHub
{
    public static class Logging
    {
        private static readonly ILog current = LogManager.GetLogger("SimHub");

        public static ILog Current
        {
            get { return current; }
        }
    }
}
