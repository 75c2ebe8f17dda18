using System.Windows;

namespace Com.Torbevex.Styx.Ui.Standard
{
    /// <summary>
    /// The product key screen, shown while no valid key is stored.
    /// </summary>
    internal partial class KeyInputEx : StyxControl
    {
        private static KeyInputEx _Instance;
        internal static KeyInputEx Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new KeyInputEx();
                }
                return _Instance;
            }
        }

        private KeyInputEx()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Puts a refused key back into the box, for the player to correct.
        /// </summary>
        internal static void SetKeyText(string text)
        {
            Instance.key.Text = text;
        }

        internal override void PrepareShow()
        {
            key.SelectAll();
        }

        internal override void PostShow()
        {
            key.Focus();
        }

        private void ClickContinue(object sender, RoutedEventArgs e)
        {
            string text = key.Text.Trim();
            if (!Styx.ValidateKey(text, true))
            {
                AppSimple.Window.ShowGui(new Message("LAUNCHER_CDKEY_ERROR_MESSAGE", Message.MessageType.Error, this));
                return;
            }
            Styx.Key = text;
            // The step that the start takes with a stored key.
            if (Styx.retailDlcFamsWithoutCode.Count > 0)
            {
                AppSimple.Window.ShowGui(Styx.GetDlcCodeRetailGuiChain());
            }
            else if (!Styx.Online)
            {
                AppSimple.Window.Close(SimpleReturnCodes.KeyOkOffline);
            }
            else
            {
                AppSimple.Window.ShowGui(LoginInputEx.Instance);
            }
        }
    }
}
