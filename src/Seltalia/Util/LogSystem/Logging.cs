using System;
using System.Diagnostics;
using Com.Torbevex.Styx;

namespace Seltalia.Util.LogSystem
{
    /// <summary>
    /// Ordered from quiet to verbose: a configured level lets through its own and the quieter ones.
    /// </summary>
    public enum LogLevel { None, Error, Warn, Info, Debug }

    /// <summary>
    /// Writes one line through System.Diagnostics.Trace for each call that Config.LogLevel lets
    /// through.
    /// </summary>
    public static class Logging
    {
        public static void Debug(string format, params object[] args) { Write(LogLevel.Debug, null, format, args); }
        public static void Info(string format, params object[] args) { Write(LogLevel.Info, null, format, args); }
        public static void Warn(string format, params object[] args) { Write(LogLevel.Warn, null, format, args); }
        public static void Warn(Exception e) { Write(LogLevel.Warn, e, null, null); }
        public static void Warn(Exception e, string message) { Write(LogLevel.Warn, e, message, null); }
        public static void Error(string format, params object[] args) { Write(LogLevel.Error, null, format, args); }
        public static void Error(Exception e) { Write(LogLevel.Error, e, null, null); }
        public static void Error(Exception e, string message) { Write(LogLevel.Error, e, message, null); }

        private static void Write(LogLevel level, Exception e, string text, object[] args)
        {
            if (level > Config.LogLevel)
            {
                return;
            }
            // Text without arguments is written as it is, so braces in it need no escaping.
            if (args != null && args.Length > 0)
            {
                text = string.Format(text, args);
            }
            if (e != null)
            {
                text = text == null ? e.ToString() : text + ": " + e;
            }
            Trace.WriteLine(DateTime.Now.ToString("s") + " " + level.ToString().ToUpperInvariant() + " " + text);
        }
    }
}
