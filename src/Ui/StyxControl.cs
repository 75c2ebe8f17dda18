/*
 * Base for the screens: each instance adds the shared texts to its own resources and stays out of
 * the tab order, and subclasses may override the empty show hooks.
 */
using System.Windows;
using System.Windows.Controls;

namespace Com.Torbevex.Styx.Ui
{
	abstract class StyxControl : ItemsControl
	{
		public StyxControl () : base()
		{
			Texts.AddToApplicationResources(Resources);
			this.IsTabStop = false;
		}
		
		public BrowserBehavior BrowserBehavior { get; protected set; }

		internal virtual void PrepareShow ()
		{
		}
		internal virtual void PostShow ()
		{
		}
	}
}
