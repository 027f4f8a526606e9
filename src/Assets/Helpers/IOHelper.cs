/*
 * Resolves file-system paths by creating a file's parent folder, or by rewriting a path in full
 * form with the working directory shown as ".".
 */
using System.IO;

namespace Welremex.Helpers
{
    public static class IOHelper
    {
        public static DirectoryInfo CreateDirectoryFromFile(string filePath)
        {
            string directoryName = Path.GetDirectoryName(filePath);
            // A bare file name such as "a.txt" gives an empty directory name, so nothing is
            // created and null is returned.
            if (!string.IsNullOrEmpty(directoryName))
			{
				return Directory.CreateDirectory(directoryName);
			}
            return null;
        }

        public static string SimplifyRelativeDirectory(string path, string rootfolder)
        {
            string relativePath = path;
            //.. complains if it's a relative path.
            if (relativePath.StartsWith(".") && !string.IsNullOrEmpty(rootfolder))
            {
                relativePath = Path.Combine(rootfolder, relativePath);
            }
            relativePath = Path.GetFullPath(relativePath);
            // With working directory "/game", "/game/mods/a" becomes "./mods/a".
            relativePath = relativePath.Replace(System.Environment.CurrentDirectory, ".");
            return relativePath;
        }
    }
}
