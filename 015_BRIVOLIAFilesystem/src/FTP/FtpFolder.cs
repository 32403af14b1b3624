/*
 * Implements a folder handle over FTP that is only a path string. Child paths are formed by
 * appending "/" and the name, then parsed with UriBuilder so that only the path part reaches the
 * server. Every operation opens its own client from the shared factory. Existence checks and
 * deletions dispose that client on return, while CreateFile and OpenFile give it to an FtpFile,
 * whose disposal ends the transfer and releases the connection. Subfolder handles are created
 * without contacting the server and share this folder's factory, credential and certificate flag.
 */
using System;
using System.Collections.Generic;
using System.Net;
using _BRIVOLIA.Filesystem;
using System.IO;
using System.Threading.Tasks;
using FluentFTP;
using FluentFTP.Exceptions;

namespace _BRIVOLIA.Filesystem.FTP
{
    internal class FtpFolder : IFolder
    {
        #region Fields

        readonly IFtpClientFactory ftpClientFactory;
        readonly NetworkCredential _credential;
        readonly bool validateCertificate;

        #endregion

        #region Properties

        public string Name
        {
            // Always empty; use FullName to identify the folder.
            get { return string.Empty; }
        }

        public string FullName { get; }

        #endregion

        #region Constructor

        public FtpFolder(IFtpClientFactory ftpClientFactory, NetworkCredential credential, bool ValidateCertificate, string path)
        {
            this.ftpClientFactory = ftpClientFactory;
            this._credential = credential;
            this.validateCertificate = ValidateCertificate;
            FullName = path;
        }

        #endregion

        #region Public method

        public IFile CreateFile(string name)
        {
            Stream? stream;
            // The client is created before the try, so a failure in the factory leaves nothing to
            // dispose.
            var conn = this.ftpClientFactory.CreateFtpClient(FullName, _credential, validateCertificate);
            try
            {
                var ub = new UriBuilder(FullName + "/" + name);
                stream = conn.OpenWrite(ub.Uri.AbsolutePath, FtpDataType.Binary, true);
                // From here the FtpFile owns both the stream and the client.
                return new FtpFile(FullName, name, stream, conn, true);
            }
            catch (FtpCommandException e)
            {
                // Any FTP command rejection while opening the upload is reported as
                // DirectoryNotFoundException, with the server error kept as the inner exception.
                // All other failures are rethrown unchanged.
                conn.Dispose();
                throw new DirectoryNotFoundException("No such file or directory", e);
            }
            catch
            {
                conn.Dispose();
                throw;
            }
        }

        public async Task<IFolder> CreateSubfolderAsync(string name, System.Threading.CancellationToken token)
        {
            using var conn = await this.ftpClientFactory.CreateFtpClientAsync(FullName, _credential, validateCertificate, token);
            var fullPath = FullName + "/" + name;
            var ub = new UriBuilder(fullPath);
            // The new handle is returned once CreateDirectory completes. Its FullName is the
            // concatenated path, not a path read back from the server.
            await conn.CreateDirectory(ub.Uri.AbsolutePath, token);
            return new FtpFolder(this.ftpClientFactory, _credential, validateCertificate, fullPath);
        }

        public async Task DeleteFileAsync(string name, System.Threading.CancellationToken token)
        {
            using var conn = await this.ftpClientFactory.CreateFtpClientAsync(FullName, _credential, validateCertificate, token);
            var ub = new UriBuilder(FullName + "/" + name);
            try
            {
                await conn.DeleteFile(ub.Uri.AbsolutePath, token);
            }
            catch (FtpCommandException e)
            {
                // Workaround to FtpCommandException getting thrown if the file doesn't exist
                if (e.CompletionCode != "550")
                    throw;
            }
        }

        public async Task DeleteSubfolderAsync(string name, System.Threading.CancellationToken token)
        {
            using var conn = await this.ftpClientFactory.CreateFtpClientAsync(FullName, _credential, validateCertificate, token);
            var ub = new UriBuilder(FullName + "/" + name);
            try
            {
                // Checking first makes a missing subfolder a no-op even without a 550 reply. The
                // catch also covers a folder that is removed between the check and the delete.
                if (await conn.DirectoryExists(ub.Uri.AbsolutePath, token))
                    await conn.DeleteDirectory(ub.Uri.AbsolutePath, token);
            }
            catch (FtpCommandException e)
            {
                // Workaround to FtpCommandException getting thrown if the file doesn't exist
                if (e.CompletionCode != "550")
                    throw;
            }
        }

        public async Task<bool> FileExistsAsync(string name, System.Threading.CancellationToken token)
        {
            using var conn = await this.ftpClientFactory.CreateFtpClientAsync(FullName, _credential, validateCertificate, token);
            {
                var ub = new UriBuilder(FullName + "/" + name);
                return await conn.FileExists(ub.Uri.AbsolutePath, token);
            }
        }

        public IFile OpenFile(string name)
        {
            var conn = this.ftpClientFactory.CreateFtpClient(FullName, _credential, validateCertificate);
            Stream? stream;
            try
            {
                var ub = new UriBuilder(FullName + "/" + name);
                // Unlike CreateFile, a failure here is rethrown as is, with no
                // DirectoryNotFoundException translation.
                stream = conn.OpenRead(ub.Uri.AbsolutePath, FtpDataType.Binary, 0, true);
            }
            catch
            {
                conn.Dispose();
                throw;
            }
            // The returned file reads through an FtpWrapperStream with uploading false, so closing
            // it skips the size check.
            return new FtpFile(FullName, name, stream, conn, false);
        }

        public IFolder OpenSubfolder(string name)
        {
            // No existence check is made; a bad name only surfaces when a later operation reaches
            // the server.
            return new FtpFolder(this.ftpClientFactory, _credential, validateCertificate, FullName + "/" + name);
        }

        public async Task<bool> SubfolderExistsAsync(string name, System.Threading.CancellationToken token)
        {
            using var conn = await this.ftpClientFactory.CreateFtpClientAsync(FullName, _credential, validateCertificate, token);
            {
                var ub = new UriBuilder(FullName + "/" + name);
                return await conn.DirectoryExists(ub.Uri.AbsolutePath, token);
            }
        }

        /// <summary>
        /// This is a lazy iterator: the connection opens on the first MoveNext and closes when
        /// enumeration ends or is abandoned through Dispose. Only directory entry names are
        /// yielded; all other entry types are skipped.
        /// </summary>
        public  IEnumerable<string> GetSubfolders()
        {
            var ub = new UriBuilder(FullName);
            using (var conn = this.ftpClientFactory.CreateFtpClient(FullName, _credential, validateCertificate))
            {
                var ents = conn.GetListing(ub.Uri.AbsolutePath, FtpListOption.Size | FtpListOption.Modify);

                foreach (var ent in ents)
                {
                    if (ent.Type == FtpObjectType.Directory)
                        yield return ent.Name;
                }
            }
        }

        #endregion
    }
}
