/*
 * Writes a message to Trace under a fixed category name, but only when its level passes the
 * filter's adjustable threshold.
 */
using System.Diagnostics;

namespace Torrimex.Navsuite.Common.Logging
{
    public class TraceLogFilter
    {
        public TraceLevel Level;
        private string name;

        public TraceLogFilter(string name, TraceLevel level)
        {
            this.name = name;
            Level = level;
        }

        public void WriteLine(TraceLevel level, string message)
        {
            // Lower TraceLevel values are more severe, so an Error message passes an Info filter
            // while a Verbose one is dropped.
            if (level <= Level)
            {
                Trace.WriteLine(message, name);
            }
        }
    }
}
