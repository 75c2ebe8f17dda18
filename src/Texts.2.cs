/*
 * Holds the launcher's localized user-interface strings for one locale, chosen once when the class
 * is first used. The static constructor builds a table factory for each supported locale and picks
 * a requested locale from manual configuration, the game locale or the current culture. It matches
 * that locale against the supported ones and loads only the matching table into a single WPF
 * ResourceDictionary. Callers read strings through Get, can merge the same dictionary into
 * application resources, and can add or override entries through AddTexts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

using Seltalia.Util.LogSystem;

namespace Com.Torbevex.Styx
{
    internal static class Texts
    {
        /// <summary>
        /// The one dictionary for the whole process; Get, AddTexts and AddToApplicationResources
        /// all work on this same instance.
        /// </summary>
        private static ResourceDictionary texts;
        /// <summary>
        /// baseLocale is the requested locale before matching; locale is the supported key chosen
        /// for it, e.g. "de-AT" requested gives "de-DE".
        /// </summary>
        private static string locale, baseLocale;

        /// <summary>
        /// Produces one locale's table on demand, so the tables of locales that are not chosen are
        /// never built.
        /// </summary>
        private delegate Dictionary<string, string> CreateBaseTexts();

        static Texts()
        {
            texts = new ResourceDictionary();
            var baseTexts = new Dictionary<string, CreateBaseTexts>();

            //The Czech texts
            baseTexts.Add("cs-CZ", () => BasicTexts("P_okračovat", "_CD klíč:", "Tento CD klíč je neplatný.", "Drahý {0}!\r\n\r\nSpouštěcí program firmy Quatetro se nedokázal připojit k internetu, a proto nebudeš mít přístup k aktualizacím. Ujisti se prosím, že jsi připojen k internetu a že tvůj osobní firewall '{0}', který máš pravděpodobně nainstalován, ti umožňuje připojit se k aktualizačnímu serveru.\r\n\r\nTvůj tým Quatetro Media", "_Později", "Neplatný kód.", "Vlož kód pro svůj přídavný obsah (\"{0}\"):"));
            //The German texts
            baseTexts.Add("de-DE", () => BasicTexts("_Weiter", "_Produkt-Key:", "Ihr Produkt-Key ist ungültig.", "Lieber \"{0}\"-Spieler!\r\n\r\nDer RaltaRix konnte sich nicht mit dem Internet verbinden, und kann deshalb keine Aktualisierungen für das Spiel zur Verfügung stellen.\r\nBitte stellen Sie sicher, dass Sie mit dem Internet verbunden sind, und dass Ihre möglicherweise installierte Desktop Firewall \"{0}\" erlaubt, sich mit dem Update-Server zu verbinden.\r\n\r\nIhr Quatetro-Media-Team", "_Später", "Ungültiger DLC-Code.", "Code für Zusatzinhalt \"{0}\":"));
            //The American texts
            baseTexts.Add("en-US", () => BasicTexts("_Continue", "_Product key:", "This product key is invalid.", "Dear {0} player!\r\n\r\nThe RaltaRix could not connect to the Internet, and thus can't provide you with updates for this game.\r\nPlease make sure that you are connected to the Internet, and that any personal firewalls you may have installed allow {0} to connect to the update server.\r\n\r\nYour Quatetro Media team", "_Later", "Invalid DLC code.", "Enter the code for your additional content \"{0}\":"));
            //Spanish Texts
            baseTexts.Add("es-ES", () => BasicTexts("_Continuar", "_Clave personal:", "La clave personal no es válida.", "Estimado jugador de {0}:\r\n\r\nEl lanzador de Quatetro no se ha podido conectar a internet. Para poder recibir automáticamente actualizaciones del juego asegúrate de que tu ordenador está conectado a internet y de que ningún firewall está bloqueando el acceso de {0} a los servidores de actualizaciones.\r\n\r\nEl equipo de Quatetro Media.", "_Actualizar más adelante", "El código no es válido. Por favor inténtalo de nuevo.", "Introduce el código para obtener contenido adicional \"{0}\"."));
            //French Texts
            baseTexts.Add("fr-FR", () => BasicTexts("_Continuer", "_Clé-CD :", "La Clé-CD est incorrecte.", "Cher joueur de {0}\u00A0!\r\n\r\nLe programme de démarrage de Quatetro n'est pas parvenu à se connecter à Internet et ne peut donc pas mettre à jour ce jeu.\r\nVérifiez que vous êtes connecté à Internet et que les paramètres de votre pare-feu autorisent {0} à se connecter au serveur de mise à jour.\r\n\r\nVotre équipe Quatetro Media", "_Plus tard", "Invalid DLC code.", "Entrez le code pour \r\nobtenir votre contenu supplémentaire \"{0}\"\u00A0:"));
            // Italian Texts
            baseTexts.Add("it-IT", () => BasicTexts("_Continua", "_Codice personale:", "Il codice personale non è valido.", "Gentile giocatore di {0}:\r\n\r\nIl launcher di Quatetro non ha potuto connettersi a Internet. Per poter ricevere automaticamente gli aggiornamenti del gioco, assicurati che il tuo computer sia connesso a Internet e che nessun firewall stia bloccando l'accesso di {0} ai server degli aggiornamenti.\r\n\r\nIl team di Quatetro Media.", "_Aggiorna in seguito", "Il codice non è valido. Prova ancora.", "Inserisci il codice per ottenere il contenuto extra \"{0}\"."));
            //Japanese texts
            baseTexts.Add("ja-JP", () => BasicTexts("続ける(_P)", "プロダクトキー(_P)：", "プロダクトキーが無効です", "{0}からのお知らせ。\r\n\r\nQuatetroランチャーはインターネットに接続できないため、ゲームのアップデートを提供できません。\r\nインターネット接続環境をご確認ください。またパーソナルファイアーウォールをお使いの場合は、{0}がアップデートサーバーに接続することを許可して下さい。\r\n\r\nQuatetro Media", "スキップ(_L)", "ｷｰが不正です", "追加ｺﾝﾃﾝﾂ用ｷｰを入力 (\"{0}\"):"));
            //Korean texts
            baseTexts.Add("ko-KR", () => BasicTexts("계속", "제품 키:", "제품 키가 유효하지 않습니다.", null, "나중에", "DLC코드가 유효하지 않습니다.", "{0} 추가 컨텐츠에 대한 코드를 입력하십시오."));
            //Polish texts
            baseTexts.Add("pl-PL", () => BasicTexts("_Kontynuuj", "Klucz p_roduktu", "Nieprawidłowy klucz produktu", "Drogi graczu w {0}!\r\n\r\nAplikacja startowa Quatetro nie mogła połączyć się z Internetem, przez co nie może pobrać dla ciebie aktualizacji.\r\nUpewnij się, że jesteś podłączony do Internetu, a wszelkie zapory firewall, z których możesz korzystać, zezwalają grze {0} na połączenie z serwerem aktualizacji.\r\n\r\nEkipa Quatetro", "Późnie_j", "Niewłaściwy kod.", "Wprowadź kod na zawartość dodatkową (\"{0}\"):"));
            //Russian texts
            baseTexts.Add("ru-RU", () => BasicTexts("_Продолжить", "_Ключ продукта:", "Введен неправильный ключ продукта.", "Дорогой игрок в \"{0}\"!\r\n\r\nПрограмме запуска Quatetro не удалось подключиться к Интернету, поэтому обновления для игры останутся недоступными.\r\nПожалуйста, убедитесь в исправности соединения с Интернетом, а также в том, что установленный у вас брандмауэр \"{0}\" позволяет игре подключиться к серверу обновлений.\r\n\r\nВаша команда Quatetro Media", "_Позже", "Неверный код", "Введите код для дополнительного контента \"{0}\":"));
            //Chinese, traditional
            baseTexts.Add("zh-CN", () => BasicTexts("_繼續", "_產品金鑰", "這個產品金鑰無效", "親愛的 {0} 玩家！\r\n\r\nQuatetro 快速啟動器無法連接到網際網路，因此無法為您更新本遊戲。\r\n請確定你已經連接到網際網路上，如果你有安裝任何個人防火牆的話，請允許 {0} 連線到更新伺服器。\r\n\r\nQuatetro Media 小組", "_晚點再詢問我", "無效的代碼。", "輸入代碼以取得額外內容 (\"{0}\")："));

            //Set the locale
            try
            {
                // Precedence is manual setting, then game locale, then current culture; `??` skips
                // only null, so an empty string from an earlier source ends the chain and is
                // caught just below, as is the invariant culture's empty Name.
                baseLocale = Config.ManualLocale ?? global::Styx.Styx.GameLocale ?? CultureInfo.CurrentCulture.Name;
                if (string.IsNullOrEmpty(baseLocale))
                {
                    Logging.Warn("Empty base locale");
                    baseLocale = "en-US";
                }
            }
            catch (Exception e)
            {
                // An exception escaping a static constructor would leave the type unusable, so any
                // failure here falls back to "en-US".
                Logging.Warn(e, "Could not find system locale.");
                baseLocale = "en-US";
            }
            locale = FindBestMatchingLocale(baseLocale, baseTexts.Keys);
            //do not allow exceptions from here
            try
            {
                Logging.Debug("ManualLocale: '{0}'; CurrentCulture: '{1}'; BaseLocale: '{2}'; BestMatchingLocale (offline): '{3}'", Config.ManualLocale, CultureInfo.CurrentCulture.Name, baseLocale, locale);
            }
            catch { }

            // Every key built by BasicTexts starts with "LAUNCHER_", so the AddTexts filter keeps
            // all of them.
            AddTexts(baseTexts[locale]());
        }

        /// <summary>
        /// Maps the seven positional arguments to fixed resource keys; argument order differs from
        /// key order (skip is the fifth argument, labelRetailCode the last), and a null argument is
        /// stored as a null value, as the Korean table does for the offline text.
        /// </summary>
        private static Dictionary<string, string> BasicTexts(string button, string label, string error, string offlineFlowdoc, string skip, string errorRetailCode, string labelRetailCode)
        {
            var result = new Dictionary<string, string>();

            result["LAUNCHER_BUTTON_CONTINUE"] = button;
            result["LAUNCHER_CDKEY_LABEL_KEY"] = label;
            result["LAUNCHER_CDKEY_ERROR_MESSAGE"] = error;
            result["LAUNCHER_OFFLINE_FLOWDOC"] = offlineFlowdoc;
            result["LAUNCHER_DLCCODERETAIL_LABEL_CODE"] = labelRetailCode;
            result["LAUNCHER_APP_UPDATE_BUTTON_SKIP"] = skip;
            result["LAUNCHER_DLCCODE_ERROR_KEYINVALID_MESSAGE"] = errorRetailCode;

            return result;
        }

        internal static string Locale
        {
            get
            {
                if (locale == null)
                {
                    Logging.Warn("Texts.Locale called before the type initializer could finish");
                    return "en-US";
                }
                return locale;
            }
        }

        /// <summary>
        /// Same guard as Locale, for the requested locale before matching.
        /// </summary>
        internal static string BaseLocale
        {
            get
            {
                if (baseLocale == null)
                {
                    Logging.Warn("Texts.BaseLocale called before the type initializer could finish");
                    return "en-US";
                }
                return baseLocale;
            }
        }

        /// <summary>
        /// The Contains check makes repeated calls with the same resources harmless; the dictionary
        /// is merged at most once.
        /// </summary>
        internal static void AddToApplicationResources(ResourceDictionary resources)
        {
            if (!resources.MergedDictionaries.Contains(texts))
            {
                resources.MergedDictionaries.Add(texts);
            }
        }

        /// <summary>
        /// The ResourceDictionary indexer yields null for an absent key, and `as` yields null for a
        /// non-string value, so callers get null in both cases.
        /// </summary>
        internal static string Get(string key)
        {
            return texts[key] as string;
        }

        /// <summary>
        /// Later calls overwrite existing keys, so entries added here replace the built-in texts;
        /// keys without the "LAUNCHER_" prefix are dropped without notice.
        /// </summary>
        internal static void AddTexts(Dictionary<string, string> additionalTexts)
        {
            foreach (KeyValuePair<string, string> pair in additionalTexts)
            {
                if (pair.Key.StartsWith("LAUNCHER_"))
                {
                    texts[pair.Key] = pair.Value;
                }
            }
        }

        /// <summary>
        /// Matches against the already resolved Locale, not BaseLocale.
        /// </summary>
        internal static string FindBestMatchingLocale(IEnumerable<string> availableLocales)
        {
            return FindBestMatchingLocale(Locale, availableLocales);
        }

        /// <summary>
        /// Tries four passes in order: exact name, same language prefix, "en-US", then the first
        /// available entry.
        /// </summary>
        internal static string FindBestMatchingLocale(string preferredLocale, IEnumerable<string> availableLocales)
        {
            foreach (var avail in availableLocales)
                if (avail == preferredLocale)
                    return avail;
            // Splits only at the first dash: "zh-Hant-TW" gives prefix "zh-"; a name with no dash
            // such as "de" skips the prefix pass and so does not match "de-DE".
            var language = preferredLocale.Split(new[] { '-' }, 2);
            if (language.Length > 1)
            {
                var shortlocale = language[0] + '-';
                foreach (var avail in availableLocales)
                    if (avail.StartsWith(shortlocale))
                        return avail;
            }
            // Exact "en-US" is the fallback before taking an arbitrary entry.
            foreach (var avail in availableLocales)
                if (avail == "en-US")
                    return avail;
            // Returns the first item in enumeration order, if any.
            foreach (var avail in availableLocales)
                return avail;
            // Reached only when availableLocales is empty.
            throw new Exception();
        }
    }
}
