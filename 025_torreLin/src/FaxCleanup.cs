/*
 * Clears out old sent faxes from the local fax folder. If remote storage is configured, each old
 * file is copied to the storage root and deleted locally only after the copy succeeds. Otherwise
 * files are deleted outright, but only when the fax auto-cleanup parameter is on. A fax is an XML
 * file plus TIF and PDF files with the same base name, and its age comes from the XML file's last
 * write time.
 */
using System;
using System.Threading.Tasks;
using ExtensionUtils;
using Microsoft.Extensions.Logging;
using Quartz;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.Tasks;
using ParameterDefinitions = GenericUtilsNet.ParameterDefinitions;
using PathUtils = GenericUtilsNet.PathUtils;

namespace _torreLin
{
    class FaxCleanup : CleanupJobBase, IJob
    {
        private IPhoneSystem phoneSystem;
        private ILogger<FaxCleanup> _logger;

        public FaxCleanup(Func<RemoteStorageSubsystem, IRemoteStorageService> remoteStorageServiceFactory, IPhoneSystem phoneSystem, ILogger<FaxCleanup> logger)
            : base(remoteStorageServiceFactory, RemoteStorageSubsystem.FAX, logger)
        {
            this.phoneSystem = phoneSystem;
            _logger = logger;
        }

        protected override async Task Cleanup(IRemoteStorageService storage,bool manual,System.Threading.CancellationToken cancellationToken)
        {
            IFolder targetDir = null;

            // A manual run uses age zero, so the threshold becomes the current time and every
            // existing fax qualifies.
            var age = manual ? TimeSpan.Zero : MaxFaxAge(storage);
            if(storage.IsConfigured())
            {
                _logger.LogInformation("AutoCleanup task will archive faxes older than {Value} days", age.TotalDays);
                // A non-null target folder makes ProcessFile archive and then delete; leaving it
                // null makes it delete only.
                targetDir = await storage.OpenFolderAsync(null);
            }
            else
            {
                if (!phoneSystem.GetParameter(ParameterDefinitions.FaxAutoCleanup))
                {
                    _logger.LogInformation("AutoDelete task is disabled");
                    return;
                }
                _logger.LogInformation("AutoCleanup task will delete faxes older than {Value} days", age.TotalDays);
            }

            var dir = LocalFaxDirectory;
            if (!System.IO.Directory.Exists(dir))
            {
                _logger.LogInformation("Source directory {Value} does not exist", dir);
                return;
            }
            // With an age of 30 days, a fax written 10 days ago is newer than the threshold and is
            // skipped, while one written 40 days ago is processed.
            var threshold = DateTimeOffset.UtcNow - age;
            _logger.LogTrace("Will process files older than {Value}", threshold.ToUniversalTime());

            foreach (var xmlFile in System.IO.Directory.EnumerateFiles(dir,"*.xml",System.IO.SearchOption.AllDirectories))
            {
                // Each fax has its own error handling, so one failure does not stop the remaining
                // files.
                try
                {
                    var fileTime = GetFileAge(xmlFile);
                    if (fileTime > threshold)
                    {
                        _logger.LogTrace("Skipping {Filename}: last write on {Time}", xmlFile, fileTime);
                        continue;
                    }
                    var (tif, pdf) = GetFaxFiles(xmlFile);
                    if (tif != null)
                    {
                        await ProcessFile(targetDir, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(xmlFile), tif));
                    }
                    if (pdf != null)
                    {
                        await ProcessFile(targetDir, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(xmlFile), pdf));
                    }
                    // The XML file is processed last, after its TIF and PDF.
                    await ProcessFile(targetDir, xmlFile);
                }
                catch (Exception e)
                {
                    _logger.LogError("Cannot process {Filename}: {ErrorMessage}", xmlFile, e.Message);
                }
            }
        }

        /// <summary>
        /// Builds only file names, not paths, from the XML base name: "a.xml" gives "a.tif" and
        /// "a.pdf".
        /// </summary>
        private static (string tif, string pdf) GetFaxFiles(string xml)
        {
            return (System.IO.Path.GetFileNameWithoutExtension(xml) + ".tif", System.IO.Path.GetFileNameWithoutExtension(xml) + ".pdf");
        }

        private async Task ProcessFile(IFolder targetDir, string filename)
        {
            // The local file is removed only when there is no archive target or the copy
            // succeeded; a failed copy leaves the file in place.
            if (targetDir is null ||
                (await Archive(targetDir, filename)))
            {
                Delete(filename);
            }
        }

        private void Delete(string filename)
        {
            try
            {
                // A missing companion file is logged and is not treated as an error.
                if (System.IO.File.Exists(filename))
                {
                    System.IO.File.Delete(filename);
                    _logger.LogTrace("Deleted {Filename}", filename);
                }
                else
                    _logger.LogInformation("File doesn't exist: {Filename}", filename);
            }
            catch (Exception e)
            {
                _logger.LogError("Cannot erase {Filename}: {ErrorMessage}", filename, e.Message);
            }
        }

        /// <summary>
        /// Any failure to open, create or copy the file returns false instead of throwing, which
        /// keeps ProcessFile from deleting the local file.
        /// </summary>
        private async Task<bool> Archive(IFolder folder, string localFile)
        {
            try
            {
                using (var localStream = System.IO.File.OpenRead(localFile))
                using (var remoteFile = folder.CreateFile(System.IO.Path.GetFileName(localFile)))
                {
                    _logger.LogTrace("AutoCleanup Archiving {LocalFile} to {RemoteFile}", localFile, remoteFile.FullName);
                    await remoteFile.CopyFromAsync(localStream);
                    return true;
                }
            }
            catch (Exception e)
            {
                _logger.LogError("AutoCleanup {Filename}: {ErrorMessage}", localFile, e.Message);
                return false;
            }
        }

        /// <summary>
        /// With remote storage, the days come from the storage schedule, with the fax-age
        /// parameter's default as the fallback; otherwise they come from the fax-age parameter
        /// itself.
        /// </summary>
        private TimeSpan MaxFaxAge(IRemoteStorageService storage)
            => TimeSpan.FromDays(storage.IsConfigured() ?
                                    storage.GetDaysSchedule(ParameterDefinitions.FaxMaxAge.DefaultValue) :
                                    phoneSystem.GetParameter(ParameterDefinitions.FaxMaxAge));

        /// <summary>
        /// The UTC last write time is used so the comparison with the UTC threshold is consistent.
        /// </summary>
        private static DateTime GetFileAge(string filename) => (new System.IO.FileInfo(filename)).LastWriteTimeUtc;

        private static string LocalFaxDirectory => System.IO.Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Fax", "Faxes", "Sent");
    }
}
