/*
 * Tests key and code validation against the test descriptor, and checks that the key and login are
 * stored in the user configuration. Each test starts from a freshly loaded launcher configuration.
 */
using System.Xml;
using Com.Torbevex.Styx;
using Xunit;
using LauncherState = Com.Torbevex.Styx.Styx;

namespace Styx.Tests
{
    public class StyxTests
    {
        public StyxTests()
        {
            Launcher.Load();
        }

        [Fact]
        public void ValidateKeyRefusesWhatIsNoKey()
        {
            // Each of these is refused. The first has another prefix, the second contains '#', the
            // third is 25 characters after the prefix, and the fourth is in lower case.
            Assert.False(LauncherState.ValidateKey("ADD-ABCDE-12345", false));
            Assert.False(LauncherState.ValidateKey("TST-ABCDE-12#45", false));
            Assert.False(LauncherState.ValidateKey("TST-" + new string('Z', 25), false));
            Assert.False(LauncherState.ValidateKey("tst-abcde-12345-fghij-67890", false));
        }

        [Fact]
        public void ValidateCodeRefusesWhatIsNoCodeOfTheFamily()
        {
            // Read here: Config.RetailDlcFamNodes also looks for the game's addon, which loads WPF.
            var doc = new XmlDocument();
            // The retail families are taken straight from the descriptor XML. Family 0 accepts
            // neither the game's key nor this ADD code. Family 1 is expected to refuse its key
            // rather than throw.
            doc.LoadXml(Launcher.Xml);
            var fams = doc["launcher"]["RetailDlcFams"].ChildNodes;
            Assert.False(LauncherState.ValidateCode(fams[0], "TST-ABCDE-12345", false));
            Assert.False(LauncherState.ValidateCode(fams[0], "ADD-ABCDE-12345-FGHIJ-67890", false));
            // A family whose n is longer than the key bits is refused, not thrown.
            Assert.False(LauncherState.ValidateCode(fams[1], "BIG-ABCDE-12345", false));
        }

        [Fact]
        public void KeyAndLoginStayInTheUserConfig()
        {
            LauncherState.Key = "TST-ABCDE";
            LauncherState.Login = "player@example.org";
            // Setting Key writes it to the user configuration under "key".
            Assert.Equal("TST-ABCDE", Config.UserConfig["key"]);
            Assert.Equal("player@example.org", LauncherState.Login);
            // Clearing the key leaves the login untouched.
            LauncherState.Key = null;
            Assert.Null(LauncherState.Key);
            Assert.Equal("player@example.org", LauncherState.Login);
        }
    }
}
