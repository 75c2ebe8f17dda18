/*
 * Shows the screen that either closes the launcher window with the online-start return code or
 * opens the DLC code entry screen. The window owner can hide or show the DLC button through a
 * write-only property.
 */
using System.Windows;
using System.Windows.Controls;

namespace Com.Torbevex.Styx.Ui.Standard
{
    internal partial class StartGame : StyxControl
    {
        private static StartGame _Instance;
        internal static StartGame Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new StartGame();
                }
                return _Instance;
            }
        }

        private StartGame()
        {
            InitializeComponent();
        }

        private void ClickPlay(object sender, RoutedEventArgs e)
        {
            AppSimple.Window.Close(SimpleReturnCodes.KeyOkOnline);
        }

        private void ClickDlcCode(object sender, RoutedEventArgs e)
        {
            AppSimple.Window.ShowGui(DlcCode.Instance);
        }

        /// <summary>
        /// Write-only. Collapsed, unlike Hidden, also removes the button from the layout.
        /// </summary>
        internal bool DlcCodeButtonVisibility
        {
            set
            {
                dlccodeButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
