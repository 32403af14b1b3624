/*
 * Provides path-based file operations on an SFTP server described by one LocationSettings object.
 * Every call opens its own SftpClient through CreateSftpClient, which connects with either a
 * private key or a password. Only the path part of each given URI is used, so host and port always
 * come from the settings. Operations that return a stream hand the connection over to that stream,
 * which releases it when closed; all other operations dispose the connection before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using _BRIVOLIA.Filesystem.FTP;
using Renci.SshNet;

namespace _BRIVOLIA.Filesystem.SFTP
{
    /// <summary>
    /// SSH.NET implementation of a SFTP filesystem
    /// </summary>
    internal class SftpFileSystem : IFilesystem
    {
        private const string Separator = "/";
        private const char SeparatorChar = '/';
        private readonly LocationSettings _connectionInfo;

        public SftpFileSystem(LocationSettings settings)
        {
            _connectionInfo = settings;
        }


        /// <inheritdoc cref="IFilesystem.Combine"/>
        public string Combine(string path1, string path2)
        {
            return FilesystemUtils.Combine(path1, path2);
        }


        /// <inheritdoc cref="IFilesystem.CreateFile"/>
        public Stream CreateFile(string filename)
        {
            var uri = new UriBuilder(filename);

            SftpClient? conn = null;
            try
            {
                conn = CreateSftpClient(_connectionInfo);

                // The stream returned is the SftpFile wrapper, which owns conn from here on, so
                // closing the stream closes the connection.
                return new SftpFile(uri.Uri.AbsolutePath, "", conn.Open(uri.Uri.AbsolutePath, FileMode.Create, FileAccess.Write), conn).GetStream(null);
            }
            catch
            {
                // The connection is disposed only on failure; on success it must stay open for the
                // returned stream.
                conn?.Dispose();
                throw;
            }
        }


        /// <inheritdoc cref="IFilesystem.DeleteAsync"/>
        public async Task DeleteAsync(string filename, CancellationToken token)
        {
            var uri = new UriBuilder(filename);

            using var conn = CreateSftpClient(_connectionInfo);
            try
            {
                // The Exists check skips the delete for missing paths; the catch below covers a
                // path that disappears between the check and the delete.
                if (conn.Exists(uri.Uri.AbsolutePath))
                    await conn.DeleteFileAsync(uri.Uri.AbsolutePath, token);
            }
            catch (Renci.SshNet.Common.SftpPathNotFoundException)
            {
                // no problem
                return;
            }
        }


        /// <inheritdoc cref="IFilesystem.FileExistsAsync"/>
        public Task<bool> FileExistsAsync(string filename, CancellationToken token)
        {
            var uri = new UriBuilder(filename);

            using var conn = CreateSftpClient(_connectionInfo);
            // Runs synchronously and returns a finished task; Exists is true for a directory as
            // well as a file.
            return Task.FromResult(conn.Exists(uri.Uri.AbsolutePath));
        }


        /// <inheritdoc cref="IFilesystem.GetDirectoryName"/>
        public string GetDirectoryName(string path)
        {
            return FilesystemUtils.GetDirectoryName(path);
        }


        /// <inheritdoc cref="IFilesystem.MoveAsync"/>
        public async Task MoveAsync(string filename1, string filename2, CancellationToken token)
        {
            // according to the API, if the destination file exists, all calls to the operation should return false
            // so first we delete the target file if it exists
            await DeleteAsync(filename2, token);

            var uriSrc = new UriBuilder(filename1);
            var uriDest = new UriBuilder(filename2);



            // A new connection is opened here because DeleteAsync opened and closed its own.
            using var conn = CreateSftpClient(_connectionInfo);
            await conn.RenameFileAsync(uriSrc.Uri.AbsolutePath, uriDest.Uri.AbsolutePath, token);
        }


        /// <inheritdoc cref="IFilesystem.OpenFileAsync"/>
        public Stream OpenFile(string filename, DownloadOptions options = null)
        {
            var uri = new UriBuilder(filename);

            SftpClient? conn = null;
            try
            {
                conn = CreateSftpClient(_connectionInfo);

                // The ownership hand-off is the same as in CreateFile; the options go to
                // GetStream, which does not use them.
                return new SftpFile(uri.Uri.AbsolutePath, "", conn.Open(uri.Uri.AbsolutePath, FileMode.Open, FileAccess.Read), conn).GetStream(options);
            }
            catch
            {
                conn?.Dispose();
                throw;
            }
        }


        /// <inheritdoc cref="IFilesystem.OpenFolder"/>
        public IFolder OpenFolder(string folder)
        {
            // No connection is made; the folder only stores the settings and the path.
            return new SftpFolder(_connectionInfo, folder);
        }

        //--------------------------------

        /// <summary>
        /// Helper function to create SftpClient for given connection info
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        internal static SftpClient CreateSftpClient(LocationSettings settings)
        {
            // Only the host and port of SftpPath are used here.
            var uri = new UriBuilder(settings.SftpPath);

            var authmethods = new List<AuthenticationMethod>();


            // PRIVATE KEY!
            if (!string.IsNullOrEmpty(settings.SftpPrivateKey))
            {
                // The key text is turned into ASCII bytes and read when PrivateKeyFile is built,
                // so the stream can end with this block. SftpPassword then serves as the key's
                // passphrase rather than as a login password.
                using var ms = new MemoryStream(Encoding.ASCII.GetBytes(settings.SftpPrivateKey));

                authmethods.Add(new PrivateKeyAuthenticationMethod(settings.SftpUser, new PrivateKeyFile(ms, settings.SftpPassword)));
            }
            else
            {
                authmethods.Add(new PasswordAuthenticationMethod(settings.SftpUser, settings.SftpPassword));
            }

            var connectionInfo = new ConnectionInfo(uri.Host, uri.Port > 0 ? uri.Port : 22, settings.SftpUser, authmethods.ToArray());



            SftpClient? conn = null;

            try
            {
                conn = new SftpClient(connectionInfo);
                conn.Connect();

                return conn;
            }
            catch
            {
                // A failed Connect disposes the client before rethrowing, so the caller never
                // receives an unconnected client.
                conn?.Dispose();
                throw;
            }

        }


        /// <inheritdoc cref="IFilesystem.ValidatePath"/>
        public Task<bool> ValidatePath(string path, CancellationToken token)
        {
            // A path counts as valid when anything exists at it, file or directory.
            return FileExistsAsync(path, token);
        }


        /// <inheritdoc cref="IFilesystem.GetFiles"/>
        public IEnumerable<FileDesc> GetFiles(string path, string searchpattern)
        {
            // The pattern is turned into a regular expression once and applied to each entry name.
            var re = FindFilesPatternToRegex.Convert(searchpattern);
            var uri = new UriBuilder(path);


            // This is an iterator, so the connection opens on the first MoveNext and is disposed
            // when enumeration ends or the enumerator is disposed.
            using var conn = CreateSftpClient(_connectionInfo);

            foreach (var fl in conn.ListDirectory(uri.Uri.AbsolutePath))
            {
                // Directories are skipped, so only files with a matching name are yielded.
                if (fl.IsDirectory) continue;

                if (re.IsMatch(fl.Name))
                    yield return new FileDesc(fl.Name, fl.LastWriteTime, fl.Length);
            }
        }
    }
}
