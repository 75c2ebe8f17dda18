using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Com.Torbevex.Styx.Ui.Standard;
using Seltalia.Util.LogSystem;

namespace Com.Torbevex.Styx
{
    /// <summary>
    /// What the launcher knows during a launch: the player's login and key, the publisher's answer
    /// at the start, the offline licence checks and the player's DLC.
    /// </summary>
    internal static class Styx
    {
        internal static string Password;
        internal static bool Online;
        internal static string LauncherPatchUrl;

        /// <summary>
        /// Kept in the game's user configuration; null or empty clears it.
        /// </summary>
        internal static string Key
        {
            get { return Stored("key"); }
            set { Config.UserConfig["key"] = value ?? string.Empty; }
        }

        internal static string Login
        {
            get { return Stored("login"); }
            set { Config.UserConfig["login"] = value ?? string.Empty; }
        }

        private static string Stored(string name)
        {
            var value = Config.UserConfig[name];
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// Asks the publisher whether the launcher is current and for the online screens' texts.
        /// Null lets the launch go on, online or, without a usable reply, offline.
        /// </summary>
        internal static SimpleReturnCodes? Init()
        {
            XmlDocument doc;
            bool valid;
            try
            {
                var p = new Api.Parameters();
                p.Add("action", "launcherPatch");
                p.Add("action", "texts");
                doc = Api.SynchApiRequest(p, out valid);
            }
            catch (Exception ex)
            {
                Logging.Warn(ex, "API not reachable, going on offline");
                return null;
            }
            if (doc == null)
            {
                return null;
            }
            if (!valid)
            {
                return SimpleReturnCodes.InvalidApiSignature;
            }
            try
            {
                var launcherPatch = doc["api"]["launcherPatch"];
                if (launcherPatch.InnerText == "OUTDATED")
                {
                    LauncherPatchUrl = launcherPatch.Attributes["url"].Value;
                }
                var texts = new Dictionary<string, string>();
                foreach (XmlNode text in doc["api"]["texts"].ChildNodes)
                {
                    texts[text.Attributes["key"].Value] = text.InnerText;
                }
                Texts.AddTexts(texts);
                Online = true;
            }
            catch (Exception ex)
            {
                Logging.Error(ex, "INIT_FAILED");
                Api.AsynchApiLog("INIT_FAILED", "Exception " + ex);
            }
            return null;
        }

        /// <summary>
        /// The form of a password that the API's requests carry.
        /// </summary>
        internal static string Hash(string password)
        {
            return Util.Md5(password);
        }

        internal static bool ValidateKey(string key, bool delay)
        {
            return Validate(key, Config.FamKeyPrefix, Config.NHex, Config.EHex, Config.ValidationHex, delay);
        }

        internal static bool ValidateCode(XmlNode dlcFam, string code, bool delay)
        {
            return Validate(code, dlcFam.Attributes["keyprefix"].Value, dlcFam["NHex"].InnerText, dlcFam["EHex"].InnerText, dlcFam["ValidationHex"].InnerText, delay);
        }

        /// <summary>
        /// A key is the prefix and then symbols A-Z and 0-9, in any case and with any dashes. The
        /// symbols are a base-36 number of at most KeyBits bits; raised to e mod n, its bits above
        /// the bits for keys must be the validation key.
        /// </summary>
        private static bool Validate(string key, string prefix, string nHex, string eHex, string validationHex, bool delay)
        {
            var symbols = (key ?? string.Empty).Replace("-", "").ToUpperInvariant();
            prefix = prefix.Replace("-", "").ToUpperInvariant();
            if (!symbols.StartsWith(prefix, StringComparison.Ordinal) || !Regex.IsMatch(symbols.Substring(prefix.Length), "^[A-Z0-9]+$"))
            {
                return false;
            }
            var c = new BigInteger(symbols.Substring(prefix.Length), 36);
            if (c.bitCount() > Config.KeyBits)
            {
                return false;
            }
            try
            {
                var client = new KeyStructClient(nHex, eHex, Config.KeyBits, validationHex, delay);
                return client.EncryptWithPublicKey(c).shiftRight(client.NumBits4ValidKeys).equals(client.ValidationKey);
            }
            catch (Exception ex)
            {
                Logging.Error(ex, "Invalid key descriptor");
                return false;
            }
        }

        /// <summary>
        /// One DLC as the API and the DLC file give it; Code is null for DLC that needs none.
        /// </summary>
        internal class Dlc
        {
            internal readonly string Name;
            internal readonly long Size;
            internal readonly string Url;
            internal readonly string Md5;
            internal readonly string Version;
            internal readonly string Title;
            internal readonly string Code;

            internal Dlc(string name, long size, string url, string md5, string version, string title, string code)
            {
                Name = name;
                Size = size;
                Url = url;
                Md5 = md5;
                Version = version;
                Title = title;
                Code = code;
            }
        }

        internal static List<Dlc> existingDlc = new List<Dlc>();
        internal static List<Dlc> verifiedDlc = new List<Dlc>();
        internal static List<XmlNode> retailDlcFamsWithoutCode = new List<XmlNode>();
        internal static bool HasDiscardedRetailDlc;
        internal static bool RequiresDlcDownload;

        /// <summary>
        /// False where the descriptor names no DLC folder; then no DLC file is read or written.
        /// </summary>
        private static bool HasDlcFolder
        {
            get { return !string.IsNullOrEmpty(Config.DlcFolder); }
        }

        internal static string DlcPath(string name)
        {
            return Path.Combine(Config.DlcFolder, name);
        }

        private static Dlc FindDlc(List<Dlc> list, string name)
        {
            return list.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.InvariantCultureIgnoreCase));
        }

        private static void AddCodeless(string name)
        {
            if (FindDlc(existingDlc, name) == null)
            {
                existingDlc.Add(new Dlc(name, -1, null, "", string.Empty, null, null));
            }
        }

        /// <summary>
        /// Reads a &lt;dlc name size url md5 version title code/&gt; element, of the DLC file or of
        /// the API; a missing attribute gives null, a missing size -1.
        /// </summary>
        private static Dlc ReadDlc(XmlElement e)
        {
            long size;
            if (!long.TryParse(e.GetAttribute("size"), out size))
            {
                size = -1;
            }
            Func<string, string> attribute = name => e.HasAttribute(name) ? e.GetAttribute(name) : null;
            return new Dlc(attribute("name"), size, attribute("url"), attribute("md5"), attribute("version"), attribute("title"), attribute("code"));
        }

        /// <summary>
        /// Writes verifiedDlc to dlc.xml in the DLC folder, which tells the game the DLC the player
        /// may use.
        /// </summary>
        internal static void WriteDlcFile()
        {
            if (!HasDlcFolder)
            {
                return;
            }
            var doc = new XmlDocument();
            var root = doc.AppendChild(doc.CreateElement("dlcs"));
            foreach (var dlc in verifiedDlc)
            {
                var e = doc.CreateElement("dlc");
                var values = new[] { "name", dlc.Name, "size", dlc.Size.ToString(), "url", dlc.Url, "md5", dlc.Md5, "version", dlc.Version, "title", dlc.Title, "code", dlc.Code };
                for (int i = 0; i < values.Length; i += 2)
                {
                    if (values[i + 1] != null)
                    {
                        e.SetAttribute(values[i], values[i + 1]);
                    }
                }
                root.AppendChild(e);
            }
            Directory.CreateDirectory(Config.DlcFolder);
            doc.Save(DlcPath("dlc.xml"));
        }

        /// <summary>
        /// existingDlc becomes the DLC file's entries and the unchecked retail files that stand in
        /// the DLC folder.
        /// </summary>
        internal static void GatherAvailableDlc()
        {
            existingDlc = new List<Dlc>();
            if (!HasDlcFolder)
            {
                return;
            }
            try
            {
                if (File.Exists(DlcPath("dlc.xml")))
                {
                    var doc = new XmlDocument();
                    doc.Load(DlcPath("dlc.xml"));
                    foreach (XmlElement e in doc.DocumentElement.GetElementsByTagName("dlc"))
                    {
                        existingDlc.Add(ReadDlc(e));
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error(ex, "DLC file unreadable");
            }
            foreach (var name in Config.UncheckedRetailDlcFiles)
            {
                if (File.Exists(DlcPath(name)))
                {
                    AddCodeless(name);
                }
            }
        }

        /// <summary>
        /// Of the retail families whose files all stand in the DLC folder, a codeless one adds its
        /// files to existingDlc, and another whose files are not all known waits for its code.
        /// </summary>
        internal static void CollectRetailDlcFamsWithoutCode()
        {
            retailDlcFamsWithoutCode = new List<XmlNode>();
            if (!HasDlcFolder)
            {
                return;
            }
            foreach (XmlNode fam in Config.RetailDlcFamNodes)
            {
                var files = fam["Files"].ChildNodes.Cast<XmlNode>().Select(f => f.InnerText).ToList();
                if (!files.All(f => File.Exists(DlcPath(f))))
                {
                    continue;
                }
                if (fam.Attributes["codeless"] != null)
                {
                    files.ForEach(AddCodeless);
                }
                else if (files.Any(f => FindDlc(existingDlc, f) == null))
                {
                    retailDlcFamsWithoutCode.Add(fam);
                }
            }
        }

        /// <summary>
        /// One code screen per family waiting for its code, each leading to the next.
        /// </summary>
        internal static DlcCodeRetail GetDlcCodeRetailGuiChain()
        {
            DlcCodeRetail next = null;
            for (int i = retailDlcFamsWithoutCode.Count - 1; i >= 0; i--)
            {
                next = new DlcCodeRetail(retailDlcFamsWithoutCode[i], next);
            }
            return next;
        }

        /// <summary>
        /// The server's list of the player's DLC becomes verifiedDlc and existingDlc. Returns
        /// whether names or codes changed, so the DLC file is to be written.
        /// </summary>
        internal static bool SetupUserDlc(XmlNodeList dlcs)
        {
            var server = dlcs.Cast<XmlElement>().Select(ReadDlc).ToList();
            // An earlier code that the server's list lacks was refused.
            HasDiscardedRetailDlc = existingDlc.Any(d => d.Code != null && FindDlc(server, d.Name) == null);
            RequiresDlcDownload = HasDlcFolder && server.Any(d => d.Url != null && !File.Exists(DlcPath(d.Name)));
            Func<List<Dlc>, string> names = list => string.Join("\n", list.Select(d => d.Name.ToLowerInvariant() + "|" + d.Code).OrderBy(s => s, StringComparer.Ordinal));
            bool changed = names(existingDlc) != names(server);
            verifiedDlc = server;
            existingDlc = new List<Dlc>(server);
            return changed;
        }
    }
}
