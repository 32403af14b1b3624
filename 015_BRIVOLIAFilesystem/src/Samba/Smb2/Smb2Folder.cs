/*
 * Represents one folder on an SMB share by its full path. Each operation runs over a fresh
 * connection to FullName combined with the given name. OpenHandle is the single wrapper around the
 * store's CreateFile. The access, share and disposition flags passed to it decide whether a call
 * opens, creates, truncates or only probes an entry. Probes and deletions dispose their connection
 * before returning. CreateFile and OpenFile hand theirs to Smb2File, which keeps it until the
 * stream is disposed.
 */
using Microsoft.Extensions.Logging;
using SMBLibrary;
using SMBLibrary.Client;

namespace _BRIVOLIA.Filesystem.Samba.Smb2
{
    class Smb2Folder : IFolder
    {
        readonly ILogger logger;
        
        public string Name { get; }
        public string FullName { get; }

        readonly Smb2FileSystem _fileSystem;

        /// <summary>
        /// Lets other clients read, write and delete the entry while this handle is open.
        /// </summary>
        const ShareAccess ShareAll = ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete;
        const CreateOptions OptionsDirectory = CreateOptions.FILE_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT;
        const CreateOptions OptionsFile = CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT;

        // https://learn.microsoft.com/en-gb/windows/win32/secauthz/access-mask-format
        const AccessMask AccessFileAttributes = (AccessMask)FileAccessMask.FILE_READ_ATTRIBUTES | AccessMask.SYNCHRONIZE;
        /// <summary>
        /// Attribute-only access is enough to probe existence; list access is needed to enumerate a
        /// directory.
        /// </summary>
        const AccessMask AccessListDirectory = (AccessMask)DirectoryAccessMask.FILE_LIST_DIRECTORY | AccessMask.SYNCHRONIZE;

        /// <summary>
        /// Throws on a null or empty path; Name is the last component of the path.
        /// </summary>
        public Smb2Folder(ILogger logger, string path, Smb2FileSystem fileSystem)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            _fileSystem = fileSystem;
            this.logger = logger;

            FullName = path;
            Name = System.IO.Path.GetFileName(FullName);
        }

        /// <summary>
        /// Creates or truncates the file (FILE_OVERWRITE_IF) for writing, allowing others only to
        /// read it meanwhile. On failure the connection is disposed here before throwing; on
        /// success it passes to the returned file.
        /// </summary>
        public IFile CreateFile(string name)
        {
            var smb = CreateClient(name);

            var access = AccessMask.GENERIC_WRITE;
            var options = CreateOptions.FILE_NON_DIRECTORY_FILE;

            var (status, fileStatus, handle) = OpenHandle(smb, access, share: ShareAccess.Read, CreateDisposition.FILE_OVERWRITE_IF, options);

            if (status != NTStatus.STATUS_SUCCESS)
            {
                smb.Dispose();
                throw new IOException(status.ToString());
            }
            return new Smb2File(logger, this, smb, name, FileAccess.Write, handle);
        }

        /// <summary>
        /// First tries to open-or-create the full path in one step, which succeeds when its parent
        /// already exists. Otherwise it builds the path one part at a time, relative to this
        /// folder. The first connection stays open through that loop and is disposed in finally.
        /// </summary>
        public async Task<IFolder> CreateSubfolderAsync(string name, CancellationToken token)
        {
            string newPath = _fileSystem.Combine(FullName, name);

            var smb = _fileSystem.CreateClient(new UriBuilder(newPath).Uri);
            try
            {
                var (status, fileStatus, handle) = OpenHandle(smb, AccessMask.GENERIC_WRITE, ShareAccess.Read, CreateDisposition.FILE_OPEN_IF, CreateOptions.FILE_DIRECTORY_FILE);
                if (status == NTStatus.STATUS_SUCCESS)
                {
                    smb.Store.CloseFile(handle);
                    return new Smb2Folder(logger, newPath, _fileSystem);
                }

                // if base folder on SMB server folder does not exist, create it and all subfolders
                newPath = "";
                // split name into pars
                var parts = name.Split('/', StringSplitOptions.RemoveEmptyEntries);

                // Only '/' separates parts. For name a/b/c the loop checks a/, then a/b/, then
                // a/b/c/, and creates each missing one, so missing intermediate folders are made
                // in order. The trailing slash is dropped when RestPath is built.
                foreach (var part in parts)
                {
                    newPath += part + "/";
                    if (!await SubfolderExistsAsync(newPath, token))
                    {
                        // NOTE: we are opening same folder with another SMB connection
                        using (var smb2 = CreateClient(newPath))
                        {
                            (status, fileStatus, handle) = OpenHandle(smb2, AccessMask.GENERIC_WRITE, ShareAccess.Read, CreateDisposition.FILE_OPEN_IF, CreateOptions.FILE_DIRECTORY_FILE);
                            if (status != NTStatus.STATUS_SUCCESS)
                                throw new IOException(status.ToString());
                            smb2.Store.CloseFile(handle);
                        }
                        
                    }
                }

                // Returns the folder for the requested name, since newPath was reused to build the
                // parts.
                return new Smb2Folder(logger, _fileSystem.Combine(FullName, name), _fileSystem);

            }finally
            {
                smb?.Dispose();
            }
        }
        
        /// <summary>
        /// Marks the file delete-pending and closes the handle, after which the server removes it.
        /// A file that cannot be opened, including a missing one, is left alone without error. The
        /// method runs synchronously.
        /// </summary>
        public Task DeleteFileAsync(string name, CancellationToken token)
        {
            using var smb = CreateClient(name);

            var (status, fileStatus, handle) = OpenHandle(smb, AccessMask.GENERIC_ALL, ShareAccess.Read, CreateDisposition.FILE_OPEN, OptionsFile);
            if (status == NTStatus.STATUS_SUCCESS)
            {
                var fdi = new FileDispositionInformation
                {
                    DeletePending = true
                };
                smb.Store.SetFileInformation(handle, fdi);
                smb.Store.CloseFile(handle);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Deletes the files directly inside the folder, then marks the folder delete-pending and
        /// closes it. Subfolders are not descended into. If the folder cannot be opened, nothing
        /// happens.
        /// </summary>
        public async Task DeleteSubfolderAsync(string name, CancellationToken token)
        {
            // we need files and folders for it
            using var smb = CreateClient(name);

            var (status, fileStatus, handle) = OpenHandle(smb, AccessMask.GENERIC_ALL, ShareAccess.Read, CreateDisposition.FILE_OPEN, OptionsDirectory);

            if (status == NTStatus.STATUS_SUCCESS)
            {
                // Get list of entries in the folder
                smb.Store.QueryDirectory(out List<QueryDirectoryFileInformation> fileList,
                    handle,
                    "*", FileInformationClass.FileDirectoryInformation);

                var result = fileList.Cast<FileDirectoryInformation>()
                    .Where(x => !x.FileAttributes.HasFlag(SMBLibrary.FileAttributes.Directory))
                    .Select(x => x.FileName)
                    .ToArray();

                // remove all files
                foreach (var file in result)
                {
                    if (file == "." || file == "..")
                        continue;
                    // Paths stay relative to this folder, so name/file resolves under the folder
                    // being deleted, and each delete uses its own connection.
                    await DeleteFileAsync(name + "/" + file, token);
                }

                var fdi = new FileDispositionInformation
                {
                    DeletePending = true
                };
                // Request remove for the folder
                smb.Store.SetFileInformation(handle, fdi);

                // and close handle. It will remove the folder eventualy
                smb.Store.CloseFile(handle);
            }
        }

        /// <summary>
        /// Returns false on any non-success open status. That covers a missing file, and also a
        /// directory of that name, because the file-only option rejects directories.
        /// </summary>
        public Task<bool> FileExistsAsync(string name, CancellationToken token)
        {
            using var smb = CreateClient(name);

            // checks are based on https://stackoverflow.com/a/8151180/12290036
            var (status, handleStatus, handle) = OpenHandle(smb, AccessFileAttributes, ShareAll, CreateDisposition.FILE_OPEN, OptionsFile);
            if (status != NTStatus.STATUS_SUCCESS)
                return Task.FromResult(false);
            smb.Store.CloseFile(handle);
            // After a successful open, false is returned only if the server reports
            // FILE_DOES_NOT_EXIST.
            return Task.FromResult(handleStatus != FileStatus.FILE_DOES_NOT_EXIST);
        }

        /// <summary>
        /// Returns the names of directory entries from a '*' query on this folder; any open failure
        /// throws. ToArray copies the names before the handle is closed.
        /// </summary>
        public IEnumerable<string> GetSubfolders()
        {
            var uri = new UriBuilder(FullName).Uri;
            
            using var smb = _fileSystem.CreateClient(uri);

            var (status, fileStatus, handle) = OpenHandle(smb, AccessListDirectory, ShareAll, CreateDisposition.FILE_OPEN, OptionsDirectory);
            if (status != NTStatus.STATUS_SUCCESS)
                throw new Exception($"Failed CreateFile with{status}");

            try
            {
                status = smb.Store.QueryDirectory(out List<QueryDirectoryFileInformation> fileList,
                    handle,
                    "*", FileInformationClass.FileDirectoryInformation);

                return fileList.Cast<FileDirectoryInformation>()
                    .Where(x => x.FileAttributes.HasFlag(SMBLibrary.FileAttributes.Directory))
                    .Where(x => x.FileName != "." && x.FileName != "..")
                    .Select(x => x.FileName)
                    .ToArray();
            }
            finally
            {
                smb.Store.CloseFile(handle);
            }
        }

        /// <summary>
        /// Opens read-only for streaming while letting others read, write and delete the file;
        /// connection ownership is handled as in CreateFile.
        /// </summary>
        public IFile OpenFile(string name)
        {
            var smb = CreateClient(name);

            var access = AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE;
            var options = CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT;

            var (status, fileStatus, handle) = OpenHandle(smb, access, ShareAll, CreateDisposition.FILE_OPEN, options);
            if (status != NTStatus.STATUS_SUCCESS)
            {
                smb.Dispose();
                throw new IOException(status.ToString());
            }
            return new Smb2File(logger, this, smb, name, FileAccess.Read, handle);
        }

        /// <summary>
        /// No server call is made; only the path is combined.
        /// </summary>
        public IFolder OpenSubfolder(string name)
        {
            return new Smb2Folder(logger, _fileSystem.Combine(FullName, name), _fileSystem);
        }

        /// <summary>
        /// The same probe as FileExistsAsync but with the directory-only option, so a file of that
        /// name yields false.
        /// </summary>
        public Task<bool> SubfolderExistsAsync(string name, CancellationToken cancellationToken)
        {
            using var smb = CreateClient(name);

            var (status, fileStatus, handle) = OpenHandle(smb, AccessFileAttributes, ShareAll, CreateDisposition.FILE_OPEN, OptionsDirectory);
            if (status != NTStatus.STATUS_SUCCESS)
                return Task.FromResult(false);
            smb.Store.CloseFile(handle);
            return Task.FromResult(fileStatus != FileStatus.FILE_DOES_NOT_EXIST);
        }
        
        /// <summary>
        /// Every call opens a new connection. Callers must dispose the returned context unless they
        /// hand it to a file.
        /// </summary>
        SmbContext CreateClient(string name)
        {
            var uri = new UriBuilder(_fileSystem.Combine(FullName, name)).Uri;
            return _fileSystem.CreateClient(uri);
        }

        /// <summary>
        /// Zero file attributes and no create contexts are passed. Status, file status and handle
        /// come back together, so callers can check the status before using the handle.
        /// </summary>
        static (NTStatus, FileStatus, object) OpenHandle(SmbContext smb, 
            AccessMask access, 
            ShareAccess share,
            CreateDisposition disposition, 
            CreateOptions options)
        {
            NTStatus status = smb.Store.CreateFile(out object handle, out FileStatus fileStatus, smb.RestPath, access,
                0, share, disposition, options, null);
            return (status, fileStatus, handle);
        }
    }
}
