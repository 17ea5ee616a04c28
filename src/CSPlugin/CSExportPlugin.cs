namespace CSPlugin
{
    /// <summary>
    /// A plug-in placed under File/Export that writes a file.
    /// </summary>
    public interface CSExportPlugin : CSPluginBase
    {
        bool Export(string filename);
    }
}
