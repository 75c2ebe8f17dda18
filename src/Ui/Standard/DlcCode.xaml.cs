/*
 * Lets the logged-in player redeem a DLC code: Continue sends login, password hash and the trimmed
 * code, and the reply is applied on the UI thread to the user's DLC list and the next page. A
 * one-element array is shared with each pending request as a cancel flag; PrepareShow and Cancel
 * set it so late replies are dropped.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using Seltalia.Util.LogSystem;

namespace Com.Torbevex.Styx.Ui.Standard
{
    /// <summary>
    /// Sends a DLC code to the publisher for the logged-in player.
    /// </summary>
    internal partial class DlcCode : StyxControl
    {
        private static DlcCode _Instance;
        /// <summary>
        /// Created on first access and reused for every showing, which is why PrepareShow resets
        /// its state.
        /// </summary>
        internal static DlcCode Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new DlcCode();
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Shared by reference with the pending request, as in PasswordLost, so a cancel reaches
        /// its reply.
        /// </summary>
        private bool[] canceled = new bool[1];

        private DlcCode()
        {
            InitializeComponent();
        }

        internal override void PrepareShow()
        {
            buttonOk.IsEnabled = true;
            if (dlcCode.Text.Length > 0)
            {
                dlcCode.SelectAll();
            }
            // Cancels any request left from the previous showing, then gives new requests a fresh
            // flag: if the page is shown again before a reply arrives, the old callback sees true
            // and stops.
            canceled[0] = true;
            canceled = new bool[1];
        }

        internal override void PostShow()
        {
            dlcCode.Focus();
        }

        private void ClickContinue(object sender, RoutedEventArgs e)
        {
            // Stays disabled until PrepareShow, so one showing sends the code at most once.
            buttonOk.IsEnabled = false;

            var p = new Api.Parameters();
            p.Add("action", "dlcCode");
            p.Add("dcLogin", Styx.Login);
            // A null password is hashed as an empty string.
            p.Add("dcPassword", Styx.Hash(Styx.Password ?? string.Empty));
            p.Add("dcCode", dlcCode.Text.Trim());

            // Captures the current array rather than the field, so PrepareShow replacing the field
            // cannot un-cancel this request.
            bool[] requestCanceled = canceled;
            Api.AsynchApiRequest(p, delegate(XmlDocument doc, bool valid) {
                DlcCodeCallback(requestCanceled, doc, valid);
            });
        }

        private void ClickCancel(object sender, RoutedEventArgs e)
        {
            canceled[0] = true;
            AppSimple.Window.ShowGui(StartGame.Instance);
        }

        private void DlcCodeCallback(bool[] isCanceled, XmlDocument doc, bool valid)
        {
            // Checked before parsing on the reply thread, and again on the UI thread because a
            // cancel can happen in between.
            if (isCanceled[0])
            {
                return;
            }
            string result = "API_ERROR";
            XmlNodeList dlcs = null;
            if (valid && doc != null)
            {
                try
                {
                    result = doc["api"]["dlcCode"].InnerText;
                    dlcs = doc["api"].GetElementsByTagName("dlc");
                }
                catch (Exception ex)
                {
                    Logging.Error(ex, "DLCCODE_FAILED");
                    Api.AsynchApiLog("DLCCODE_FAILED", "Exception " + ex);
                    result = "API_MALFORMED";
                }
            }
            Dispatcher.Invoke(DispatcherPriority.Normal, (MyAction)delegate {
                // A null Parent means the control is no longer on screen.
                if (isCanceled[0] || this.Parent == null)
                {
                    return;
                }
                if (!valid)
                {
                    // A reply that failed the token or apiver check closes the launcher with
                    // InvalidApiSignature.
                    AppSimple.Window.Close(SimpleReturnCodes.InvalidApiSignature);
                    return;
                }
                switch (result)
                {
                    case "OK":
                        // The DLC file is written only when SetupUserDlc reports true.
                        if (Styx.SetupUserDlc(dlcs))
                        {
                            Styx.WriteDlcFile();
                        }
                        AppSimple.Window.ShowGui(Styx.RequiresDlcDownload ? (StyxControl)new DlcPage() : StartGame.Instance);
                        break;

                    // No reply or a malformed one goes to the start page.
                    case "API_ERROR":
                    case "API_MALFORMED":
                        AppSimple.Window.ShowGui(StartGame.Instance);
                        break;

                    // Any other word is the server's refusal of the code.
                    default:
                        AppSimple.Window.ShowGui(new Message("LAUNCHER_DLCCODE_ERROR_KEYINVALID_MESSAGE", Message.MessageType.Error, this));
                        break;
                }
            });
        }
    }
}
