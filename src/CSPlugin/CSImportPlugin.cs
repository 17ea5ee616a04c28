namespace CSPlugin
{
    /// <summary>
    /// A plug-in that reads a file of the extensions its CSExtension attributes name; true when it
    /// took the file.
    /// </summary>
    public interface CSImportPlugin : CSPluginBase
    {
        bool Import(string filename);
    }
}
