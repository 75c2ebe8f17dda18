/*
 * Tests how the launcher configuration reads its XML descriptor. The tests cover default values,
 * flags set by the presence of an element, parsing of numbers regardless of culture, refusal of
 * unknown logic names and of paths that climb out of their folder, and persistence of user
 * settings in an ini file. Values from a fresh config are read by name through Launcher.Get.
 * Errors thrown while reading arrive wrapped in TargetInvocationException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Com.Torbevex.Styx;
using Xunit;

namespace Styx.Tests
{
    public class ConfigTests
    {
        public ConfigTests()
        {
            // Each test starts from a freshly loaded launcher configuration.
            Launcher.Load();
        }

        [Fact]
        public void DescriptorRulesOfTheGame()
        {
            Assert.Equal(125, Config.KeyBits);
            Assert.Equal("TST", Config.FamKeyPrefix);
            Assert.True(Config.Keyless);
            Assert.False(Config.StrictAppBinding);
        }

        [Fact]
        public void DescriptorRulesOfAnotherFamily()
        {
            // This descriptor gives no KeyBits, so 100 is expected. The empty StrictAppBinding
            // element alone makes that flag true.
            var config = Launcher.FreshConfig("<launcher><AppCode>OTH</AppCode><FamId>14</FamId><FamKeyPrefix>PRE</FamKeyPrefix><StrictAppBinding /></launcher>");
            Assert.Equal(100, Launcher.Get(config, "KeyBits"));
            Assert.Equal("PRE", Launcher.Get(config, "FamKeyPrefix"));
            Assert.Equal(false, Launcher.Get(config, "Keyless"));
            Assert.Equal(true, Launcher.Get(config, "StrictAppBinding"));
        }

        [Fact]
        public void LayoutValuesTakeADecimalPointInAnyCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // German culture uses a comma as the decimal separator, so "2.5" reads as 2.5 only if
            // parsing ignores the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var config = Launcher.FreshConfig("<launcher><AppCode>OTH</AppCode><Layout WindowStateButtonMarginTop='2.5' /></launcher>");
                var layout = Launcher.Get(config, "Layout");
                Assert.Equal(2.5, layout.GetType().GetField("WindowStateButtonMarginTop").GetValue(layout));
            }
            finally
            {
                // The original culture is restored even when an assertion fails, so other tests
                // are not affected.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void UnknownAppVersionProviderLogicThrows()
        {
            var config = Launcher.FreshConfig("<launcher><AppCode>OTH</AppCode><AppVersionProviderLogic>Guess</AppVersionProviderLogic></launcher>");
            // The call goes through reflection, so the exception it raises arrives as the inner
            // exception. Its message must name the unknown value.
            var e = Assert.Throws<TargetInvocationException>(() => config.GetMethod("GetAppVersionProviderLogic").Invoke(null, new object[1]));
            Assert.Contains("Guess", e.InnerException.Message);
        }

        [Fact]
        public void PathsClimbingOutOfTheirFolderAreRefused()
        {
            // Both paths use ".." to climb above their base folder. Reading either setting must
            // throw InvalidDataException.
            var config = Launcher.FreshConfig("<launcher><AppCode>OTH</AppCode><UserConfig><Ini File='%LOCAL%/../user.ini' /><Dlc Folder='%APPDATA%/x/../../dlc' /></UserConfig></launcher>");
            Assert.IsType<InvalidDataException>(Assert.Throws<TargetInvocationException>(() => Launcher.Get(config, "UserConfig")).InnerException);
            Assert.IsType<InvalidDataException>(Assert.Throws<TargetInvocationException>(() => Launcher.Get(config, "DlcFolder")).InnerException);
        }

        [Fact]
        public void UserConfigKeepsValuesInTheIniFile()
        {
            var file = Path.Combine(Launcher.Folder, "user.ini");
            if (Directory.Exists(Launcher.Folder))
            {
                // Deleting the folder makes the test start with no ini file.
                Directory.Delete(Launcher.Folder, true);
            }
            Config.UserConfig["locale"] = "de-DE";
            Config.UserConfig["beta"] = "1";
            Config.UserConfig["locale"] = "fr-FR";
            Assert.Equal("fr-FR", Config.UserConfig["locale"]);
            Assert.Equal("1", Config.UserConfig["beta"]);
            Assert.Null(Config.UserConfig["missing"]);
            // Overwriting "locale" keeps its place in the file, so the keys stay in the order they
            // were first written, after a section header.
            Assert.Equal(new[] { "[styx user]", "locale=fr-FR", "beta=1" }, File.ReadAllLines(file));
        }
    }
}
