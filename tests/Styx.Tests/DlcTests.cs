/*
 * Tests how the DLC list is saved, gathered back from disk, and reconciled with the server's list.
 * Each test starts with an empty DLC folder and an empty existing list. Files creates DLC files on
 * disk, and Server builds the dlc nodes as an API reply would carry them. The cases cover a
 * save-and-gather round trip, an unchanged list, a retail code that the server no longer lists,
 * and a verified DLC that still needs a download.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Com.Torbevex.Styx;
using Xunit;
using LauncherState = Com.Torbevex.Styx.Styx;

namespace Styx.Tests
{
    public class DlcTests
    {
        public DlcTests()
        {
            Launcher.Load();
            // Deleting the folder and clearing the list keep one test's files and entries from
            // leaking into the next.
            if (Directory.Exists(Config.DlcFolder))
            {
                Directory.Delete(Config.DlcFolder, true);
            }
            LauncherState.existingDlc.Clear();
        }

        private static void Files(params string[] names)
        {
            Directory.CreateDirectory(Config.DlcFolder);
            foreach (var name in names)
            {
                // Each file holds its own name as content. Only the file's presence matters to
                // these tests.
                File.WriteAllText(LauncherState.DlcPath(name), name);
            }
        }

        private static XmlNodeList Server(string dlcs)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<api><playSimple>OK</playSimple>" + dlcs + "</api>");
            // Only the dlc elements are returned, in document order.
            return doc["api"].GetElementsByTagName("dlc");
        }

        [Fact]
        public void DlcFileIsGatheredBackWithTheUncheckedFiles()
        {
            LauncherState.verifiedDlc = new[] {
                new LauncherState.Dlc("a.pak", 10, "http://localhost/a.pak", "0cc175b9c0f1b6a831c399e269772661", "1.0", "Addon A", "ADD-CODE1"),
                new LauncherState.Dlc("b.pak", -1, null, null, null, null, null),
            }.ToList();
            // The list is saved to disk before free.pak is created, so free.pak is a file that the
            // saved list does not mention.
            LauncherState.WriteDlcFile();
            Files("free.pak");

            LauncherState.GatherAvailableDlc();

            var a = LauncherState.existingDlc[0];
            Assert.Equal(new object[] { "a.pak", 10L, "http://localhost/a.pak", "0cc175b9c0f1b6a831c399e269772661", "1.0", "Addon A", "ADD-CODE1" },
                new object[] { a.Name, a.Size, a.Url, a.Md5, a.Version, a.Title, a.Code });
            // Saved entries come back first, in their saved order, followed by files found only on
            // disk, which get no code.
            Assert.Equal(new[] { "b.pak", "free.pak" }, LauncherState.existingDlc.Skip(1).Select(d => d.Name));
            Assert.All(LauncherState.existingDlc.Skip(1), d => Assert.Null(d.Code));
        }

        [Fact]
        public void SameServerListChangesNothing()
        {
            LauncherState.existingDlc.Add(new LauncherState.Dlc("a.pak", -1, null, "", "", null, "ADD-CODE1"));
            // A list matching the existing entry returns false and leaves nothing to discard or
            // download.
            Assert.False(LauncherState.SetupUserDlc(Server("<dlc name='a.pak' code='ADD-CODE1' />")));
            Assert.False(LauncherState.HasDiscardedRetailDlc);
            Assert.False(LauncherState.RequiresDlcDownload);
        }

        [Fact]
        public void CodeMissingFromTheServerListIsDiscarded()
        {
            LauncherState.existingDlc.Add(new LauncherState.Dlc("a.pak", -1, null, "", "", null, "ADD-CODE1"));
            LauncherState.existingDlc.Add(new LauncherState.Dlc("c.pak", -1, null, "", "", null, "ADD-CODE2"));
            // c.pak's code is missing from the server reply, so it is dropped. The method returns
            // true and flags the discard.
            Assert.True(LauncherState.SetupUserDlc(Server("<dlc name='a.pak' code='ADD-CODE1' />")));
            Assert.True(LauncherState.HasDiscardedRetailDlc);
            Assert.Equal(new[] { "a.pak" }, LauncherState.existingDlc.Select(d => d.Name));
        }

        [Fact]
        public void VerifiedDlcWithAUrlAndNoFileNeedsADownload()
        {
            Files("here.pak");
            // new.pak has a URL but no file on disk, which is the same condition DlcPage uses to
            // choose downloads, so a download is required. here.pak already exists.
            Assert.True(LauncherState.SetupUserDlc(Server("<dlc name='here.pak' url='http://localhost/here.pak' /><dlc name='new.pak' url='http://localhost/new.pak' />")));
            Assert.False(LauncherState.HasDiscardedRetailDlc);
            Assert.True(LauncherState.RequiresDlcDownload);
        }
    }
}
