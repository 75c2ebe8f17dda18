/*
 * Builds a singleton login view in code, with login and password fields, buttons for lost
 * password, registration and continue, and a skip button in keyless mode. Continue disables its
 * buttons and sends one asynchronous request that combines the play action with an application
 * patch check. The request carries the normalized login, hashed password, key, hashed system setup
 * and two pipe-joined DLC lists. The callback turns transport and parse failures into pseudo
 * result codes, and LoginPlayCompleted switches on the code, doing all UI work through
 * Dispatcher.Invoke. PrepareShow re-enables the buttons, so the view works again when an error
 * message returns to it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml;

using Seltalia.Util.LogSystem;

namespace Com.Torbevex.Styx.Ui.Standard
{
	internal class LoginInputEx : StyxControl
	{
		// singleton
		static LoginInputEx _Instance = null;
		/// <summary>
		/// Created lazily on first access through the private constructor; later accesses reuse the
		/// same instance and its field contents.
		/// </summary>
		internal static LoginInputEx Instance
		{   
			get            
			{                
				if(_Instance == null)                    
					_Instance = new LoginInputEx();                
				return _Instance;            
			}        
		}


		private TextBox login;
		private PasswordBox password;
		private Button buttonPasswordLost;
		private Button buttonRegister;
		private Button buttonOk;
		private Button buttonSkip;
        
		/// <summary>
		/// The Viewbox uses DownOnly, so the 807-wide row shrinks to fit the 50-unit height but is
		/// never enlarged. Auto label columns alternate with two star columns, so the login and
		/// password boxes split the leftover width evenly.
		/// </summary>
		public void InitializeComponent()
		{
			BeginInit();
			
			IsTabStop = false;

			{
				StackPanel keyPanel = new StackPanel();
					
				AddChild(keyPanel);

				{
					Viewbox arch = new Viewbox();
					arch.StretchDirection = StretchDirection.DownOnly;
					arch.Height = 50;
					arch.Width = 807;
					
					keyPanel.Children.Add(arch);

					{
						Grid row = new Grid();
						row.Width = 807;

						ColumnDefinition col = new ColumnDefinition();
						col.Width = GridLength.Auto;
						row.ColumnDefinitions.Add(col);

						col = new ColumnDefinition();
						col.Width = new GridLength(1, GridUnitType.Star);
						row.ColumnDefinitions.Add(col);

						col = new ColumnDefinition();
						col.Width = GridLength.Auto;
						row.ColumnDefinitions.Add(col);

						col = new ColumnDefinition();
						col.Width = new GridLength(1, GridUnitType.Star);
						row.ColumnDefinitions.Add(col);

						arch.Child = row;

						login = new TextBox();
						Grid.SetColumn(login, 1);

						Label label = new Label();
                        label.HorizontalAlignment = HorizontalAlignment.Right;
                        label.VerticalAlignment = VerticalAlignment.Center;
                        label.Target = login;
						label.Content = Texts.Get("LAUNCHER_LOGIN_LABEL_LOGIN");
						Grid.SetColumn(label, 0);

						row.Children.Add(label);
						row.Children.Add(login);

						password = new PasswordBox();
						Grid.SetColumn(password, 3);

						label = new Label();
						label.HorizontalAlignment = HorizontalAlignment.Right;
						label.VerticalAlignment = VerticalAlignment.Center;
						label.Target = password;
						label.Content = Texts.Get("LAUNCHER_LOGIN_LABEL_PASSWORD");
						Grid.SetColumn(label, 2);

						row.Children.Add(label);
						row.Children.Add(password);

						StackPanel panel = new StackPanel();
						panel.Orientation = Orientation.Horizontal;
						panel.HorizontalAlignment = HorizontalAlignment.Right;
						
						keyPanel.Children.Add(panel);
						
						buttonPasswordLost = new Button();
						buttonPasswordLost.Click += ClickPasswordLost;
						buttonPasswordLost.Content = Texts.Get("LAUNCHER_LOGIN_BUTTON_PASSWORDLOST");

						panel.Children.Add(buttonPasswordLost);

						buttonRegister = new Button();
						buttonRegister.Click += ClickRegister;
						buttonRegister.Content = Texts.Get("LAUNCHER_LOGIN_BUTTON_REGISTER");

						panel.Children.Add(buttonRegister);

						buttonOk = new Button();
						buttonOk.Click += ClickContinue;
						buttonOk.IsDefault = true;
						buttonOk.Content = Texts.Get("LAUNCHER_BUTTON_CONTINUE");                        

						panel.Children.Add(buttonOk);

						if (Config.Keyless)
						{
							buttonSkip = new Button();
							buttonSkip.Click += ClickSkip;
							buttonSkip.IsCancel = true;
							buttonSkip.Content = Texts.Get("LAUNCHER_BUTTON_SKIP");

							panel.Children.Add(buttonSkip);
						}
					}
				}
			}

			EndInit();
		}

		private LoginInputEx()
		{
			InitializeComponent();            
		}

		/// <summary>
		/// Only empty fields are filled from the stored credentials, so text typed before leaving
		/// the view survives; the buttons disabled by ClickContinue are re-enabled here.
		/// </summary>
		internal override void PrepareShow()
		{            
			if (String.IsNullOrEmpty(login.Text))
                login.Text = Styx.Login;
			if (String.IsNullOrEmpty(password.Password))
				password.Password = Styx.Password;

			buttonOk.IsEnabled = true;
			buttonRegister.IsEnabled = true;
		}

		internal override void PostShow()
		{
			if(String.IsNullOrEmpty(login.Text))
				login.Focus();
			else
			{
				// With a login present the focus goes to the password, and any existing password
				// is selected so typing replaces it.
				if (password.Password.Length > 0)
					password.SelectAll();

				password.Focus();
			}
		}     

		private void ClickContinue(object sender, RoutedEventArgs e)
		{
			// Disabled so no second request is sent while one is pending; PrepareShow re-enables
			// them.
			buttonOk.IsEnabled = false;
			buttonRegister.IsEnabled = false;

			// The same string names the requested action and the response element read in
			// LoginPlayCallback, so both must stay in step.
			string playAction = global::Styx.Styx.SessionKeyRequested ? "playSession" : "playSimple";

			StringBuilder sb = new StringBuilder();
			string deactivatedList = null;
			string activeList = string.Empty;
			// Entries with a Code free of '|' are collected in a dictionary used as a set, so a
			// duplicate code is sent once; entries with no Code and a name free of '|' go to the
			// active list. For names A and B with no code plus two entries coded X, activeList is
			// "A|B" and deactivatedList is "X".
			if(Styx.existingDlc != null)
			{
				Dictionary<string, object> deactiv = null;
				foreach(Styx.Dlc dlc in Styx.existingDlc)
				{
					if(dlc.Code != null && !dlc.Code.Contains("|"))
					{
						if(deactiv == null)
							deactiv = new Dictionary<string, object>();
						deactiv[dlc.Code] = null;
					}

					if(!dlc.Name.Contains("|") && dlc.Code == null)
					{
						if(sb.Length > 0)
							sb.Append('|');
						sb.Append(dlc.Name);
					}
				}

				activeList = sb.ToString();
				// Clears the builder so it can be reused for the second list.
				sb.Length = 0;

				if(deactiv != null)
				{
					foreach(string dlc in deactiv.Keys)
						sb.Append(dlc).Append('|');
					// deactiv exists only after at least one key was added, so there is always one
					// trailing '|' to drop. Without coded entries deactivatedList stays null while
					// activeList is an empty string.
					--sb.Length;
					deactivatedList = sb.ToString();
				}
			}
            
			Api.Parameters p = new Api.Parameters();
            p.Add("action", playAction + "|appPatch");
			// Normalized exactly as it is stored after a successful login.
			p.Add("psLogin", login.Text.Trim().ToLower());
			p.Add("psPassword", Styx.Hash(password.Password));
			p.Add("psKey", Styx.Key ?? string.Empty);
			p.Add("psSetupHash", Util.Md5(SystemSetup.GetSystemSetup() ?? string.Empty));
			p.Add("psDlc", activeList);
			p.Add("psMachineId", Config.MachineId);
			p.Add("psDlcNewExplicit", deactivatedList);

			Api.AsynchApiRequest(p, delegate(XmlDocument doc, bool valid){
				LoginPlayCallback(doc, valid, playAction);
			});            
		}

		private void LoginPlayCallback(XmlDocument doc, bool valid, string playAction)
		{
			// A bad signature closes the whole window with a return code, switched to the UI
			// thread.
			if(!valid)
			{
				Dispatcher.Invoke(DispatcherPriority.Normal, (MyAction)delegate{ AppSimple.Window.Close(SimpleReturnCodes.InvalidApiSignature); });
				return;
			}

			if(doc == null)
			{
				LoginPlayCompleted("API_ERROR", null, null);
				return;
			}

			try
			{
				// A missing element makes the indexer return null and the member access throw,
				// which is reported as API_MALFORMED.
				LoginPlayCompleted(doc["api"][playAction].InnerText, doc["api"][playAction].Attributes, doc["api"]);
			}
			catch(Exception ex)
			{
				string tag = playAction == "playSimple" ? "PLAY_SIMPLE_FAILED" : "PLAY_SESSION_FAILED";
				Logging.Error(ex, tag);
				Api.AsynchApiLog(tag, "Exception " + ex.ToString());
				LoginPlayCompleted("API_MALFORMED", null, null);
			}
		}

		private void LoginPlayCompleted(string result, XmlAttributeCollection attributes, XmlElement apiNode)
		{
			switch(result)
			{
				case "OK":
					Dispatcher.Invoke(DispatcherPriority.Normal, (MyAction)delegate{
						Styx.Login = login.Text.Trim().ToLower();
						Styx.Password = password.Password;
						// A userSetup value of "1" sends the raw system setup in a second request
						// whose reply is ignored.
						if(attributes["userSetup"] != null && attributes["userSetup"].Value == "1")
						{
							Api.Parameters p = new Api.Parameters();
							p.Add("action", "userSetup");
							p.Add("usLogin", login.Text.Trim().ToLower());
							p.Add("usPassword", Styx.Hash(password.Password));
							p.Add("usSetup", SystemSetup.GetSystemSetup() ?? string.Empty);


							Api.AsynchApiRequest(p, delegate(XmlDocument doc, bool valid){
							});
						}
						
						// The DLC file is rewritten only when SetupUserDlc reports a change.
						bool changed = Styx.SetupUserDlc(apiNode.GetElementsByTagName("dlc"));
						if(changed)
							Styx.WriteDlcFile();
						
						if(attributes["sessionsecret"] != null)
							global::Styx.Styx.SessionKey = attributes["sessionsecret"].Value;
						
						if(attributes["email"] != null)
							global::Styx.Styx.UserEmail = attributes["email"].Value;
						
						if(attributes["userid"] != null)
							global::Styx.Styx.UserId = attributes["userid"].Value;
						
						if(attributes["dlcCode"] != null && attributes["dlcCode"].Value == "1")
							StartGame.Instance.DlcCodeButtonVisibility = true;

                        // OK picks the next page from the DLC state, and OUTDATED opens the
                        // updater with the url and size attributes. Any other value falls through
                        // to an error message that leads on to StartGame.
                        switch(apiNode["appPatch"].InnerText)
                        {
                            case "OK":
                                if(Styx.HasDiscardedRetailDlc)
                                    AppSimple.Window.ShowGui(DlcCode.Instance);
				                else if(Styx.RequiresDlcDownload)
                                    AppSimple.Window.ShowGui(new DlcPage());
                                else
                                    AppSimple.Window.ShowGui(StartGame.Instance);
                                return;

                            case "OUTDATED":
                                AppSimple.Window.ShowGui(new UpdateApp(apiNode["appPatch"].Attributes["url"].Value, apiNode["appPatch"].Attributes["size"].Value));
                                return;
                        }
                        
						AppSimple.Window.ShowGui(new Message("LAUNCHER_APPPATCH_ERROR_MESSAGE", Message.MessageType.Error, StartGame.Instance, apiNode["appPatch"].InnerText));
					});
					return;

				// The three key errors keep the credentials and move the rejected key into the key
				// input view. Styx.Key is cleared so the rejected key is not sent again, and the
				// message returns to key input.
				case "KEY_TAKEN":
					Dispatcher.Invoke(DispatcherPriority.Normal, (MyAction)delegate{
						Styx.Login = login.Text.Trim().ToLower();
						Styx.Password = password.Password;
						KeyInputEx.SetKeyText(Styx.Key);
						Styx.Key = null;
						
						AppSimple.Window.ShowGui(new Message("LAUNCHER_LOGIN_ERROR_KEYTAKEN_MESSAGE", Message.MessageType.Error, KeyInputEx.Instance));
					});
					return;

				case "NO_VALID_KEY":
					Dispatcher.Invoke(DispatcherPriority.Normal, (MyAction)delegate{
						Styx.Login = login.Text.Trim().ToLower();
						Styx.Password = password.Password;
						KeyInputEx.SetKeyText(Styx.Key);
						Styx.Key = null;
						
						AppSimple.Window.ShowGui(new Message("LAUNCHER_LOGIN_ERROR_KEY_MESSAGE", Message.MessageType.Error, KeyInputEx.Instance));
					});
					return;

				case "KEY_EXPIRED":
					Dispatcher.Invoke(DispatcherPriority.Normal, (MyAction)delegate{
						Styx.Login = login.Text.Trim().ToLower();
						Styx.Password = password.Password;
						KeyInputEx.SetKeyText(Styx.Key);
						Styx.Key = null;
						
						AppSimple.Window.ShowGui(new Message("LAUNCHER_LOGIN_ERROR_KEYEXPIRED_MESSAGE", Message.MessageType.Error, KeyInputEx.Instance));
					});
					return;

				// Login errors return to this view with the typed text kept.
				case "INVALID_LOGIN_DATA":
					Dispatcher.Invoke(DispatcherPriority.Normal, (MyAction)delegate{
						AppSimple.Window.ShowGui(new Message("LAUNCHER_LOGIN_ERROR_LOGINDATA_MESSAGE", Message.MessageType.Error, Instance));
					});
					return;

				case "USER_INACTIVE":
					Dispatcher.Invoke(DispatcherPriority.Normal, (MyAction)delegate{
						AppSimple.Window.ShowGui(new Message("LAUNCHER_LOGIN_ERROR_INACTIVE_MESSAGE", Message.MessageType.Error, Instance));
					});
					return;

				case "USER_NOT_OPTED_IN":
					Dispatcher.Invoke(DispatcherPriority.Normal, (MyAction)delegate{
						AppSimple.Window.ShowGui(new ErrorNotOptedIn(attributes["email"].Value));
					});
					return;
			}

			// API_ERROR, API_MALFORMED and every unrecognized code continue to StartGame.
			Dispatcher.Invoke(DispatcherPriority.Normal, (MyAction)delegate{
				AppSimple.Window.ShowGui(StartGame.Instance);
			});
		}

		private void ClickSkip(object sender, RoutedEventArgs e)
		{
			AppSimple.Window.ShowGui(StartGame.Instance);
		}

		private void ClickPasswordLost(object sender, RoutedEventArgs e)
		{                        
			// The login is passed on as the reset address only when it contains '@'.
			if(login.Text.Contains("@"))
				PasswordLost.Instance.SetEmail(login.Text);

			AppSimple.Window.ShowGui(PasswordLost.Instance);
		}

		private void ClickRegister(object sender, RoutedEventArgs e)
		{
			AppSimple.Window.ShowGui(Registration.Instance);
		}
	}
}
