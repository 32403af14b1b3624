/*
 * Defines a path-based storage contract in which methods take full path strings. OpenFolder
 * returns IFolder handles for folder-relative work.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace _BRIVOLIA.Filesystem
{
    // Interface for a basic filesystem
    public interface IFilesystem
    {
        // Create a new file to be written
        Stream CreateFile(string filename);

        // Open a file in the filesystem in all its folders and subfolders
        Stream OpenFile(string filename, DownloadOptions options = null);

        // Delete file
        Task DeleteAsync(string filename, CancellationToken token);

        // Move file
        Task MoveAsync(string filename1, string filename2, CancellationToken token);

        // Combine two paths in one
        string Combine(string path1, string path2);

        // Enumerate files in folder
        IEnumerable<FileDesc> GetFiles(string path, string searchpattern);

        // Return directory part from a file path
        string GetDirectoryName(string path);

        // Check if the file exists, return false otherwise
        Task<bool> FileExistsAsync(string filename, CancellationToken token);

        /// <summary>
        /// Reports whether the path exists as a folder; the FTP implementation checks for a
        /// directory.
        /// </summary>
        Task<bool> ValidatePath(string path, CancellationToken token);

        /// <summary>
        /// Returns a handle for folder-relative operations; the FTP implementation does not contact
        /// the server here.
        /// </summary>
        IFolder OpenFolder(string folder);
    }
}
