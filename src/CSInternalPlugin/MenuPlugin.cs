/*
 * Declares the built-in File, File/Import and File/Export menu command plugins, labelled by their
 * CSLanguage path and given CSPriority values; each Execute does nothing and returns true.
 */
using CSPlugin;

namespace CSInternalPlugin
{
	[CSLanguage("File"), CSPriority(1)]
	public class FileMenu : CSMenuCommandPlugin
	{

		public bool Execute()
		{
			
			return true;
		}

	}

	[CSLanguage("File/Import"), CSPriority(1)]
	public class FileImportMenu : CSMenuCommandPlugin
	{
		public bool Execute()
		{
			
			return true;
		}

	}

	[CSLanguage("File/Export"), CSPriority(2)]
	public class FileExportMenu : CSMenuCommandPlugin
	{
		
		public bool Execute()
		{
			
			return true;
		}

	}
}
