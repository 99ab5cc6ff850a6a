/*
 * Holds one process-wide command-line argument string in a static field, empty until assigned.
 */
using System.Collections.Immutable;
using static System.Net.Mime.MediaTypeNames;

namespace IMBMonitor
{
    public class CommandLineCache
    {
        public CommandLineCache()
        {
        }

        public static string CommandLineArgument = "";
    }
}
