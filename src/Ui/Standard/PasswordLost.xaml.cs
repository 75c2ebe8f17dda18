/*
 * Singleton view that asks the API to send a password reset for the entered email and routes the
 * reply to an info message, an error message or StartGame. Each request captures the current
 * one-element cancel token. ClickCancel marks it, and PrepareShow marks it and replaces it, so a
 * reply to an earlier request is dropped while a new request gets a fresh token. Replies are
 * checked against the token before and inside Dispatcher.Invoke and are also dropped once the
 * control has no Parent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml;

using Seltalia.Util.LogSystem;

namespace Com.Torbevex.Styx.Ui.Standard
{
	internal partial class PasswordLost : StyxControl
	{
		// singleton
		static PasswordLost _Instance = null;
		internal static PasswordLost Instance
		{   
			get            
			{                
				if(_Instance == null)                    
					_Instance = new PasswordLost();                
				return _Instance;            
			}        
		}

		/// <summary>
		/// An array instead of a bool, so delegates share the reference and see a later write to
		/// element 0.
		/// </summary>
		bool[] canceled = new bool[1];

		private PasswordLost()
		{
			InitializeComponent();            
		}

		internal void SetEmail(string loginEmail)
		{
			email.Text = loginEmail;
		}

		internal override void PrepareShow()
		{            
			buttonOk.IsEnabled = true;
			if(email.Text.Length > 0)
				email.SelectAll();

			// Ends every pending request before the view is reused; the fresh array keeps new
			// requests separate from them.
			canceled[0] = true;
			// create a new instance in the off-chance that we hit some raceconditions. they will be inconsistent but each will be done well.
			canceled = new bool[1];
		}

		internal override void PostShow()
		{
			email.Focus();
		}        

		private void ClickContinue(object sender, RoutedEventArgs e)
		{
			buttonOk.IsEnabled = false;

			Api.Parameters p = new Api.Parameters();
			p.Add("action", "passwordLost");
			p.Add("paEmail", email.Text.Trim());
			
			// Captured at send time; a later swap of the field does not change which token this
			// reply checks.
			bool[] requestCanceled = canceled;
			Api.AsynchApiRequest(p, delegate(XmlDocument doc, bool valid){
				PasswordLostCallback(requestCanceled, doc, valid);
			});            
		}

		private void ClickCancel(object sender, RoutedEventArgs e)
		{
			canceled[0] = true;
			AppSimple.Window.ShowGui(LoginInputEx.Instance);
		}

		private void PasswordLostCallback(bool[] isCanceled, XmlDocument doc, bool valid)
		{
			// Checked here to skip dispatching and again on the UI thread, since a cancel can
			// happen in between.
			if(isCanceled[0])
				return;

			if(!valid)
			{
				Dispatcher.Invoke(DispatcherPriority.Normal, (MyAction)delegate{
					if(isCanceled[0])
						return;
					if(this.Parent == null)
						return;
					AppSimple.Window.Close(SimpleReturnCodes.InvalidApiSignature);
				});
				return;
			}
			
			if(doc == null)
			{
				PasswordLostCompleted(isCanceled, "API_ERROR");
				return;
			}

			try
			{
				// A missing element throws, and the reply is then reported as API_MALFORMED.
				PasswordLostCompleted(isCanceled, doc["api"]["passwordLost"].InnerText);
			}
			catch(Exception ex)
			{
				Logging.Error(ex, "PASSWORDLOST_SIMPLE_FAILED");
				Api.AsynchApiLog("PASSWORDLOST_SIMPLE_FAILED", "Exception " + ex.ToString());
				PasswordLostCompleted(isCanceled, "API_MALFORMED");
			}
		}

		private void PasswordLostCompleted(bool[] isCanceled, string result)
		{
			switch(result)
			{
				case "OK":
					Dispatcher.Invoke(DispatcherPriority.Normal, (MyAction)delegate{
						if(isCanceled[0])
							return;
						if(this.Parent == null)
							return;
						AppSimple.Window.ShowGui(new Message("LAUNCHER_LOSTPASS_INFO_SENTPASS_MESSAGE", Message.MessageType.Info, LoginInputEx.Instance, email.Text));
					});
					break;

				case "NO_SUCH_USER":
					Dispatcher.Invoke(DispatcherPriority.Normal, (MyAction)delegate{
						if(isCanceled[0])
							return;
						if(this.Parent == null)
							return;
						// Returns to this view; PrepareShow re-enables the button and selects the
						// email for correction.
						AppSimple.Window.ShowGui(new Message("LAUNCHER_LOSTPASS_ERROR_NOSUCHMAIL_MESSAGE", Message.MessageType.Error, PasswordLost.Instance));
					});
					break;

				// API_ERROR, API_MALFORMED and unknown codes all continue to StartGame.
				default:
					Dispatcher.Invoke(DispatcherPriority.Normal, (MyAction)delegate{
						if(isCanceled[0])
							return;
						if(this.Parent == null)
							return;
						AppSimple.Window.ShowGui(StartGame.Instance);
					});
					break;
			}
		}
	}    
}
