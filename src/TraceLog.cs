using System.Diagnostics;

namespace Zentevik.LanmeBex.DataSDK
{
    /// <summary>
    /// trace output for debugging
    /// </summary>
    internal static class TraceLog
    {
        /// <summary>
        /// write a message to the trace listeners, whatever the trace level
        /// </summary>
        /// <param name="message">message</param>
        public static void LogNoFilter(string message)
        {
            Trace.WriteLine(message);
        }
    }
}
