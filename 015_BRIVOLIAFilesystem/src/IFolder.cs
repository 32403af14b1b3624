/*
 * Describes a folder handle whose operations take names relative to it. Files come back as
 * disposable IFile objects and subfolders as further IFolder handles, while GetSubfolders yields
 * only names.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace _BRIVOLIA.Filesystem
{
    public interface IFolder
    {
        #region Properties
        string FullName { get; }
        #endregion

        #region Methods

        IFile CreateFile(string name);

        Task DeleteFileAsync(string name, CancellationToken cancellationToken = default);

        IFile OpenFile(string name);

        Task<bool> FileExistsAsync(string name, CancellationToken cancellationToken = default);

        IEnumerable<string> GetSubfolders();

        Task<IFolder> CreateSubfolderAsync(string name, CancellationToken cancellationToken);

        Task DeleteSubfolderAsync(string name, CancellationToken cancellationToken);

        IFolder OpenSubfolder(string name);

        #endregion
    }
}
