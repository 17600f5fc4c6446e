/*
 * Path helpers for the mod's settings and textures.
 */
using System.IO;
using System.Linq;

namespace BRAVINOR
{
    public static class MO_SettingsUtility
    {
        /// <summary>
        /// Joins the parts with '/' and drops the file extension, because ContentFinder takes
        /// texture paths without one: ("ContextMenu", "OpenEditor.png") gives "ContextMenu/OpenEditor".
        /// </summary>
        public static string JoinTexPath(params string[] parts)
        {
            return Path.ChangeExtension(string.Join("/", parts.Select(p => p.Trim('/', '\\'))), null);
        }
    }
}
