/*
 * Imports a .cmt file by logging its name and applying it to each actor the application reports,
 * returning true.
 */
using System.Collections.Generic;

using CSInterface;
using CSPlugin;

namespace CSBasicPlugin
{
    [CSExtension(".cmt")]
    [CSLanguage("CMT Import")]
    public class CMTImportPlugin : CSImportPlugin
    {
        public bool Import(string filename)
        {
            CSApplication.Log(filename);

            List<CSActor> actors = CSApplication.GetActors();
            foreach (CSActor actor in actors)
            {
                CSApplication.ImportCMT(filename, actor);
            }
            return true;
        }

    }
}
