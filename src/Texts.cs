/*
 * Holds the launcher's translated strings in one shared WPF ResourceDictionary. The static
 * constructor builds one factory per supported culture for four basic strings. It takes the
 * preferred locale from Config.ManualLocale or the current culture, falling back to "en-US",
 * matches it against the supported cultures, and loads only the chosen set. Callers merge the
 * dictionary into application resources so resource references resolve, read entries with Get, and
 * add further texts with AddTexts, which keeps only keys starting with "LAUNCHER_".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace Com.Torbevex.Styx
{
	/// <summary>
	/// Provides some basic translated texts usable everywhere in the launcher.
	/// </summary>
	internal static class Texts
	{
        /// <summary>
        /// The single dictionary that holds every text. AddToApplicationResources merges this same
        /// instance into the resources it is given.
        /// </summary>
        static ResourceDictionary texts = new ResourceDictionary();
		/// <summary>
		/// locale is the supported culture actually used, while baseLocale is the preferred one,
		/// which may be unsupported. For example, a preferred "de-AT" yields the locale "de-DE".
		/// </summary>
		static string locale;
		static string baseLocale;

		static Texts()
		{
			// The values are delegates, so only the dictionary for the chosen culture is ever
			// built.
			Dictionary<string, CreateBaseTexts> baseTexts = new Dictionary<string, CreateBaseTexts>();
			// Arguments are, in order, the continue button caption, the key label, the invalid-key
			// message and a XAML FlowDocument shown when offline. The underscore marks the access
			// key, and the FlowDocument text contains {0} placeholders.
			baseTexts["cs-CZ"] = delegate {
				return BasicTexts(
				    "P_okračovat",
				    "_CD klíč:",
				    "Tento CD klíč je neplatný.",
					"<FlowDocument xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" FontFamily=\"Segoe UI, Verdana, Arial\" Foreground=\"Black\" FontWeight=\"DemiBold\" xml:space=\"preserve\" ><Paragraph FontSize=\"20\"><![CDATA[\r\nDrahý {0}!\r\n\r\nSpouštěcí program firmy Quatetro se nedokázal připojit k internetu, a proto nebudeš mít přístup k aktualizacím. Ujisti se prosím, že jsi připojen k internetu a že tvůj osobní firewall '{0}', který máš pravděpodobně nainstalován, ti umožňuje připojit se k aktualizačnímu serveru.\r\n\r\nTvůj tým Quatetro Media\r\n]]></Paragraph></FlowDocument>"
				);
			};
			baseTexts["de-DE"] = delegate {
				return BasicTexts(
				    "_Weiter",
				    "_Produkt-Key:",
				    "Ihr Produkt-Key ist ungültig.",
					"<FlowDocument xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" FontFamily=\"Segoe UI, Verdana, Arial\" Foreground=\"Black\" FontWeight=\"DemiBold\" xml:space=\"preserve\" ><Paragraph FontSize=\"20\"><![CDATA[\r\nLieber \"{0}\"-Spieler!\r\n\r\nDer RaltaRix konnte sich nicht mit dem Internet verbinden, und kann deshalb keine Aktualisierungen für das Spiel zur Verfügung stellen.\r\nBitte stellen Sie sicher, dass Sie mit dem Internet verbunden sind, und dass Ihre möglicherweise installierte Desktop Firewall \"{0}\" erlaubt, sich mit dem Update-Server zu verbinden.\r\n\r\nIhr Quatetro-Media-Team\r\n]]></Paragraph></FlowDocument>"
				);
			};
			baseTexts["en-US"] = delegate {
				return BasicTexts(
				    "_Continue",
				    "_Product key:",
				    "This product key is invalid.",
					"<FlowDocument xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" FontFamily=\"Segoe UI, Verdana, Arial\" Foreground=\"Black\" FontWeight=\"DemiBold\" xml:space=\"preserve\" ><Paragraph FontSize=\"20\"><![CDATA[\r\nDear {0} player!\r\n\r\nThe RaltaRix could not connect to the Internet, and thus can't provide you with updates for this game.\r\nPlease make sure that you are connected to the Internet, and that any personal firewalls you may have installed allow {0} to connect to the update server.\r\n\r\nYour Quatetro Media team\r\n]]></Paragraph></FlowDocument>"
				);
			};
			baseTexts["es-ES"] = delegate {
				return BasicTexts(
				    "_Continuar",
				    "_Clave personal:",
				    "La clave personal no es válida.",					
					"<FlowDocument xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" FontFamily=\"Segoe UI, Verdana, Arial\" Foreground=\"Black\" FontWeight=\"DemiBold\" xml:space=\"preserve\" ><Paragraph FontSize=\"20\"><![CDATA[\r\nEstimado jugador de {0}:\r\n\r\nEl lanzador de Quatetro no se ha podido conectar a internet. Para poder recibir automáticamente actualizaciones del juego asegúrate de que tu ordenador está conectado a internet y de que ningún firewall está bloqueando el acceso de {0} a los servidores de actualizaciones.\r\n\r\nEl equipo de Quatetro Media.\r\n]]></Paragraph></FlowDocument>"
				);
			};
			baseTexts["fr-FR"] = delegate {
				return BasicTexts(
				    "_Continuer",
				    "_Clé-CD :",
				    "La Clé-CD est incorrecte.",
					"<FlowDocument xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" FontFamily=\"Segoe UI, Verdana, Arial\" Foreground=\"Black\" FontWeight=\"DemiBold\" xml:space=\"preserve\" ><Paragraph FontSize=\"20\"><![CDATA[\r\nCher joueur de {0}\u00A0!\r\n\r\nLe programme de démarrage de Quatetro n'est pas parvenu à se connecter à Internet et ne peut donc pas mettre à jour ce jeu.\r\nVérifiez que vous êtes connecté à Internet et que les paramètres de votre pare-feu autorisent {0} à se connecter au serveur de mise à jour.\r\n\r\nVotre équipe Quatetro Media\r\n]]></Paragraph></FlowDocument>"
				);
			};
			baseTexts["it-IT"] = delegate {
				return BasicTexts(
				    "_Continua",
				    "_Codice personale:",
				    "Il codice personale non è valido.",					
					"<FlowDocument xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" FontFamily=\"Segoe UI, Verdana, Arial\" Foreground=\"Black\" FontWeight=\"DemiBold\" xml:space=\"preserve\" ><Paragraph FontSize=\"20\"><![CDATA[\r\nGentile giocatore di {0}:\r\n\r\nIl launcher di Quatetro non ha potuto connettersi a Internet. Per poter ricevere automaticamente gli aggiornamenti del gioco, assicurati che il tuo computer sia connesso a Internet e che nessun firewall stia bloccando l'accesso di {0} ai server degli aggiornamenti.\r\n\r\nIl team di Quatetro Media.\r\n]]></Paragraph></FlowDocument>"
				);
			};
			baseTexts["ja-JP"] = delegate {
				return BasicTexts(
				    "続ける(_C)",
				    "プロダクトキー(_P)：",
				    "プロダクトキーが無効です",				    
                    "<FlowDocument xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" FontFamily=\"Segoe UI, Verdana, Arial\" Foreground=\"Black\" FontWeight=\"DemiBold\" xml:space=\"preserve\" ><Paragraph FontSize=\"20\"><![CDATA[\r\n{0}からのお知らせ。\r\n\r\nQuatetroランチャーはインターネットに接続できないため、ゲームのアップデートを提供できません。\r\nインターネット接続環境をご確認ください。またパーソナルファイアーウォールをお使いの場合は、{0}がアップデートサーバーに接続することを許可して下さい。\r\n\r\nQuatetro Media\r\n]]></Paragraph></FlowDocument>"
                );
            };
			baseTexts["pl-PL"] = delegate {
                return BasicTexts(
				    "_Kontynuuj",
				    "Klucz p_roduktu",
				    "Nieprawidłowy klucz produktu",
                    "<FlowDocument xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" FontFamily=\"Segoe UI, Verdana, Arial\" Foreground=\"Black\" FontWeight=\"DemiBold\" xml:space=\"preserve\" ><Paragraph FontSize=\"20\"><![CDATA[\r\nDrogi graczu w {0}!\r\n\r\nAplikacja startowa Quatetro nie mogła połączyć się z Internetem, przez co nie może pobrać dla ciebie aktualizacji.\r\nUpewnij się, że jesteś podłączony do Internetu, a wszelkie zapory firewall, z których możesz korzystać, zezwalają grze {0} na połączenie z serwerem aktualizacji.\r\n\r\nEkipa Quatetro\r\n]]></Paragraph></FlowDocument>"
                );
            };
			baseTexts["ru-RU"] = delegate {
				return BasicTexts(
				    "_Продолжить",
				    "_Ключ продукта:",
				    "Введен неправильный ключ продукта.",
					"<FlowDocument xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" FontFamily=\"Segoe UI, Verdana, Arial\" Foreground=\"Black\" FontWeight=\"DemiBold\" xml:space=\"preserve\" ><Paragraph FontSize=\"20\"><![CDATA[\r\nДорогой игрок в \"{0}\"!\r\n\r\nПрограмме запуска Quatetro не удалось подключиться к Интернету, поэтому обновления для игры останутся недоступными.\r\nПожалуйста, убедитесь в исправности соединения с Интернетом, а также в том, что установленный у вас брандмауэр \"{0}\" позволяет игре подключиться к серверу обновлений.\r\n\r\nВаша команда Quatetro Media\r\n]]></Paragraph></FlowDocument>"
				);
			};
			baseTexts["zh-CN"] = delegate {
				return BasicTexts(
				    "_繼續",
				    "_產品金鑰",
				    "這個產品金鑰無效",
					"<FlowDocument xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" FontFamily=\"Segoe UI, Verdana, Arial\" Foreground=\"Black\" FontWeight=\"DemiBold\" xml:space=\"preserve\" ><Paragraph FontSize=\"20\"><![CDATA[\r\n親愛的 {0} 玩家！\r\n\r\nQuatetro 快速啟動器無法連接到網際網路，因此無法為您更新本遊戲。\r\n請確定你已經連接到網際網路上，如果你有安裝任何個人防火牆的話，請允許 {0} 連線到更新伺服器。\r\n\r\nQuatetro Media 小組\r\n]]></Paragraph></FlowDocument>"
				);
			};

			try {
				// ?? falls back to the system culture only when ManualLocale is null; an empty
				// value is caught by the check below. CultureInfo.CurrentCulture.Name is empty for
				// the invariant culture.
				baseLocale = Config.ManualLocale ?? CultureInfo.CurrentCulture.Name;
				if (String.IsNullOrEmpty(baseLocale)) {
					Seltalia.Util.LogSystem.Logging.Warn("Empty base locale");
					baseLocale = "en-US";
				}
			} catch (Exception ex) {
				// Any exception while reading the configuration or culture ends in the "en-US"
				// default instead of failing the type initializer.
				Seltalia.Util.LogSystem.Logging.Warn(ex, "Could not find system locale.");
				baseLocale = "en-US";
			}

			// baseTexts always has entries, so the match returns one of its keys and the lookup
			// below cannot miss.
			locale = FindBestMatchingLocale(baseLocale, baseTexts.Keys);
			AddTexts(baseTexts[locale]());
		}

		/// <summary>
		/// All four keys carry the "LAUNCHER_" prefix, so AddTexts keeps every one of them.
		/// </summary>
		private static Dictionary<string, string> BasicTexts(string button, string label, string error, string offlineFlowdoc)
		{
			Dictionary<string, string> basic = new Dictionary<string, string>();
			basic["LAUNCHER_BUTTON_CONTINUE"] = button;
			basic["LAUNCHER_CDKEY_LABEL_KEY"] = label;
			basic["LAUNCHER_CDKEY_ERROR_MESSAGE"] = error;
			basic["LAUNCHER_OFFLINE_FLOWDOC"] = offlineFlowdoc;
			return basic;
		}

		private delegate Dictionary<string, string> CreateBaseTexts();

        /// <summary>
        /// The locale the launcher used for translation.
        /// </summary>
		internal static string Locale
		{
			get
			{
				// Reading this property from code that runs inside the static constructor can see
				// null. In that case "en-US" is returned without being stored.
				if (locale == null) {
					Seltalia.Util.LogSystem.Logging.Warn("Texts.Locale called before the type initializer could finish");
					return "en-US";
				}
				return locale;
			}
		}

		/// <summary>
		/// The preferred locale, taken from the configuration or the system.
		/// </summary>
		internal static string BaseLocale
		{
			get
			{
				if (baseLocale == null) {
					Seltalia.Util.LogSystem.Logging.Warn("Texts.BaseLocale called before the type initializer could finish");
					return "en-US";
				}
				return baseLocale;
			}
		}

        /// <summary>
        /// Adds the texts as resources to the passed Resource Container.
        /// </summary>
        internal static void AddToApplicationResources(ResourceDictionary resources)
        {
            // The Contains check makes repeated calls on the same resources harmless, because the
            // dictionary is merged only once.
            if (!resources.MergedDictionaries.Contains(texts)) {
                resources.MergedDictionaries.Add(texts);
            }
        }

        /// <summary>
        /// Gets the texts based on the passed up key
        /// </summary>
        internal static string Get(string key)
        {
            // The ResourceDictionary indexer gives null for a missing key, and "as string" gives
            // null for a value that is not a string, so callers must handle null.
            return texts[key] as string;
        }
   

        /// <summary>
        /// Adds the additional user texts to the text list
        /// </summary>
        internal static void AddTexts(Dictionary<string, string> additionalTexts)
        {
            // Entries for an existing key overwrite the earlier value, and keys without the
            // "LAUNCHER_" prefix are dropped silently.
            foreach (KeyValuePair<string, string> entry in additionalTexts) {
                if (entry.Key.StartsWith("LAUNCHER_")) {
                    texts[entry.Key] = entry.Value;
                }
            }  
        }

        /// <summary> 
        /// Find the best matching user language for translateable texts. 
        /// </summary>
        /// <param name="availableLocales">list of available locales. Must not be empty!!</param>
        internal static string FindBestMatchingLocale(IEnumerable<string> availableLocales)
		{
			// Matches against the locale already chosen for the launcher, not the preferred
			// BaseLocale.
			return FindBestMatchingLocale(Locale, availableLocales);
		}

		/// <summary>
		/// Tries four passes in order: an exact, case-sensitive match; any locale with the same
		/// language prefix; "en-US"; and finally the first available locale. It throws only when
		/// availableLocales is empty. availableLocales is enumerated up to four times.
		/// </summary>
		internal static string FindBestMatchingLocale(string preferredLocale, IEnumerable<string> availableLocales)
		{
			foreach (string locale in availableLocales) {
				if (locale == preferredLocale) {
					return locale;
				}
			}

			// Splits at the first hyphen only. "de-AT" becomes ["de", "AT"] and is then looked up
			// with "de-". A bare "de" gives one part and skips this pass.
			string[] preferredSplit = preferredLocale.Split(new char[] { '-' }, 2);
			if (preferredSplit.Length > 1) {
				string searchFor = preferredSplit[0] + "-";
				foreach (string locale in availableLocales) {
					// The first locale in enumeration order with that prefix wins, even when
					// several share the language.
					if (locale.StartsWith(searchFor)) {
						return locale;
					}
				}
			}
			
			foreach (string locale in availableLocales) {
				if (locale == "en-US") {
					return locale;
				}
			}

			foreach (string locale in availableLocales) {
				// Returns the first element in enumeration order; the loop body never runs a
				// second time.
				return locale;
			}
			
			throw new Exception();
		}

	}
}
