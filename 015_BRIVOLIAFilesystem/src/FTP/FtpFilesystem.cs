/*
 * Implements the path-based filesystem contract over FTP, where every path is a full URI string
 * and only its path part is sent to the server. Each method asks the client factory for a fresh
 * connection. The asynchronous methods dispose that connection before returning, while CreateFile
 * and OpenFile hand it to an FtpWrapperStream that the caller must dispose. The credential is
 * built once from the location settings and reused, and folder work goes to FtpFolder objects that
 * share the same factory, credential and certificate flag.
 */
using _BRIVOLIA.Filesystem;
using FluentFTP;
using FluentFTP.Exceptions;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace _BRIVOLIA.Filesystem.FTP
{
    internal class FtpFilesystem : IFilesystem
    {
        #region Fields

        private ILogger<FtpFilesystem> log;
        private IFtpClientFactory ftpClientFactory;
        private LocationSettings settings;
        private readonly NetworkCredential _credential;

        #endregion

        #region Constructor

        public FtpFilesystem(ILogger<FtpFilesystem> logger, IFtpClientFactory ftpClientFactory, LocationSettings settings)
        {
            log = logger;
            this.ftpClientFactory = ftpClientFactory;
            this.settings = settings;
            _credential = new NetworkCredential(this.settings.FtpUser, this.settings.FtpPassword);
        }

        #endregion

        #region Public method
        public string Combine(string path1, string path2)
        {
            return FilesystemUtils.Combine(path1, path2);
        }

        public Stream CreateFile(string filename)
        {
            var uri = new UriBuilder(filename);
            IFtpClient? conn = null;
            Stream? stream = default;
            try
            {
                conn = ftpClientFactory.CreateFtpClient(filename, _credential, settings.FtpValidateCertificate);
                // From here the wrapper owns the client. Closing the returned stream ends the
                // transfer, waits for the server size to match the bytes written, and disposes the
                // connection.
                stream = new FtpWrapperStream(conn, conn.OpenWrite(uri.Uri.AbsolutePath, FtpDataType.Binary, true), filename, true);
                return stream;
            }
            catch
            {
                // Only a failure before the wrapper exists reaches this point, so the connection
                // is released here and the original exception is rethrown.
                conn?.Dispose();
                throw;
            }
        }

        public async Task DeleteAsync(string filename, System.Threading.CancellationToken token)
        {
            var ub = new UriBuilder(filename);
            using (var conn = await ftpClientFactory.CreateFtpClientAsync(filename, _credential, settings.FtpValidateCertificate, token))
            {
                try
                {
                    // Any other FTP command error, and any connection error, still propagates to
                    // the caller.
                    await conn.DeleteFile(ub.Uri.AbsolutePath, token);
                }
                catch (FtpCommandException e)
                {
                    // Workaround to FtpCommandException getting thrown if the file doesn't exist
                    if (e.CompletionCode != "550")
                        throw;
                }
            }
        }

        public async Task<bool> FileExistsAsync(string filename, System.Threading.CancellationToken token)
        {
            var ub = new UriBuilder(filename);
            using var conn = await ftpClientFactory.CreateFtpClientAsync(filename, _credential, settings.FtpValidateCertificate, token);
            return await conn.FileExists(ub.Uri.AbsolutePath, token);
        }

        public string GetDirectoryName(string path)
        {
            return FilesystemUtils.GetDirectoryName(path);
        }

        public async Task MoveAsync(string filename1, string filename2, System.Threading.CancellationToken token)
        {
            // Removes an existing target first so the rename can replace it. A missing target is
            // harmless because DeleteAsync ignores reply 550.
            await DeleteAsync(filename2, token);

            var ub1 = new UriBuilder(filename1);
            var ub2 = new UriBuilder(filename2);
            using var conn = await this.ftpClientFactory.CreateFtpClientAsync(filename1, _credential, settings.FtpValidateCertificate, token);
            var isSuccess = false;
            // Makes up to three tries, logging each failure and then waiting 10 seconds. The wait
            // honours the token, so a cancellation during a wait ends the method with an
            // exception.
            for (int i = 0; i < 3 && !isSuccess; i++)
            {
                try
                {
                    await conn.Rename(ub1.Uri.AbsolutePath, ub2.Uri.AbsolutePath, token);
                    isSuccess = true;
                }
                catch (Exception ex)
                {
                    log.LogError("FTP: Renaming attempt #{Count} has failed with {ErrorMessage}", i, ex.Message);
                    await Task.Delay(10000, token);
                }
            }
            if (!isSuccess)
            {
                // After three failures, one last rename runs outside any catch, so its exception
                // reaches the caller. The worst case is four attempts spread over about 30
                // seconds.
                await conn.Rename(ub1.Uri.AbsolutePath, ub2.Uri.AbsolutePath, token);
            }
            log.LogInformation("FTP: file {Path} has been renamed successfully", ub1.Uri.AbsolutePath);
        }

        public Stream OpenFile(string filename, DownloadOptions options = null)
        {
            var uri = new UriBuilder(filename);
            IFtpClient? conn = null;
            Stream? stream = default;
            try
            {
                conn = ftpClientFactory.CreateFtpClient(filename, _credential, settings.FtpValidateCertificate);
                // Same ownership as CreateFile, but for reading: uploading is false, so the
                // wrapper skips the size check and only disposes the client on close.
                stream = new FtpWrapperStream(conn, conn.OpenRead(uri.Uri.AbsolutePath, FtpDataType.Binary, 0, true), filename, false);
                return stream;
            }
            catch
            {
                conn?.Dispose();
                throw;
            }
        }

        public IFolder OpenFolder(string folder)
        {
            // Does not contact the server; the folder opens its own connection for each operation.
            return new FtpFolder(this.ftpClientFactory, _credential, settings.FtpValidateCertificate, folder);
        }

        public async Task<bool> ValidatePath(string path, System.Threading.CancellationToken token)
        {
            var ub = new UriBuilder(path);
            using (var conn = await ftpClientFactory.CreateFtpClientAsync(path, _credential, settings.FtpValidateCertificate, token))
            {
                // Checks for a directory, not a file, at the given path.
                return await conn.DirectoryExists(ub.Uri.AbsolutePath, token);
            }
        }

        /// <summary>
        /// This is an iterator method, so nothing runs, not even opening the connection, until
        /// enumeration starts. The connection is disposed when enumeration completes or the
        /// enumerator is disposed early.
        /// </summary>
        public  System.Collections.Generic.IEnumerable<FileDesc> GetFiles(string path, string searchpattern)
        {
            // The pattern becomes a regex that is tested against each bare entry name.
            var regex = FindFilesPatternToRegex.Convert(searchpattern);

            var ub = new UriBuilder(path);

            using (var conn = this.ftpClientFactory.CreateFtpClient(path, _credential, settings.FtpValidateCertificate))
            {
                // Fetches the whole listing in one call, asking for sizes and modify times.
                var ents =  conn.GetListing(ub.Uri.AbsolutePath, FtpListOption.Size | FtpListOption.Modify);

                foreach (var ent in ents)
                {
                    if (ent.Type != FtpObjectType.File)
                        continue;
                    if (!regex.IsMatch(ent.Name))
                        continue;

                    // A modify time of DateTime.MinValue means none was reported, so the creation
                    // time is used instead. Either value is stamped with a zero offset.
                    var dt = ent.Modified == DateTime.MinValue ? ent.Created : ent.Modified;
                    yield return new FileDesc(ent.Name, new DateTimeOffset(dt, TimeSpan.Zero), ent.Size, null);
                }
            }
        }

        #endregion

    }
}
