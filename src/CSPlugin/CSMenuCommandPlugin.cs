namespace CSPlugin
{
    /// <summary>
    /// A plug-in placed in the menu under its name; Execute runs when its entry is chosen.
    /// </summary>
    public interface CSMenuCommandPlugin : CSPluginBase
    {
        bool Execute();
    }
}
