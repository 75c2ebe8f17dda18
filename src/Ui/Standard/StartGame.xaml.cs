/*
 * Start screen shown as one lazily created shared instance: Play closes the simple window with the
 * online OK return code, the DLC code button swaps the shown GUI to the DLC code screen, and
 * callers show or hide that button through a write-only property.
 */
using System.Windows;
using System.Windows.Controls;

namespace Com.Torbevex.Styx.Ui.Standard
{
	internal partial class StartGame : StyxControl
	{
		#region Singleton
		private static StartGame _Instance;
		internal static StartGame Instance
		{
			get
			{
				if (_Instance == null)
					_Instance = new StartGame();
				return _Instance;
			}
		}
		private StartGame()
		{
			this.InitializeComponent();
		}
		#endregion
		
		#region Event handlers
		private void ClickPlay (object sender, System.Windows.RoutedEventArgs e)
		{
			AppSimple.Window.Close(SimpleReturnCodes.KeyOkOnline);
		}

		private void ClickDlcCode (object sender, RoutedEventArgs e)
		{
			AppSimple.Window.ShowGui(DlcCode.Instance);
		}
		#endregion

		#region Properties
		internal bool DlcCodeButtonVisibility 
		{ 
			set
			{
				// Collapsed rather than Hidden, so a hidden button also gives up its layout space.
				dlccodeButton.Visibility = (value) ? Visibility.Visible : Visibility.Collapsed;
			}
		}
		#endregion
	}
}
