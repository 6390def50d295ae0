using System;
using System.Diagnostics;

namespace UAWrapper.Utilities
{
    /// <summary>
    /// Writes the wrapper's trace to System.Diagnostics.Trace.
    /// </summary>
    internal static class Tracer
    {
        internal static void Trace0(string message, params object[] args)
        {
            Write("", message, args);
        }

        internal static void TraceInfo(string message, params object[] args)
        {
            Write("Info: ", message, args);
        }

        internal static void TraceError(string message, params object[] args)
        {
            Write("Error: ", message, args);
        }

        internal static void ToplevelCall_In(string method)
        {
            Write("-> ", method, null);
        }

        internal static void ToplevelCall_Out(string method, int hr)
        {
            Write("<- ", "{0} 0x{1:X8}", new object[] { method, hr });
        }

        // A message is formatted only when arguments are given: browse filters and messages may hold braces.
        private static void Write(string prefix, string message, object[] args)
        {
            Trace.WriteLine(prefix + (args != null && args.Length > 0 ? String.Format(message, args) : message));
        }
    }
}
