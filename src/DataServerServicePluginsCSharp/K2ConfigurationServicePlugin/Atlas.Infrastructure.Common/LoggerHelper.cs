/*
 * Writes log lines to the console, each as a sortable timestamp, a severity word and the message.
 */
using System;

namespace Atlas.Infrastructure.Common
{
    public static class LoggerHelper
    {
        public static void WriteMessage(String message, EventSeverity severity)
        {
            Write(severity.ToString(), message);
        }

        public static void WriteDebugMessage(String message)
        {
            Write("Debug", message);
        }

        private static void Write(String severity, String message)
        {
            // The "s" format gives local time as yyyy-MM-ddTHH:mm:ss, with no zone.
            Console.WriteLine(DateTime.Now.ToString("s") + " " + severity + ": " + message);
        }
    }
}
