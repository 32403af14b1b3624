/*
 * Presents SMB shares as a filesystem. Each path is turned into a URI, a fresh SMB2 connection is
 * opened for it, and the work is done on the remaining path inside the share. Paths are first
 * normalised to forward slashes. File-level calls split a path into a parent folder and a name and
 * hand off to Smb2Folder, while listing and renaming talk to the file store directly. Every call
 * builds its own SmbContext. Short operations dispose it before returning, whereas opened files
 * pass it on to Smb2File and its SmbStream, which close the handle and disconnect when the stream
 * is disposed.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using SMBLibrary;
using SMBLibrary.Client;

namespace _BRIVOLIA.Filesystem.Samba.Smb2
{
    /// <summary>
    /// Pairs a file name with its parent folder and an SmbStream over a handle that is already
    /// open. The stream takes over the SmbContext, so disposing this object, or the stream it
    /// returns, closes the handle and disconnects.
    /// </summary>
    class Smb2File : IFile
    {
        readonly ILogger logger;

        public string Name { get; }

        readonly Smb2Folder _parent;
        readonly FileAccess _access;
        readonly Stream _stream;
        readonly SmbContext _smb;
        /// <summary>
        /// Makes Dispose idempotent, so the stream is disposed only once.
        /// </summary>
        bool _closed;

        public Smb2File(ILogger logger, Smb2Folder smb2Folder, SmbContext smb, string name, FileAccess access, object handle)
        {
            this.logger = logger;

            _parent = smb2Folder;
            _smb = smb;
            Name = name;
            _access = access;

            _stream = new SmbStream(logger, smb, handle, access);
        }

        public string FullName => System.IO.Path.Combine(_parent.FullName, Name);

        public void Dispose()
        {
            if (_closed)
                return;
            _closed = true;

            _stream.Dispose();
        }

        /// <summary>
        /// The 65536-byte copy buffer equals SmbStream's chunk size, so each Write the copy issues
        /// goes out as one SMB write request.
        /// </summary>
        public async Task CopyFromAsync(Stream stream, System.Threading.CancellationToken cancellationToken)
        {
            await stream.CopyToAsync(_stream, 65536, cancellationToken);
        }

        public async Task CopyToAsync(Stream destination, DownloadOptions options, System.Threading.CancellationToken cancellationToken)
        {
            await _stream.CopyToAsync(destination, 65536, cancellationToken);
        }

        /// <summary>
        /// Read and write files hand back the same underlying stream, and the options are not
        /// consulted. A caller that disposes the stream releases the handle and the connection.
        /// </summary>
        public Stream GetStream(DownloadOptions options)
        {
            if (_access == FileAccess.Read)
                return _stream;
            if (_access == FileAccess.Write)
                return _stream;

            throw new NotImplementedException();
        }
    }

    class Smb2FileSystem : IFilesystem
    {
        readonly ILogger logger;
        readonly string _domain;
        readonly string _user;
        readonly string _password;

        /// <summary>
        /// When null, Login is called without an explicit method, so the library's default is used.
        /// </summary>
        public AuthenticationMethod? AuthMethod { get; set; }

        /// <summary>
        /// Transport passed to Connect for every new connection; direct TCP unless it is changed.
        /// </summary>
        public SMBTransportType TransportType { get; set; } = SMBTransportType.DirectTCPTransport;

        public Smb2FileSystem(ILogger logger, LocationSettings settings) :this(logger, settings.NsDomain, settings.NsUser, settings.NsPassword)
        {
        }

        public Smb2FileSystem(ILogger logger, string domain, string user, string password)
        {
            this.logger = logger;
            _domain = domain;
            _user = user;
            _password = password;
        }

        /// <summary>
        /// Connects, logs in and tree-connects to the share named by the first path segment. The
        /// returned context's RestPath holds the rest of the path in backslash form. For a URI with
        /// path /share/dir/file.txt, Segments are "/", "share/", "dir/" and "file.txt". The first
        /// two join to "/share/" and trim to "share". The rest join to "dir/file.txt" and become
        /// "dir\file.txt". A trailing slash is trimmed, so folder paths ending in '/' resolve the
        /// same way. The caller owns the context and must dispose it.
        /// </summary>
        internal SmbContext CreateClient(Uri uri)
        {
            string host = uri.DnsSafeHost;
            string path = string.Join("", uri.Segments.Take(2)).Trim('/');
            string restPath = string.Join("", uri.Segments.Skip(2)).TrimEnd('/').Replace('/', '\\');

            SMB2Client client = new SMB2Client();
            if (client.Connect(GetIp(host), TransportType))
            {

                NTStatus status;
                
                if (AuthMethod == null)
                    status = client.Login(_domain, _user, _password);
                else
                    status = client.Login(_domain, _user, _password, AuthMethod.Value);
                
                if (status == NTStatus.STATUS_SUCCESS)
                {
                    ISMBFileStore store = client.TreeConnect(path, out status);
                    if (status == NTStatus.STATUS_SUCCESS)
                    {
                        return new SmbContext(logger, client, store, restPath);
                    }
                }
                // Disconnects before throwing, so a failed login or tree connect does not leave
                // the session open.
                client.Disconnect();
                throw new IOException($"Cannot login to smb server {host}. Check your domain, user, password");
            }
            
            throw new IOException($"Cannot connect to smb server {host}.");
        }

        /// <summary>
        /// Only IPv4 addresses are used: the first one DNS returns wins, and a host with no IPv4
        /// address raises an exception.
        /// </summary>
        static IPAddress GetIp(string host)
        {
            var ip = Dns.GetHostAddresses(host).FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
            if (ip == null)
                throw new Exception("Host " + host + " was not resolved to IP");
            return ip;
        }

        public string Combine(string path1, string path2)
        {
            return FilesystemUtils.Combine(path1, path2);
        }

        public Stream CreateFile(string filename)
        {
            // Backslashes become slashes so that directory splitting and UriBuilder see one
            // separator style.
            filename = filename.Replace('\\', '/');

            var f = new Smb2Folder(logger, GetDirectoryName(filename), this);
            var file = f.CreateFile(System.IO.Path.GetFileName(filename));

            // The returned stream owns the SMB connection; disposing it closes the handle and
            // disconnects.
            return file.GetStream(null);
        }

        public Task DeleteAsync(string filename, CancellationToken token)
        {
            filename = filename.Replace('\\', '/');

            var f = new Smb2Folder(logger, GetDirectoryName(filename), this);
            return f.DeleteFileAsync(System.IO.Path.GetFileName(filename), token);
        }

        public Task<bool> FileExistsAsync(string filename, CancellationToken cancellationToken)
        {
            filename = filename.Replace('\\', '/');

            var f = new Smb2Folder(logger, GetDirectoryName(filename), this);
            return f.FileExistsAsync(System.IO.Path.GetFileName(filename), cancellationToken);
        }

        public string GetDirectoryName(string path)
        {
            return FilesystemUtils.GetDirectoryName(path);
        }

        /// <summary>
        /// Lists the non-directory entries that match searchpattern, as name, last write time and
        /// size (EndOfFile). The directory is opened for listing only. ToArray materialises the
        /// results while the handle is still open. The handle is then closed in finally, before the
        /// using disposes the connection.
        /// </summary>
        public IEnumerable<FileDesc> GetFiles(string path, string searchpattern)
        {
            path = path.Replace('\\', '/');

            Uri uri = new UriBuilder(path).Uri;

            using var smb = CreateClient(uri);
            var status = smb.Store.CreateFile(out object handle,
                out FileStatus fileStatus,
                smb.RestPath,
                (AccessMask)DirectoryAccessMask.FILE_LIST_DIRECTORY | AccessMask.SYNCHRONIZE,
                0,
                ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT,
                null);

            // A missing folder, or any other open failure, is reported as
            // DirectoryNotFoundException carrying the server status.
            if (status != NTStatus.STATUS_SUCCESS)
                throw new DirectoryNotFoundException($"{smb.RestPath} : {status}");

            try
            {
                status = smb.Store.QueryDirectory(out List<QueryDirectoryFileInformation> fileList,
                    handle,
                    searchpattern, FileInformationClass.FileDirectoryInformation);

                return fileList.Cast<FileDirectoryInformation>()
                    .Where(x => !x.FileAttributes.HasFlag(SMBLibrary.FileAttributes.Directory))
                    .Select(x => new FileDesc(x.FileName, x.LastWriteTime, x.EndOfFile, null))
                    .ToArray();
            }
            finally
            {
                smb.Store.CloseFile(handle);
            }
        }

        /// <summary>
        /// Renames within one folder only; source and target in different folders throw
        /// NotImplementedException. The source is opened with full access, and a rename request is
        /// sent on its handle. The method completes synchronously.
        /// </summary>
        public Task MoveAsync(string filename1, string filename2, CancellationToken token)
        {
            logger.LogInformation("Smb2FileSystem.Move({PathFrom}, {PathTo})", filename1, filename2);

            filename1 = filename1.Replace('\\', '/');
            filename2 = filename2.Replace('\\', '/');

            if (GetDirectoryName(filename1) != GetDirectoryName(filename2))
                throw new NotImplementedException();

            Uri uri = new UriBuilder(filename1).Uri;

            using var smb = CreateClient(uri);
            object handle = null;
            try
            {
                var status = smb.Store.CreateFile(out handle,
                    out FileStatus fileStatus,
                    smb.RestPath,
                    AccessMask.GENERIC_ALL,
                    0,
                    ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete,
                    CreateDisposition.FILE_OPEN,
                    CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT,
                    null);
                if (status != NTStatus.STATUS_SUCCESS)
                    throw new FileNotFoundException($"{smb.RestPath} : {status}");

                // The new name keeps the source's share-relative folder and takes the target's
                // file name. RestPath dir\old.txt gives pos 3, and target .../dir/new.txt
                // contributes the part after its last slash, so the rename target is dir\new.txt.
                int pos = smb.RestPath.LastIndexOf('\\');
                int pos2 = filename2.LastIndexOf('/');

                var fileNameTo = smb.RestPath.Substring(0, pos + 1) + filename2[(pos2 + 1)..];

                var r = new FileRenameInformationType2()
                {
                    FileName = fileNameTo
                };
                status = smb.Store.SetFileInformation(handle, r);
                if (status != NTStatus.STATUS_SUCCESS)
                    throw new IOException($"{smb.RestPath} -> {fileNameTo} : {status}");
            }
            finally
            {
                // handle stays null if CreateFile threw before assigning it, and then nothing is
                // closed.
                if (handle != null)
                    smb.Store.CloseFile(handle);
            }
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens the file read-only; the returned stream owns the connection.
        /// </summary>
        public Stream OpenFile(string filename, DownloadOptions options = null)
        {
            filename = filename.Replace('\\', '/');

            var f = new Smb2Folder(logger, GetDirectoryName(filename), this);
            var file = f.OpenFile(System.IO.Path.GetFileName(filename));

            return file.GetStream(options);
        }

        /// <summary>
        /// Builds a folder object without contacting the server; existence is only checked when the
        /// folder is used.
        /// </summary>
        public IFolder OpenFolder(string folder)
        {
            folder = folder.Replace('\\', '/');
            return new Smb2Folder(logger, folder, this);
        }

        /// <summary>
        /// True when the last component of path is an existing folder inside its parent; any open
        /// failure yields false.
        /// </summary>
        public Task<bool> ValidatePath(string path, CancellationToken token)
        {
            path = path.Replace('\\', '/');

            var f = new Smb2Folder(logger, GetDirectoryName(path), this);
            return f.SubfolderExistsAsync(System.IO.Path.GetFileName(path), token);
        }

    }

}
