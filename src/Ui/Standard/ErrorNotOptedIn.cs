namespace Com.Torbevex.Styx.Ui.Standard
{
    /// <summary>
    /// The login's answer to a player who has not confirmed the registration mail yet.
    /// </summary>
    internal class ErrorNotOptedIn : Message
    {
        internal ErrorNotOptedIn(string email)
            : base("LAUNCHER_LOGIN_ERROR_NOTOPTEDIN_MESSAGE", MessageType.Error, LoginInputEx.Instance, email)
        {
        }
    }
}
