using System.Windows;
using System.Windows.Threading;
using Com.Torbevex.Styx.Ui;

namespace Com.Torbevex.Styx
{
    /// <summary>
    /// The launcher's one window: shows one screen at a time and keeps the code that the launch
    /// returns to the game.
    /// </summary>
    internal class MainWindow : Window
    {
        internal SimpleReturnCodes Result { get; private set; }

        internal MainWindow()
        {
            Title = Config.LauncherName;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        internal void ShowGui(StyxControl control)
        {
            control.PrepareShow();
            Content = control;
            // Runs once the control is laid out in the window, so it can take the focus.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (MyAction)control.PostShow);
        }

        internal void Close(SimpleReturnCodes result)
        {
            Result = result;
            Close();
        }
    }
}
