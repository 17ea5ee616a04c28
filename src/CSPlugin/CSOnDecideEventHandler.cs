namespace CSPlugin
{
    /// <summary>
    /// Raised by a menu button with the argument of its menu node.
    /// </summary>
    public delegate void CSOnDecideEventHandler(object arg);
}
