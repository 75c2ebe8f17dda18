using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using Com.Torbevex.Styx;
using Xunit;

// Config and the launcher's state are static for the life of the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppData
{
    /// <summary>
    /// The game's part: the descriptor that Config.InitConfig reads.
    /// </summary>
    public static class Provider
    {
        public static string Xml;

        public static StreamReader GetLauncherXml()
        {
            return new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(Xml)));
        }
    }
}

namespace Styx.Tests
{
    /// <summary>
    /// The test descriptor, with made-up key parameters under which no key is valid, and its
    /// user configuration and DLC folder beside the test assembly.
    /// </summary>
    static class Launcher
    {
        internal const string Xml = @"<launcher>
  <AppCode>TST</AppCode>
  <FamId>15</FamId>
  <Keyless />
  <NHex>D1B2C3A4958677685A4B3C2D1E0F1A</NHex>
  <EHex>10001</EHex>
  <ValidationHex>FFFF</ValidationHex>
  <UserConfig>
    <Ini File='%LOCAL%/styx-tests/user.ini' />
    <Dlc Folder='%LOCAL%/styx-tests/dlc' />
  </UserConfig>
  <UncheckedRetailDlcs><Dlc name='free.pak' /></UncheckedRetailDlcs>
  <RetailDlcFams>
    <Fam id='1' keyprefix='ADD'>
      <NHex>B7E15162A8ED2A6ABF7158809CF4F3</NHex><EHex>3</EHex><ValidationHex>FFFF</ValidationHex>
      <Files><File>add1.pak</File><File>add2.pak</File></Files>
    </Fam>
    <Fam id='2' keyprefix='BIG'>
      <NHex>B7E15162A8ED2A6ABF7158809CF4F3C762E7160F</NHex><EHex>3</EHex><ValidationHex>FFFF</ValidationHex>
      <Files><File>big.pak</File></Files>
    </Fam>
  </RetailDlcFams>
</launcher>";

        internal static string Folder
        {
            get { return Path.Combine(global::Styx.Styx.AssemblyLocation, "styx-tests"); }
        }

        internal static void Load()
        {
            AppData.Provider.Xml = Xml;
            Config.InitConfig(typeof(AppData.Provider).Assembly);
        }

        /// <summary>
        /// Config of a fresh copy of the launcher assembly, which has cached nothing yet, with
        /// the descriptor given.
        /// </summary>
        internal static Type FreshConfig(string xml)
        {
            AppData.Provider.Xml = xml;
            var copy = new AssemblyLoadContext(null, true).LoadFromAssemblyPath(typeof(Config).Assembly.Location);
            var config = copy.GetType("Com.Torbevex.Styx.Config");
            config.GetMethod("InitConfig", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { typeof(AppData.Provider).Assembly });
            return config;
        }

        internal static object Get(Type config, string property)
        {
            return config.GetProperty(property, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
        }
    }
}
