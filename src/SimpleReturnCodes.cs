namespace Com.Torbevex.Styx
{
    /// <summary>
    /// What the launcher's window hands back to the game. The values differ from the bare codes
    /// that the launch returns without the window (-1, -2, 128) and from the session ping's; 0 is
    /// a window closed without a result.
    /// </summary>
    enum SimpleReturnCodes
    {
        KeyOkOnline = 2,
        KeyOkOffline = 3,
        Restart = 4,
        InvalidApiSignature = -4,
    }
}
