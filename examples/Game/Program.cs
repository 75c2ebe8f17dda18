using System;
using System.IO;

namespace AppData
{
    /// <summary>
    /// What the launcher reads from the game's AppData assembly.
    /// </summary>
    public static class Provider
    {
        public static StreamReader GetLauncherXml()
        {
            return new StreamReader(typeof(Provider).Assembly.GetManifestResourceStream("AppData.launcher.xml"));
        }
    }
}

namespace Game
{
    /// <summary>
    /// Starts the launcher as a game does before it starts, and prints what came back.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            Styx.Styx.ApplicationCode = "EXG";
            Styx.Styx.AppDataAssembly = typeof(AppData.Provider).Assembly;
            int code = Styx.Styx.LaunchSimple();
            Console.WriteLine("Launcher returned {0}", code);
            if (Styx.Styx.SessionKey != null)
            {
                Console.WriteLine("Session ping returned {0}", Styx.Styx.SessionPingPong(Styx.Styx.SessionKey));
            }
            return 0;
        }
    }
}
