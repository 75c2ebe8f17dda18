/*
 * Asks for a retail DLC code for one DLC family described by an XML node, reformatting the input
 * into dash-separated groups as it is typed. A valid code adds each of the family's files not yet
 * present to Styx.existingDlc and sets a shared changes flag. Instances form a chain through
 * followupGui; the last one writes the DLC file if anything changed and then either closes the
 * window offline or moves to login.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml;
using Com.Torbevex.Styx;

namespace Com.Torbevex.Styx.Ui.Standard
{
    internal partial class DlcCodeRetail : StyxControl
    {
        private XmlNode dlcFam;
        private DlcCodeRetail followupGui;
        /// <summary>
        /// Static so that an entry added by any screen in the chain is seen by the last screen,
        /// which decides whether to write the file.
        /// </summary>
        private static bool changes;

        public DlcCodeRetail(XmlNode dlcFam, DlcCodeRetail followupGui)
        {
            this.dlcFam = dlcFam;
            this.followupGui = followupGui;
            InitializeComponent();

            // The family's best locale match from its Locs element is passed as the format
            // parameter of the label text.
            var binding = new Binding() { Converter = new StringFormatter(), ConverterParameter = Config.GetBestLocaleMatch(dlcFam["Locs"]), Source = Texts.Get("LAUNCHER_DLCCODERETAIL_LABEL_CODE") };
            this.dlcCodeLabel.SetBinding(TextBlock.TextProperty, binding);
        }

        /// <summary>
        /// Selecting existing text means that returning here, e.g. from the error message, lets the
        /// user type over the old code.
        /// </summary>
        internal override void PrepareShow()
        {
            if (dlcCode.Text.Length > 0)
            {
                dlcCode.SelectAll();
            }
        }

        internal override void PostShow()
        {
            dlcCode.Focus();
        }

        private void dlcCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            int selectionStart = dlcCode.SelectionStart;
            int selectionLength = dlcCode.SelectionLength;
            int oldLength = dlcCode.Text.Length;
            //Format the input string
            var sb = new System.Text.StringBuilder(38);
            int prefixLength = dlcFam.Attributes["keyprefix"].Value.Length;
            // Reads at most 25 input characters past the prefix length, counting dashes and
            // invalid characters typed by the user.
            for (int i = 0, endAt = Math.Min(25 + prefixLength, oldLength); i < endAt; i++)
            {
                char c = Char.ToUpperInvariant(dlcCode.Text[i]);
                bool valid = c >= 'A' && c <= 'Z' || c >= '0' && c <= '9';
                bool dash = c == '-';
                // True when the characters after the prefix length form a multiple of five,
                // including zero; with prefix length 2, "abcdefg" becomes "AB-CDEF-G", and with
                // prefix length 0 "abcd" becomes "-ABCD".
                bool shouldDash = (sb.Length - prefixLength) % 5 == 0;
                // A typed dash survives only at a group boundary, where it takes the place of the
                // inserted dash; elsewhere it is dropped.
                if (dash || valid)
                {
                    if (shouldDash)
                    {
                        sb.Append('-');
                    }
                }
                if (valid)
                {
                    sb.Append(c);
                }
            }
            string newText = sb.ToString();
            // Setting Text raises this handler again on the formatted text; this check ends that
            // nested call once the text stops changing.
            if (newText != dlcCode.Text)
            {
                dlcCode.Text = newText;
            }

            //Try to keep cursor in same spot
            if (sb.Length > oldLength)
            {
                selectionStart += sb.Length - oldLength;
            }
            dlcCode.SelectionStart = selectionStart;
            dlcCode.SelectionLength = selectionLength;
        }

        private void SkipClick(object sender, RoutedEventArgs e)
        {
            ShowFollowupGui();
        }

        private void ShowFollowupGui()
        {
            if (followupGui != null)
            {
                AppSimple.Window.ShowGui(followupGui);
            }
            else
            {
                // existingDlc is appended to verifiedDlc, the file written, and verifiedDlc
                // emptied again, in that order.
                if (changes)
                {
                    Styx.verifiedDlc.AddRange(Styx.existingDlc);
                    Styx.WriteDlcFile();
                    Styx.verifiedDlc.Clear();
                }
                if (!Styx.Online)
                {
                    AppSimple.Window.Close(SimpleReturnCodes.KeyOkOffline);
                }
                else
                {
                    AppSimple.Window.ShowGui(LoginInputEx.Instance);
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The error message continues back to this same screen, so the entered code is kept
            // for correction.
            if (!Styx.ValidateCode(dlcFam, dlcCode.Text, true))
            {
                AppSimple.Window.ShowGui(new Message("LAUNCHER_DLCCODE_ERROR_KEYINVALID_MESSAGE", Message.MessageType.Error, this));
            }
            else
            {
                // File names are matched case-insensitively, so a file already present is left as
                // is and entering a code again adds no duplicate.
                foreach (XmlNode file in dlcFam["Files"].ChildNodes)
                {
                    Styx.Dlc dlc = null;
                    foreach (Styx.Dlc search in Styx.existingDlc)
                    {
                        if (String.Equals(search.Name, file.InnerText, StringComparison.InvariantCultureIgnoreCase))
                        {
                            dlc = search;
                            break;
                        }
                    }
                    if (dlc == null)
                    {
                        changes = true;
                        // Only new files set changes; the entered code is stored with the new
                        // entry.
                        dlc = new Styx.Dlc(file.InnerText, -1, null, "", string.Empty, null, dlcCode.Text);
                        Styx.existingDlc.Add(dlc);
                    }
                }
                ShowFollowupGui();
            }
        }
    }
}
