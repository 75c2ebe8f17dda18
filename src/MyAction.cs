namespace Com.Torbevex.Styx
{
    /// <summary>
    /// Work handed to the window's dispatcher.
    /// </summary>
    delegate void MyAction();
}
