/*
 * Runs the sign-up screen: it checks the email and password locally, sends a registerUser request
 * with the hashed password, and on the reply switches screens or shows an error. Each request
 * captures the one-element canceled array that is current when it starts. PrepareShow and
 * ClickCancel set that array's flag to true, so replies that arrive after the screen was reopened
 * or left are dropped. The server's result string picks what happens next, and every UI change is
 * run on the control's dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml;
using System.Text.RegularExpressions;

namespace Com.Torbevex.Styx.Ui.Standard
{
    internal partial class Registration : StyxControl
    {
        private static Registration _Instance;
        /// <summary>
        /// Creates the single shared instance on first access and returns that same object on every
        /// later access.
        /// </summary>
        internal static Registration Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new Registration();
                }
                return _Instance;
            }
        }

        private Regex emailRegex = new Regex(@"[^@]*@([\w-]*\.)+[\w]+", RegexOptions.Compiled);

        /// <summary>
        /// The array is a shared reference, not a plain bool, so a pending callback keeps seeing
        /// its own request's flag even after this field points to a new array.
        /// </summary>
        private bool[] canceled = new bool[1];

        /// <summary>
        /// Store this, so we can continue to auth.
        /// </summary>
        private string emailCache = string.Empty;
        private string passwordCache = string.Empty;

        public Registration()
        {
            BrowserBehavior = BrowserBehavior.Collapsed;
            InitializeComponent();
        }

        internal override void PrepareShow()
        {
            // Flags the previous generation's requests as canceled first, then starts a fresh
            // array. Reversing these two steps would cancel only the new, unused array and let
            // stale replies through.
            this.canceled[0] = true;
            this.canceled = new bool[1];

            if (this.email.Text.Length > 0)
            {
                this.email.SelectAll();
            }
            this.feedbackEmail.ClearValue(TextBlock.TextProperty);
            this.feedbackPassword.ClearValue(TextBlock.TextProperty);
            this.feedbackPassword2.ClearValue(TextBlock.TextProperty);
            this.buttonContinue.IsEnabled = true;
        }

        internal override void PostShow()
        {
            this.email.Focus();
        }

        private void ClickContinue(object sender, RoutedEventArgs e)
        {
            bool emailOk;
            bool passwordOk;
            bool passwordRepeatOk;
            bool passwordRepeatSame;

            // Only the email is trimmed; the password is used exactly as typed.
            this.emailCache = this.email.Text.Trim();
            this.passwordCache = this.password.Password;

            emailOk = this.emailRegex.IsMatch(this.emailCache);
            // For example, a 7-character password fails and an 8-character one passes.
            passwordOk = this.passwordCache.Length >= 8;
            passwordRepeatOk = true;
            passwordRepeatSame = this.passwordCache == this.password2.Password;

            this.feedbackEmail.ClearValue(TextBlock.TextProperty);
            this.feedbackPassword.ClearValue(TextBlock.TextProperty);
            this.feedbackPassword2.ClearValue(TextBlock.TextProperty);

            // Try to register
            if (emailOk && passwordOk && passwordRepeatOk && passwordRepeatSame)
            {
                // Stays disabled while the request is pending. Only PrepareShow or an EMAIL_TAKEN
                // reply turns it back on.
                this.buttonContinue.IsEnabled = false;
                // Captured into a local so the callback checks this request's flag, not whatever
                // array the field holds when the reply arrives.
                bool[] requestCanceled = this.canceled;
                Api.AsynchApiRequest(new Api.Parameters
                {
                    {"action", "registerUser"},
                    {"ruNewsletter", this.newsletter.IsChecked.Value ? "1" : "0"},
                    {"ruEmail", this.emailCache},
                    {"ruPassword", Styx.Hash(this.passwordCache)}
                }, (doc, valid) => RegisterCallback(requestCanceled, doc, valid));
            } 
            else
            {
                if (!emailOk)
                {
                    this.feedbackEmail.SetResourceReference(TextBlock.TextProperty, "LAUNCHER_REGISTER_ERROR_EMAILINVALID_MESSAGE");
                }
                if (!passwordOk || !passwordRepeatOk)
                {
                    this.feedbackPassword.SetResourceReference(TextBlock.TextProperty, "LAUNCHER_REGISTER_ERROR_PASSWORDINVALID_MESSAGE");
                }
                if (!passwordRepeatSame)
                {
                    this.feedbackPassword2.SetResourceReference(TextBlock.TextProperty, "LAUNCHER_REGISTER_ERROR_PASSWORDMISMATCH_MESSAGE");
                }
            }
        }

        private void RegisterCallback(bool[] isCanceled, XmlDocument doc, bool valid)
        {
            // Drops replies for a request that was canceled before the reply arrived.
            if (isCanceled[0]) return;

            if (doc == null)
            {
                this.RegisterCompleted(isCanceled, "API_ERROR");
                return;
            }

            try
            {
                // If the api or registerUser element is missing, the indexer yields null and the
                // InnerText access throws, which ends in the API_MALFORMED path below.
                RegisterCompleted(isCanceled, doc["api"]["registerUser"].InnerText);
            }
            catch (Exception e)
            {
                Seltalia.Util.LogSystem.Logging.Error(e, "REGISTER_SIMPLE_FAILED");
                Api.AsynchApiLog("REGISTER_SIMPLE_FAILED", "Exception " + e);
                this.RegisterCompleted(isCanceled, "API_MALFORMED");
            }
        }

        /// <summary>
        /// Any result other than OK or EMAIL_TAKEN, including API_ERROR and API_MALFORMED, falls to
        /// the default branch and opens StartGame.
        /// </summary>
        internal void RegisterCompleted(bool[] isCanceled, string result)
        {
            switch (result)
            {
                case "OK":
                    // Invoke with Send priority runs the block synchronously on the UI thread. The
                    // checks inside skip it if the request was canceled or the control has been
                    // detached from the window.
                    this.Dispatcher.Invoke(DispatcherPriority.Send, new MyAction(() => 
                    {
                        if (isCanceled[0]) return;
                        if (this.Parent == null) return;

                        // Saves the submitted credentials so the login screen opened after the
                        // message can use them.
                        Styx.Login = emailCache;
                        Styx.Password = passwordCache;

                        AppSimple.Window.ShowGui(new Message("LAUNCHER_REGISTER_INFO_SENTOPTIN_MESSAGE", 
                            Message.MessageType.Info, LoginInputEx.Instance, this.emailCache));
                    }));
                    break;

                case "EMAIL_TAKEN":
                    this.Dispatcher.Invoke(DispatcherPriority.Send, new MyAction(() =>
                    {
                        if (isCanceled[0]) return;
                        if (this.Parent == null) return;

                        this.buttonContinue.IsEnabled = true;
                        this.feedbackEmail.SetResourceReference(TextBlock.TextProperty, "LAUNCHER_REGISTER_ERROR_EMAILTAKEN_MESSAGE");
                    }));
                    break;

                default:
                    this.Dispatcher.Invoke(DispatcherPriority.Send, new MyAction(() =>
                    {
                        if (isCanceled[0]) return;
                        if (this.Parent == null) return;

                        AppSimple.Window.ShowGui(StartGame.Instance);
                    }));
                    break;
            }
        }

        private void ClickCancel(object sender, RoutedEventArgs e)
        {
            // Cancels the pending request, if any, before leaving for the login screen.
            this.canceled[0] = true;
            AppSimple.Window.ShowGui(LoginInputEx.Instance);
        }
    }
}
