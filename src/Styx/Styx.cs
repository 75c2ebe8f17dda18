using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Com.Torbevex.Styx;
using Seltalia.Util.LogSystem;

namespace Styx
{
    /// <summary>
    /// The class the game calls: it sets what a launch needs, starts the launch, and reads back
    /// what the launcher found.
    /// </summary>
    public static class Styx
    {
        /// <summary>
        /// The game's code, compared with the descriptor's AppCode or FamKeyPrefix.
        /// </summary>
        public static string ApplicationCode { get; set; }

        /// <summary>
        /// The game's signed assembly holding AppData.Provider.GetLauncherXml().
        /// </summary>
        public static Assembly AppDataAssembly { get; set; }

        /// <summary>
        /// The game's locale, preferred after the one set in launcher.ini.
        /// </summary>
        public static string GameLocale { get; set; }

        /// <summary>
        /// Makes the login play a session, whose secret comes back in SessionKey.
        /// </summary>
        public static bool SessionKeyRequested { get; set; }

        /// <summary>
        /// Set when the game ran its own updater before the launch, with what it returned (42 is
        /// success).
        /// </summary>
        public static string UpdateExecutable { get; set; }
        public static int UpdateReturnCode { get; set; }

        public static string SessionKey { get; internal set; }
        public static string UserEmail { get; internal set; }
        public static string UserId { get; internal set; }

        /// <summary>
        /// The folder of this assembly, %LOCAL% in the descriptor's paths.
        /// </summary>
        public static string AssemblyLocation
        {
            get { return Path.GetDirectoryName(typeof(Styx).Assembly.Location); }
        }

        private static readonly List<Thread> threads = new List<Thread>();

        /// <summary>
        /// A worker thread of the launch, aborted if it still runs when the launch returns.
        /// </summary>
        internal static void RegisterThread(Thread thread)
        {
            lock (threads)
            {
                threads.Add(thread);
            }
        }

        /// <summary>
        /// Lets the framework accept HTTP headers that break the standard, through the internal
        /// settings section behind the useUnsafeHeaderParsing configuration option.
        /// </summary>
        internal static void TryUseUnsafeHeaderParsing()
        {
            try
            {
                var settingsType = typeof(System.Net.WebRequest).Assembly.GetType("System.Net.Configuration.SettingsSectionInternal");
                var section = settingsType.GetProperty("Section", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null, null);
                settingsType.GetField("useUnsafeHeaderParsing", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(section, true);
            }
            catch (Exception ex)
            {
                Logging.Error(ex, "Unsafe header parsing not available");
            }
        }

        /// <summary>
        /// Runs the launcher and returns its code to the game.
        /// </summary>
        public static int LaunchSimple()
        {
            try
            {
                return AppSimple.LaunchSimple();
            }
            finally
            {
                lock (threads)
                {
                    foreach (var thread in threads)
                    {
                        if (thread.IsAlive)
                        {
                            thread.Abort();
                        }
                    }
                    threads.Clear();
                }
            }
        }

        /// <summary>
        /// Tells the publisher that the session is still played: 1 when it is.
        /// </summary>
        public static int SessionPingPong(string sessionSecret)
        {
            return AppSimple.SessionPingPong(sessionSecret);
        }
    }
}
