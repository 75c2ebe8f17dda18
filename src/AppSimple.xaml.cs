/*
 * Starts the launcher and runs it until its window closes. LaunchSimple makes sure MainSta runs on
 * an STA thread. MainSta checks the Authenticode signer of the app-data assembly, loads
 * configuration from it, deletes leftover patch files and initializes Styx, then picks the first
 * page and runs the WPF application, returning the window's result as the exit code. Api sends
 * form-encoded POST requests that always carry version, token and client fields, and checks each
 * XML reply for the echoed token and an apiver of "OK". XInput polls gamepads on a background
 * thread and raises events that AppSimple passes through the window dispatcher, where A and B
 * press the default and cancel buttons and gamepad presence drives BindingHelper.ControllerActive.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Com.Torbevex.Styx;
using Com.Torbevex.Styx.Ui;
using Com.Torbevex.Styx.Ui.Standard;
using Seltalia.Util.LogSystem;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Windows.Controls;

namespace Com.Torbevex.Styx {
    /// <summary>
    /// Holds one process-wide dependency property so XAML can bind to whether a gamepad is
    /// connected; the static constructor creates Instance with ControllerActive false before any
    /// binding reads it, and InvokeControllerAvailableChanged writes it through the window
    /// dispatcher because a DependencyObject accepts SetValue only on the thread that owns it.
    /// </summary>
    public class BindingHelper : DependencyObject {
        public static readonly DependencyProperty ControllerActiveProperty =
            DependencyProperty.Register("ControllerActive", typeof(bool), typeof(BindingHelper));

        public static BindingHelper Instance { get; private set; }
        static BindingHelper() {
            Instance = new BindingHelper();
            Instance.ControllerActive = false;
        }

        public bool ControllerActive {
            get { return (bool)GetValue(ControllerActiveProperty); }
            set { SetValue(ControllerActiveProperty, value); }
        }
    }

    /// <summary>
    /// Multi-binding converter that returns Visible only when every bound value is a boolean true;
    /// a false, null or non-bool value collapses the element, so {true, false} gives Collapsed,
    /// while an empty array gives Visible because the loop never runs.
    /// </summary>
    class ControllerVisibilityConverter : System.Windows.Data.IMultiValueConverter {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            Visibility vis = Visibility.Visible;
            foreach (var val in values) {
                if (!(val is bool) || !((bool)val)) {
                    vis = Visibility.Collapsed;
                    break;
                }
            }
            return vis;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) {
            // One-way only: binding back from a Visibility is refused.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Polls the gamepad slots every 50 ms on a background thread started by the constructor and
    /// raises its events on that thread, so subscribers have to marshal to the UI themselves.
    /// </summary>
    public class XInput : IDisposable {
        private const int PLAYERCOUNT = 4;

        /// <summary>
        /// Volatile because the worker writes it while dispatcher callbacks read it on the UI
        /// thread.
        /// </summary>
        private volatile bool controllerAvailable = false;
        public bool ControllerAvailable {
            get { return controllerAvailable; }
        }

        public event EventHandler OnControllerAvailableChanged;
        public event EventHandler OnButtonADown;
        public event EventHandler OnButtonBDown;

        /// <summary>
        /// Cleared by Dispose and read once per loop pass, so polling ends within about one 50 ms
        /// sleep; an event may still fire after Dispose returns.
        /// </summary>
        private volatile bool run = true;

        public XInput() {
            var worker = new Thread(Worker);
            // Background so a poller that is still running never keeps the process alive after the
            // application exits.
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Per-slot poller that keeps the last XState so a new poll can be compared with the
        /// previous one.
        /// </summary>
        private class Controller {
            private XInput xinput;
            private int player;
            public bool Connected { get; private set; }
            XState state = new XState();

            public Controller(XInput xinput, int player) {
                this.xinput = xinput;
                this.player = player;
            }

            /// <summary>
            /// Connected slots are polled on every pass; empty slots only when updateEvenIfDisabled
            /// is set, which Worker does on every 20th pass.
            /// </summary>
            public void Update(bool updateEvenIfDisabled) {
                if (!Connected && !updateEvenIfDisabled) {
                    return;
                }

                // Read before XInputGetState overwrites state; a slot that was disconnected counts
                // as having nothing pressed, so a button held while the pad is plugged in fires
                // once on its first connected poll.
                XButtons ob = Connected ? state.Gamepad.Buttons : XButtons.None;

                int err = XInputGetState(player, ref state);
                // XInputGetState returns 0 on success; any other code is treated as no pad in this
                // slot.
                Connected = err == 0;
                if (!Connected) {
                    return;
                }

                XButtons b = state.Gamepad.Buttons;
                // Fires only on the change from released to pressed, so holding A raises one event
                // rather than one every 50 ms.
                if ((b & XButtons.A) == XButtons.A && (ob & XButtons.A) != XButtons.A) {
                    // Copied to a local so an unsubscription between the null check and the call
                    // cannot leave a null delegate to invoke.
                    var handler = xinput.OnButtonADown;
                    if (handler != null) {
                        handler(xinput, EventArgs.Empty);
                    }
                }
                if ((b & XButtons.B) == XButtons.B && (ob & XButtons.B) != XButtons.B) {
                    var handler = xinput.OnButtonBDown;
                    if (handler != null) {
                        handler(xinput, EventArgs.Empty);
                    }
                }
            }

            /// <summary>
            /// If xinput9_1_0.dll cannot be loaded, the first call throws DllNotFoundException,
            /// which Worker catches, ending polling for good with ControllerAvailable left false.
            /// </summary>
            [System.Security.SuppressUnmanagedCodeSecurity]
            [System.Runtime.InteropServices.DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
            internal static extern int XInputGetState(int dwUserIndex, ref XState state);
        }

        /// <summary>
        /// Filled by Worker on the polling thread before its loop starts, not by the constructor.
        /// </summary>
        Controller[] controllers = new Controller[PLAYERCOUNT];

        private void Worker() {
            try {
                for (int i = 0; i < controllers.Length; i++) {
                    controllers[i] = new Controller(this, i);
                }

                var lastav = false;
                int c = 0;
                while (run) {
                    // c starts at 0, so passes 0, 20, 40 and so on poll every slot; with the 50 ms
                    // sleep that is about once a second.
                    bool u = c % 20 == 0;
                    c++;

                    var av = false;
                    for (int i = 0; i < controllers.Length; i++) {
                        controllers[i].Update(u);
                        // Any one connected slot out of the four makes gamepads count as
                        // available.
                        av |= controllers[i].Connected;
                    }

                    // Raises the event only when overall availability flips; lastav starts false,
                    // so a first pass with no pad raises nothing.
                    if (av != lastav) {
                        controllerAvailable = av;
                        lastav = av;
                        var handler = OnControllerAvailableChanged;
                        if (handler != null) {
                            handler(this, EventArgs.Empty);
                        }
                    }

                    Thread.Sleep(50);
                }
            } catch (DllNotFoundException) { } catch (ThreadAbortException) { }
        }

        ~XInput() {
            Dispose(false);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;

        /// <summary>
        /// Only stops the polling loop and is safe to call more than once; it does not wait for the
        /// worker thread.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!this.disposed) {
                this.run = false;
                this.disposed = true;
            }
        }
    }

    class Api {
        /// <summary>
        /// UTF-8 both for encoding the request body and for reading the reply.
        /// </summary>
        private static System.Text.Encoding ENCODING = System.Text.Encoding.UTF8;

        /// <summary>
        /// Created once per process and sent as cli_guid, so every request of one launcher run
        /// carries the same value.
        /// </summary>
        private static string CLIENT_SESSION_GUID = Guid.NewGuid().ToString();

        #region Request stuff

        /// <summary>
        /// Opens a fresh connection per request, with a 9 s limit on getting the response and 15 s
        /// on reads and writes, plus a random per-request token.
        /// </summary>
        internal class ApiRequestWrapper {
            internal System.Net.HttpWebRequest HttpWebRequest { get; private set; }
            internal string Token { get; private set; }
            internal ApiRequestWrapper(string url) {
                HttpWebRequest = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(url);
                HttpWebRequest.KeepAlive = false;
                HttpWebRequest.Timeout = 9000;
                HttpWebRequest.ReadWriteTimeout = 15000;
                // Sent as api_token; Xml marks the reply invalid unless api/@token carries the
                // same string back.
                Token = new Random().NextDouble().ToString();
            }
        }

        /// <summary>
        /// Passed as the BeginGetResponse state so EndApiRequest can reach both the token and the
        /// caller's callback.
        /// </summary>
        private class ApiRequestContainer {
            public readonly ApiRequestWrapper RequestWrapper;
            public readonly RequestCallback Callback;
            public ApiRequestContainer(ApiRequestWrapper requestWrapper, RequestCallback callback) {
                RequestWrapper = requestWrapper;
                Callback = callback;
            }
        }

        /// <summary>
        /// valid false means the token or apiver check failed; doc may be null whether or not valid
        /// is true.
        /// </summary>
        public delegate void RequestCallback(System.Xml.XmlDocument doc, bool valid);

        /// <summary>
        /// Ordered list of key/value pairs that allows repeated keys; only Add, AddRange,
        /// enumeration, Count, Contains, CopyTo and Clear work, and every lookup by key throws
        /// NotSupportedException. Collection initializers, as in SessionPingPong, go through
        /// Add(string, object).
        /// </summary>
        public class Parameters : System.Collections.Generic.IDictionary<string, object> {
            private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, object>> kvps;

            public Parameters()
                : base() {
                kvps = new System.Collections.Generic.List<KeyValuePair<string, object>>();
            }

            /// <summary>
            /// A second "action" merges into the first with a pipe: adding "log" then "x" leaves
            /// one pair action = "log|x". The merged pair moves to the end of the list, and the
            /// method returns right after changing the list, so the loop never advances past the
            /// change.
            /// </summary>
            public void Add(string key, object value) {
                if (key == "action") {
                    foreach (KeyValuePair<string, object> kvp in kvps) {
                        if (kvp.Key == "action") {
                            kvps.Remove(kvp);
                            kvps.Add(new KeyValuePair<string, object>("action", kvp.Value + "|" + value));
                            return;
                        }
                    }
                }
                kvps.Add(new KeyValuePair<string, object>(key, value));
            }

            public void Add(KeyValuePair<string, object> item) {
                this.Add(item.Key, item.Value);
            }

            /// <summary>
            /// Goes through Add, so repeated "action" entries are merged here too.
            /// </summary>
            public void AddRange(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object>> items) {
                foreach (var item in items) {
                    this.Add(item);
                }
            }

            public void Clear() {
                kvps.Clear();
            }

            /// <summary>
            /// Matches on key and value together.
            /// </summary>
            public bool Contains(System.Collections.Generic.KeyValuePair<string, object> item) {
                return kvps.Contains(item);
            }

            public void CopyTo(System.Collections.Generic.KeyValuePair<string, object>[] array, int arrayIndex) {
                kvps.CopyTo(array, arrayIndex);
            }

            public int Count {
                get { return kvps.Count; }
            }

            public bool IsReadOnly {
                get { return false; }
            }

            public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, object>> GetEnumerator() {
                return kvps.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                return kvps.GetEnumerator();
            }

            public bool ContainsKey(string key) {
                throw new NotSupportedException();
            }

            public System.Collections.Generic.ICollection<string> Keys {
                get { throw new NotSupportedException(); }
            }

            public bool Remove(string key) {
                throw new NotSupportedException();
            }

            public bool TryGetValue(string key, out object value) {
                throw new NotSupportedException();
            }

            public System.Collections.Generic.ICollection<object> Values {
                get { throw new NotSupportedException(); }
            }

            public object this[string key] {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            public bool Remove(KeyValuePair<string, object> item) {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Blocks until the reply is read; exceptions from GetResponse, such as WebException, reach
        /// the caller.
        /// </summary>
        internal static System.Xml.XmlDocument SynchApiRequest(Parameters paras, out bool valid) {
            ApiRequestWrapper requestWrapper = PrepareApiRequest(paras);

            System.Xml.XmlDocument retDoc;

            using (var resp = (System.Net.HttpWebResponse)requestWrapper.HttpWebRequest.GetResponse()) {
                retDoc = Xml(resp, requestWrapper.Token, out valid);
            }

            return retDoc;
        }

        /// <summary>
        /// The body is written synchronously on the calling thread by PrepareApiRequest; only the
        /// wait for the response is asynchronous, and the callback runs on the thread that
        /// completes it, not the caller's.
        /// </summary>
        internal static void AsynchApiRequest(Parameters paras, RequestCallback callback) {
            ApiRequestWrapper requestWrapper = PrepareApiRequest(paras);

            requestWrapper.HttpWebRequest.BeginGetResponse(EndApiRequest, new ApiRequestContainer(requestWrapper, callback));
        }

        internal static void AsynchApiLog(string code) {
            AsynchApiLog(code, null);
        }

        /// <summary>
        /// Fire-and-forget report: extra values become loP0, loP1 and so on, so ("X", "a", "b")
        /// sends loCode=X, loP0=a, loP1=b. A null callback makes EndApiRequest just close the
        /// reply, and any exception here is only logged, so reporting never breaks the caller.
        /// </summary>
        internal static void AsynchApiLog(string code, params string[] paras) {
            try {
                Parameters param = new Parameters();
                param.Add("action", "log");
                param.Add("loCode", code);
                // The one-argument overload passes null here, meaning no extra values.
                if (paras != null) {
                    for (int i = 0; i < paras.Length; ++i) {
                        param.Add("loP" + i, paras[i]);
                    }
                }
                Api.AsynchApiRequest(param, null);
            } catch (Exception ex) {
                Logging.Error(ex);
            }
        }

        /// <summary>
        /// valid starts true and each check can only clear it. A non-OK status or an unparsable
        /// body returns null with valid still true, so callers see no document rather than a bad
        /// signature; a 200 reply whose token differs returns the document with valid false.
        /// </summary>
        private static System.Xml.XmlDocument Xml(System.Net.HttpWebResponse resp, string inToken, out bool valid) {
            if (resp.StatusCode != System.Net.HttpStatusCode.OK) {
                Logging.Error("API request failed (Status {0})", resp.StatusCode);
                AsynchApiLog("API_REQUEST_FAILED", "Statuscode " + resp.StatusCode);
                valid = true;
                return null;
            }

            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            var response = new System.IO.StreamReader(resp.GetResponseStream(), ENCODING).ReadToEnd();
            valid = true;
            try {
                xmlDoc.LoadXml(response);
            } catch (Exception ex) {
                Logging.Error(ex, "API response invalid (2)");
                AsynchApiLog("API_RESPONSE_1_INVALID", "Exception " + ex.ToString());
                return null;
            }

            string token;
            try {
                // A missing api element or token attribute throws here and is handled by the catch
                // below as an invalid reply.
                token = xmlDoc["api"].Attributes["token"].Value;
                valid &= inToken.Equals(token);
                if (!valid) {
                    AsynchApiLog("API_TOKENVER_FAILED", inToken, token);
                }
            } catch (Exception ex) {
                Logging.Error(ex, "API response invalid (3)");
                AsynchApiLog("API_RESPONSE_2_INVALID", "Exception " + ex.ToString());
                valid = false;
            }

            string apiver;
            try {
                apiver = xmlDoc["api"].Attributes["apiver"].Value;
                // Only the exact string "OK" keeps the reply valid.
                valid &= (apiver == "OK");
            } catch (Exception ex) {
                Logging.Error(ex, "API response invalid (4)");
                AsynchApiLog("API_RESPONSE_3_INVALID", "Exception " + ex.ToString());
                valid = false;
            }

            return xmlDoc;
        }

        /// <summary>
        /// Adds the shared fields to the caller's Parameters object itself, so sending the same
        /// object twice would send them twice; then builds the form body and writes it before
        /// returning.
        /// </summary>
        private static ApiRequestWrapper PrepareApiRequest(Parameters paras) {
            var apiRequest = new ApiRequestWrapper(Config.ApiBaseUrl);

            System.Text.StringBuilder build = new System.Text.StringBuilder();

            // This token is the one Xml later compares with the reply.
            paras.Add("api_apiver", Config.ApiVersion);
            paras.Add("api_token", apiRequest.Token);

            paras.Add("cli_appname", Config.AppCode);
            paras.Add("cli_baselocale", Texts.BaseLocale);
            paras.Add("cli_appver", Config.AppVersion);
            paras.Add("cli_styxver", Config.AssemblyVersion);
            paras.Add("cli_guid", CLIENT_SESSION_GUID);
            // cli_beta is sent only when a beta value is configured.
            if (Config.Beta != null) {
                paras.Add("cli_beta", Config.Beta);
            }

            paras.Add("fam_id", Config.FamId);

            foreach (var para in paras) {
                // Null values drop the whole pair, key included, so a null Styx.Login sends no
                // dcLogin field at all.
                if (para.Value != null) {
                    // '&' goes only between pairs, never before the first.
                    if (build.Length > 0) {
                        build.Append('&');
                    }
                    string val;
                    if (para.Value is string) {
                        val = System.Web.HttpUtility.UrlEncode((string)para.Value);
                    } else if (para.Value is byte[]) {
                        val = System.Web.HttpUtility.UrlEncode((byte[])para.Value);
                    } else {
                        // Any type other than string or byte[] aborts before anything is sent.
                        throw new System.IO.InvalidDataException();
                    }
                    build.Append(System.Web.HttpUtility.UrlEncode(para.Key)).Append('=').Append(val);
                }
            }

            apiRequest.HttpWebRequest.Method = "POST";
            {
                // ContentLength must be set before GetRequestStream, so the body is encoded to
                // bytes first.
                byte[] bytes = ENCODING.GetBytes(build.ToString());

                apiRequest.HttpWebRequest.ContentLength = bytes.Length;
                apiRequest.HttpWebRequest.ContentType = "application/x-www-form-urlencoded";
                using (var bodyStream = apiRequest.HttpWebRequest.GetRequestStream()) {
                    bodyStream.Write(bytes, 0, bytes.Length);
                }

                return apiRequest;
            }
        }

        /// <summary>
        /// Completion handler for AsynchApiRequest. Without a callback it just closes the response
        /// and drops WebException; with one, it parses the reply through Xml.
        /// </summary>
        private static void EndApiRequest(IAsyncResult ar) {
            var container = (ApiRequestContainer)ar.AsyncState;
            if (container.Callback == null) {
                try {
                    container.RequestWrapper.HttpWebRequest.EndGetResponse(ar).Close();
                } catch (System.Net.WebException) { }
                return;
            }

            // A failed request reaches the callback like a reply with an error status.
            System.Xml.XmlDocument doc = null;
            // Stays true when EndGetResponse throws, so the callback gets a null document that is
            // still marked valid.
            bool valid = true;
            try {
                using (var httpResp = (System.Net.HttpWebResponse)container.RequestWrapper.HttpWebRequest.EndGetResponse(ar)) {
                    doc = Xml(httpResp, container.RequestWrapper.Token, out valid);
                }
            } catch (System.Net.WebException ex) {
                Logging.Error(ex, "API request failed");
            }

            // Called outside the try, so an exception from the callback is not caught here.
            container.Callback(doc, valid);
        }

        #endregion
    }
}

namespace Com.Torbevex.Styx {

    partial class AppSimple : Application {
        /// <summary>
        /// Guards creation of the single AppSimple; MainSta throws if one already exists.
        /// </summary>
        private static object LOCK = new object();

        private static AppSimple app = null;
        private static MainWindow window = null;
        /// <summary>
        /// Creates the MainWindow on first access; a WPF window belongs to the thread that creates
        /// it, so that first access must come from the STA thread that runs the application.
        /// </summary>
        internal static MainWindow Window {
            get {
                if (window != null) {
                    return window;
                }
                window = new MainWindow();
                return window;
            }
        }

        /// <summary>
        /// A file counts as signed only if its Authenticode signer's subject contains one of two
        /// fixed CN strings and HasTrustedSignature accepts it. An unsigned file makes
        /// CreateFromSignedFile throw, and every exception is logged, reported and treated as not
        /// signed.
        /// </summary>
        internal static bool IsSignedAssembly(string path) {
            try {
                Logging.Debug("IsSignedAssembly Path: '{0}'", path);
                var cert = X509Certificate.CreateFromSignedFile(path);
                var cert2 = new X509Certificate2(cert);
                Logging.Debug("IsSignedAssembly subject: '{0}'", cert2.Subject);
                // A plain substring test on the subject, done before the more costly
                // WinVerifyTrust call.
                if (!cert2.Subject.Contains("CN=Seltalia Studios GmbH") && !cert2.Subject.Contains("CN=Quatetro Media")) {
                    return false;
                }
                if (!HasTrustedSignature(path)) {
                    return false;
                }
            } catch (System.Security.Cryptography.CryptographicException cex) {
                Logging.Error(cex, path);
                Api.AsynchApiLog("CRYPTOCHECK_FAILED_1", cex.ToString(), path);
                return false;
            } catch (Exception ex) {
                Logging.Error(ex, path);
                Api.AsynchApiLog("CRYPTOCHECK_FAILED_2", ex.ToString(), path);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Mirrors the Win32 WINTRUST_FILE_INFO structure; field order and the Unicode charset must
        /// match the native layout because it is copied into unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll")]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Checks the file's Authenticode signature: that it matches the file and that its chain
        /// leads to a trusted root. Revocation is not checked, so an offline start still passes.
        /// </summary>
        private static bool HasTrustedSignature(string path) {
            var fileInfo = new WinTrustFileInfo { cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = path };
            // WinTrustData holds only a pointer to the file info, so it is copied into unmanaged
            // memory that stays alive until the finally block.
            IntPtr pFile = Marshal.AllocHGlobal(fileInfo.cbStruct);
            Marshal.StructureToPtr(fileInfo, pFile, false);
            try {
                var data = new WinTrustData {
                    cbStruct = Marshal.SizeOf(typeof(WinTrustData)),
                    dwUIChoice = 2, // WTD_UI_NONE
                    fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                    dwUnionChoice = 1, // WTD_CHOICE_FILE
                    pFile = pFile,
                    dwProvFlags = 0x10 // WTD_REVOCATION_CHECK_NONE
                };
                // Zero means the signature verified; any nonzero result counts as a failure.
                return WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data) == 0;
            } finally {
                // Frees the path string that StructureToPtr marshalled, which has to happen before
                // the block that holds the pointer to it is released.
                Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(pFile);
            }
        }

        internal static bool IsSignedAssembly(System.Reflection.Assembly assembly) {
            return IsSignedAssembly(assembly.Location);
        }

        /// <summary>
        /// WPF needs an STA thread, so from any other apartment MainSta runs on a new STA thread
        /// while this one waits, and the result comes back through retVal. The finally block clears
        /// app and window so a later call can create a new AppSimple instead of hitting the
        /// duplicate check in MainSta.
        /// </summary>
        internal static int LaunchSimple() {
            try {
                if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) {
                    Thread t = new Thread(MainStaWrap);
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                    t.Join();
                    return AppSimple.retVal;
                } else {
                    return AppSimple.MainSta();
                }
            } finally {
                AppSimple.window = null;
                AppSimple.app = null;
                GC.Collect();
            }
        }

        private static void MainStaWrap() {
            AppSimple.retVal = AppSimple.MainSta();
        }

        /// <summary>
        /// Volatile because the STA thread writes it and the calling thread reads it after Join.
        /// </summary>
        private static volatile int retVal = 0;

        /// <summary>
        /// Return codes: -1 bad signature, -2 app code mismatch, the Init result if there is one,
        /// 128 offline with nothing to show, otherwise the window's Result. The signature is
        /// checked before InitConfig so configuration is only read from an assembly that passed it.
        /// </summary>
        private static int MainSta() {
            Logging.Debug("MainSta");
            // Sends POST bodies right away instead of waiting for a 100-continue reply.
            System.Net.ServicePointManager.Expect100Continue = false;

            if (Config.UseUnsafeHeaderParsing) {
                global::Styx.Styx.TryUseUnsafeHeaderParsing();
            }

            var styxAssembly = global::Styx.Styx.AppDataAssembly;
            Logging.Info("AppData: '{0}'", styxAssembly.Location);
            if (!AppSimple.IsSignedAssembly(styxAssembly)) {
                return -1;
            }

            Config.InitConfig(styxAssembly);

            // Trace: if AppCode equals ApplicationCode and StrictAppBinding is false, the inner
            // test is skipped; otherwise FamKeyPrefix must equal ApplicationCode, ignoring case,
            // or the launch stops with -2. So AppCode "A", ApplicationCode "B", FamKeyPrefix "b"
            // still passes.
            if (!string.Equals(Config.AppCode, global::Styx.Styx.ApplicationCode, StringComparison.InvariantCultureIgnoreCase) || Config.StrictAppBinding) {
                if (!string.Equals(Config.FamKeyPrefix, global::Styx.Styx.ApplicationCode, StringComparison.InvariantCultureIgnoreCase)) {
                    return -2;
                }
            }

            // Deletes leftover .msp and .exe files from both patch folders; any failure is logged
            // and reported, and the launch goes on.
            try {
                if (System.IO.Directory.Exists(Config.PatchFolder)) {
                    foreach (var toDel in System.IO.Directory.GetFiles(Config.PatchFolder, "*.msp")) {
                        System.IO.File.Delete(toDel);
                    }
                    foreach (var toDel in System.IO.Directory.GetFiles(Config.PatchFolder, "*.exe")) {
                        System.IO.File.Delete(toDel);
                    }
                }
                if (System.IO.Directory.Exists(Config.PatchFolderOld)) {
                    foreach (var toDel in System.IO.Directory.GetFiles(Config.PatchFolderOld, "*.msp")) {
                        System.IO.File.Delete(toDel);
                    }
                    foreach (var toDel in System.IO.Directory.GetFiles(Config.PatchFolderOld, "*.exe")) {
                        System.IO.File.Delete(toDel);
                    }
                }
            } catch (Exception ex) {
                Logging.Warn(ex);
                Api.AsynchApiLog("CLEANUP_PATCHFILES_FAILED", ex.ToString());
            }

            {
                // System setup runs on its own registered thread alongside Init.
                Thread prepareSetup = new Thread(SystemSetup.PrepareSystemSetup);
                global::Styx.Styx.RegisterThread(prepareSetup);
                prepareSetup.Start();

                Logging.Debug("Init");
                var initResult = Styx.Init();
                Logging.Debug("InitDone");
                if (initResult != null) {
                    return (int)initResult.Value;
                }

                Logging.Debug("GatherDlc");
                Styx.GatherAvailableDlc();
                Styx.CollectRetailDlcFamsWithoutCode();

                string key = Styx.Key;
                // A keyless configuration discards any stored key.
                if (Config.Keyless && key != null) {
                    key = null;
                    Styx.Key = null;
                }
                Logging.Debug("MainSta ValidateKey");
                // An invalid stored key is cleared but its text is kept in the key input page,
                // which the null key then selects below. If the key is valid or absent, being
                // offline with no retail DLC waiting for a code ends the launch with 128 before
                // any window is created.
                if (!Config.Keyless && key != null && !Styx.ValidateKey(key, false)) {
                    KeyInputEx.SetKeyText(key);
                    Styx.Key = null;
                    key = null;
                } else if (!Styx.Online && Styx.retailDlcFamsWithoutCode.Count == 0) {
                    return 128;
                }

                // Starts polling now, but handlers are attached only after window.Show because
                // they go through the window's dispatcher.
                var controller = new XInput();

                StyxControl shownControl = null;

                Logging.Debug("CreateApp");
                lock (LOCK) {
                    if (app != null) {
                        throw new Exception();
                    }

                    app = new AppSimple();

                    Logging.Debug("RegisterTexts");
                    // Puts the texts into the application resources so XAML resource lookups can
                    // find them.
                    Texts.AddToApplicationResources(app.Resources);
                    Logging.Debug("RegisterTexts Done");
                }
                try {
                    Logging.Debug("ShownControl instance");
                    // Priority: missing key, then retail DLC without a code, then login; an
                    // exception while picking leaves shownControl null.
                    if (key == null && !Config.Keyless) {
                        shownControl = KeyInputEx.Instance;
                    } else if (Styx.retailDlcFamsWithoutCode.Count > 0) {
                        shownControl = Styx.GetDlcCodeRetailGuiChain();
                    } else {
                        shownControl = LoginInputEx.Instance;
                    }
                    Logging.Debug("ShownControl instance done");
                } catch (Exception) { }
                Logging.Debug("Set ShowGui");
                if (global::Styx.Styx.UpdateExecutable != null) {
                    // After an update run, any return code other than 42 shows an error message
                    // that leads on to the chosen page.
                    if (global::Styx.Styx.UpdateReturnCode != 42) {
                        Api.AsynchApiLog("UPDATE_EXEC_FAILED", "Return code " + global::Styx.Styx.UpdateReturnCode);
                        Window.ShowGui(new Message("LAUNCHER_UPDATE_ERROR_RETURNCODE_MESSAGE", Message.MessageType.Error, shownControl, global::Styx.Styx.UpdateReturnCode));
                    } else {
                        Window.ShowGui(shownControl);
                    }
                } else if (Styx.LauncherPatchUrl != null) {
                    // A pending launcher patch shows the Updating page first, with the chosen page
                    // as the next one.
                    Window.ShowGui(new Updating(Styx.LauncherPatchUrl, Texts.Get("LAUNCHER_APPNAME_LAUNCHER"), shownControl));
                } else {
                    Window.ShowGui(shownControl);
                }
                Logging.Debug("Set ShowGui Done");
                Logging.Debug("window.Show");
                // The field is set by now because the Window getter created it during ShowGui.
                window.Show();
                controller.OnButtonADown += InvokeTriggerDefaultAccessKey;
                controller.OnButtonBDown += InvokeTriggerCancelAccessKey;
                controller.OnControllerAvailableChanged += InvokeControllerAvailableChanged;
                // Sets the initial binding value, since the event fires only when availability
                // changes.
                InvokeControllerAvailableChanged(controller, EventArgs.Empty);
                Logging.Debug("app.Run");
                // Blocks until the window closes; polling is stopped only after that.
                AppSimple.app.Run(AppSimple.window);
                controller.Dispose();
                Logging.Debug("MainSta return");
                return (int)AppSimple.window.Result;
            }
        }

        private static void InvokeTriggerDefaultAccessKey(object sender, EventArgs e) {
            // Enter is the access key WPF registers for an IsDefault button, so A presses the
            // default button.
            InvokeTriggerAccessKey("\r");
        }

        private static void InvokeTriggerCancelAccessKey(object sender, EventArgs e) {
            // Escape is the access key WPF registers for an IsCancel button, so B presses the
            // cancel button.
            InvokeTriggerAccessKey("\x1B");
        }

        private static void InvokeTriggerAccessKey(string key) {
            try {
                // Invoke is synchronous, so the polling thread waits for the UI; every exception
                // is only logged so the poller keeps running.
                window.Dispatcher.Invoke(DispatcherPriority.Normal,
                    (MyAction)(() => {
                        try {
                            AccessKeyManager.IsKeyRegistered(null, key);
                            AccessKeyManager.ProcessKey(null, key, false);
                        } catch (Exception ex) {
                            Logging.Error(ex);
                        }
                    }));
            } catch (Exception ex) {
                Logging.Error(ex);
            }
        }

        private static void InvokeControllerAvailableChanged(object sender, EventArgs eargs) {
            try {
                window.Dispatcher.Invoke(DispatcherPriority.Normal,
                    (MyAction)(() => {
                        try {
                            // The sender is the XInput that raised the event, so its current
                            // availability is copied into the binding.
                            BindingHelper.Instance.ControllerActive = ((XInput)sender).ControllerAvailable;
                        } catch (Exception ex) {
                            Logging.Error(ex);
                        }
                    }));
            } catch (Exception ex) {
                Logging.Error(ex);
            }
        }

        /// <summary>
        /// Separate entry that runs the same signature and configuration steps, then sends one
        /// synchronous session ping. Returns 1 OK, -1 bad signature or invalid reply, -2 no
        /// document, -3 expired, -5 invalid secret or any other answer, -16 on any exception.
        /// </summary>
        internal static int SessionPingPong(string sessionsecret) {
            try {
                System.Net.ServicePointManager.Expect100Continue = false;
                if (Config.UseUnsafeHeaderParsing) {
                    global::Styx.Styx.TryUseUnsafeHeaderParsing();
                }
                var styxAssembly = global::Styx.Styx.AppDataAssembly;
                if (!AppSimple.IsSignedAssembly(styxAssembly)) {
                    return -1;
                }

                Config.InitConfig(styxAssembly);

                bool valid;

                var doc = Api.SynchApiRequest(
                    new Api.Parameters {
                            { "action", "sessionPing" },
                            { "spSessionsecret", sessionsecret }
                    }, out valid);

                if (!valid) {
                    return -1;
                }

                if (doc == null) {
                    return -2;
                }

                // A reply without api/sessionPing throws here and ends in -16.
                switch (doc["api"]["sessionPing"].InnerText) {
                case "OK":
                    return 1;
                case "SESSION_EXPIRED":
                    return -3;
                case "ERROR_INVALID_SECRET":
                    return -5;
                default:
                    return -5;
                }
            } catch (Exception ex) {
                Logging.Error(ex, "Error during session ping");
            }

            return -16;
        }
    }
}
