/*
 * Builds a login panel with a user field, a password field and three buttons, and runs the
 * combined login and app-patch request against the API. Continue disables two buttons and sends
 * the normalized login, hashed password, key, setup hash, machine id and a pipe-joined DLC list in
 * one request. The callback pulls a result code out of the reply, and LoginPlayCompleted then
 * picks the next screen on the UI thread. PrepareShow runs before each showing to refill blank
 * fields from the shared Styx values and to re-enable the buttons that Continue disabled.
 */
namespace Com.Torbevex.Styx.Ui.Standard
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Xml;
    using Com.Torbevex.Styx.Ui;
    using System;
    using System.Text;
    using Com.Torbevex.Styx;
    using Seltalia.Util.LogSystem;

    /// <summary>
    /// The constructor is private and Instance creates the object on first use, so one panel and
    /// its input fields live on and keep what the user typed between showings.
    /// </summary>
    internal class LoginInputEx : StyxControl
    {
        private static LoginInputEx _Instance;

        private TextBox login;

        private PasswordBox password;

        private Button buttonPasswordLost;

        private Button buttonRegister;

        private Button buttonOk;

        internal static LoginInputEx Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new LoginInputEx();
                }

                return _Instance;
            }
        }

        /// <summary>
        /// The panel is a vertical stack holding a viewbox and then a right-aligned row of buttons.
        /// The viewbox only shrinks, never enlarges, an 807-wide grid to fit a height of 50. Grid
        /// columns 0 and 2 are auto-sized labels, and columns 1 and 3 split the leftover width
        /// equally for the inputs. Each label's Target sends its access key's focus to the matching
        /// input, and IsDefault on the continue button makes Enter trigger ClickContinue.
        /// </summary>
        public void InitializeComponent()
        {
            this.BeginInit();
            this.IsTabStop = false;
            var container = new StackPanel();
            this.AddChild(container);
            var viewBox = new Viewbox
            {
                StretchDirection = StretchDirection.DownOnly,
                Height = 50,
                Width = 807
            };
            container.Children.Add(viewBox);
            var grid = new Grid
            {
                Width = 807
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            viewBox.Child = grid;
            this.login = new TextBox();
            Grid.SetColumn(login, 1);
            var label = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Right, 
                VerticalAlignment = VerticalAlignment.Center,
                Target = login, 
                Content = Texts.Get("LAUNCHER_LOGIN_LABEL_LOGIN")
            };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);
            grid.Children.Add(login);
            this.password = new PasswordBox();
            Grid.SetColumn(password, 3);
            label = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Target = password,
                Content = Texts.Get("LAUNCHER_LOGIN_LABEL_PASSWORD")
            };
            Grid.SetColumn(label, 2);
            grid.Children.Add(label);
            grid.Children.Add(password);
            var buttons = new StackPanel();
            buttons.Orientation = Orientation.Horizontal;
            buttons.HorizontalAlignment = HorizontalAlignment.Right;
            container.Children.Add(buttons);
            this.buttonPasswordLost = new Button();
            this.buttonPasswordLost.Click += this.ClickPasswordLost;
            this.buttonPasswordLost.Content = Texts.Get("LAUNCHER_LOGIN_BUTTON_PASSWORDLOST");
            buttons.Children.Add(this.buttonPasswordLost);
            this.buttonRegister = new Button();
            this.buttonRegister.Click += this.ClickRegister;
            this.buttonRegister.Content = Texts.Get("LAUNCHER_LOGIN_BUTTON_REGISTER");
            buttons.Children.Add(this.buttonRegister);
            this.buttonOk = new Button();
            this.buttonOk.Click += this.ClickContinue;
            this.buttonOk.IsDefault = true;
            this.buttonOk.Content = Texts.Get("LAUNCHER_BUTTON_CONTINUE");
            buttons.Children.Add(this.buttonOk);
            this.EndInit();
        }

        private LoginInputEx()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Only blank fields are refilled, so text the user has already typed is kept. Re-enabling
        /// the buttons undoes the disabling in ClickContinue when the panel is shown again after a
        /// failed login.
        /// </summary>
        internal override void PrepareShow()
        {
            if (string.IsNullOrEmpty(this.login.Text))
            {
                this.login.Text = Styx.Login;
            }

            if (string.IsNullOrEmpty(this.password.Password))
            {
                this.password.Password = Styx.Password;
            }

            this.buttonOk.IsEnabled = true;
            this.buttonRegister.IsEnabled = true;
        }

        /// <summary>
        /// Focus goes to the login field when it is empty; otherwise it goes to the password field.
        /// </summary>
        internal override void PostShow()
        {
            if (string.IsNullOrEmpty(this.login.Text))
            {
                this.login.Focus();
            }
            else
            {
                // A stored password is selected so that the user's typing replaces it.
                if (this.password.Password.Length > 0)
                {
                    this.password.SelectAll();
                }

                this.password.Focus();
            }
        }

        private void ClickContinue(object sender, RoutedEventArgs e)
        {
            // Disabling these buttons stops a second request while one is pending; they stay off
            // until PrepareShow runs again.
            this.buttonOk.IsEnabled = false;
            this.buttonRegister.IsEnabled = false;
            // The chosen action also names the reply element the callback reads, so it is captured
            // in the lambda below.
            var playAction = global::Styx.Styx.SessionKeyRequested ? "playSession" : "playSimple";
            var dlcs = new StringBuilder();
            if (Styx.existingDlc != null)
            {
                foreach (var dlc in Styx.existingDlc)
                {
                    // Names that contain '|' are skipped because '|' separates the entries; for
                    // example "a", "b|c", "d" give "a|d".
                    if (!dlc.Name.Contains("|"))
                    {
                        if (dlcs.Length > 0)
                        {
                            dlcs.Append('|');
                        }

                        dlcs.Append(dlc.Name);
                    }
                }
            }

            var parameters = new Api.Parameters();
            // For example "playSimple|appPatch" asks for both checks in one request, and the reply
            // then holds a playSimple element and an appPatch element under api.
            parameters.Add("action", playAction + "|appPatch");
            // This trim-and-lowercase matches the value stored in Styx.Login after a successful
            // reply.
            parameters.Add("psLogin", this.login.Text.Trim().ToLower());
            parameters.Add("psPassword", Styx.Hash(this.password.Password));
            parameters.Add("psKey", Styx.Key);
            // A null setup becomes the empty string before hashing, so Md5 always receives a
            // string.
            parameters.Add("psSetupHash", Util.Md5(SystemSetup.GetSystemSetup() ?? string.Empty));
            parameters.Add("psDlc", dlcs.ToString());
            parameters.Add("psMachineId", Config.MachineId);
            Api.AsynchApiRequest(
                parameters,
                (doc, valid) => this.LoginPlayCallback(doc, valid, playAction));
            return;
        }

        private void LoginPlayCallback(XmlDocument doc, bool valid, string playAction)
        {
            // An invalid signature closes the whole window with InvalidApiSignature on the UI
            // thread instead of showing a message.
            if (!valid)
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new MyAction(() => AppSimple.Window.Close(SimpleReturnCodes.InvalidApiSignature)));
                return;
            }

            // A valid but empty reply is treated as API_ERROR, which ends in the default branch.
            if (doc == null)
            {
                this.LoginPlayCompleted("API_ERROR", null, null);
                return;
            }

            try
            {
                // If the api element or the action element is missing, the indexer yields null and
                // this line throws. The catch logs the error locally and to the API, then reports
                // API_MALFORMED.
                this.LoginPlayCompleted(doc["api"][playAction].InnerText, doc["api"][playAction].Attributes, doc["api"]);
            }
            catch (Exception ex)
            {
                string errorCode = playAction == "playSimple" ? "PLAY_SIMPLE_FAILED" : "PLAY_SESSION_FAILED";
                Logging.Error(ex, errorCode);
                Api.AsynchApiLog(errorCode, new string[] { "Exception " + ex.ToString() });
                this.LoginPlayCompleted("API_MALFORMED", null, null);
            }
        }

        /// <summary>
        /// UI work in every branch goes through Dispatcher.Invoke because this may run off the UI
        /// thread. Key errors lead to KeyInputEx, bad login data or an inactive user lead back to
        /// this panel, and every other code leads to StartGame.
        /// </summary>
        private void LoginPlayCompleted(string result, XmlAttributeCollection attributes, XmlElement apiNode)
        {
            switch (result)
            {
                case Api.OK:
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new MyAction(
                        () =>
                        {
                            // Credentials are saved only on OK and on the three key errors, so
                            // other failed replies leave the stored ones unchanged.
                            Styx.Login = this.login.Text.Trim().ToLower();
                            Styx.Password = this.password.Password;

                            // When userSetup is "1", the raw setup string is sent in a separate
                            // request whose reply is ignored by an empty callback.
                            if (attributes["userSetup"] != null && attributes["userSetup"].Value == "1")
                            {
                                var parameters = new Api.Parameters() {
                                    { "action", "userSetup" },
                                    { "usLogin", this.login.Text.Trim().ToLower() },
                                    { "usPassword", Styx.Hash(this.password.Password) },
                                    { "usSetup", SystemSetup.GetSystemSetup() ?? string.Empty } 
                                };

                                Api.AsynchApiRequest(
                                    parameters, 
                                    (doc, valid) => { });
                            }
                            
                            // The user's DLC list is recorded before the patch check, so it is set
                            // even when an update or error screen follows.
                            Styx.SetupUserDlc(apiNode.GetElementsByTagName(Styx.SZ_dlc));
                            
                            // OUTDATED opens the update screen with the reply's url and size, and
                            // any code other than OK shows an error leading to StartGame. Both
                            // paths return here, so the session secret, email, user id and dlcCode
                            // below are then not applied.
                            switch (apiNode["appPatch"].InnerText)
                            {
                                case Api.OK:
                                    break;

                                case Api.OUTDATED:
                                    AppSimple.Window.ShowGui(new UpdateApp(apiNode["appPatch"].Attributes["url"].Value, apiNode["appPatch"].Attributes["size"].Value));
                                    return;

                                case Api.INVALID_REQUEST:
                                case Api.DATABASE_ERROR:
                                default:
                                    AppSimple.Window.ShowGui(new Message(Texts.Get("LAUNCHER_APPPATCH_ERROR_MESSAGE"), Message.MessageType.Error, StartGame.Instance, apiNode["appPatch"].InnerText));
                                    return;
                            }

                            // Each of these attributes is optional, and an absent one leaves the
                            // earlier value untouched.
                            if (attributes["sessionsecret"] != null)
                            {
                                global::Styx.Styx.SessionKey = attributes["sessionsecret"].Value;
                            }

                            if (attributes["email"] != null)
                            {
                                global::Styx.Styx.UserEmail = attributes["email"].Value;
                            }

                            if (attributes["userid"] != null)
                            {
                                global::Styx.Styx.UserId = attributes["userid"].Value;
                            }

                            // This only ever turns the DLC code button on; no branch here turns it
                            // off.
                            if (attributes["dlcCode"] != null && attributes["dlcCode"].Value == "1")
                            {
                                StartGame.Instance.DlcCodeButtonVisibility = true;
                            }
                            
                            // When DLC downloads are needed, the DLC page is shown instead of
                            // StartGame.
                            if (Styx.RequiresDlcDownload)
                            {
                                AppSimple.Window.ShowGui(new DlcPage());
                                return;
                            }
                            else
                            {
                                AppSimple.Window.ShowGui(StartGame.Instance);
                            }
                        }));

                    break;
                case Api.KEY_TAKEN:
                    this.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Normal,
                        new MyAction(() =>
                        {
                            Styx.Login = this.login.Text.Trim().ToLower();
                            Styx.Password = this.password.Password;
                            // The rejected key is moved into the key input's text and cleared from
                            // Styx.Key, and the message then leads to that input so the user can
                            // enter a new key.
                            KeyInputEx.SetKeyText(Styx.Key);
                            Styx.Key = null;
                            AppSimple.Window.ShowGui(new Message(
                                    Texts.Get("LAUNCHER_LOGIN_ERROR_KEYTAKEN_MESSAGE"),
                                    Message.MessageType.Error,
                                    KeyInputEx.Instance));
                        }));
                    break;
                case Api.NO_VALID_KEY:
                    this.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Normal,
                        new MyAction(() =>
                        {
                            Styx.Login = this.login.Text.Trim().ToLower();
                            Styx.Password = this.password.Password;
                            // This handles a key that is not valid the same way as a taken key;
                            // only the message differs.
                            KeyInputEx.SetKeyText(Styx.Key);
                            Styx.Key = null;
                            AppSimple.Window.ShowGui(new Message(Texts.Get("LAUNCHER_LOGIN_ERROR_KEY_MESSAGE"), Message.MessageType.Error, KeyInputEx.Instance));
                        }));
                    break;
                case Api.KEY_EXPIRED:
                    this.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Normal,
                        new MyAction(() =>
                        {
                            Styx.Login = this.login.Text.Trim().ToLower();
                            Styx.Password = this.password.Password;
                            // This handles an expired key the same way as a taken key; only the
                            // message differs.
                            KeyInputEx.SetKeyText(Styx.Key);
                            Styx.Key = null;
                            AppSimple.Window.ShowGui(new Message(Texts.Get("LAUNCHER_LOGIN_ERROR_KEYEXPIRED_MESSAGE"), Message.MessageType.Error, KeyInputEx.Instance));
                        }));
                    break;
                case Api.INVALID_LOGIN_DATA:
                    this.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Normal,
                        new MyAction(() =>
                            {
                                // The message leads back to this panel, where PrepareShow
                                // re-enables the buttons.
                                AppSimple.Window.ShowGui(new Message(Texts.Get("LAUNCHER_LOGIN_ERROR_LOGINDATA_MESSAGE"), Message.MessageType.Error, Instance));
                            }));

                    break;
                case Api.USER_INACTIVE:
                    this.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Normal,
                        new MyAction(() =>
                            {
                                AppSimple.Window.ShowGui(new Message(Texts.Get("LAUNCHER_LOGIN_ERROR_INACTIVE_MESSAGE"), Message.MessageType.Error, Instance));
                            }));

                    break;

                case Api.USER_NOT_OPTED_IN:
                    this.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Normal,
                        new MyAction(() =>
                        {
                            // This branch reads the email attribute of the play element.
                            AppSimple.Window.ShowGui(new ErrorNotOptedIn(attributes["email"].Value));
                        }));

                    break;

                // The remaining codes, including the local API_MALFORMED and API_ERROR, go
                // straight to StartGame with no message.
                case Api.CONSISTENCY_ERROR:
                case Api.INVALID_USER_STATUS:
                case Api.INVALID_REQUEST:
                case Api.API_MALFORMED:
                case Api.API_ERROR:
                default:
                    this.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Normal, 
                        new MyAction(() =>
                            {
                                AppSimple.Window.ShowGui(StartGame.Instance);
                            }));
                    
                    break;
            }
        }

        private void ClickPasswordLost(object sender, RoutedEventArgs e)
        {
            // A login that contains '@' is treated as an email and prefilled on the password-reset
            // screen; otherwise SetEmail is not called.
            if (this.login.Text.Contains("@"))
            {
                PasswordLost.Instance.SetEmail(this.login.Text);
            }

            AppSimple.Window.ShowGui(PasswordLost.Instance);
        }

        private void ClickRegister(object sender, RoutedEventArgs e)
        {
            AppSimple.Window.ShowGui(Registration.Instance);
        }
    }
}
