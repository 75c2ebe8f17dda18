/*
 * Serves the launcher's settings from two sources. The first is an XML element that InitConfig
 * loads by reflection from a supplied assembly; the second is a per-user INI file under the
 * roaming application data folder. InitConfig must run first, because the XML-backed members read
 * the static xml field it fills and the pack URIs embed the assembly name it records. Many
 * properties compute their value on the first read and cache it in a static field, so later edits
 * to either file are not picked up. Localized values go through GetBestLocaleMatch, and configured
 * paths go through TranslateSymbolicPath, which yields null for anything it cannot map.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Xml;
using Seltalia.Util;
using Seltalia.Util.LogSystem;

namespace Com.Torbevex.Styx
{
	internal static class Config
	{
		private const string CONFIG_FILE = "launcher.xml";

		/// <summary>
		/// Contains the settings for the launcher as read from 'launcher.xml' from the AppData project.
		/// </summary>
		private static XmlElement xml;

		/// <summary>
		/// Simple name of the assembly given to InitConfig; every pack URI built here puts it in
		/// front of ";Component/" so that resources resolve inside that assembly.
		/// </summary>
		private static string appDataAssemblyName;

		/// <summary>
		/// Cache for ManualLocale: null means the INI file has not been read yet, and an empty
		/// string means it was read but holds no locale.
		/// </summary>
		private static string manualLocale;

		private static bool? useUnsafeHeaderParsing;

		/// <summary>
		/// Cache for Beta, using the same rule: null means not yet read, and empty means read but
		/// unset.
		/// </summary>
		private static string beta;

		/// <summary>
		/// Stays null until the first read of LogLevel, then holds the mapped level for the rest of
		/// the process.
		/// </summary>
		private static LogLevel? logLevel;

		/// <summary>
		/// Loads the launcher XML and remembers the assembly name; it must be called before any
		/// member that touches xml, or those members throw NullReferenceException.
		/// </summary>
		internal static void InitConfig(Assembly appDataAssembly)
		{
			appDataAssemblyName = appDataAssembly.GetName().Name;
			XmlDocument xmlDoc = new XmlDocument();
			Type appDataType = appDataAssembly.GetType("AppData.Provider");
			// The empty Type array picks the parameterless overload, and Invoke with a null target
			// only works because the method is static.
			System.Reflection.MethodInfo getXmlMethod = appDataType.GetMethod("GetLauncherXml", new Type[0]);
			object resultObj = getXmlMethod.Invoke(null, null);
			// The cast throws InvalidCastException if the provider returns anything other than a
			// StreamReader.
			StreamReader textReader = (StreamReader)resultObj;
			xmlDoc.Load(textReader);
			// The indexer returns the first child element named launcher, or null when the
			// document root has another name.
			xml = xmlDoc["launcher"];
			textReader.Close();
		}

		/// <summary>
		/// This method takes a directory path. 
		/// It returns a path to the config file if it exists in that directory otherwise it returns null.
		/// </summary>
		/// <param name="directory">A path to the directory where the config file is expected.</param>
		/// <returns>A path to the config file if it exists in that directory otherwise it returns null.</returns>
		private static string Test(string directory)
		{
			string path = Path.Combine(directory, CONFIG_FILE);
			if (File.Exists(path))
			{
				return path;
			}
			return null;
		}

		/// <summary>
		/// Picks the text of the 'Loc' child node whose locale matches the current locale best.
		/// </summary>
		/// <returns>the localized text that matches the current locale best</returns>
		private static string GetBestLocaleMatch(XmlNode node)
		{
			// Maps each Loc child's locale attribute to its inner text, then lets
			// Texts.FindBestMatchingLocale choose among the collected keys, and returns the text
			// stored under the chosen key.
			Dictionary<string, string> dict = new Dictionary<string, string>();
			foreach (XmlNode loc in node.ChildNodes)
			{
				try
				{
					if (!string.Equals(loc.Name, "Loc", StringComparison.InvariantCultureIgnoreCase))
					{
						continue;
					}
					// A Loc element without a locale attribute throws NullReferenceException here;
					// the catch logs it and skips only that element. When a locale repeats, the
					// later text overwrites the earlier one.
					dict[loc.Attributes["locale"].Value] = loc.InnerText;
				}
				catch (Exception e)
				{
					Logging.Error(e);
				}
			}
			var locale = Texts.FindBestMatchingLocale(dict.Keys);
			return dict[locale];
		}

		public static string BaseDir { get; private set; }

		private static string userConfigFile = null;

		public static string UserConfigFile
		{
			get
			{
				if (userConfigFile != null)
				{
					return userConfigFile;
				}
				// Requires a UserConfig/Ini element with a File attribute; if either is missing
				// this throws NullReferenceException. On a failed translation the field stays
				// null, so every later read tries again and throws again.
				string s = xml["UserConfig"]["Ini"].Attributes["File"].Value.Trim();
				userConfigFile = TranslateSymbolicPath(s);
				if (userConfigFile == null)
				{
					throw new InvalidDataException("Invalid UserConfigFile");
				}
				return userConfigFile;
			}
		}

		private static string dlcFolder = null;

		public static string DlcFolder
		{
			get
			{
				if (dlcFolder != null)
				{
					return dlcFolder;
				}
				// The Dlc element is optional: when it is absent, or its Folder attribute is
				// blank, "" is cached and returned instead of a path.
				if (xml["UserConfig"]["Dlc"] == null)
				{
					dlcFolder = "";
					return dlcFolder;
				}
				string s = xml["UserConfig"]["Dlc"].Attributes["Folder"].Value.Trim();
				if (s.Length == 0)
				{
					dlcFolder = "";
					return dlcFolder;
				}
				dlcFolder = TranslateSymbolicPath(s);
				if (dlcFolder == null)
				{
					throw new InvalidDataException("Invalid DlcFolder");
				}
				return dlcFolder;
			}
		}

		private static string machineId = null;

		public static string MachineId
		{
			get
			{
				if (machineId != null)
				{
					return machineId;
				}

				// Fallback identifier, used when the processor query fails or finds no processor;
				// for example, the machine name followed by the OS version string.
				string id = Environment.MachineName + Environment.OSVersion.ToString();
				try
				{
					string i = "SELECT ProcessorId FROM Win32_Processor";
					using (ManagementObjectSearcher s = new ManagementObjectSearcher(i))
					using (ManagementObjectCollection col = s.Get())
					foreach (ManagementObject o in col)
					using (o)
					{
						// Only the first processor returned is used, and the break ends the loop
						// after it.
						id = (string)o["ProcessorId"];
						break;
					}
				}
				catch (Exception pid)
				{
					Logging.Error(pid);
					// A failed query is logged and reported through Api, and the fallback id is
					// kept.
					Api.AsynchApiLog("GETPROCID", new string[] { "Exception " + pid });
				}
				// If the processor id came back null, the cache stays null and the next read
				// queries again.
				machineId = id;
				return machineId;
			}
		}

		internal static string ManualLocale
		{
			get
			{
				if (manualLocale != null)
				{
					if (manualLocale.Length == 0)
					{
						return null;
					}
					return manualLocale;
				}
				manualLocale = new IniFile(LauncherConfigFile)["styx user", "locale"];
				// A missing key is stored as an empty string, so the INI file is read only once;
				// the getter still reports null in that case.
				manualLocale = manualLocale == null ? string.Empty : manualLocale.Trim();
				if (manualLocale.Length == 0)
				{
					return null;
				}
				return manualLocale;
			}
		}

		internal static bool UseUnsafeHeaderParsing
		{
			get
			{
				if (useUnsafeHeaderParsing != null)
				{
					return useUnsafeHeaderParsing.Value;
				}
				string value = new IniFile(LauncherConfigFile)["styx user", "useUnsafeHeaderParsing"];
				if (value != null)
				{
					var lower = value.Trim().ToLowerInvariant();
					// Case and whitespace are ignored: " Yes " becomes "yes" and gives true. Any
					// other text, such as "2", gives false.
					useUnsafeHeaderParsing = lower.Equals("true") || lower.Equals("yes") || lower.Equals("1") || lower.Equals("on");
				}
				else
				{
					useUnsafeHeaderParsing = false;
				}
				return useUnsafeHeaderParsing.Value;
			}
		}

		internal static string Beta
		{
			get
			{
				if (beta == null)
				{
					beta = new IniFile(LauncherConfigFile)["styx user", "beta"];
					// Trims the value; a missing key becomes "", which the check below turns into
					// a null result.
					beta = beta == null ? string.Empty : beta.Trim();
				}
				if (beta.Length == 0)
				{
					return null;
				}
				return beta;
			}
		}

		internal static LogLevel LogLevel
		{
			get
			{
				if (logLevel != null)
				{
					return logLevel.Value;
				}
				string val = new IniFile(LauncherConfigFile)["styx user", "log"];
				// The value is upper-cased before the switch. For example, "debug" maps to Debug,
				// a missing key maps to None, and unlisted text such as "verbose" falls to the
				// Warn default.
				val = val == null ? string.Empty : val.Trim().ToUpperInvariant();
				switch (val)
				{
					case "ERROR":
						logLevel = LogLevel.Error;
						break;

					case "INFO":
						logLevel = LogLevel.Info;
						break;

					case "":
					case "NO":
					case "0":
					case "FALSE":
						logLevel = LogLevel.None;
						break;

					case "DEBUG":
					case "TRACE":
						logLevel = LogLevel.Debug;
						break;

					default:
						logLevel = LogLevel.Warn;
						break;
				}
				return logLevel.Value;
			}
		}

		private static string launcherAppFolder;

		public static string LauncherAppFolder
		{
			get
			{
				if (launcherAppFolder == null)
				{
					// Built from the roaming application data folder plus two fixed subfolders.
					// LauncherConfigFile lives in this folder.
					launcherAppFolder = Path.GetFullPath(Path.Combine(
						Path.Combine(
							Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
							"Quatetro Media"),
						"Launcher"));
				}
				return launcherAppFolder;
			}
		}

		private static string launcherConfigFile;

		public static string LauncherConfigFile
		{
			get
			{
				if (launcherConfigFile == null)
				{
					launcherConfigFile = Path.Combine(LauncherAppFolder, "launcher.ini");
				}
				return launcherConfigFile;
			}
		}

		private static string patchFolder;

		public static string PatchFolder
		{
			get
			{
				if (patchFolder == null)
				{
					// Uses the local (non-roaming) application data base, then the same two
					// subfolders, then AppCode and FamId. For example, AppCode "AB" with FamId "7"
					// ends in ...\Launcher\AB\7.
					patchFolder = Path.GetFullPath(Path.Combine(
					Path.Combine(
							Path.Combine(
								Path.Combine(
									Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
									"Quatetro Media"),
								"Launcher"),
							AppCode),
						FamId.ToString()));
				}
				return patchFolder;
			}
		}

		public static string PatchFolderOld
		{
			get
			{
				// Same layout as PatchFolder but under the roaming base; it is recomputed on every
				// read.
				return Path.GetFullPath(Path.Combine(
					Path.Combine(
						Path.Combine(
							Path.Combine(
								Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
								"Quatetro Media"),
							"Launcher"),
						AppCode),
					FamId.ToString()));
			}
		}

		public static string AppCode
		{
			get
			{
				// Not cached: it reads the element each time and throws NullReferenceException if
				// the element is missing.
				return xml["AppCode"].InnerText;
			}
		}

		public static string FamId
		{
			get
			{
				return xml["FamId"].InnerText;
			}
		}

		public static string NHex
		{
			get
			{
				return xml["NHex"].InnerText;
			}
		}

		public static string EHex
		{
			get
			{
				return xml["EHex"].InnerText;
			}
		}

		public static string ValidationHex
		{
			get
			{
				return xml["ValidationHex"].InnerText;
			}
		}

		private static int? keyBits;

		public static int KeyBits
		{
			get
			{
				if (keyBits == null)
				{
					int famId;
					if (int.TryParse(FamId, out famId))
					{
						// A numeric FamId of 14 or below gives 100, and anything above gives 125;
						// for example, "20" gives 125. Non-numeric text gives 100.
						keyBits = (famId <= 14 ? 100 : 125);
					}
					else
					{
						keyBits = 100;
					}
				}
				return keyBits.Value;
			}
		}

		private static string appName;

		public static string AppName
		{
			get
			{
				if (appName == null)
				{
					appName = GetBestLocaleMatch(xml["AppName"]);
				}
				return appName;
			}
		}

		private static string famKeyPrefix;
		public static string FamKeyPrefix
		{
			get
			{
				if (famKeyPrefix == null)
				{
					var node = xml["FamKeyPrefix"];
					// An absent FamKeyPrefix element falls back to AppCode.
					famKeyPrefix = node != null ? node.InnerText : AppCode;
				}
				return famKeyPrefix;
			}
		}

		private static string launcherName;

		public static string LauncherName
		{
			get
			{
				if (launcherName == null)
				{
					launcherName = GetBestLocaleMatch(xml["LauncherName"]);
				}
				return launcherName;
			}
		}

		public static Uri BackgroundImageUri
		{
			get
			{
				return new Uri("pack://application:,,,/" + appDataAssemblyName + ";Component/" + BackgroundImageName);
			}
		}

		private static string backgroundImageName;

		public static string BackgroundImageName
		{
			get
			{
				if (backgroundImageName == null)
				{
					backgroundImageName = GetBestLocaleMatch(xml["BackgroundResource"]);
				}
				return backgroundImageName;
			}
		}

		public static Uri BackgroundFrameImageUri
		{
			get
			{
				// Returns null instead of a URI when no frame resource is configured.
				if (!string.IsNullOrEmpty(BackgroundFrameImageName))
				{
					return new Uri("pack://application:,,,/" + appDataAssemblyName + ";Component/" + BackgroundFrameImageName);
				}
				return null;
			}
		}

		private static string backgroundFrameImageName;

		public static string BackgroundFrameImageName
		{
			get
			{
				if (backgroundFrameImageName == null)
				{
					// A missing element is cached as an empty string so it is looked up only once;
					// the Uri property then reports null.
					if (xml["BackgroundFrameResource"] == null)
					{
						backgroundFrameImageName = string.Empty;
					}
					else
					{
						backgroundFrameImageName = GetBestLocaleMatch(xml["BackgroundFrameResource"]);
					}
				}
				return backgroundFrameImageName;
			}
		}

		private static string backgroundImageMargin;

		public static string BackgroundImageMargin
		{
			get
			{
				if (backgroundImageMargin == null)
				{
					if (xml["BackgroundImageMargin"] == null)
					{
						backgroundImageMargin = string.Empty;
					}
					else
					{
						backgroundImageMargin = GetBestLocaleMatch(xml["BackgroundImageMargin"]);
					}
				}
				return backgroundImageMargin;
			}
		}

		private static string backgroundFlowdocMargin;

		public static string BackgroundFlowdocMargin
		{
			get
			{
				if (backgroundFlowdocMargin == null)
				{
					if (xml["BackgroundFlowdocMargin"] == null)
					{
						backgroundFlowdocMargin = string.Empty;
					}
					else
					{
						backgroundFlowdocMargin = GetBestLocaleMatch(xml["BackgroundFlowdocMargin"]);
					}
				}
				return backgroundFlowdocMargin;
			}
		}

		private static string windowButtonPanelMargin;

		public static string WindowButtonPanelMargin
		{
			get
			{
				if (windowButtonPanelMargin == null)
				{
					if (xml["WindowButtonPanelMargin"] == null)
					{
						windowButtonPanelMargin = string.Empty;
					}
					else
					{
						windowButtonPanelMargin = GetBestLocaleMatch(xml["WindowButtonPanelMargin"]);
					}
				}
				return windowButtonPanelMargin;
			}
		}

		public static Uri FrameBottomImageUri
		{
			get
			{
				if (!string.IsNullOrEmpty(FrameBottomImageName))
				{
					return new Uri("pack://application:,,,/" + appDataAssemblyName + ";Component/" + FrameBottomImageName);
				}
				return null;
			}
		}

		private static string frameBottomImageName;

		public static string FrameBottomImageName
		{
			get
			{
				if (frameBottomImageName == null)
				{
					if (xml["FrameBottomResource"] == null)
					{
						frameBottomImageName = string.Empty;
					}
					else
					{
						frameBottomImageName = GetBestLocaleMatch(xml["FrameBottomResource"]);
					}
				}
				return frameBottomImageName;
			}
		}

		public static Uri FrameFullImageUri
		{
			get
			{
				if (!string.IsNullOrEmpty(FrameFullImageName))
				{
					return new Uri("pack://application:,,,/" + appDataAssemblyName + ";Component/" + FrameFullImageName);
				}
				return null;
			}
		}

		private static string frameFullImageName;

		public static string FrameFullImageName
		{
			get
			{
				if (frameFullImageName == null)
				{
					if (xml["FrameFullResource"] == null)
					{
						frameFullImageName = string.Empty;
					}
					else
					{
						frameFullImageName = GetBestLocaleMatch(xml["FrameFullResource"]);
					}
				}
				return frameFullImageName;
			}
		}

		public enum AppVersionProviderLogic : byte
		{
			Empty,

			VersionInfoProductVersion,

			TextFileVersion
		}

		public static AppVersionProviderLogic GetAppVersionProviderLogic(out string data)
		{
			// One specific app code bypasses the XML and always reads the first line of
			// version.txt beside the assembly.
			if (AppCode == "DC3A")
			{
				data = "%LOCAL%\\version.txt";
				return AppVersionProviderLogic.TextFileVersion;
			}

			if (xml["AppVersionProviderLogic"] == null)
			{
				data = null;
				return AppVersionProviderLogic.Empty;
			}

			AppVersionProviderLogic result;
			// The switch matches exactly and is case-sensitive; any other text throws a plain
			// Exception.
			switch (xml["AppVersionProviderLogic"].InnerText)
			{
				case "VersionInfoProductVersion":
					data = null;
					result = AppVersionProviderLogic.VersionInfoProductVersion;
					break;

				case "TextFileVersion":
					data = null;
					result = AppVersionProviderLogic.TextFileVersion;
					break;

				default:
					throw new Exception("Unknown AppVersionProviderLogic '" + xml["AppVersionProviderLogic"].InnerText + "'");
			}
			// An optional data attribute supplies the argument. Without it, data stays null, and
			// for TextFileVersion that leads AppVersion to an empty result.
			if (xml["AppVersionProviderLogic"].Attributes["data"] != null)
			{
				data = xml["AppVersionProviderLogic"].Attributes["data"].Value;
			}
			return result;
		}

		private static string appVersion;

		public static string AppVersion
		{
			get
			{
				if (appVersion != null)
				{
					return appVersion;
				}
				string data;
				AppVersionProviderLogic logic = GetAppVersionProviderLogic(out data);
				if (logic == AppVersionProviderLogic.TextFileVersion)
				{
					try
					{
						// A null or untranslatable path becomes null, and File.Exists(null) is
						// false, so no file is opened.
						string path = TranslateSymbolicPath(data);
						if (File.Exists(path))
						{
							using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
							{
								using (StreamReader sr = new StreamReader(fs, System.Text.Encoding.ASCII))
								{
									string s = sr.ReadLine();
									if (s != null)
									{
										s = s.Trim();
										if (!string.IsNullOrEmpty(s))
										{
											// A line that starts with a digit gets a 'v' prefix,
											// so "3.1" becomes "v3.1", while "beta2" is kept as
											// is.
											if (char.IsDigit(s[0]))
											{
												appVersion = 'v' + s;
											}
											else
											{
												appVersion = s;
											}
											return appVersion;
										}
									}
								}
							}
						}
					}
					catch (Exception e)
					{
						Logging.Error(e);
					}
					// Every failure, including a missing file or an empty first line, caches the
					// empty string, so the file is not read again.
					return appVersion = string.Empty;
				}
				else if (logic == AppVersionProviderLogic.VersionInfoProductVersion)
				{
					try
					{
						string p = Process.GetCurrentProcess().MainModule.FileName;
						FileVersionInfo fv = FileVersionInfo.GetVersionInfo(p);
						if (fv.ProductVersion != null)
						{
							string s = fv.ProductVersion;
							s = s.Replace(" ", "").Replace(',', '.');
							appVersion = s;
							while (appVersion.IndexOf('.') != appVersion.LastIndexOf('.') && appVersion.EndsWith(".0"))
							{
								appVersion = appVersion.Substring(0, appVersion.Length - 2);
							}
							return appVersion;
						}
					}
					catch (Exception e)
					{
						Logging.Warn(e);
					}
					return appVersion = string.Empty;
				}
				else if (logic == AppVersionProviderLogic.Empty)
				{
					try
					{
						string p = Process.GetCurrentProcess().MainModule.FileName;
						FileVersionInfo fv = FileVersionInfo.GetVersionInfo(p);
						if (fv.ProductVersion != null)
						{
							string s = fv.ProductVersion;
							s = s.Replace(" ", "").Replace(',', '.');
							appVersion = s;
						}
					}
					catch (Exception e)
					{
						Logging.Warn(e);
					}
					// Used only when the executable gave no product version: the XML Version
					// element is tried next, then the literal "1.0".
					if (appVersion == null)
					{
						XmlNode node = xml["Version"];
						if (node != null)
						{
							appVersion = node.InnerText;
						}
						else
						{
							appVersion = "1.0";
						}
					}
					while (appVersion.IndexOf('.') != appVersion.LastIndexOf('.') && appVersion.EndsWith(".0"))
					{
						appVersion = appVersion.Substring(0, appVersion.Length - 2);
					}
					return appVersion;
				}
				else
				{
					Logging.Warn("AppVersionProviderLogic undefined: '{0}'", logic);
					return appVersion = string.Empty;
				}
			}
		}

		public static string AppVersionText
		{
			get
			{
				// Reading this forces AppName and AppVersion, so it needs InitConfig to have run.
				return AppName + " " + AppVersion;
			}
		}

		public static string LauncherVersionText
		{
			get
			{
				return "RaltaRix " + AssemblyVersion;
			}
		}

		public static string ApiBaseUrl
		{
			get { return "https://launcher01.example/api_" + ApiVersion; }
		}

		private static string assemblyVersion;

		public static string AssemblyVersion
		{
			get
			{
				if (assemblyVersion == null)
				{
					// Taken from the AssemblyFileVersionAttribute that Util.GetAssemblyAttribute
					// looks up.
					assemblyVersion = Util.GetAssemblyAttribute<AssemblyFileVersionAttribute>().Version;
				}
				return assemblyVersion;
			}
		}

		private static string apiVersion;

		public static string ApiVersion
		{
			get
			{
				if (apiVersion == null)
				{
					apiVersion = AssemblyVersion.Substring(0, AssemblyVersion.LastIndexOf('.'));
				}
				return apiVersion;
			}
		}

		#region Layout

		/// <summary>
		/// Optional layout values taken from attributes of the Layout element. Each field keeps its
		/// initializer value unless its attribute parses.
		/// </summary>
		public class LayoutSettings
		{
			public readonly Uri UiFrameBigBackgroundResource;

			public readonly Uri UiFrameSmallBackgroundResource;

			public readonly double WindowStateButtonMarginTop;

			public readonly double WindowStateButtonMarginRight;

			/// <summary>
			/// The defaults here (2 and 5) apply when the element or attribute is absent or
			/// unparsable; the margins default to 0 and the URIs to null.
			/// </summary>
			public readonly double VersionTextPaddingBottom = 2;

			public readonly double VersionTextPaddingSide = 5;

			public LayoutSettings(XmlElement node)
			{
				if (node == null)
				{
					// No Layout element means every field keeps its default.
					return;
				}
				ReadResourceUri(node, "UiFrameBigBackgroundResource", ref UiFrameBigBackgroundResource);
				ReadResourceUri(node, "UiFrameSmallBackgroundResource", ref UiFrameSmallBackgroundResource);
				ReadAttribute(node, "WindowStateButtonMarginTop", ref WindowStateButtonMarginTop);
				ReadAttribute(node, "WindowStateButtonMarginRight", ref WindowStateButtonMarginRight);
				ReadAttribute(node, "VersionTextPaddingBottom", ref VersionTextPaddingBottom);
				ReadAttribute(node, "VersionTextPaddingSide", ref VersionTextPaddingSide);
			}

			private void ReadResourceUri(XmlElement node, string attributeName, ref Uri UiFrameSmallBackgroundResource)
			{
				string v = node.GetAttribute(attributeName);
				if (string.IsNullOrEmpty(v))
				{
					return;
				}
				// The ref parameter receives whichever field the caller passed, so the same method
				// fills both background URIs.
				UiFrameSmallBackgroundResource = new Uri("pack://application:,,,/" + appDataAssemblyName + ";Component/" + v);
			}

			private void ReadAttribute(XmlElement node, string attributeName, ref double setting)
			{
				string v = node.GetAttribute(attributeName);
				// XmlElement.GetAttribute returns an empty string for a missing attribute; that
				// empty string fails TryParse below, and the field keeps its default.
				if (v == null)
				{
					return;
				}
				double tmp;
				// Invariant culture makes "2.5" parse the same way whatever the user's regional
				// settings are.
				if (double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out tmp))
				{
					setting = tmp;
				}
			}
		}

		private static LayoutSettings layout = null;

		public static LayoutSettings Layout
		{
			get
			{
				if (layout == null)
				{
					// Cached on the first read; a missing Layout element yields an instance that
					// holds only defaults.
					layout = new LayoutSettings(xml["Layout"]);
				}
				return layout;
			}
		}

		#endregion

		/// <summary>
		/// Translates paths like %APPDATA% to System paths.
		/// </summary>
		/// <param name="symbolicPath">A (symbolic) path referenced by the launcher.xml file</param>
		/// <returns>The translated path pointing to a collectible destination for the OS</returns>
		private static string TranslateSymbolicPath(string symbolicPath)
		{
			// Expands a known placeholder prefix to a system folder. It returns null for null
			// input, an unknown prefix, or a result outside that folder; callers either throw on
			// null or treat it as not found.
			if (symbolicPath == null)
			{
				return null;
			}
			// Don't forget to update config documentation if you add stuff here.
			foreach (var entry in new Dictionary<string, GetPathDelegate>()
			{
				{ "%APPDATA%", () => { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } },
				{ "%LOCAL%", () => { return global::Styx.Styx.AssemblyLocation; } },
				{ "%LOCALAPPDATA%", () => { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } },
				{ "%MYDOCUMENTS%", () => { return Environment.GetFolderPath(Environment.SpecialFolder.Personal); } },
				{ "%PERSONAL%", () => { return Environment.GetFolderPath(Environment.SpecialFolder.Personal); } }
			}) if (symbolicPath.StartsWith(entry.Key, StringComparison.InvariantCultureIgnoreCase))
				{
					// Removes the prefix and any leading separators, so "%APPDATA%\Foo\a.ini"
					// leaves "Foo\a.ini" to combine with the folder.
					string translation = symbolicPath.Substring(entry.Key.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, Path.VolumeSeparatorChar);
					string baseDir = Path.GetFullPath(entry.Value());
					string result = Path.GetFullPath(Path.Combine(baseDir, translation));
					// After GetFullPath resolves any ".." parts, the result must still begin with
					// the base folder; "%APPDATA%\..\x" resolves above it and is rejected.
					if (!result.StartsWith(baseDir))
					{
						return null; // nono, not allowed
					}
					return result;
				}
			// Reached only when no listed prefix matches; the prefix check ignores case.
			return null;
		}

		/// <summary>
		/// Signature of the lambdas in TranslateSymbolicPath's table, each of which returns a base
		/// folder when called.
		/// </summary>
		private delegate string GetPathDelegate();
	}
}
