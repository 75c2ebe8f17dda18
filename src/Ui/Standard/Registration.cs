/*
 * Registration form shown as a lazily created singleton. It validates the e-mail and password
 * fields, sends an asynchronous registerUser request, and moves to the next screen according to
 * the result. Cancellation uses a one-element bool array as a token. PrepareShow flags the old
 * token and creates a new one, the request callback captures the current token, and every step
 * checks it so responses from cancelled or earlier showings are ignored. Result handling runs on
 * the UI thread through Dispatcher.Invoke.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using System.Text.RegularExpressions;
using System.Xml;

using Com.Torbevex.Styx;
using Seltalia.Util;

using CspParameters = System.Security.Cryptography.CspParameters;
using Path = System.IO.Path;
using Timer = System.Timers.Timer;

namespace Com.Torbevex.Styx.Ui.Standard
{
    /// <summary>
    /// Interaction logic for Registration.xaml
    /// </summary>
    internal partial class Registration
         : StyxControl
    {
        internal static Registration Instance
        {
            get
            {
                if (_Instance == null) {
                    _Instance = new Registration();
                }
                return _Instance;
            }
        }
        static Registration _Instance;
		
		private Regex emailRegex = new Regex( "[^@]*@([\\w-]*\\.)+[\\w]+", RegexOptions.Compiled );
		/// <summary>
		/// Shared cancellation token: requests keep a reference to this array, so setting its
		/// element cancels them, while replacing the field affects only later requests.
		/// </summary>
		bool[] canceled = new bool[] { false };
		string emailCache = String.Empty;
		string passwordCache = String.Empty;

        public Registration()
        {
            BrowserBehavior = BrowserBehavior.Collapsed;
            InitializeComponent();
        }

        internal override void PrepareShow()
        {
            // The old token must be flagged before it is replaced; otherwise callbacks still
            // holding it would act on the new showing.
            canceled[0] = true;
            canceled = new bool[] { false };
            if (email.Text.Length > 0) {
                email.SelectAll();
            }
            feedbackEmail.ClearValue(TextBlock.TextProperty);
            feedbackPassword.ClearValue(TextBlock.TextProperty);
            feedbackPassword2.ClearValue(TextBlock.TextProperty);
            buttonContinue.IsEnabled = true;
        }

        internal override void PostShow()
        {
            email.Focus();
        }

		private void ClickContinue(object sender, RoutedEventArgs e)
		{
			emailCache = email.Text.Trim();
			passwordCache = password.Password;
			bool validEmail = emailRegex.IsMatch(emailCache);
			// Passwords need at least eight characters.
			bool validPassword = passwordCache.Length >= 8;
			bool validPassword2 = true;
			bool passwordsMatch = (passwordCache == password2.Password);
			
			feedbackEmail.ClearValue(TextBlock.TextProperty);
			feedbackPassword.ClearValue(TextBlock.TextProperty);
			feedbackPassword2.ClearValue(TextBlock.TextProperty);
			
			if (validEmail && validPassword && validPassword2 && passwordsMatch) {
				// Disabling the button blocks duplicate submissions. It is enabled again by
				// PrepareShow or by an "EMAIL_TAKEN" result.
				buttonContinue.IsEnabled = false;
				Api.Parameters p = new Api.Parameters() {
					{ "action", "registerUser" },
					{ "ruNewsletter", newsletter.IsChecked == true ? "1" : "0" },
					{ "ruEmail", emailCache },
					{ "ruPassword", Styx.Hash( passwordCache ) }
				};
				// Captures the token current at submit time, so a later PrepareShow or ClickCancel
				// still reaches this request.
				bool[] requestCanceled = canceled;
				Api.AsynchApiRequest( p, delegate( XmlDocument doc, bool valid ) {
					RegisterCallback(requestCanceled, doc, valid);
				} );
			}

			// Error feedback is set independently of whether a request was sent, so every failed
			// check shows its own message.
			if (!validEmail) {
				feedbackEmail.SetResourceReference(TextBlock.TextProperty, "LAUNCHER_REGISTER_ERROR_EMAILINVALID_MESSAGE");
			}
			if (!validPassword || !validPassword2) {
				feedbackPassword.SetResourceReference(TextBlock.TextProperty, "LAUNCHER_REGISTER_ERROR_PASSWORDINVALID_MESSAGE");
			}
			if (!passwordsMatch) {
				feedbackPassword2.SetResourceReference(TextBlock.TextProperty, "LAUNCHER_REGISTER_ERROR_PASSWORDMISMATCH_MESSAGE");
			}
		}

		private void RegisterCallback(bool[] isCanceled, XmlDocument doc, bool valid)
		{
			if (isCanceled[0]) {
				return;
			 }

			// A null document is reported as "API_ERROR". A response missing the api or
			// registerUser element causes an exception on the chained indexers and is reported as
			// "API_MALFORMED".
			if (doc == null) {
				RegisterCompleted(isCanceled, "API_ERROR");
				return;
			}
			try {    
				RegisterCompleted(isCanceled, doc["api"]["registerUser"].InnerText);
				return;
			} catch(Exception e) {
				Seltalia.Util.LogSystem.Logging.Error(e, "REGISTER_SIMPLE_FAILED");
				Api.AsynchApiLog("REGISTER_SIMPLE_FAILED", "Exception " + e.ToString());
			}
			RegisterCompleted(isCanceled, "API_MALFORMED");
		}

		internal void RegisterCompleted(bool[] isCanceled, string result)
		{
			switch (result)
			{
				case "OK":
					// Dispatcher.Invoke runs this on the UI thread. Cancellation is checked again
					// there because it may have happened after the check in RegisterCallback, and
					// a null Parent means the control is no longer displayed.
					Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (MyAction)delegate {
						if (isCanceled[0]) {
							return;
						}
						if (this.Parent == null) {
							return;
						}
						// The credentials are stored before the opt-in message, which leads on to
						// LoginInputEx.
						Styx.Login = emailCache;
						Styx.Password = passwordCache;
						AppSimple.Window.ShowGui(new Message("LAUNCHER_REGISTER_INFO_SENTOPTIN_MESSAGE", Message.MessageType.Info, LoginInputEx.Instance, emailCache));
					});
					break;
				case "EMAIL_TAKEN":
					Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (MyAction)delegate {
						if (isCanceled[0]) {
							return;
						}
						if (this.Parent == null) {
							return;
						}
						buttonContinue.IsEnabled = true;
						feedbackEmail.SetResourceReference(TextBlock.TextProperty, "LAUNCHER_REGISTER_ERROR_EMAILTAKEN_MESSAGE");
					});
					break;
				// Every result other than "OK" and "EMAIL_TAKEN", including unknown codes,
				// continues to StartGame.
				case "UNKNOWN":
				case "API_ERROR":
				case "API_MALFORMED":
				default:
					Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (MyAction)delegate {
						if (isCanceled[0]) {
							return;
						}
						if (this.Parent == null) {
							return;
						}
						AppSimple.Window.ShowGui(StartGame.Instance);
					});
					break;
			}
		}

        private void ClickCancel(object sender, RoutedEventArgs e)
        {
            // Flags the current token so a pending response is ignored after leaving the form.
            canceled[0] = true;
            AppSimple.Window.ShowGui(LoginInputEx.Instance);
        }
    }
}
