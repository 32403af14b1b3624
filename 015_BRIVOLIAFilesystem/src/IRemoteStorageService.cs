/*
 * Declares the remote archive service: read-only properties for enabled state, back-end type and a
 * bucket string, plus a settable Archiving switch. Its methods open, upload and delete files and
 * folders, and most are asynchronous and return bool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace _BRIVOLIA.Filesystem
{
    public interface IRemoteStorageService
    {
        #region Properties
        public bool Enabled { get; }

        public FileSystemType Type { get; }

        public string JsonBucket { get; }

        public bool Archiving { get; set; }

        #endregion

        #region Methods
        public bool IsConfigured();

        public int GetDaysSchedule(int daysDefault);

        public IFile OpenFile(string folder, string filename);

        public Task<IFolder> OpenFolderAsync(string folder = null);

        public Task<bool> DeleteFolder(string folder = null);

        public Task<bool> UploadFile(IFolder remoteFolder, string remoteSubfolder, string localFilename, CancellationToken cancellationToken);

        public Task<bool> DeleteFile(string folder, string filename);

        #endregion
    }
}
