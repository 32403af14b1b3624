/*
 * Recursive directory copy that seeds a tenant's provisioning and template folders from the
 * platform defaults. Files are copied with overwrite, and files already in the destination that
 * the source lacks are kept. A missing source throws DirectoryNotFoundException before anything is
 * created.
 */
using System;
using System.Collections.Generic;
using System.IO;

#pragma warning disable IDE0130 // Does not seem to work well in the multiproject solution. Namespace does not match the folder structure, we would need to move this file in order to resolve warning.
namespace _BRIVOLIACloudDBManager
#pragma warning restore IDE0130
{

    static class FileSystem
    {
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs = true)
        {
            var dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }

            // Subdirectories are listed before the destination is created, so a newly created
            // destination inside the source is not copied into itself.
            var dirs = dir.GetDirectories();
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }


            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, true);
            }


            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }
    }
}
