namespace RALLADEX
{
    /// <summary>
    /// Status event delegate.
    /// </summary>
    public delegate void StatusUpdate(object sender, statusEventArgs e);

}
