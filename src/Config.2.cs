/*
 * Loads the launcher's settings from an XML document that a separately supplied data assembly
 * provides, then serves them as lazily computed, cached static properties. InitConfig must run
 * first: it stores the document's root element, the data assembly's name and its version, and
 * every property reads from that state. Localised text comes from child Loc elements through
 * GetBestLocaleMatch. Some settings come from an optional signed addon assembly, from the user's
 * launcher.ini, or from the game process's version information. Paths in the XML may start with
 * folder tokens that TranslateSymbolicPath resolves and confines to that folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Xml;
using Microsoft.Win32;
using Seltalia.Util.LogSystem;

namespace Com.Torbevex.Styx {
	static class Config {
		/// <summary>
		/// Root "launcher" element of the data assembly's XML; it is null until InitConfig runs,
		/// and most properties below read it.
		/// </summary>
		static XmlElement xml;
		static string appDataAssemblyName;
		static string manualLocale;
		static bool? useUnsafeHeaderParsing;
		static string beta = null;

		static Seltalia.Util.LogSystem.LogLevel? logLevel;
		static string launcherAppFolder;
		static string launcherConfigFile;
		static string patchFolder;
		static int? keyBits;
		static string appName;
		static string famKeyPrefix;
		static string launcherName;
		static string appDataAddonAssemblyFilepath;
		static XmlElement addonXml;
		static XmlDocument addonDoc;
		static string backgroundImageName;
		static string backgroundFrameImageName;
		static string backgroundFrameImageOfflineName = null;
		static string backgroundImageMargin = null;
		static string backgroundFlowdocMargin = null;
		static string windowButtonPanelMargin = null;
		static string frameBottomImageName;
		static string frameFullImageName;
		static string facebookUrl = null;
		static string youtubeUrl = null;
		static string twitterUrl = null;
		/// <summary>
		/// Built once by RetailDlcFamNodes and keyed by each entry's id attribute, so an id appears
		/// only once.
		/// </summary>
		static Dictionary<string, XmlNode> retailDlcFamNodes = null;
		static string appVersion;
		static string assemblyVersion;
		static string apiVersion;

		/// <summary>
		/// Uses reflection to find a type named AppData.Provider in the given assembly. Its
		/// parameterless static GetLauncherXml must return a StreamReader over the launcher XML,
		/// and the reader is closed after loading.
		/// </summary>
		internal static void InitConfig(Assembly appDataAssembly) {
			appDataAssemblyName = appDataAssembly.GetName().Name;

			XmlDocument launcherXml = new XmlDocument();
			Type providerType = appDataAssembly.GetType("AppData.Provider");
			MethodInfo providerMethod = providerType.GetMethod("GetLauncherXml", new Type[] { });
			object result = providerMethod.Invoke(null, null);
			StreamReader streamReader = (StreamReader)result;
			launcherXml.Load(streamReader);
			xml = launcherXml["launcher"];
			streamReader.Close();

			// in api 1 there is no version method for an appdata assembly
			MethodInfo getVersionMethod = providerType.GetMethod("GetVersion", new Type[] { });
			// GetVersion is optional. When it exists but returns something other than an Int32,
			// AppDataVersion keeps its default of 0, which GetGameExecutablePath treats like
			// version 1.
			if (getVersionMethod != null) {
				result = getVersionMethod.Invoke(null, null);
				if (result is Int32) {
					AppDataVersion = (Int32)result;
				}
			}
			else {
				AppDataVersion = 1;
			}

			// HACK for unpatched appdata without social urls
			if (AppCode == "TRP5" && string.IsNullOrEmpty(Config.FacebookUrl)) {
				// Reading FacebookUrl in the condition has already cached an empty string, so
				// assigning the three fields here overwrites those caches and the properties
				// return these values from now on.
				facebookUrl = "https://www.facebook.com/ExampleGame";
				youtubeUrl = "https://www.youtube.com/user/examplepublisher";
				twitterUrl = "https://twitter.com/ExampleGame";
			}
		}

		/// <summary>
		/// Selects how GetGameExecutablePath finds the game: at 1 or below it uses the current
		/// process, and above 1 it uses the parent process.
		/// </summary>
		public static Int32 AppDataVersion { get; private set; }

		[DllImport("NTDLL.DLL", SetLastError = true)]
		static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref PROCESS_BASIC_INFORMATION processInformation, int processInformationLength, out int returnLength);

		/// <summary>
		/// Field order and pointer-sized fields must match the native layout that
		/// NtQueryInformationProcess fills for information class 0; only
		/// InheritedFromUniqueProcessId is read, in GetParentProcess.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		private struct PROCESS_BASIC_INFORMATION {
			public IntPtr ExitStatus;
			public IntPtr PebBaseAddress;
			public IntPtr AffinityMask;
			public IntPtr BasePriority;
			public UIntPtr UniqueProcessId;
			public IntPtr InheritedFromUniqueProcessId;
		}

		/// <summary>
		/// Collects the text of each child Loc element under its locale attribute and lets
		/// Texts.FindBestMatchingLocale choose among those keys; the text stored under the chosen
		/// key is returned.
		/// </summary>
		internal static string GetBestLocaleMatch(XmlNode node) {
			var locs = new Dictionary<string, string>();
			foreach(XmlNode loc in node.ChildNodes) {
				try {
					if(!String.Equals(loc.Name, "Loc", StringComparison.InvariantCultureIgnoreCase)) { continue; }
					// A Loc without a locale attribute throws here; the error is logged and that
					// child is skipped. A later duplicate locale overwrites an earlier one.
					locs[loc.Attributes["locale"].Value] = loc.InnerText;
				}
				catch(Exception e) {
					Logging.Error(e);
				}
			}
			var locale = Texts.FindBestMatchingLocale(locs.Keys);
			return locs[locale];
		}

		public static string BaseDir { get; private set; }

		static IUserConfig userConfig = null;
		/// <summary>
		/// Built on first use from the UserConfig element and cached. An Ini child takes precedence
		/// over a Registry child, and the Ini File path must resolve through TranslateSymbolicPath
		/// or an InvalidDataException is thrown.
		/// </summary>
		public static IUserConfig UserConfig {
			get {
				if(userConfig != null) { return userConfig; }

				var node = xml["UserConfig"];
				if(node["Ini"] != null) {
					var rawPathFileToUserconfigFile = node["Ini"].Attributes["File"].Value.Trim();
					var userConfigFile = TranslateSymbolicPath(rawPathFileToUserconfigFile);
					if(userConfigFile == null) { throw new InvalidDataException("Invalid UserConfigFile"); }
					userConfig = new UserConfigIni(userConfigFile);
				}
				else if(node["Registry"] != null) {
					var userConfigRegKey = node["Registry"].Attributes["key"].Value.Trim();
					if(userConfigRegKey == null) { throw new InvalidDataException("Invalid UserConfigFile"); }
					userConfig = new UserConfigReg(userConfigRegKey);
				}
				else {
					throw new InvalidDataException("Invalid UserConfig setup");
				}
				return userConfig;
			}
		}

		static string dlcFolder = null;
		/// <summary>
		/// Resolves the Dlc element's Folder path once. An absent Dlc element caches an empty
		/// string, while a path that TranslateSymbolicPath rejects throws without caching, so the
		/// next call retries.
		/// </summary>
		public static string DlcFolder {
			get {
				if(dlcFolder != null) { return dlcFolder; }
				if(xml["UserConfig"]["Dlc"] == null) {
					dlcFolder = "";
					return dlcFolder;
				}
				var rawDlcFolder = xml["UserConfig"]["Dlc"].Attributes["Folder"].Value.Trim();
				// An empty Folder attribute is cached as an empty string too.
				if(rawDlcFolder.Length == 0) { dlcFolder = ""; return dlcFolder; }
				dlcFolder = TranslateSymbolicPath(rawDlcFolder);
				if(dlcFolder == null) { throw new InvalidDataException("Invalid DlcFolder"); }
				return dlcFolder;
			}
		}//DlcFolder

		static string machineId = null;
		/// <summary>
		/// Uses the ProcessorId of the first processor WMI reports. If the query throws or returns
		/// no rows, it falls back to the machine name joined with the OS version string; either
		/// result is cached for the process's lifetime.
		/// </summary>
		public static string MachineId {
			get {
				if(machineId != null) { return machineId; }
				var id = Environment.MachineName + Environment.OSVersion.ToString();
				try {
					string query = "SELECT ProcessorId FROM Win32_Processor";
					using(ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
					using(ManagementObjectCollection moc = searcher.Get())
					foreach(ManagementObject mo in moc) using(mo) {
						id = (string)mo["ProcessorId"];
						break;
					}
				}
				catch(Exception e) {
					Logging.Error(e);
					Api.AsynchApiLog("GETPROCID", "Exception " + e.ToString());
				}
				machineId = id;
				return machineId;
			}
		}//MachineId

		/// <summary>
		/// An empty string in the cache means "already read, nothing set", so the INI file is not
		/// re-read and callers receive null.
		/// </summary>
		internal static string ManualLocale {
			get {
				if(manualLocale != null) { return manualLocale.Length==0 ? null : manualLocale; }
				manualLocale = new IniFile(LauncherConfigFile)["styx user", "locale"];
				manualLocale = manualLocale==null ? string.Empty : manualLocale.Trim();
				return manualLocale.Length==0 ? null : manualLocale;
			}
		}

		internal static bool UseUnsafeHeaderParsing
		{
			get {
				if(useUnsafeHeaderParsing != null) {
					return useUnsafeHeaderParsing.Value;
				}
				// Read once from launcher.ini. After trimming and lower-casing, "true", "yes", "1"
				// and "on" give true, so " Yes " is true. Anything else, or a missing key, gives
				// false.
				var v = new IniFile(LauncherConfigFile)["styx user", "useUnsafeHeaderParsing"];
				if(v != null) {
					v = v.Trim().ToLowerInvariant();
					useUnsafeHeaderParsing = (v.Equals("true") || v.Equals("yes") || v.Equals("1") || v.Equals("on"));
				}
				else {
					useUnsafeHeaderParsing = false;
				}
				return useUnsafeHeaderParsing.Value;
			}
		}

		/// <summary>
		/// Uses the same empty-string caching as ManualLocale: a missing or blank "beta" key is
		/// read once and reported as null.
		/// </summary>
		internal static string Beta {
			get {
				if(beta == null) {
					beta = new IniFile(LauncherConfigFile)["styx user", "beta"];
					beta = beta == null ? string.Empty : beta.Trim();
				}
				return beta.Length == 0 ? null : beta;
			}
		}

		internal static Seltalia.Util.LogSystem.LogLevel LogLevel {
			get {
				if(logLevel != null) {
					return logLevel.Value;
				}
				// For example, " trace " becomes "TRACE" and maps to Debug, while "verbose" falls
				// to Warn. The result is cached, so editing the INI has no effect until restart.
				var v = new IniFile(LauncherConfigFile)["styx user", "log"];
				v = v == null ? string.Empty : v.Trim().ToUpperInvariant();
				// A missing or empty value turns logging off, and any unrecognised text gives Warn.
				switch(v) {
				case "ERROR":
					logLevel = Seltalia.Util.LogSystem.LogLevel.Error;
					break;
				case "INFO":
					logLevel = Seltalia.Util.LogSystem.LogLevel.Info;
					break;
				case "":
				case "NO":
				case "0":
				case "FALSE":
					logLevel = Seltalia.Util.LogSystem.LogLevel.None;
					break;
				case "DEBUG":
				case "TRACE":
					logLevel = Seltalia.Util.LogSystem.LogLevel.Debug;
					break;
				default:
					logLevel = Seltalia.Util.LogSystem.LogLevel.Warn;
					break;
				}
				return logLevel.Value;
			}
		}

		public static string LauncherAppFolder {
			get {
				if(launcherAppFolder == null) {
					// Roaming application-data folder. launcher.ini lives here, and ManualLocale,
					// Beta, LogLevel and UseUnsafeHeaderParsing read from it.
					launcherAppFolder = Path.GetFullPath(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Example Publisher"), "Launcher"));
				}
				return launcherAppFolder;
			}
		}

		public static string LauncherConfigFile {
			get {
				if(launcherConfigFile == null) {
					launcherConfigFile = Path.Combine(LauncherAppFolder, "launcher.ini");
				}
				return launcherConfigFile;
			}
		}

		public static string PatchFolder {
			get {
				if(patchFolder == null) {
					// Per-app, per-family folder under the local, non-roaming application-data
					// folder; it needs xml for AppCode and FamId.
					patchFolder = Path.GetFullPath(Path.Combine(Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Example Publisher"), "Launcher"), AppCode), FamId));
				}
				return patchFolder;
			}
		}

		public static string PatchFolderOld {
			get {
				// Same layout as PatchFolder but under the roaming folder. It is recomputed on
				// every call rather than cached.
				return Path.GetFullPath(Path.Combine(Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Example Publisher"), "Launcher"), AppCode), FamId));
			}
		}

		public static string AppCode {
			get { return xml["AppCode"].InnerText; }
		}

		public static string FamId {
			get { return xml["FamId"].InnerText; }
		}

		/// <summary>
		/// These two flags depend only on whether the element exists; its content is never read.
		/// </summary>
		public static bool StrictAppBinding {
			get { return xml["StrictAppBinding"] != null; }
		}

		public static bool Keyless {
			get { return xml["Keyless"] != null; }
		}

		public static string NHex {
			get { return xml["NHex"].InnerText; }
		}

		public static string EHex {
			get { return xml["EHex"].InnerText; }
		}

		public static string ValidationHex {
			get { return xml["ValidationHex"].InnerText; }
		}

		/// <summary>
		/// Derived from FamId once. For example, "14" gives 100, "15" gives 125, and a non-numeric
		/// FamId such as "abc" gives 100.
		/// </summary>
		public static int KeyBits {
			get {
				if(keyBits == null) {
					int famId;
					if(Int32.TryParse(FamId, out famId)) {
						keyBits = famId <= 14 ? 100 : 125;
					}
					else {
						keyBits = 100; //Fallback
					}
				}
				return (int)keyBits;
			}
		}

		public static string AppName {
			get {
				if(appName == null) {
					appName = GetBestLocaleMatch(xml["AppName"]);
				}
				return appName;
			}
		}

		public static string FamKeyPrefix {
			get {
				if(famKeyPrefix == null) {
					var node = xml["FamKeyPrefix"];
					// Without a FamKeyPrefix element the prefix is the AppCode text itself.
					famKeyPrefix = node != null ? node.InnerText : AppCode;
				}
				return famKeyPrefix;
			}
		}

		public static string LauncherName {
			get {
				if(launcherName == null) {
					launcherName = GetBestLocaleMatch(xml["LauncherName"]);
				}
				return launcherName;
			}
		}

		public static string AppDataAddonAssemblyFilepath {
			get {
				if(appDataAddonAssemblyFilepath == null) {
					try {
						// The addon file name is the data assembly's name without its extension
						// plus "Addon1.dll", looked up beside this assembly. For example,
						// "AppData" gives "AppDataAddon1.dll".
						var appDataAddonAssembly = Path.Combine(global::Styx.Styx.AssemblyLocation, Path.GetFileNameWithoutExtension(appDataAssemblyName) + "Addon1.dll");
						if(File.Exists(appDataAddonAssembly) && AppSimple.IsSignedAssembly(appDataAddonAssembly))
						{
							appDataAddonAssemblyFilepath = appDataAddonAssembly;
						}
						else {
							appDataAddonAssemblyFilepath = String.Empty;
						}
					}
					catch(Exception e) {
						Logging.Error(e);
						Api.AsynchApiLog("ADDON_ASM_NAME", "Exception " + e.ToString());
						appDataAddonAssemblyFilepath = String.Empty;
					}
				}
				// An empty string caches "no usable addon", so the file and signature check run
				// only once, and callers see null.
				return appDataAddonAssemblyFilepath.Length == 0 ? null : appDataAddonAssemblyFilepath;
			}
		}

		public static XmlElement AddonXml {
			get {
				if(AppDataAddonAssemblyFilepath == null) { return null; }
				if(addonDoc == null) {
					try {
						addonDoc = new XmlDocument();
						// Loads the addon assembly and reads its embedded AppData.launcher.xml
						// resource, which is parsed the same way as the main launcher XML.
						Stream xmlStream = Assembly
							.LoadFile(AppDataAddonAssemblyFilepath)
							.GetManifestResourceStream("AppData.launcher.xml");
						using(xmlStream) { addonDoc.Load(xmlStream); }
						// The addon must carry the same AppCode. On a mismatch addonDoc is already
						// set and addonXml stays null, so every later call also returns null
						// without reloading.
						if(AppCode != addonDoc["launcher"]["AppCode"].InnerText){
							Logging.Error("ADDON_MISMATCH: " + AppCode + " vs. " + addonDoc["launcher"]["AppCode"].InnerText);
							Api.AsynchApiLog("ADDON_MISMATCH", AppCode + " vs. " + addonDoc["launcher"]["AppCode"].InnerText);
							return null;
						}
						addonXml = addonDoc["launcher"];
					}
					catch(Exception e) {
						Logging.Error(e);
						Api.AsynchApiLog("ADDON_XML", "Exception " + e.ToString());
					}
				}
				return addonXml;
			}
		}

		public static Uri BackgroundImageUri {
			get {
				// Builds a WPF pack URI to the named resource inside the data assembly; the frame
				// URIs below do the same but return null when their name is empty.
				return new Uri(@"pack://application:,,,/" + appDataAssemblyName + ";Component/" + BackgroundImageName);
			}
		}

		public static string BackgroundImageName {
			get {
				return CachedXmlBestLocaleString(ref backgroundImageName, "BackgroundResource");
			}
		}

		public static Uri BackgroundFrameImageUri {
			get {
				if(!String.IsNullOrEmpty(BackgroundFrameImageName)) {
					return new Uri(@"pack://application:,,,/" + appDataAssemblyName + ";Component/" + BackgroundFrameImageName);
				}
				else {
					return null;
				}
			}
		}

		public static string BackgroundFrameImageName {
			get {
				return CachedXmlBestLocaleString(ref backgroundFrameImageName, "BackgroundFrameResource");
			}
		}

		public static Uri BackgroundFrameImageOfflineUri {
			get {
				if(!String.IsNullOrEmpty(BackgroundFrameImageOfflineName)) {
					return new Uri(@"pack://application:,,,/" + appDataAssemblyName + ";Component/" + BackgroundFrameImageOfflineName);
				}
				else {
					return null;
				}
			}
		}

		public static string BackgroundFrameImageOfflineName {
			get {
				return CachedXmlBestLocaleString(ref backgroundFrameImageOfflineName, "BackgroundFrameOfflineResource");
			}
		}

		public static string BackgroundImageMargin {
			get {
				return CachedXmlBestLocaleString(ref backgroundImageMargin, "BackgroundImageMargin");
			}
		}

		public static string BackgroundFlowdocMargin {
			get {
				return CachedXmlBestLocaleString(ref backgroundFlowdocMargin, "BackgroundFlowdocMargin");
			}
		}

		public static string WindowButtonPanelMargin {
			get {
				return CachedXmlBestLocaleString(ref windowButtonPanelMargin, "WindowButtonPanelMargin");
			}
		}

		public static Uri FrameBottomImageUri {
			get {
				if(!String.IsNullOrEmpty(FrameBottomImageName)) {
					return new Uri(@"pack://application:,,,/" + appDataAssemblyName + ";Component/" + FrameBottomImageName);
				}
				else {
					return null;
				}
			}
		}

		public static string FrameBottomImageName {
			get {
				return CachedXmlBestLocaleString(ref frameBottomImageName, "FrameBottomResource");
			}
		}

		public static Uri FrameFullImageUri {
			get {
				if(!String.IsNullOrEmpty(FrameFullImageName)) {
					return new Uri(@"pack://application:,,,/" + appDataAssemblyName + ";Component/" + FrameFullImageName);
				}
				else {
					return null;
				}
			}
		}

		public static string FrameFullImageName {
			get {
				return CachedXmlBestLocaleString(ref frameFullImageName, "FrameFullResource");
			}
		}

		public static string FacebookUrl {
			get {
				return CachedXmlBestLocaleString(ref facebookUrl, "FacebookUrl");
			}
		}

		public static string YoutubeUrl {
			get {
				return CachedXmlBestLocaleString(ref youtubeUrl, "YoutubeUrl");
			}
		}

		public static string TwitterUrl {
			get {
				return CachedXmlBestLocaleString(ref twitterUrl, "TwitterUrl");
			}
		}

		/// <summary>
		/// Shared cache helper for the optional localised strings. A missing element caches an
		/// empty string so its absence is not looked up again, and a present element is resolved
		/// once through GetBestLocaleMatch.
		/// </summary>
		static string CachedXmlBestLocaleString(ref string cache, string id) {
			if(cache == null) {
				if(xml[id] == null) {
					cache = String.Empty;
				}
				else {
					cache = Config.GetBestLocaleMatch(xml[id]);
				}
			}
			return cache;
		}

		/// <summary>
		/// Merges RetailDlcFams children from the main XML first and then from the addon XML.
		/// Entries with the same id collapse into one node.
		/// </summary>
		public static IEnumerable<XmlNode> RetailDlcFamNodes {
			get {
				if(retailDlcFamNodes == null) {
					retailDlcFamNodes = new Dictionary<string, XmlNode>();
					XmlNode[] searchNodes = {
						xml["RetailDlcFams"],
						AddonXml == null ? null : AddonXml["RetailDlcFams"]
					};
					foreach(XmlNode retailDlcFams in searchNodes) {
						if(retailDlcFams == null) { continue; }
						foreach(XmlNode dlc in retailDlcFams) {
							string id = dlc.Attributes["id"].Value;
							XmlNode existingNode;
							// The node is replaced when the id is new, when the stored node lacks
							// codeless, or when the new node has it. For example, main "7" marked
							// codeless followed by addon "7" unmarked keeps the main node; main
							// unmarked followed by addon codeless takes the addon node; two
							// unmarked entries keep the addon's.
							if(!retailDlcFamNodes.TryGetValue(id, out existingNode) ||
								(existingNode.Attributes["codeless"] == null) || (dlc.Attributes["codeless"] != null)) {
								//Update the node to avoid cases where the same dlc is both codeless and non codeless
								retailDlcFamNodes[id] = dlc;
							}
						}
					}
				}
				return retailDlcFamNodes.Values;
			}
		}

		/// <summary>
		/// Rebuilt on each call from the name attribute of every child of UncheckedRetailDlcs;
		/// without that element the list is empty.
		/// </summary>
		public static List<string> UncheckedRetailDlcFiles {
			get {
				var uncheckedRetailDlcsNode = xml["UncheckedRetailDlcs"];
				if(uncheckedRetailDlcsNode == null) {
					return new List<string>(0);
				}
				var result = new List<string>(uncheckedRetailDlcsNode.ChildNodes.Count);
				for(int i=0; i < uncheckedRetailDlcsNode.ChildNodes.Count; ++i){
					result.Add(uncheckedRetailDlcsNode.ChildNodes[i].Attributes["name"].Value);
				}
				return result;
			}
		}

		/// <summary>
		/// Key-value store for per-user settings, backed either by the INI section "styx user" or
		/// by registry values, as chosen in UserConfig.
		/// </summary>
		public interface IUserConfig {
			string this[string key] { get; set; }
		}

		class UserConfigIni : IUserConfig {
			private IniFile iniFile;
			public UserConfigIni(string filepath) {
				this.iniFile = new IniFile(filepath);
			}
			public string this[string key] {
				get { return iniFile["styx user", key]; }
				set { iniFile["styx user", key] = value; }
			}
		}

		class UserConfigReg : IUserConfig {
			/// <summary>
			/// Registry value names are the setting name with this prefix, so "locale" is stored as
			/// "styx_user_locale" under the configured key.
			/// </summary>
			const string NAMEPREFIX = "styx_user_";
			private string key;

			public UserConfigReg(string key) { this.key = key; }

			public string this[string name] {
				get {
					try {
						// The key is a full registry path including its root hive, as
						// Registry.GetValue requires. A missing key or value reads as null, and
						// exceptions are logged and also give null; write failures are likewise
						// logged and swallowed.
						var value = Registry.GetValue(key, NAMEPREFIX + name, null);
						return value == null ? null : value.ToString();
					}
					catch(Exception e) {
						Logging.Error(e);
						Api.AsynchApiLog("REGISTRY_READ", "Exception " + e.ToString());
						return null;
					}
				}
				set {
					try {
						Registry.SetValue(key, NAMEPREFIX + name, value, RegistryValueKind.String);
					}
					catch(Exception e) {
						Logging.Error(e);
						Api.AsynchApiLog("REGISTRY_WRITE", "Exception " + e.ToString());
					}
				}
			}
		}

		/// <summary>
		/// Optional layout overrides from the Layout element. Each field keeps its default (null,
		/// 0, or the initialisers) unless the matching attribute is present and parses.
		/// </summary>
		public class LayoutSettings {
			public readonly Uri UiFrameBigBackgroundResource;
			public readonly Uri UiFrameSmallBackgroundResource;
			public readonly double WindowStateButtonMarginTop;
			public readonly double WindowStateButtonMarginRight;
			public readonly double VersionTextPaddingBottom = 2d; // for the version string right-aligned at the bottom
			public readonly double VersionTextPaddingSide = 5d; // for the version string right-aligned at the bottom

			public LayoutSettings(XmlElement node){
				// A missing Layout element leaves every default in place.
				if(node == null) { return; }
				ReadResourceUri(node, "UiFrameBigBackgroundResource", ref UiFrameBigBackgroundResource);
				ReadResourceUri(node, "UiFrameSmallBackgroundResource", ref UiFrameSmallBackgroundResource);
				ReadAttribute(node, "WindowStateButtonMarginTop", ref WindowStateButtonMarginTop);
				ReadAttribute(node, "WindowStateButtonMarginRight", ref WindowStateButtonMarginRight);
				ReadAttribute(node, "VersionTextPaddingBottom", ref VersionTextPaddingBottom);
				ReadAttribute(node, "VersionTextPaddingSide", ref VersionTextPaddingSide);
			}

			/// <summary>
			/// Turns a non-empty attribute into a pack URI into the data assembly; an empty or
			/// absent attribute leaves the setting unchanged.
			/// </summary>
			static void ReadResourceUri(XmlElement node, string attributeName, ref Uri setting){
				var s = node.GetAttribute(attributeName);
				if(String.IsNullOrEmpty(s)) { return; }
				setting = new Uri(@"pack://application:,,,/" + appDataAssemblyName + ";Component/" + s);
			}

			static void ReadAttribute(XmlElement node, string attributeName, ref double setting){
				// GetAttribute returns an empty string for a missing attribute, which TryParse
				// rejects, so the default stays. The value is read with a decimal point, whatever the
				// machine's culture.
				var s = node.GetAttribute(attributeName);
				if(s == null) { return; }
				double temp;
				if(Double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out temp)) {
					setting = temp;
				}
			}
		}

		static LayoutSettings layout = null;
		public static LayoutSettings Layout {
			get {
				if(layout == null) {
					layout = new LayoutSettings(xml["Layout"]);
				}
				return layout;
			}
		}

		public enum AppVersionProviderLogic: byte
		{
			Empty,
			VersionInfoProductVersion,
			TextFileVersion,
		}

		/// <summary>
		/// Returns how AppVersion should find the game version, with an optional path or argument
		/// in data. A recognised element's data attribute overrides the null set in its case, and
		/// unrecognised element text throws.
		/// </summary>
		public static AppVersionProviderLogic GetAppVersionProviderLogic(out string data) {
			// HACK DC3A does not provide AppVersionProviderLogic, but has a version.txt and cannot (re)gather this information from the game file without inspecting it
			if(AppCode == "DC3A") {
				data = @"%LOCAL%\version.txt";
				return AppVersionProviderLogic.TextFileVersion;
			}
			if(xml["AppVersionProviderLogic"] == null) {
				data = null;
				return AppVersionProviderLogic.Empty;
			}
			AppVersionProviderLogic res;
			switch(xml["AppVersionProviderLogic"].InnerText) {
			case "VersionInfoProductVersion":
				data = null;
				res = AppVersionProviderLogic.VersionInfoProductVersion;
				break;
			case "TextFileVersion":
				data = null;
				res = AppVersionProviderLogic.TextFileVersion;
				break;
			default:
				throw new Exception("Unknown AppVersionProviderLogic '" + xml["AppVersionProviderLogic"].InnerText + "'");
			}
			if (xml["AppVersionProviderLogic"].Attributes["data"] != null) {
				data = xml["AppVersionProviderLogic"].Attributes["data"].Value;
			}
			return res;
		}

		/// <summary>
		/// Computed once and cached, including the empty-string results of failures, so a failed
		/// lookup is not retried.
		/// </summary>
		public static string AppVersion {
			get {
				if(appVersion != null) { return appVersion; }
				string data;
				var appVersionProviderLogic = GetAppVersionProviderLogic(out data);
				if(appVersionProviderLogic == AppVersionProviderLogic.TextFileVersion) {
					try {
						var processedData = TranslateSymbolicPath(data);
						if(File.Exists(processedData)) {
							using(FileStream fs = new FileStream(processedData, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
							using(StreamReader sr = new StreamReader(fs, System.Text.Encoding.ASCII)){
								var text = sr.ReadLine();
								if(text != null) {
									text = text.Trim();
									if(!String.IsNullOrEmpty(text)) {
										// Only the first line of the text file is used, trimmed. A
										// leading digit gets a "v" prefix, so "1.2.3" becomes
										// "v1.2.3", while "beta 4" is kept as written.
										appVersion = char.IsDigit(text[0]) ? "v" + text : text;
										return appVersion;
									}
								}
							}
						}
					}
					catch(Exception e) {
						Logging.Error(e);
					}
					return appVersion = String.Empty;
				}
				if(appVersionProviderLogic == AppVersionProviderLogic.VersionInfoProductVersion) {
					try {
						var path = GetGameExecutablePath();
						if(path != null) {
							var versionInfo = FileVersionInfo.GetVersionInfo(path);
							if(versionInfo.ProductVersion != null) {
								var version = versionInfo.ProductVersion;
								version = version.Replace(" ", "").Replace(',', '.');
								appVersion = version;
								while(appVersion.IndexOf('.') != appVersion.LastIndexOf('.') && appVersion.EndsWith(".0")) {
									appVersion = appVersion.Substring(0, appVersion.Length - 2);
								}
								return appVersion;
							}
						}
					}
					catch(Exception e) {
						Logging.Warn(e);
					}
					return appVersion = String.Empty;
				}
				if(appVersionProviderLogic == AppVersionProviderLogic.Empty) {
					try {
						var path = GetGameExecutablePath();
						if(path != null) {
							var versionInfo = FileVersionInfo.GetVersionInfo(path);
							if(versionInfo.ProductVersion != null) {
								var version = versionInfo.ProductVersion;
								version = version.Replace(" ", "").Replace(',', '.'); // e.g. "1.0 (Steam)" or "1, 0, 0, 0"
								appVersion = version;
							}
						}
					}
					catch(Exception e) {
						Logging.Warn(e);
					}
					// When no product version could be read, this falls back to the XML Version
					// element, or "1.0" when that element is absent.
					if(appVersion == null) {
						var ver = xml["Version"];
						if(ver != null) {
							appVersion = ver.InnerText;
						}
						else {
							appVersion = "1.0";
						}
					}
					while(appVersion.IndexOf('.') != appVersion.LastIndexOf('.') && appVersion.EndsWith(".0")) {
						appVersion = appVersion.Substring(0, appVersion.Length - 2);
					}
					return appVersion;
				}
				Logging.Warn("AppVersionProviderLogic undefined: '{0}'", appVersionProviderLogic);
				return appVersion = String.Empty;
			}
		}

		static string gameExecutablePath = null;
		/// <summary>
		/// The resolved path is cached only when it is non-null. A failed lookup leaves the cache
		/// null, so the next call tries again, and an empty result is returned as null.
		/// </summary>
		internal static string GetGameExecutablePath() {
			if(gameExecutablePath == null) {
				try {
					Process process = null;
					if(AppDataVersion <= 1) {
						process = Process.GetCurrentProcess();
					}
					else {
						process = GetParentProcess();
					}
					if(process != null) {
						try {
							gameExecutablePath = process.MainModule.FileName;
						}
						catch(Exception e) {
							Logging.Error(e);
							// MainModule can throw, for example when the target process has a
							// different bitness, so the path is read through the process handle
							// instead.
							gameExecutablePath = Util.GetProcessPath(process.Handle);
						}
					}
				}
				catch(Exception e) {
					Logging.Error(e);
				}
			}
			return String.IsNullOrEmpty(gameExecutablePath) ? null : gameExecutablePath;
		}

		/// <summary>
		/// Reads this process's basic information from the native call;
		/// InheritedFromUniqueProcessId holds the parent's process id. A non-zero status, or a
		/// parent that no longer exists, is logged and returns null.
		/// </summary>
		public static Process GetParentProcess() {
			try {
				IntPtr handle = Process.GetCurrentProcess().Handle;
				var pbi = new PROCESS_BASIC_INFORMATION();
				int returnLength;
				int status = NtQueryInformationProcess(handle, 0, ref pbi, Marshal.SizeOf(pbi), out returnLength);
				if(status != 0) {
					Logging.Error("Error during GetParentProcess, NtQueryInformationProcess failed with status {0}, last win32 error {1}", status, Marshal.GetLastWin32Error());
					return null;
				}

				return Process.GetProcessById(pbi.InheritedFromUniqueProcessId.ToInt32());
			}
			catch(Exception ex) {
				Logging.Error(ex);
				return null;
			}
		}

		public static string AppVersionText {
			get {
				return AppName + " " + AppVersion;
			}
		}

		public static string LauncherVersionText {
			get {
				return "Example Launcher " + AssemblyVersion;
			}
		}

		public static string ApiBaseUrl {
			get { return "https://launcher01.publisher.example/api_" + ApiVersion; }
		}

		public static string AssemblyVersion {
			get {
				if(assemblyVersion == null) {
					assemblyVersion = Util.GetAssemblyAttribute<AssemblyFileVersionAttribute>().Version;
				}
				return assemblyVersion;
			}
		}

		public static string ApiVersion {
			get {
				if(apiVersion == null) {
					apiVersion = AssemblyVersion.Substring(0, AssemblyVersion.LastIndexOf('.'));
				}
				return apiVersion;
			}
		}

		private delegate string GetPathDelegate();

		/// <summary>
		/// Only paths that start with one of these tokens (compared without case) are accepted; any
		/// other path, including a plain absolute path, gives null.
		/// </summary>
		static string TranslateSymbolicPath(string symbolicPath) {
			if(symbolicPath == null) { return null; }
			var replacements = new Dictionary<string, GetPathDelegate> {
				{ "%APPDATA%", () => { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } },
				{ "%LOCAL%", () => { return global::Styx.Styx.AssemblyLocation; } },
				{ "%LOCALAPPDATA%", () => { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } },
				{ "%MYDOCUMENTS%", () => { return Environment.GetFolderPath(Environment.SpecialFolder.Personal); } },
				{ "%PERSONAL%", () => { return Environment.GetFolderPath(Environment.SpecialFolder.Personal); } }
			};
			foreach(var replacement in replacements) {
				if(symbolicPath.StartsWith(replacement.Key, StringComparison.InvariantCultureIgnoreCase)) {
					//strip initial "^#|/" if any
					var remainder = symbolicPath.Substring(replacement.Key.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, Path.VolumeSeparatorChar);
					var dirname = Path.GetFullPath(replacement.Value());
					var replacedPath = Path.GetFullPath(Path.Combine(dirname, remainder));
					//Is the resulting path within the allowed directory?
					if(!replacedPath.StartsWith(dirname)) { return null; }
					return replacedPath;
				}
			}
			return null;
		}

	}
}
