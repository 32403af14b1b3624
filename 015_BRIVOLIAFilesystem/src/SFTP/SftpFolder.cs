/*
 * Represents one directory on an SFTP server as a path string plus the shared connection settings.
 * Child paths are built as FullName + "/" + name and reduced to their URI path before use. Each
 * call opens its own SftpClient. Calls that return an SftpFile give that file the connection,
 * which is released when the file or its stream is closed; the other calls dispose it before
 * returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;

namespace _BRIVOLIA.Filesystem.SFTP
{
    internal class SftpFolder : IFolder
    {
        private readonly LocationSettings _connectionInfo;

        public SftpFolder(LocationSettings connectionInfo, string path)
        {
            _connectionInfo = connectionInfo;
            FullName = path;
        }

        /// <inheritdoc cref="IFolder.Name"/>
        public string Name => string.Empty;


        /// <inheritdoc cref="IFolder.FullName"/>
        public string FullName { get; }


        /// <inheritdoc cref="IFolder.CreateFile"/>
        public IFile CreateFile(string name)
        {
            // On success the returned SftpFile owns this connection; on any failure it is disposed
            // in the catch blocks.
            var conn = SftpFileSystem.CreateSftpClient(_connectionInfo);
            var uri = new UriBuilder(FullName + "/" + name);

            try
            {
                return new SftpFile(FullName, name, conn.Create(uri.Uri.AbsolutePath), conn);
            }
            catch (Renci.SshNet.Common.SshException ex) when (ex is Renci.SshNet.Common.SftpPermissionDeniedException || ex is Renci.SshNet.Common.SftpPathNotFoundException) 
            {
                // in some circumstances, the directory reported in permission issues even if we can list it.
                // most likely, it doesn't exist (although the url i.e file/a may actually be a file).
                conn.Dispose();
                throw new DirectoryNotFoundException();
            }
            catch
            {
                conn.Dispose();
                throw;
            }
        }


        /// <inheritdoc cref="IFolder.CreateSubfolderAsync"/>
        public Task<IFolder> CreateSubfolderAsync(string name, CancellationToken token)
        {
            using var conn = SftpFileSystem.CreateSftpClient(_connectionInfo);


            var fullpath = FullName;
            // Only '/' separates levels and empty parts are dropped, so "a//b" creates "a" and
            // then "a/b" beneath FullName.
            var parts = name.Split('/', System.StringSplitOptions.RemoveEmptyEntries);

            foreach (var part in parts)
            {
                fullpath = fullpath + "/" + part;

                var uriD = new UriBuilder(fullpath);
                // A level is created only when missing, so existing parents are kept and the call
                // can be repeated.
                if (!conn.Exists(uriD.Uri.AbsolutePath))
                    conn.CreateDirectory(uriD.Uri.AbsolutePath);

            }

            return Task.FromResult((IFolder)new SftpFolder(_connectionInfo, fullpath));
        }


        /// <inheritdoc cref="IFolder.DeleteFileAsync"/>
        public async Task DeleteFileAsync(string name, CancellationToken token)
        {
            var uri = new UriBuilder(FullName + "/" + name);
            var conn = SftpFileSystem.CreateSftpClient(_connectionInfo);
            try
            {
                // A missing file ends quietly through the catch below; other errors reach the
                // caller after the finally block disposes the connection.
                await conn.DeleteFileAsync(uri.Uri.AbsolutePath, token);

            }
            catch (Renci.SshNet.Common.SftpPathNotFoundException)
            {
                // that's ok
                return;
            }
            finally
            {
                conn?.Dispose();
            }
        }


        /// <inheritdoc cref="IFolder.DeleteSubfolderAsync"/>
        public async Task DeleteSubfolderAsync(string name, CancellationToken token)
        {
            var ub = new UriBuilder(FullName + "/" + name);
            var conn = SftpFileSystem.CreateSftpClient(_connectionInfo);

            try
            {
                // Names are copied into an array first, so the listing is complete before any
                // deletion starts.
                var items = conn.ListDirectory(ub.Uri.AbsolutePath).Select(x => x.Name).ToArray();

                foreach(var file in items)
                {
                    // The listing may include the "." and ".." entries, which are skipped.
                    if (file == "." || file == "..")
                        continue;

                    var uri = new UriBuilder(FullName + "/" + name + "/" + file);

                    // Every other entry is removed with a file delete, one level deep.
                    await conn.DeleteFileAsync(uri.Uri.AbsolutePath, token);

                }

                // The directory itself is removed last, once its files are gone.
                if (conn.Exists(ub.Uri.AbsolutePath))
                    conn.DeleteDirectory(ub.Uri.AbsolutePath);

            }
            catch (Renci.SshNet.Common.SftpPathNotFoundException)
            {
                // that's ok
                return;
            }
            finally
            {
                conn?.Dispose();
            }
        }


        /// <inheritdoc cref="IFolder.FileExistsAsync"/>
        public Task<bool> FileExistsAsync(string name, CancellationToken token)
        {
            var uri = new UriBuilder(FullName + "/" + name);
            using var conn =  SftpFileSystem.CreateSftpClient(_connectionInfo);
            // Exists is also true for a directory, so a subfolder with this name counts as well.
            return Task.FromResult(conn.Exists(uri.Uri.AbsolutePath));
        }


        /// <inheritdoc cref="IFolder.OpenFile"/>
        /// <exception cref="FileNotFoundException"></exception>
        public IFile OpenFile(string name)
        {
            var conn = SftpFileSystem.CreateSftpClient(_connectionInfo);
            var uri = new UriBuilder(FullName + "/" + name);
            try
            {
                // The file is opened read-only with FileMode.Open, so a missing file throws and
                // the catch disposes the connection.
                return new SftpFile(FullName, name, conn.Open(uri.Uri.AbsolutePath, FileMode.Open, FileAccess.Read), conn);
            }
            catch
            {
                conn.Dispose();
                throw;
            }

        }


        /// <inheritdoc cref="IFolder.OpenSubfolder"/>
        public IFolder OpenSubfolder(string name)
        {
            // No connection is made; the path is only joined.
            return new SftpFolder(_connectionInfo, FullName + "/" + name);
        }


        /// <inheritdoc cref="IFolder.SubfolderExistsAsync"/>
        public Task<bool> SubfolderExistsAsync(string name, CancellationToken token)
        {
            var uri = new UriBuilder(FullName + "/" + name);
            using var conn = SftpFileSystem.CreateSftpClient(_connectionInfo);

            // Exists makes no kind check, so a file at this path also reports true.
            return Task.FromResult(conn.Exists(uri.Uri.AbsolutePath));
        }


        /// <inheritdoc cref="IFolder.GetSubfolders"/>
        public IEnumerable<string> GetSubfolders()
        {

            var ub = new UriBuilder(FullName);
            using var conn = SftpFileSystem.CreateSftpClient(_connectionInfo);

            // Because this is an iterator, the connection opens on first enumeration and stays
            // open until enumeration finishes or the enumerator is disposed.
            foreach (var item in conn.ListDirectory(ub.Uri.AbsolutePath))
            {
                if (!item.IsDirectory || item.Name == "." || item.Name == "..")
                    continue;

                yield return item.Name;
            }
        }
    }
}
