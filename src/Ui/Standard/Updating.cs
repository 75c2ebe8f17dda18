namespace Com.Torbevex.Styx.Ui.Standard
{
    /// <summary>
    /// Downloads and runs the launcher's own update, starting at once; skipping it or a failed
    /// download goes on to continueControl.
    /// </summary>
    internal class Updating : UpdateApp
    {
        internal Updating(string url, string title, StyxControl continueControl)
            : base(url, null, title, continueControl)
        {
            Install();
        }
    }
}
