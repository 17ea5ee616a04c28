namespace CSPlugin
{
    /// <summary>
    /// Mark of every plug-in: CSSetupPlugins lists the public classes that implement it, found by
    /// this interface's name.
    /// </summary>
    public interface CSPluginBase
    {
    }
}
