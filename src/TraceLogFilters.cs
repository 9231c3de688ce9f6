/*
 * Holds the one shared filter for ThreadKiller's trace output, starting at Info.
 */
using System.Diagnostics;

namespace Torrimex.Navsuite.Common.TraceLoggingFilters
{
    public class TraceLogFilters
    {
        public static Logging.TraceLogFilter ThreadKiller = new Logging.TraceLogFilter("ThreadKiller", TraceLevel.Info);
    }
}
