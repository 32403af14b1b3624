/*
 * Builds a backup ZIP by writing a metadata entry first and then running an ordered list of tasks,
 * each of which adds entries to one shared ZipArchive. StartBackup picks the compression level and
 * writes either straight into the caller's stream or into a temp file. The temp file is used when
 * the caller's stream cannot seek or a system parameter asks for one. FinishingTask then closes
 * the archive and, when a temp file was used, copies it to the caller's stream, retrying once on
 * an IOException. Tasks write through CreateEntry and the ZipFile/ZipDbTable helpers, which share
 * one lock so only one entry is open at a time, and each entry may be wrapped in an encrypting
 * stream.
 */
using ExtensionUtils;
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.Filesystem.Local;
using _BRIVOLIA.Tasks;
using System.Collections.Concurrent;
using _BRIVOLIA.BackupRestore.BackupTasks;

namespace _BRIVOLIA.BackupRestore
{
    public class _brivoliaBackup : _brivoliaBackupAndRestoreBase
    {
        private BackupOptions _options;
        /// <summary>
        /// The archive every task writes into; created in StartBackup and disposed in
        /// FinishingTask, so it is null before a run starts.
        /// </summary>
        private ZipArchive _zipStream;
        /// <summary>
        /// Non-null only in temp-file mode, where it holds the caller's stream that receives the
        /// finished archive; FinishingTask checks this field to decide whether an upload is needed.
        /// </summary>
        private Stream _originalStream;
        /// <summary>
        /// Empty by default, so the final task that stores additional folders is skipped unless
        /// PutAdditionalFolders supplied some.
        /// </summary>
        private IEnumerable<FsFolder> _additionalFolders = [];
        /// <summary>
        /// Serializes every entry write and the final dispose, since a ZipArchive in create mode
        /// can have only one entry open at a time.
        /// </summary>
        private readonly object _zipStreamLock = new object();
        /// <summary>
        /// Stays Fastest in support-info runs, because StartBackup only changes it when
        /// GenerateSupportInfo is false.
        /// </summary>
        private CompressionLevel _compressionLevel = CompressionLevel.Fastest;

        /// <summary>
        /// Stays empty in direct mode, so the File.Exists check in FinishingTask finds nothing to
        /// delete.
        /// </summary>
        private string _tempFile = "";
        /// <summary>
        /// Runs from StartBackup to the end of FinishingTask, so the logged total covers writing
        /// and uploading.
        /// </summary>
        private readonly Stopwatch _time = new();

        /// <summary>
        /// Registers the tasks in the order they run. The skip and folder lambdas read Options and
        /// Folders only when called, so settings changed after construction but before the run
        /// still take effect.
        /// </summary>
        public _brivoliaBackup(ILogger logger) : base(logger)
        {
            StopOnError = true;
            _tasks.Add(new BackupOMTask(this));
            _tasks.Add(new BackupMappingTable(this));
            _tasks.Add(new CallHistoryTask(this));
            _tasks.Add(new MyPhoneTask(this));
            _tasks.Add(new StatisticsTask(this));
            _tasks.Add(new RecordingsDb(this));
            _tasks.Add(new JwtTokensToCSV(this));
            // Top-level prompts only; Sets is excluded here because the next task archives that
            // subfolder under its own name.
            _tasks.Add(new FilesTask(this, "http Prompts", "httpprompts", () => !Options.IncludePrompts, () => Folders.Prompts, true)
            {
                ExcludeFolders = new[] { "Sets" },
                SearchPattern = "*.wav;*.xml"
            });
            // Prompt sets under Sets, with the listed subfolders left out of the archive.
            _tasks.Add(new FilesTask(this, "IVR Prompts", "ivrprompts", () => !Options.IncludePrompts, () => Folders.Prompts?.OpenSubfolder("Sets"), true)
            {
                ExcludeFolders =
                [
                    "03E2DC8C-3382-43E2-A9D5-115F92C847BE", "0D767FEA-10A3-4BA4-8A57-FE74BDABE4E5", "1169FAC7-5570-43E3-8C75-AA3A965791E6",
                    "1E6ED594-AF95-4BB4-AF56-B957AC87D6D7", "2FDANISH-C98B-4CCA-B4F6-5049AADC24BB", "307392E1-F915-4F3A-9362-5049AADC242C",
                    "32E3AD5C-3252-4EF2-A9D5-115A92B847AF", "43E89581-DAD8-B6F4-7660-15D48B5E6026", "43EDFDBA-1C46-42D8-A47C-27A86BEFFF76",
                    "52AUSSIE-F462-4B74-AA85-A1600DB86D57", "55RUSSIA-1SS6-4IA8-A47C-27A86BEFF5TF", "8210456B-9412-497F-AD77-3S990T4499MB",
                    "8210986B-9412-497f-AD77-3A554F4A9BDB", "BULGARIAN-4A4F-4160-B143-488A18BE8BA8", "CHINESEB-9412-497f-AD77-3A554F4A9BDB",
                    "CZECH-4B4F-4160-B143-488A18BE8BA8", "F1BAA317-E130-44FF-B467-63AE7F9EC061", "JAPAN616-A130-47AF-A467-30AE7F9AC661",
                    "UKRAINEP-4512-485D-AFGG-UKR54F4A9BDB"
                ],
                SearchPattern = "*.wav;*.xml"
            });
            // Needs Folders.VoiceMails, which is why CheckParameters requires that folder whenever
            // prompts are included.
            _tasks.Add(new FilesTask(this, "Voicemail prompts", "vmailprompts", () => !Options.IncludePrompts, () => Folders.VoiceMails?.OpenSubfolder("Data"), true)
            {
                SearchPattern = "*.wav;*.xml",
                MaximalFolderDepth = 1,
            });
            _tasks.Add(new FilesTask(this, "Voice mails", "voicemails", () => !Options.IncludeVoiceMails, () => Folders.VoiceMails?.OpenSubfolder("Extensions"), true)
            {
                SearchPattern = "*.wav",
                MaximalFolderDepth = 1
            });
            _tasks.Add(new FilesTask(this, "CRM Integration", "CrmIntegration", () => !Options.IncludeCrmIntegration, () => Folders.CrmIntegration, true));
            // Not tied to an option: skipped only in support-info runs.
            _tasks.Add(new FilesTask(this, "Reports logo", "ReportsLogo", () => GenerateSupportInfo, () => Folders.ReportsLogo, true));
            _tasks.Add(new FilesTask(this, "Recorded calls", "recordings", () => !Options.IncludeRecordings, () => Folders.Recordings, true)
            {
                SearchPattern = "*.wav",
                MaximalFolderDepth = 1,
            });
            // Unlike the other file tasks, no skip predicate is passed here.
            _tasks.Add(new ProvFilesTask(this, "Phone provisioning files", "provisioning", () => Folders.ProvisioningAndFirmware));
            // Runs only when provisioning and firmware are included and a fax folder exists.
            _tasks.Add(new FilesTask(this, "Fax Configuration", "Fax", () => !Options.IncludeProvisioningAndFirmware || Folders.FaxData == null, () => Folders.FaxData, true)
            {
                ExcludeFolders = ["Cfg", "Temp"]
            });
            // Uses predicates instead of name lists: a folder named Apple in any letter case is
            // excluded, and in support-info runs files whose names start with domain_key_ are
            // excluded.
            _tasks.Add(new ControlledFilesTask(this, "Certificates", "Certificates", () => GenerateSupportInfo || Folders.Certificates == null, () => Folders.Certificates, true)
            {
                ExcludeFolders = (x) => "Apple".Equals(x, StringComparison.OrdinalIgnoreCase),
                ExcludeFiles = (x) => GenerateSupportInfo && x.StartsWith("domain_key_", StringComparison.OrdinalIgnoreCase)
            });
            // Not tied to an option: included whenever the folder is set.
            _tasks.Add(new FilesTask(this, "Profile pictures", "ProfilePictures", () => Folders.ProfilePictures == null, () => Folders.ProfilePictures, true));
            _tasks.Add(new ChatFilesTask(this, "Chat files", "ChatFiles", () => !Options.IncludeMyPhoneHistory || Folders.ChatFiles == null, () => Folders.ChatFiles));
            _tasks.Add(new FilesTask(this, "Hotel Module data", "HotelModule", () => Folders.HotelModule == null, () => Folders.HotelModule, true)
            {
                MaximalFolderDepth = 1,
            });
            // Final task: runs one FilesTask per additional folder inline. The outer task takes
            // each inner task's name and description and advances progress by one per folder, so
            // three folders give MaxProgressValue 3 and three progress updates.
            _tasks.Add(new BaseTask(x =>
            {
                x.CurrentProgressValue = 0;

                // The folder sequence is enumerated here, again in the loop and in SkipTask, so it
                // must yield the same folders each time.
                x.MaxProgressValue = _additionalFolders.Count();
                x.HasProgress = x.MaxProgressValue > 0;
                x.MaxProgressFixed = true;

                foreach (var fld in _additionalFolders)
                {
                    // Never skipped; the folder's name serves as both display name and archive
                    // folder name.
                    var additionalFolder = new FilesTask(this, fld.Name, fld.Name, () => false, () => fld, true);
                    x.Name = additionalFolder.Name;
                    x.Description = additionalFolder.Description;
                    // Forwards the inner task's errors so they surface as errors of this task.
                    additionalFolder.Error += (a, b) => x.FireError(b);
                    additionalFolder.Run();
                    additionalFolder.EventWaitHandle.Set();
                    x.CurrentProgressValue++;
                    x.FireProgressChanged();
                }
            })
            {
                // Skips the whole task, progress included, when no additional folders were given.
                SkipTask = () => !_additionalFolders.Any(),
                Name = "Saving additional folders...",
                HasProgress = true,
            });
        }

        /// <summary>
        /// When false, FinishingTask leaves the caller's stream open, and in direct mode it also
        /// leaves the archive undisposed.
        /// </summary>
        public bool CloseStreamWhenFinish { get; set; } = true;

        public BackupOptions Options
        {
            get => _options;
            set
            {
                if (IsWorking)
                    throw new InvalidOperationException("Cannot change parameter while processing");
                _options = value;
            }
        }

        /// <summary>
        /// These setters exist because the base class gives these properties protected setters;
        /// each one rejects changes during a run.
        /// </summary>
        public void SetLicense(LicenseInformation value)
        {
            if (IsWorking)
                throw new InvalidOperationException("Cannot change parameter while processing");
            License = value;
        }

        public void SetMailSettings(MailSettings mailSettings)
        {
            if (IsWorking)
                throw new InvalidOperationException("Cannot change parameter while processing");

            MailSettings = mailSettings;
        }

        public void SetGeneralSettings(GeneralSettings settings)
        {
            if (IsWorking)
                throw new InvalidOperationException("Cannot change parameter while processing");

            GeneralSettings = settings;
        }

        /// <summary>
        /// Throws on the first missing dependency that the selected options need, and the phone
        /// system must also be connected when it is included. Prompts require both the prompts and
        /// voicemail folders, because the voicemail-prompt task reads VoiceMails/Data.
        /// </summary>
        public override void CheckParameters()
        {
            if (Options.IncludePhoneSystem)
            {
                if (PhoneSystemRoot == null || !PhoneSystemRoot.Connected)
                    throw new ArgumentNullException("PhoneSystemRoot");
            }

            if (Folders == null)
                throw new ArgumentNullException("Folders");

            if (Options.IncludeCallHistory && DbCallHistory == null)
                throw new ArgumentNullException("DbCallHistory");

            if (Options.IncludeMyPhoneHistory && DbMyPhone == null)
                throw new ArgumentNullException("DbMyPhone");

            if (Options.IncludePhoneSystem && DbConfig == null)
                throw new ArgumentNullException("DbConfig");

            if (Options.IncludeLicense && License == null)
                throw new ArgumentNullException("License");

            if (Options.IncludePrompts && Folders.Prompts == null)
                throw new ArgumentNullException("Folders.Prompts");
            if (Options.IncludePrompts && Folders.VoiceMails == null)
                throw new ArgumentNullException("Folders.VoiceMails");
            if (Options.IncludeVoiceMails && Folders.VoiceMails == null)
                throw new ArgumentNullException("Folders.VoiceMails");
            if (Options.IncludeRecordings && Folders.Recordings == null)
                throw new ArgumentNullException("Folders.Recordings");
            if (Options.IncludeProvisioningAndFirmware && Folders.ProvisioningAndFirmware == null)
                throw new ArgumentNullException("Folders.ProvisioningAndFirmware");
            // Base checks run only after all backup-specific checks have passed.
            base.CheckParameters();
        }

        /// <summary>
        /// A null disableCompression means the PsBackupNoCompression system parameter decides. For
        /// example, a parameter value of true gives NoCompression for every task entry.
        /// Support-info runs ignore both and keep Fastest.
        /// </summary>
        public void StartBackup(Stream backupStream, bool useDirectStream = false, bool? disableCompression = null)
        {
            if (!GenerateSupportInfo)
            {
                if (disableCompression == null)
                {
                    disableCompression = PhoneSystemRoot.GetParameter<bool>(ParameterDefinitions.PsBackupNoCompression);
                }

                _compressionLevel = disableCompression.Value ? CompressionLevel.NoCompression : CompressionLevel.Fastest;
            }

            PrepareStart();
            // Timing starts after PrepareStart, just before any output is created.
            _time.Start();

            var zipFileStream = backupStream;
            // A temp file is used when BackupUseTmpFile is set or the stream cannot seek, unless
            // useDirectStream forces direct writing. For example, a non-seekable stream with
            // useDirectStream false is written to a temp file and copied over in FinishingTask.
            if (!useDirectStream && (PhoneSystemRoot.GetParameter<bool>(ParameterDefinitions.BackupUseTmpFile) || !backupStream.CanSeek))
            {
                _originalStream = backupStream;
                _tempFile = System.IO.Path.GetTempFileName();
                zipFileStream = new FileStream(_tempFile, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                Log.LogInformation("Backing up to temp file {Filename}", _tempFile);
            }

            // leaveOpen is false, so disposing the archive also closes zipFileStream, whether that
            // is the temp file or the caller's stream.
            _zipStream = new ZipArchive(zipFileStream, ZipArchiveMode.Create, false, new ZipEntryNameEncoder());
            // The metadata entry is always the first entry in the archive, written before any task
            // runs.
            try
            {
                WriteMetadata(_zipStream);
            }
            catch
            {
                if (_originalStream != null)
                {
                    _zipStream.Dispose();
                    File.Delete(_tempFile);
                }
                throw;
            }
            DoTasks();
        }

        public void PutAdditionalFolders(IEnumerable<FsFolder> additionalFolders)
        {
            _additionalFolders = additionalFolders;
        }

        /// <summary>
        /// Goes straight to the archive rather than through this class's CreateEntry, so metadata
        /// is always stored uncompressed and unencrypted.
        /// </summary>
        private void WriteMetadata(ZipArchive zipStream)
        {
            using var stream = zipStream.CreateEntry("metadata", CompressionLevel.NoCompression).Open();
            WriteHeader(stream);
        }

        /// <summary>
        /// Writes, in this order, the ASCII marker characters, a byte, a uint, the option flags,
        /// the UTC ticks, four int version parts, the encryption footprint and trailing zero
        /// fields.
        /// </summary>
        private void WriteHeader(Stream stream)
        {
            BinaryWriter bw = new(stream, Encoding.ASCII);
            bw.Write("3CXAA5D1D44173C4FDCA2DCC6CF1CC29460".ToCharArray());
            bw.Write((byte)1);
            bw.Write((uint)96);
            bw.Write(Options.ToUInt32());
            bw.Write(DateTime.UtcNow.Ticks);
            var strVersion = PhoneSystemRoot.GetParameterValue("VERSION");
            // A missing VERSION fails the backup, and new Version throws on a malformed value. A
            // two-part value such as 1.2 writes -1 for Build and Revision.
            if (string.IsNullOrEmpty(strVersion))
                throw new Exception("VERSION parameter is not found in the system");
            var ver = new Version(strVersion);
            bw.Write(ver.Major);
            bw.Write(ver.Minor);
            bw.Write(ver.Build);
            bw.Write(ver.Revision);

            ulong footPrint = 0;
            // ORing in the constant keeps the value nonzero for encrypted archives even if the
            // footprint is zero, while unencrypted archives always write 0.
            if (EncryptionEnabled)
                footPrint = (ulong)(4294967296L | EncryptionSettings.GetFootPrint());
            bw.Write(footPrint);
            bw.Write((long)0);
            bw.Write((long)0);
            bw.Write((int)0);
        }

        /// <summary>
        /// Used only to reopen the destination after the first upload from the temp file fails with
        /// an IOException; without it, that failure is rethrown.
        /// </summary>
        public Func<Stream> CreateBackupStream { get; set; }

        protected override void FinishingTask()
        {
            base.FinishingTask();
            Log.LogInformation("Starting finishing task...");
            try
            {
                if (_originalStream != null)
                {
                    // Disposing under the lock waits for any entry still being written, and it
                    // completes the temp file before it is copied.
                    lock (_zipStreamLock)
                    {
                        Log.LogInformation("Closing temp file stream");
                        _zipStream?.Dispose();
                    }
                    // A failed run uploads nothing, and the temp file is still deleted below.
                    if (IsSuccess)
                    {
                        try
                        {
                            UploadTemptoDestination();
                        }
                        catch (IOException e)
                        {
                            Log.LogWarning(e, "Exception during uploading. Trying to reopen and write again...");
                            if (CreateBackupStream == null)
                            {
                                Log.LogError("CreateBackupStream function is not set - cannot retry uploading");
                                throw;
                            }
                            // The broken stream is dropped with its errors ignored, and a fresh
                            // one is requested. A second failure is not retried and goes to the
                            // outer catch.
                            try
                            {
                                _originalStream.Dispose();
                            }
                            catch { }

                            _originalStream = CreateBackupStream();
                            Log.LogInformation("Backup stream was successfully reopened. Trying to upload..");
                            UploadTemptoDestination();
                        }
                    }
                }
                else
                {
                    lock (_zipStreamLock)
                    {
                        if (CloseStreamWhenFinish)
                            _zipStream?.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure here, including a failed retry, is logged and reported through
                // ExceptionOccured instead of escaping.
                Log.LogException(ex);
                ExceptionOccured(ex);
            }
            finally
            {
                try
                {
                    // Runs whether or not the upload succeeded; a locked temp file is only logged.
                    if (_tempFile != null && File.Exists(_tempFile))
                    {
                        File.Delete(_tempFile);
                        Log.LogInformation("Temp file is deleted");
                    }
                }
                catch
                {
                    Log.LogInformation("{Filename} is locked and not deleted", _tempFile);
                }
                try
                {
                    // In temp-file mode this closes the caller's stream too, unless
                    // CloseStreamWhenFinish is false.
                    if (CloseStreamWhenFinish)
                        _originalStream?.Dispose();
                }
                catch { }
            }
            _time.Stop();
            Log.LogInformation("Total time: {Elapsed}", _time.Elapsed);
        }

        /// <summary>
        /// Copies the whole temp file from its start to the destination's current position; it must
        /// run only after the archive has been disposed.
        /// </summary>
        private void UploadTemptoDestination()
        {
            if (_originalStream == null)
                throw new Exception("_originalStream must be not null");
            using (var readStream = new FileStream(_tempFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Log.LogInformation("Copying temp file to destination stream");
                readStream.CopyTo(_originalStream);
            }
        }

        /// <summary>
        /// False here; overriding it switches the task set and the entry filters to support-info
        /// behaviour.
        /// </summary>
        protected internal virtual bool GenerateSupportInfo => false;

        /// <summary>
        /// The caller must hold _zipStreamLock, as every ZipFile helper does, and must dispose the
        /// returned stream before another entry is opened. When encryption is on, the entry stream
        /// is wrapped in an EncryptStream.
        /// </summary>
        internal Stream CreateEntry(string name)
        {
            var resultStream = _zipStream?.CreateEntry(name, _compressionLevel).Open();
            if (resultStream == null)
                throw new Exception("_zipStream must be not null");
            Stream result = resultStream;
            return EncryptionEnabled ? new EncryptStream(result, EncryptionSettings.Encryptor) : result;
        }

        /// <summary>
        /// Copies src from its current position to its end into a new entry.
        /// </summary>
        internal void ZipFile(string dst, Stream src)
        {
            lock (_zipStreamLock)
            {
                using var resultStream = CreateEntry(dst);
                src.CopyTo(resultStream);
            }
        }

        /// <summary>
        /// Blocks on the async copy while holding the lock, so entries are written one after
        /// another.
        /// </summary>
        internal void ZipFile(string dst, FsFile src)
        {
            lock (_zipStreamLock)
            {
                using var resultStream = CreateEntry(dst);
                src.CopyToAsync(resultStream).Wait();
            }
        }

        /// <summary>
        /// Writes lines until getNextLine returns null; a null on the first call gives an empty
        /// entry.
        /// </summary>
        internal void ZipFile(string dst, Func<string> getNextLine)
        {
            lock (_zipStreamLock)
            {
                using var resultStream = CreateEntry(dst);
                using var sw = new StreamWriter(resultStream);
                string line = null;
                while ((line = getNextLine()) != null)
                {
                    sw.WriteLine(line);
                }
                sw.Flush();
            }
        }

        /// <summary>
        /// Writes the table to DbTables/&lt;table&gt;.csv, joined with the platform's separator by
        /// Path.Combine. The logged time covers only writeContent and closing the entry, not
        /// waiting for the lock.
        /// </summary>
        internal void ZipDbTable(string table, Action<Stream> writeContent)
        {
            lock (_zipStreamLock)
            {
                Stopwatch s = new Stopwatch();
                s.Start();
                using (var stream = CreateEntry(Path.Combine("DbTables", table + ".csv")))
                {
                    writeContent(stream);
                }
                s.Stop();
                Log.LogInformation("Table {Name} was zipped for: {Elapsed} ms", table, s.ElapsedMilliseconds);
            }
        }
    }
}
