namespace Com.Torbevex.Styx.Ui
{
    /// <summary>
    /// How a screen wants the launcher's browser area; the launcher shows no browser.
    /// </summary>
    enum BrowserBehavior
    {
        Collapsed,
    }
}
