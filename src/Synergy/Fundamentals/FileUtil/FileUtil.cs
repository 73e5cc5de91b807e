/*
 * Copies the files of a source directory into a destination, creating the destination if needed.
 * With recursive set, it repeats the copy for each subdirectory into a same-named folder; a
 * missing source throws.
 */
using System;
using System.IO;
namespace Synergy.Fundamentals.FileUtil
{
    public static class FileUtil
    {
        public static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            var dir = new DirectoryInfo(sourceDir);
            if (!dir.Exists)
                throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);
            
            DirectoryInfo[] dirs = dir.GetDirectories();
            Directory.CreateDirectory(destinationDir);
            
            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                // CopyTo without overwrite throws when a file of that name already exists at the
                // target.
                file.CopyTo(targetFilePath);
            }
            if(recursive)
            {
                foreach (DirectoryInfo subDir in dirs)
                {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }
    }
}
