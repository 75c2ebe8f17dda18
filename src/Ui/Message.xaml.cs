/*
 * Displays one localized text, looked up by resource key, with optional format arguments passed to
 * a StringFormatter binding, in normal or red error style. Its button shows the control given at
 * construction, so callers choose where the user goes next.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Com.Torbevex.Styx;

namespace Com.Torbevex.Styx.Ui
{
    internal partial class Message : StyxControl
    {
        internal enum MessageType { Info, Error }

        private StyxControl continueControl;

        /// <summary>
        /// Forwards an empty argument array, so the converter always gets a non-null parameter.
        /// </summary>
        public Message(string resourceKey, MessageType messageType, StyxControl continueControl) : this(resourceKey, messageType, continueControl, new string[0])
        {
        }

        public Message(string resourceKey, MessageType messageType, StyxControl continueControl, params object[] args)
        {
            this.continueControl = continueControl;
            InitializeComponent();

            // The looked-up string is the binding source and args the converter parameter; an
            // unknown key gives a null source.
            var binding = new Binding() { Converter = new StringFormatter(), ConverterParameter = args, Source = Texts.Get(resourceKey) };
            this.textblock.SetBinding(TextBlock.TextProperty, binding);

            switch (messageType)
            {
                // Only Error changes the look; Info keeps the XAML default colour.
                case MessageType.Error:
                    textblock.Foreground = new SolidColorBrush(Color.FromRgb(255, 48, 48));
                    break;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            AppSimple.Window.ShowGui(continueControl);
        }
    }
}
