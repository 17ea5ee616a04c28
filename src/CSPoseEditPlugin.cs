/*
 * Registers two menu commands. PoseEdit does nothing and returns true. PoseEdit/Anicon switches
 * the application mode to CSAniconEditMode by its full type name.
 */
using CSInterface;
using SydeZa;
using CSPlugin;

[CSLanguage("PoseEdit")]
public class CSPoseEditPlugin : CSMenuCommandPlugin, CSPluginBase
{
	public bool Execute()
	{
		return true;
	}
}


[CSLanguage("PoseEdit/Anicon")]
public class CSPoseEditAniconPlugin : CSMenuCommandPlugin, CSPluginBase
{
	public bool Execute()
	{
		CSInterface.CSApplication.CurrentMode= typeof(CSAniconEditMode).FullName;
		return true;
	}
}
