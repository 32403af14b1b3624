/*
 * Drives a restore as a graph of tasks built once in the constructor. Validation parses the
 * archive header and the root configuration XML. One unzip task then streams every archive entry
 * to the task that claims it, while truncation, folder-clean and follow-up tasks start once their
 * prerequisites finish. StartRestore takes a stream factory, optionally spools it to a temporary
 * file, and runs the full list; StartCleanup runs only validation and the folder cleans. Tasks
 * share state through this object: Archive, DbXml, MapXml, BackupOptions, ProvSubDirFound and
 * EtalonSubDir.
 */
using _BRIVOLIA.BackupRestore.RestoreTasks;
using _BRIVOLIA.Filesystem.Local;
using _BRIVOLIA.Tasks;
using ExtensionUtils;
using GenericUtilsNet;
using GenericUtilsNet.CustomStreams;
using LoggerNet;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.BackupRestore
{
    /// <summary>
    /// Every dependent task checks the validation task's state itself, so a failed or cancelled
    /// validation turns dependents into no-ops instead of letting them truncate or write data.
    /// </summary>
    public class _brivoliaRestore: _brivoliaBackupAndRestoreBase
    {
       /// <summary>
       /// Full task list, run by StartRestore; RestoreContent also scans it for IEntryRequestor
       /// tasks even when _tasks points at the cleanup list.
       /// </summary>
       private readonly List<BaseTask> _allTasks=new List<BaseTask>();

       /// <summary>
       /// Subset run by StartCleanup: the validation task plus every folder-clean task, with no
       /// database or restore work.
       /// </summary>
       private readonly List<BaseTask> _cleanFoldersTasks = new List<BaseTask>();

        /// <summary>
        /// Starts true and is set to false only by CheckLicense, just before it throws for a
        /// differing key or FQDN.
        /// </summary>
        public bool NewKeyIsOk { get; private set; } = true;

        private RestoreOptions _options;
        private Stream _backupStream;
        private Stream _ownStream;
        private string _tempFile;
        /// <summary>
        /// Factory for the per-worker streams that entries are re-read through; StartRestore
        /// replaces it with the caller's factory, or with one that opens the temporary file.
        /// </summary>
        internal Func<Stream> _streamGetter = () => new MemoryStream();
        /// <summary>
        /// Reflection handles cached by ChangeStream after their first lookup, so each private
        /// field is looked up once per instance.
        /// </summary>
        private FieldInfo _fieldDeflate;
        private FieldInfo _fieldSubRead;
        private FieldInfo _fieldDeflate64;

        /// <summary>
        /// Provisioning subfolder name; when it is still empty at setNewProvDir, that task fills it
        /// from the current parameter or from a random name.
        /// </summary>
        public string ProvSubDirFound { get; set; } = "";

        public BackupOptions? BackupOptions { get; private set; }
        public bool IgnoreFqdn { get; set; }
        /// <summary>
        /// Full path of the template provisioning folder, set by the validation task and copied
        /// into a new provisioning subfolder by setNewProvDir.
        /// </summary>
        internal String EtalonSubDir { get; private set; } = "";

        /// <summary>
        /// Receives the backup version and the IgnoreWmKeys flag during validation.
        /// </summary>
        public IPhoneSystemCleanManager PhoneSystemCleanManager { get; set; } = new DefaultCleanManager();

        public _brivoliaRestore(Microsoft.Extensions.Logging.ILogger logger) : base(logger)
        {
            // first task is always validation of content
            var validateContent = new BaseTask(
                x =>
                {
                    // The stream is set by StartRestore; a cleanup run without a prior
                    // StartRestore fails here unless this task is skipped.
                    if (_backupStream == null) throw new Exception("_backupStream is null");

                    try
                    {
                        // Header, password, licence and the two required XML entries are all
                        // checked first; EtalonSubDir is set only after they pass.
                        ValidateContent(this, _backupStream);
                        EtalonSubDir = GetEtalonProvisioningPath();
                    }
                    catch
                    {
                        // Cancels the whole run before rethrowing; every dependent checks this
                        // task's state and returns on Faulted or Cancelled.
                        Cancel();
                        throw;
                    }
                })
            {
                // Validation runs only when the phone system configuration is being restored; when
                // skipped, DbXml, MapXml and Archive stay unset.
                SkipTask = () => Options.IncludePhoneSystem.Restore == false,
                Name = "Validating backup...",
                HasProgress = false
            }; // always first
            // Added to both lists, so a cleanup run validates the archive before any folder is
            // cleaned.
            _allTasks.Add(validateContent);
            _cleanFoldersTasks.Add(validateContent);
            // second task is always restoring content if content is valid
            var unzipBackup = new DependedTask(this, x =>
                {
                    // Entry streaming depends only on validation and returns without reading any
                    // entry when validation failed or was cancelled.
                    var taskState = validateContent.State;
                    if (taskState == TaskState.Cancelled ||
                        taskState == TaskState.Faulted
                        ) return;

                    if (_backupStream == null) throw new Exception("_backupStream is null");

                    // Resets the progress value and turns the progress display off before entries
                    // are streamed.
                    x.CurrentProgressValue = 0;
                    x.HasProgress = false;
                    RestoreContent();
                }, 
                new[] {validateContent})
            {
                // Never skipped; whether anything is unzipped depends on the validation state and
                // on which listener tasks are still waiting.
                SkipTask = () => false,
                Name = "Unzipping backup...",
                HasProgress = true
            }; // always second
            _allTasks.Add(unzipBackup);

            // Truncates the listed configuration-database tables; the database and object model
            // restores that depend on it start only after it finishes.
            var statClean = new DependedTask(this, x =>
            {
                if (validateContent.State == TaskState.Faulted ||
                    validateContent.State == TaskState.Cancelled
                )
                {
                    return;
                }
                // Without a configuration database there is nothing to truncate, so the task
                // returns instead of failing.
                if (DbConfig is null) return;
                Log.LogInformation("Starting to clean Statistics tables");
                // Wait keeps the task running until truncation completes, so dependent tasks start
                // only afterwards.
                DbConfig.TruncateTablesAsync(["s_reportrequest", "s_reporterconfig", "s_scheduledconf", "s_wakeupcalls",
                        "meetingsession", "s_sbc","s_push", "recording_participant", "recordings", "s_cors_settings", "s_wmpolling", "s_voicemail",
                        "s_websitelink", "private.jwt_signing_keys", "private.refresh_tokens", "s_geolocation", "s_trunklocation"])
                    .Wait();

                Log.LogInformation("Statistics tables have been cleaned up");
            },
            new[] { validateContent })
            {
                Name = "Cleaning Statistics tables",
                Description = "Cleaning Statistics tables",
                SkipTask = () => Options.IncludePhoneSystem.Clean == false,
                HasProgress = false
            };
            // Same pattern for the call history database: queue call, segment, participant,
            // quality and call tables are emptied.
            var callhistClean = new DependedTask(this, x =>
            {
                if (validateContent.State == TaskState.Faulted ||
                    validateContent.State == TaskState.Cancelled
                )
                {
                    return;
                }
                if (DbCallHistory is null) return;
                Log.LogInformation("Starting to clean Call History tables");
                DbCallHistory.TruncateTablesAsync(["callcent_queuecalls", "callcent_ag_dropped_calls", "callcent_ag_queuestatus",
                        "cl_segments", "cl_participants", "cl_party_info", "cl_quality", "cl_calls"])
                    .Wait();

                Log.LogInformation("Call History tables have been cleaned up");
            },
            new[] { validateContent })
            {
                Name = "Cleaning Call History tables",
                Description = "Cleaning Call History tables",
                SkipTask = () => Options.IncludeCallHistory.Clean == false,
                HasProgress = false
            };

            // Same pattern for the MyPhone database; the chat template and scheduled report
            // restores depend on it.
            var myphoneClean = new DependedTask(this, x =>
            {
                if (validateContent.State == TaskState.Faulted ||
                    validateContent.State == TaskState.Cancelled
                    )
                {
                    return;
                }
                if (DbMyPhone is null) return;
                Log.LogInformation("Starting to clean MyPhone tables");
                DbMyPhone.TruncateTablesAsync(["chat_dest2chat_mess", "chat_history_mess",
                        "myphone_callhistory_v14", "chat_participant", "chat_message", "chat_conversation_member", "chat_results",
                        "chat_conversation", "chattemplate_category", "chattemplate_language", "chattemplate", "scheduled_reports"])
                    .Wait();

                Log.LogInformation("MyPhone tables have been cleaned up");
            },
            new[] { validateContent })
            {
                Name = "Cleaning MyPhone tables",
                Description = "Cleaning MyPhone tables",
                SkipTask = () => Options.IncludeMyPhoneHistory.Clean == false,
                HasProgress = false
            };

            // statClean is declared first but added last of the three; all three depend only on
            // validation.
            _allTasks.Add(callhistClean);
            _allTasks.Add(myphoneClean);
            _allTasks.Add(statClean);
            // The database restore task waits for all three truncations, so it starts only after
            // all three databases are emptied.
            var dbCallHistory = new RestoreDbTask(this, [callhistClean, myphoneClean, statClean]);
            _allTasks.Add(dbCallHistory);

            // Clearing the object model depends only on validation; restoring it also waits for
            // the statistics truncation.
            var clearOM = new ClearOMTask(this, [validateContent]);
            _allTasks.Add(clearOM);

            var restoreOM = new RestoreOMTask(this, [clearOM, statClean]);
            _allTasks.Add(restoreOM);

            // Chat templates and scheduled reports need both the emptied MyPhone tables and the
            // restored object model.
            var restoreChatTemplates = new RestoreChatTemplates(this, new[] { myphoneClean, restoreOM });
            _allTasks.Add(restoreChatTemplates);

            var restoreScheduledReports = new RestoreScheduledReports(this, new[] { myphoneClean, restoreOM });
            _allTasks.Add(restoreScheduledReports);

            // The tunnel password is restored only after the object model restore has finished.
            var restoreTunnelPasswordTask = new RestoreTunnelPasswordTask(this, [restoreOM]);
            _allTasks.Add(restoreTunnelPasswordTask);

            // Entries named in ExcludeFolders are left in place by the clean, including the Sets
            // subfolder that gets its own clean and restore below.
            var cleanPrompts = new CleanFolderTask(this, "http Prompts",
                () => Options.IncludePrompts.Clean == false,
                () => Folders.Prompts, true, validateContent)
            {
                ExcludeFolders = new[] { "Hotel", "Sets", "Empty.wav", "onhold.wav", "USProgresstone.wav", "ResponseOrdering.xml", "OfficeClosed.wav" },
            };
            _allTasks.Add(cleanPrompts);
            _cleanFoldersTasks.Add(cleanPrompts);

            // The archive name httpprompts is passed with the same skip option and folder getter
            // as the clean, and .wav and .xml as allowed extensions.
            _allTasks.Add(new RestoreFolderTask(this, "http Prompts", "httpprompts", () => Options.IncludePrompts.Restore == false,
                    () => Folders.Prompts, new[] { cleanPrompts })
            {
                AllowedFileExtensions = new HashSet<string>() { ".wav", ".xml" }
            });
            
            // IVR prompts set restore
            var cleanPromptsSets = new CleanFolderTask(this, "IVR Prompts",
                () => Options.IncludePrompts.Clean == false,
                () => Folders.Prompts?.OpenSubfolder("Sets"), true, validateContent)
            {
                ExcludeFolders = new[] { "EN_Synth_Carol", "EN_Synth_AT&T_Crystal", "8210986B-9412-497f-AD77-3A554F4A9BDB" },
            };
            _allTasks.Add(cleanPromptsSets);
            _cleanFoldersTasks.Add(cleanPromptsSets);

            // Held in a variable because the Linux folder-name adjustment depends on it.
            var restorePrompts = new RestoreFolderTask(this, "IVR Prompts", "ivrprompts",
                () => Options.IncludePrompts.Restore == false,
                () => Folders.Prompts?.OpenSubfolder("Sets"), new[] { cleanPromptsSets })
            {
                AllowedFileExtensions = new HashSet<string>() { ".wav", ".xml" }
            };
            _allTasks.Add(restorePrompts);

            // Only on Linux, where folder names are case-sensitive, are third-level folders under
            // Sets renamed to lower case after the restore.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                var restorePrompts_AdjustNames = new DependedTask(this, x =>
                {
                    if (restorePrompts.State == TaskState.Cancelled ||
                        restorePrompts.State == TaskState.Faulted) return; // cancelled or faulted

                    // The sub-sub-folders in folder 'Sets'
                    var startFolder = Folders.Prompts?.OpenSubfolder("Sets");
                    // Returns when the prompts folder or its Sets subfolder cannot be opened.
                    if (startFolder == null) return;
                    // Walks two levels: for Sets/English/Greetings, Greetings is moved to
                    // greetings; names already in lower case are left alone, so no folder is moved
                    // onto itself.
                    foreach (var l2F in startFolder.GetSubfolders())
                    {
                        var l2 = startFolder.OpenSubfolder(l2F);
                        if (l2 != null)
                        {
                            foreach (var l3F in l2.GetSubfolders())
                            {
                                var lowerCase = l3F.ToLowerInvariant();
                                if (!l3F.Equals(lowerCase)) l2.MoveSubfolder(l3F, lowerCase);
                            }
                        }
                    }
                },
                new[] { restorePrompts })
                {
                    Name = "Adjusting prompts folders",
                    Description = "Adjusting prompts folders",
                    SkipTask = () => Options.IncludePrompts.Restore == false,
                    HasProgress = false
                };
                _allTasks.Add(restorePrompts_AdjustNames);
            }

            // Voicemail prompts live in the Data subfolder of the voicemail root and follow the
            // prompts options, not the voicemail options.
            var cleanVmailPrompts = new CleanFolderTask(this, "Voicemail prompts",
                () => Options.IncludePrompts.Clean == false,
                () => Folders.VoiceMails?.OpenSubfolder("Data"), true, validateContent);
            _allTasks.Add(cleanVmailPrompts); 
            _cleanFoldersTasks.Add(cleanVmailPrompts);
            
            _allTasks.Add(new RestoreFolderTask(this, "Voicemail prompts", "vmailprompts", () => Options.IncludePrompts.Restore == false,
                    () => Folders.VoiceMails?.OpenSubfolder("Data"), new[] { cleanVmailPrompts })
            {
                AllowedFileExtensions = new HashSet<string>() { ".wav", ".xml" }
            });

            // Per-extension voicemails live in the Extensions subfolder and follow the voicemail
            // options.
            var cleanVmails = new CleanFolderTask(this, "Voice mails",
                () => Options.IncludeVoiceMails.Clean == false,
                () => Folders.VoiceMails?.OpenSubfolder("Extensions"), true, validateContent);
            _allTasks.Add(cleanVmails);
            _cleanFoldersTasks.Add(cleanVmails);

            _allTasks.Add(new RestoreFolderTask(this, "Voice mails", "voicemails",
                    () => Options.IncludeVoiceMails.Restore == false,
                    () => Folders.VoiceMails?.OpenSubfolder("Extensions"), new[] { cleanVmails })
            {
                AllowedFileExtensions = new HashSet<string>() { ".wav", ".xml" }
            });

            // Recordings follow their own options, and the restore is given only .wav as an
            // allowed extension.
            var cleanRecordings = new CleanFolderTask(this, "Recorded calls",
                () => Options.IncludeRecordings.Clean == false,
                () => Folders.Recordings, true, validateContent);
            _allTasks.Add(cleanRecordings);
            _cleanFoldersTasks.Add(cleanRecordings);

            _allTasks.Add(new RestoreFolderTask(this, "Recorded calls", "recordings",
                () => Options.IncludeRecordings.Restore == false,
                () => Folders.Recordings, new[] { cleanRecordings })
            {
                AllowedFileExtensions = new HashSet<string>() { ".wav" }
            });

            // The CRM restore task is given no allowed-extension set.
            var cleanCRMIntegration = new CleanFolderTask(this, "CRM integration",
                () => Options.IncludeCrmIntegration.Clean == false,
                () => Folders.CrmIntegration, true, validateContent);
            _allTasks.Add(cleanCRMIntegration);
            _cleanFoldersTasks.Add(cleanCRMIntegration);

            _allTasks.Add(new RestoreFolderTask(this, "CRM integration", "CrmIntegration",
                () => Options.IncludeCrmIntegration.Restore == false,
                () => Folders.CrmIntegration, new[] { cleanCRMIntegration }));

            // Never skipped; instead of an exclusion list, this clean gets a predicate that
            // matches one file name case-insensitively.
            var cleanReportLogoFolder = new BaseCleanFolderTask(this, "Reports logo",
                () => false,
                () => Folders.ReportsLogo, 
                (string x) => x.Equals("brivolia_logo.bmp", StringComparison.OrdinalIgnoreCase), 
                validateContent);
            _allTasks.Add(cleanReportLogoFolder);
            _cleanFoldersTasks.Add(cleanReportLogoFolder);

            // Never skipped either, so the reports logo folder is refilled on every full restore.
            _allTasks.Add(new RestoreFolderTask(this, "Reports logo", "ReportsLogo", () => false,
                () => Folders.ReportsLogo, new[] { cleanReportLogoFolder }));

            // Provisioning uses its own clean and restore task types; setNewProvDir waits for the
            // restore.
            var cleanProv = new CleanProvFolderTask(this, "Phone provisioning files",
                () => Options.IncludeProvisioningAndFirmware.Clean == false,
                () => Folders.ProvisioningAndFirmware, validateContent);
            _allTasks.Add(cleanProv);
            _cleanFoldersTasks.Add(cleanProv);

            var restoreProv = new RestoreProvFolderTask(this, "Phone provisioning files", "provisioning",
                () => Options.IncludeProvisioningAndFirmware.Restore == false,
                () => Folders.ProvisioningAndFirmware, new[] { cleanProv });
            _allTasks.Add(restoreProv);
     
            // Profile pictures, chat files and hotel data have no option of their own and are
            // skipped only when their folder is not configured.
            var cleanProfilePictures = new CleanFolderTask(this, "Profile pictures",
                () => (Folders.ProfilePictures == null),
                () => Folders.ProfilePictures, true, validateContent);
            _allTasks.Add(cleanProfilePictures);
            _cleanFoldersTasks.Add(cleanProfilePictures);

            _allTasks.Add(new RestoreFolderTask(this, "Profile pictures", "ProfilePictures",
                () => (Folders.ProfilePictures == null),
                () => Folders.ProfilePictures, new[] { cleanProfilePictures }));

            var cleanChatFiles = new CleanFolderTask(this, "Chat files",
                () => (Folders.ChatFiles == null),
                () => Folders.ChatFiles, false, validateContent);
            _allTasks.Add(cleanChatFiles);
            _cleanFoldersTasks.Add(cleanChatFiles);

            _allTasks.Add(new RestoreFolderTask(this, "Chat files", "ChatFiles",
                () => (Folders.ChatFiles == null),
                () => Folders.ChatFiles, new[] { cleanChatFiles }));

            var cleanHotelData = new CleanFolderTask(this, "Hotel Module data",
                () => (Folders.HotelModule == null),
                () => Folders.HotelModule, true, validateContent);
            _allTasks.Add(cleanHotelData);
            _cleanFoldersTasks.Add(cleanHotelData);

            _allTasks.Add(new RestoreFolderTask(this, "Hotel Module data", "HotelModule",
                () => (Folders.HotelModule == null),
                () => Folders.HotelModule, new[] { cleanHotelData }));
            
 
            // Points PROVISIONING_FOLDER at the restored provisioning subfolder and moves
            // COMPANY_LOGO into it; it runs after both the object model and the provisioning files
            // are restored.
            var setNewProvDir = new DependedTask(this, x =>
            {
                if (restoreProv.State == TaskState.Cancelled ||
                    restoreProv.State == TaskState.Faulted) return; // cancelled or faulted

                // May be null when the parameter does not exist, whereas PROVISIONING_FOLDER_ROOT
                // must exist or the call throws.
                var oldProvPath = PhoneSystemRoot.GetParameterValue("PROVISIONING_FOLDER");
                
                var provRoot = PhoneSystemRoot.GetRequiredParameterValue("PROVISIONING_FOLDER_ROOT");

                // An empty ProvSubDirFound means no subfolder name has been chosen yet, so one is
                // picked here and the template folder is copied into it.
                if (string.IsNullOrEmpty(ProvSubDirFound))
                {
                    // Copy prov sub directory
                    string newDir;
                    if (string.IsNullOrEmpty(oldProvPath))
                    {
                        // With no current subfolder, a random name is generated with bounds 10 and
                        // 15 from numbers and characters, and placed under the provisioning root.
                        ProvSubDirFound = GenericUtilsNet.PasswordGenerator.GenerateRandomPassword(10, 15, PasswordGenerationOptions.NumbersAndChars);
                        newDir = Path.Combine(provRoot, ProvSubDirFound);
                    }
                    else
                    {
                        // Keeps the existing subfolder name and copies into the path the phone
                        // system reports for it.
                        ProvSubDirFound = oldProvPath;
                        newDir = PhoneSystemRoot.GetProvisioningPath();
                    }

                    // Copies the template folder recursively, overwriting files that already
                    // exist.
                    DirectoryCopy(EtalonSubDir, newDir, true);
                }

                // An existing parameter is updated in place, and a missing one is created as an
                // installation parameter with a description; an existing but empty value takes the
                // first branch, although the check above treated it as missing.
                if (oldProvPath != null)
                {
                    PhoneSystemRoot.SetParameter("PROVISIONING_FOLDER", ProvSubDirFound);
                }
                else
                {
                    PhoneSystemRoot.SetParameter("PROVISIONING_FOLDER", ProvSubDirFound, SOLLAVEX.Configuration.ParameterType.Installation,
                        "Subfolder of provisioning URL. Provisioning URL location is provided by Web Core");
                }
                
                var oldCompanyLogo = PhoneSystemRoot.GetParameterValue("COMPANY_LOGO");
                if (!string.IsNullOrEmpty(oldCompanyLogo))
                {
                    // Keeps only the file name of the old logo path and accepts either separator:
                    // C:\data\logo.png becomes C:/data/logo.png, the last slash is at index 7, and
                    // logo.png remains.
                    var idx = oldCompanyLogo.Replace('\\', '/').LastIndexOf('/');
                    if (idx >= 0)
                    {
                        oldCompanyLogo = oldCompanyLogo[(idx + 1)..];
                    }

                    // The logo is then expected inside the restored subfolder, as
                    // <root>/<ProvSubDirFound>/logo.png.
                    var newLogoFile = Path.Combine(PhoneSystemRoot.GetRequiredParameterValue("PROVISIONING_FOLDER_ROOT"),
                        ProvSubDirFound,
                        oldCompanyLogo);

                    PhoneSystemRoot.SetParameter("COMPANY_LOGO", newLogoFile);
                }
            },
                new BaseTask[] { restoreOM, restoreProv })
            {
                Name = "Setting new provsubdir folder",
                Description = "Setting new provsubdir folder",
                SkipTask = () => Options.IncludeProvisioningAndFirmware.Restore == false,
                HasProgress = false
            };
            _allTasks.Add(setNewProvDir);

            // Old templates are restored only after the provisioning parameter points at the final
            // subfolder.
            _allTasks.Add(new RestoreOldTemplates(this,
                new[]{setNewProvDir}));

            // Fax cleans are skipped when the fax root or the needed subfolder is missing; the
            // four Faxes cleans below test only for Faxes, and their getters open Failed, Sent,
            // ToSend or UnknownDest.
            var cleanFaxInbox = new CleanFolderTask(this, "Fax inbox",
                () => ((Folders.FaxData == null) || (Folders.FaxData.OpenSubfolder("Inbox") == null)),
                () => Folders.FaxData?.OpenSubfolder("Inbox"), true, validateContent);
            _allTasks.Add(cleanFaxInbox);
            _cleanFoldersTasks.Add(cleanFaxInbox);

            var cleanFaxTemp = new CleanFolderTask(this, "Fax temporary files",
                () => ((Folders.FaxData == null) || (Folders.FaxData.OpenSubfolder("Temp") == null)),
                () => Folders.FaxData?.OpenSubfolder("Temp"), true, validateContent);
            _allTasks.Add(cleanFaxTemp);
            _cleanFoldersTasks.Add(cleanFaxTemp);

            var cleanFaxDataFailed = new CleanFolderTask(this, "Fax Data",
                () => ((Folders.FaxData == null) || (Folders.FaxData.OpenSubfolder("Faxes") == null)),
                () => Folders.FaxData?.OpenSubfolder("Faxes")?.OpenSubfolder("Failed"), true, validateContent);
            _allTasks.Add(cleanFaxDataFailed);
            _cleanFoldersTasks.Add(cleanFaxDataFailed);

            var cleanFaxDataSent = new CleanFolderTask(this, "Fax Data",
                () => ((Folders.FaxData == null) || (Folders.FaxData.OpenSubfolder("Faxes") == null)),
                () => Folders.FaxData?.OpenSubfolder("Faxes")?.OpenSubfolder("Sent"), true, validateContent);
            _allTasks.Add(cleanFaxDataSent);
            _cleanFoldersTasks.Add(cleanFaxDataSent);

            var cleanFaxDataToSend = new CleanFolderTask(this, "Fax Data",
                () => ((Folders.FaxData == null) || (Folders.FaxData.OpenSubfolder("Faxes") == null)),
                () => Folders.FaxData?.OpenSubfolder("Faxes")?.OpenSubfolder("ToSend"), true, validateContent);
            _allTasks.Add(cleanFaxDataToSend);
            _cleanFoldersTasks.Add(cleanFaxDataToSend);

            var cleanFaxDataUnknownDest = new CleanFolderTask(this, "Fax Data",
                () => ((Folders.FaxData == null) || (Folders.FaxData.OpenSubfolder("Faxes") == null)),
                () => Folders.FaxData?.OpenSubfolder("Faxes")?.OpenSubfolder("UnknownDest"), true, validateContent);
            _allTasks.Add(cleanFaxDataUnknownDest);
            _cleanFoldersTasks.Add(cleanFaxDataUnknownDest);

            // The fax configuration restore waits for the inbox clean and the four Faxes cleans;
            // the temporary-files clean is not among its prerequisites.
            _allTasks.Add(new RestoreFolderTask(this, "Fax Configuration", "Fax",
                () => (Folders.FaxData == null),
                () => Folders.FaxData, new[] { cleanFaxInbox, cleanFaxDataFailed, cleanFaxDataSent, cleanFaxDataToSend, cleanFaxDataUnknownDest }));

            // The Apple subfolder is kept when certificates are cleaned.
            var cleanCertificates = new CleanFolderTask(this, "Certificates",
                () => (Folders.Certificates == null),
                () => Folders.Certificates, true, validateContent)
            {
                ExcludeFolders = new[] { "Apple" },
            };
            _allTasks.Add(cleanCertificates);
            _cleanFoldersTasks.Add(cleanCertificates);

            // Certificates use their own restore task type, started once their clean finishes.
            _allTasks.Add(new RestoreCertificatesTask(this, "Certificates", "Certificates",
                () => (Folders.Certificates == null),
                () => Folders.Certificates, new[] { cleanCertificates }));

            // Stamps the restore time and sets the logging verbosity after the object model
            // restore; its skip option is the phone system restore flag.
            var finalize = new DependedTask(this, x =>
                {
                    if (validateContent.State == TaskState.Cancelled ||
                        validateContent.State == TaskState.Faulted) return; // cancelled or faulted
                    
                    Log.LogInformation("Finalizing restore");

                    // Written in UTC with the invariant culture, so the stored text does not
                    // depend on the server's regional settings.
                    PhoneSystemRoot.SetParameter("BACKUP_RESTORED_TIME", DateTime.UtcNow.ToString(CultureInfo.InvariantCulture));
                    PhoneSystemRoot.SetParameter("CMLOG_VERBOSITY", "2"); // should be in the END!
                },
                new BaseTask[] { restoreOM })
            {
                Name = "Finalization",
                Description = "Finalizing restore",
                SkipTask = () => Options.IncludePhoneSystem.Restore == false,
                HasProgress = false
            };
            _allTasks.Add(finalize);

            // A full restore runs _allTasks by default; StartCleanup swaps this list out and
            // StartRestore swaps it back.
            _tasks = _allTasks;
        }

        /// <summary>
        /// Runs after the base finishing work, disposes _ownStream when set and deletes the
        /// temporary spool file; exceptions are logged instead of thrown, so cleanup failures never
        /// reach the caller.
        /// </summary>
        protected override void FinishingTask()
        {
            try
            {
                base.FinishingTask();
                _ownStream?.Dispose();
                _ownStream = null;
                if (_tempFile != null && File.Exists(_tempFile))
                {
                   File.Delete(_tempFile);
                }
                _tempFile = null;
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
            }
        }

        /// <summary>
        /// With createTemp the whole source is first copied to a temporary file, so each worker can
        /// open its own read-only handle on it; without it the caller's factory is called once for
        /// the main stream and again for every worker stream, so it must return a fresh,
        /// independent stream each time.
        /// </summary>
        public void StartRestore(Func<Stream> backupStream, bool createTemp)
        {
            _streamGetter = backupStream;
            if (createTemp)
            {
                _tempFile = Path.GetTempFileName();
                // ReadWrite sharing lets the worker handles opened later by _streamGetter read the
                // file while this handle stays open as _backupStream.
                var fs = new FileStream(_tempFile, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                try
                {
                    // The source is needed only for the copy and is disposed afterwards; the file
                    // is rewound so header parsing starts at offset zero.
                    using var inStream = backupStream();
                    inStream.CopyTo(fs);
                    fs.Flush();
                    fs.Seek(0, SeekOrigin.Begin);
                    _backupStream = fs;
                    _ownStream = fs;
                }
                catch
                {
                    // On a failed copy only the file handle is closed; _tempFile already holds the
                    // path.
                    fs.Dispose();
                    throw;
                }

                // From here on, every worker stream is a new read-only handle on the temporary
                // file.
                _streamGetter = () => new FileStream(_tempFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            else
            {
                _backupStream = backupStream();
            }

            // Restores the full task list in case an earlier StartCleanup swapped it.
            if (!ReferenceEquals(_tasks, _allTasks)) _tasks = _allTasks;
            PrepareStart();
            DoTasks();
        }

        /// <summary>
        /// Runs only validation and the folder cleans and sets no backup stream, so validation
        /// relies on a stream left by StartRestore or on being skipped.
        /// </summary>
        public void StartCleanup()
        {
            _tasks = _cleanFoldersTasks;
            PrepareStart();
            DoTasks();
        }

        /// <summary>
        /// Changes are refused while tasks run, because the tasks' SkipTask delegates read Options.
        /// </summary>
        public RestoreOptions Options
        {
            get => _options;
            set
            {
                if (IsWorking)
                {
                    throw new InvalidOperationException("Cannot change parameter while processing");
                }
                _options = value;
            }
        }

        /// <summary>
        /// Restore without clean is rejected for call history, MyPhone history and the phone system
        /// because merging is not supported; then each database, connected root or folder that an
        /// enabled option touches is required, e.g. IncludeRecordings with Clean set and no
        /// recordings folder throws.
        /// </summary>
        public override void CheckParameters()
        {
            if (Options.IncludeCallHistory.Restore && !Options.IncludeCallHistory.Clean)
            {
                throw new NotImplementedException("Merge of call history is not implemented");
            }
            if (Options.IncludeMyPhoneHistory.Restore && !Options.IncludeMyPhoneHistory.Clean)
            {
                throw new NotImplementedException("Merge of myphone history is not implemented");
            }

            if (Options.IncludePhoneSystem.Restore && !Options.IncludePhoneSystem.Clean)
            {
                throw new NotImplementedException("Merge of brivolia PhoneSystem objects is not implemented");
            }
            
            base.CheckParameters();

            // The phone system root must exist and be connected whenever the phone system is
            // cleaned or restored.
            if ((Options.IncludePhoneSystem.Clean || Options.IncludePhoneSystem.Restore) && 
                (PhoneSystemRoot == null || PhoneSystemRoot.Connected == false))
            {
                throw new ArgumentNullException(nameof(PhoneSystemRoot));
            }

            if ((Options.IncludeCallHistory.Clean || Options.IncludeCallHistory.Restore) &&
                DbCallHistory == null)
            {
                throw new ArgumentNullException(nameof(DbCallHistory));
            }

            if ((Options.IncludeMyPhoneHistory.Clean || Options.IncludeMyPhoneHistory.Restore) &&
                DbMyPhone == null)
            {
                throw new ArgumentNullException(nameof(DbMyPhone));
            }

            if ((Options.IncludePhoneSystem.Clean || Options.IncludePhoneSystem.Restore) &&
                DbConfig == null)
            {
                throw new ArgumentNullException(nameof(DbConfig));
            }

            // Prompt options need both the prompts folder and the voicemail root, because
            // voicemail prompts live under VoiceMails/Data.
            if ((Options.IncludePrompts.Clean || Options.IncludePrompts.Restore) &&
                Folders.Prompts == null)
            {
                throw new ArgumentNullException("Folders.Prompts");
            }

            if ((Options.IncludePrompts.Clean || Options.IncludePrompts.Restore) &&
                Folders.VoiceMails == null)
            {
                throw new ArgumentNullException("Folders.VoiceMails");
            }

            if ((Options.IncludeVoiceMails.Clean || Options.IncludeVoiceMails.Restore) &&
                Folders.VoiceMails == null)
            {
                throw new ArgumentNullException("Folders.VoiceMails");
            }

            if ((Options.IncludeRecordings.Clean || Options.IncludeRecordings.Restore) &&
                Folders.Recordings == null)
            {
                throw new ArgumentNullException("Folders.Recordings");
            }

            if ((Options.IncludeProvisioningAndFirmware.Clean || Options.IncludeProvisioningAndFirmware.Restore) &&
                Folders.ProvisioningAndFirmware == null)
            {
                throw new ArgumentNullException("Folders.ProvisioningAndFirmware");
            }

            if ((Options.IncludeTemplates.Clean || Options.IncludeTemplates.Restore) &&
                Folders.Templates == null)
            {
                throw new ArgumentNullException("Folders.Templates");
            }
        }

        /// <summary>
        /// Parses the header from the first ZIP local file header: it skips the 30 fixed bytes,
        /// expects the entry name metadata, scans at most 10 characters for a fixed three-character
        /// marker, then reads a version byte; it returns false on any mismatch or read error.
        /// </summary>
        public static bool ReadHeader(Stream backupStream, Microsoft.Extensions.Logging.ILogger log, out BackupHeader header)
        {
            // The out value is always assigned, so callers get an empty header on failure.
            header = new BackupHeader();
            try
            {
                log.LogInformation("ReadHeader() started. Position={Position}. Length={Length}", 
                    backupStream.Position, 
                    backupStream.Length);

                // leaveOpen is true, so disposing the reader doesn't close the backup stream that
                // ValidateContent reuses.
                using var br = new BinaryReader(backupStream, Encoding.ASCII, true);
                br.ReadBytes(30);
                var st = new string(br.ReadChars(8));
                var oldFormat = false;

                log.LogInformation("ReadHeader() read signature. Position={Position}. Length={Length}. Signature={Value}",
                    backupStream.Position,
                    backupStream.Length,
                    st);

                if (st == "metadata")
                {
                    // Up to 10 characters are read looking for the marker's first character; if it
                    // is not found, the header is rejected.
                    int cnt = 10;
                    char c2;

                    do
                    {
                        c2 = br.ReadChar();
                        cnt--;
                    } while (c2 != '3'
                             && cnt > 0);

                    if (c2 == '3')
                    {
                        c2 = br.ReadChar();
                        if (c2 == 'C')
                        {
                            c2 = br.ReadChar();
                            if (c2 == 'X')
                            {
                                // Version byte 0 means the fields follow directly; 0x41 means a
                                // 31-character check string and then the real version byte come
                                // first; any other value leaves oldFormat false and the header is
                                // rejected.
                                header.HeaderVersion = br.ReadByte();
                                if (header.HeaderVersion == 0)
                                {
                                    oldFormat = true;
                                }
                                else if (header.HeaderVersion == 0x41)
                                {
                                    st = new string(br.ReadChars(31));
                                    if (st == "A5D1D44173C4FDCA2DCC6CF1CC29460")
                                    {
                                        header.HeaderVersion = br.ReadByte();
                                        oldFormat = true;
                                    }
                                }
                            }
                        }
                    }
                }

                // Layout after the marker: a skipped uint32, the options as uint32, the creation
                // time as UTC ticks, four int32 version parts and a 64-bit footprint.
                if (oldFormat)
                {
                    br.ReadUInt32();
                    header.Options = _BRIVOLIA.BackupRestore.BackupOptions.FromUint32(br.ReadUInt32());
                    var time = new DateTime(br.ReadInt64(), DateTimeKind.Utc);
                    // The UTC creation time is converted to the server's local time.
                    header.DateCreated = time.ToLocalTime();
                    header.PbxVersion = new Version(br.ReadInt32(), br.ReadInt32(), br.ReadInt32(), br.ReadInt32());
                    header.Footprint = br.ReadInt64();
                    return true;
                }

                log.LogInformation("ReadHeader() failed. Position={Position}. Length={Length}",
                    backupStream.Position,
                    backupStream.Length);

                return false;
            }
            catch (Exception ex)
            {
                log.LogException(ex);
                return false;
            }
            finally
            {
                // Rewinding in finally lets ValidateContent retry and lets ZipArchive start at the
                // beginning; a non-seekable stream stays where reading stopped.
                if (backupStream.CanSeek)
                {
                    backupStream.Seek(0, SeekOrigin.Begin);
                }
            }
        }


        /// <summary>
        /// Returns true, if header is crypted and password specified is right OR
        ///                 if backup doesn't crypted                             
        /// </summary>
        /// <param name="header"></param>
        /// <returns></returns>
        public bool IsPasswordValid(BackupHeader header)
        {
            return header.IsEncrypted != true || IsPasswordValid(header.Footprint);
        }

        /// <summary>
        /// Only the low 32 bits of the footprint are checked, e.g. 0x100000005 becomes 5; with
        /// encryption disabled the result is false whatever the footprint.
        /// </summary>
        public bool IsPasswordValid(long footprint)
        {
            var fp = (uint)(footprint & 0xffffffff);
            return (EncryptionEnabled && EncryptionSettings.IsValidFoodPrint(fp));
        }

        public XDocument ReadDbXml(Stream backupStream)
        {

            // leaveOpen keeps the backup stream usable after this archive is disposed.
            using var zipArchive = new ZipArchive(backupStream, ZipArchiveMode.Read, true, new ZipEntryNameEncoder());
            foreach (var entry in zipArchive.Entries)
            {
                // FullName equal to Name means the entry has no folder part, so only a root-level
                // file ending in Db.xml matches; null is returned when there is none.
                if (entry.FullName == entry.Name && entry.Name.EndsWith("Db.xml", StringComparison.OrdinalIgnoreCase))
                {
                    // DTDs are ignored, and CloseInput is false because the entry stream is
                    // disposed by its own using.
                    var settings = new XmlReaderSettings
                    {
                        CheckCharacters = false,
                        CloseInput = false,
                        DtdProcessing = DtdProcessing.Ignore,
                        IgnoreComments = true
                    };

                    
                    using var zStream = OpenEntry(entry);
                    using XmlReader xr = XmlReader.Create(zStream, settings);
                    return XDocument.Load(xr);
                }
            }

            return null;
        }

        /// <summary>
        /// Lets an entry be read through a separate stream: it unwraps the decompression stream
        /// returned for Deflate or Deflate64 entries by its private _stream field, requires the
        /// inner reader to be a SubReadStream, and replaces that reader's private _superStream with
        /// newOriginal; any other layout throws NotSupportedException.
        /// </summary>
        private void ChangeStream(Stream entry, Stream newOriginal)
        {
            var tp = entry.GetType().Name;

            if (tp == "DeflateStream")
            {
                if (_fieldDeflate == null)
                {
                    _fieldDeflate = entry.GetType().GetField("_stream", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_fieldDeflate == null)
                    {
                        throw new NotSupportedException();
                    }
                }

                entry = (Stream)(_fieldDeflate.GetValue(entry) ?? throw new NotSupportedException());
            }
            else if (tp == "DeflateManagedStream")
            {
                if (_fieldDeflate64 == null)
                {
                    _fieldDeflate64 = entry.GetType().GetField("_stream", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_fieldDeflate64 == null)
                    {
                        throw new NotSupportedException();
                    }
                }

                entry = (Stream)(_fieldDeflate64.GetValue(entry) ?? throw new NotSupportedException());
            }

            if (entry.GetType().Name != "SubReadStream")
            {
                throw new NotSupportedException();
            }

            if (_fieldSubRead == null)
            {
                _fieldSubRead = entry.GetType().GetField("_superStream", BindingFlags.NonPublic | BindingFlags.Instance);
                if (_fieldSubRead == null)
                {
                    throw new NotSupportedException();
                }
            }

            var sub = _fieldSubRead.GetValue(entry) as Stream ?? throw new NotSupportedException();

            // newOriginal is moved to the offset the archive's shared stream holds for this entry,
            // so reading resumes at the same byte, now through the new stream.
            newOriginal.Position = sub.Position;
            _fieldSubRead.SetValue(entry, newOriginal);
        }

        /// <summary>
        /// Opens an entry, optionally re-pointing it at readFromHere so parallel readers don't
        /// share one stream position, and wraps it for decryption when encryption is enabled, which
        /// ValidateContent turns off for unencrypted backups.
        /// </summary>
        internal Stream OpenEntry(ZipArchiveEntry zipEntry, Stream readFromHere=null)
        {
            var zStream = zipEntry.Open();
            if (readFromHere!=null)
            {
                ChangeStream(zStream, readFromHere);
            }
            
            if (EncryptionEnabled)
            {
                return new DecryptStream(zStream, EncryptionSettings.Decryptor);
            }

            return zStream;
        }

        /// <summary>
        /// Configuration document loaded from the root Db.xml entry during validation.
        /// </summary>
        internal XDocument DbXml { get; set; }

        /// <summary>
        /// Table mapping document loaded from OtherSettings/MappingTable.xml during validation.
        /// </summary>
        internal XDocument MapXml { get; set; }

        /// <summary>
        /// Opened during validation and disposed at the end of RestoreContent, which throws if it
        /// is still null.
        /// </summary>
        private ZipArchive Archive { get; set; }

        /// <summary>
        /// Reads the header at most twice, checks the password, opens the archive and loads the two
        /// required XML documents; any failure cancels the owner's run and rethrows.
        /// </summary>
        private void ValidateContent(_brivoliaRestore owner, Stream backupStream)
        {
            if (!ReadHeader(backupStream, Log, out var header))
            {
                Log.LogWarning("1st attempt of reading header has failed. Trying once again...");
                if (!ReadHeader(backupStream, Log, out header))
                {
                    throw new Exception("Backup is invalid!");
                }
            }

            // For encrypted backups the version and options first come from the binary header;
            // both are overwritten below from Db.xml, which must be present.
            if (header.IsEncrypted)
            {
                var fp = (uint)(header.Footprint & 0xffffffff);
                if (!EncryptionEnabled || !EncryptionSettings.IsValidFoodPrint(fp))
                {
                    throw new Exception("Specified password to decrypt this backup is wrong");
                }

                PhoneSystemCleanManager.SetBackupVersion(header.PbxVersion ?? new Version());
                BackupOptions = header.Options;
            }
            else
            {
                // For an unencrypted backup, encryption is switched off so OpenEntry returns raw
                // entry streams.
                EncryptionEnabled = false;
            }

            // Kept open on the backup stream for RestoreContent; leaveOpen stops it from closing
            // that stream.
            Archive = new ZipArchive(backupStream, ZipArchiveMode.Read, true, new ZipEntryNameEncoder());
            // Db.xml must sit at the archive root: any name containing a slash or backslash is
            // rejected.
            var dbXmlEntry = Archive.Entries.FirstOrDefault(x =>
                (x.FullName.IndexOfAny(new []{'/','\\'}) < 0 && x.FullName.EndsWith("Db.xml", StringComparison.OrdinalIgnoreCase))
                );

            // The mapping table is accepted with either separator, since entries may be stored
            // with backslashes.
            var tableMappingEntry = Archive.Entries.FirstOrDefault(
                x => 
                    x.FullName.Equals("OtherSettings/MappingTable.xml", StringComparison.OrdinalIgnoreCase) ||
                    x.FullName.Equals("OtherSettings\\MappingTable.xml", StringComparison.OrdinalIgnoreCase)
                    );

            Log.LogInformation("ZipAchive has been opened");
            try
            {
                if (dbXmlEntry != null)
                {
                    var settings = new XmlReaderSettings
                    {
                        CheckCharacters = false,
                        CloseInput = false,
                        DtdProcessing = DtdProcessing.Ignore,
                        IgnoreComments = true
                    };
                    using var entryStream = OpenEntry(dbXmlEntry);
                    using XmlReader xr = XmlReader.Create(entryStream, settings);
                    var xml = XDocument.Load(xr);

                    // A missing version element yields an empty string, which makes new Version
                    // throw and cancels the run.
                    var ver = xml.Root?.Element("header")?.Element("version")?.Value ?? "";
                    owner.PhoneSystemCleanManager.SetBackupVersion(new Version(ver));

                    // IncludeFQDN is false whenever IgnoreFqdn is set, even if the backup has an
                    // fqdn element.
                    BackupOptions = new BackupOptions
                    {
                        IncludeLicense = !string.IsNullOrWhiteSpace(xml.Root?.Element("license")?.Element("licensekey")?.Value),
                        IncludeFQDN = !IgnoreFqdn && (xml.Root?.Element("fqdn") != null)
                    };

                    // Keys are ignored when the licence or the FQDN is missing, e.g. a licence
                    // present with IgnoreFqdn set gives true.
                    owner.PhoneSystemCleanManager.IgnoreWmKeys = 
                        BackupOptions.Value.IncludeLicense == false || BackupOptions.Value.IncludeFQDN == false;
                    Log.LogInformation("IgnoreWmKeys is set to {Keys}. IncludeLicense={License}, IncludeFQDN={Fqdn}", 
                        owner.PhoneSystemCleanManager.IgnoreWmKeys, BackupOptions.Value.IncludeLicense, BackupOptions.Value.IncludeFQDN);
                    
                    // The licence check runs before DbXml is stored, so a rejected backup leaves
                    // DbXml unset.
                    CheckLicense(xml);
                    DbXml = xml;
                }
                else
                {
                    Log.LogError("OM Configuration xml is not found");
                    throw new Exception("Necessary xml files not found in backup");
                }

                if (tableMappingEntry != null)
                {
                    using var mapStream = OpenEntry(tableMappingEntry);
                    MapXml = XDocument.Load(mapStream);
                }
                else
                {
                    Log.LogError("MappingTable.xml is not found");
                    throw new Exception("Necessary xml files not found in backup");
                }
            }
            catch (Exception)
            {
                owner.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Compares the backup's licence key and FQDN with the installed ones; an installation
        /// without a licence key accepts any backup and keeps NewKeyIsOk unchanged.
        /// </summary>
        private void CheckLicense(XDocument xml)
        {
            var lCurrentKey = (PhoneSystemRoot.GetParameterValue("PBX_LICKEY") ?? "").ToUpperInvariant();
            Log.LogInformation("Current Key is {Value}", MaskKey(lCurrentKey));

            if (String.IsNullOrEmpty(lCurrentKey))
            {
                return;
            }

            var lCurrentFQDN = PhoneSystemRoot.GetParameterValue("INST_ERPEXTERNALFQDN");
            var lCurrentFQDNCode = PhoneSystemRoot.GetParameterValue("INST_ERPFQDNCODE"); // instance id
            Log.LogInformation("Current FQDN is {Fqdn}.{Code}", lCurrentFQDN, lCurrentFQDNCode);

            var xmlKey = (xml.Root?.Element("license")?.Element("licensekey")?.Value ?? "").ToUpperInvariant();
            Log.LogInformation("New Key is {Value}", MaskKey(xmlKey));
            // Both keys are upper-cased, so abc and ABC match; an empty backup key is always
            // accepted, while a different non-empty key fails.
            NewKeyIsOk = String.IsNullOrEmpty(xmlKey) || xmlKey == lCurrentKey;
            if (!NewKeyIsOk)
            {
                // A warning event is reported to the phone system before the exception is thrown.
                PhoneSystemRoot.ReportLogEvent(PhoneSystem.LogEventEntryType.Warning, "System Manager", 30024, new string[1]
                {
                  ""
                }, false);
                throw new Exception("Licensing - backup contains a different license key than the one you used to install BRIVOLIA");
            }

            if (!IgnoreFqdn)
            {
                var xmlFQDN = xml.Root?.Element("fqdn")?.Element("externalFqdn")?.Value;
                var xmlFQDNCode = xml.Root?.Element("fqdn")?.Element("domainCode")?.Value;
                Log.LogInformation("New FQDN is {Fqdn}.{Code}", xmlFQDN, xmlFQDNCode);

                // Each FQDN part is compared case-insensitively, and only when the backup has a
                // non-empty value; a backup without a domainCode element skips that comparison.
                if ((!String.IsNullOrEmpty(xmlFQDN) && !xmlFQDN.Equals(lCurrentFQDN, StringComparison.OrdinalIgnoreCase)) ||
                    (!String.IsNullOrEmpty(xmlFQDNCode) && !xmlFQDNCode.Equals(lCurrentFQDNCode, StringComparison.OrdinalIgnoreCase)))
                {
                    NewKeyIsOk = false;
                    PhoneSystemRoot.ReportLogEvent(PhoneSystem.LogEventEntryType.Warning, "System Manager", 30024, new string[1]
                    {
                  ""
                    }, false);

                    throw new Exception("Licensing - backup contains a different FQDN than the one you used to install BRIVOLIA");
                }
            }

            Log.LogInformation("key and FQDN in the backup are OK");
        }

        /// <summary>
        /// Hides all but the last four characters for logging: ABCDEFGH becomes ****EFGH, a key of
        /// four or fewer characters becomes ****, and null or empty is returned unchanged.
        /// </summary>
        private static string MaskKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return key;
            return key.Length <= 4 ? "****" : "****" + key[^4..];
        }

        /// <summary>
        /// Two phases: every IEntryRequestor task first receives the entries it named, each opened
        /// through its own stream; then every other entry is streamed to the first IFileListener
        /// that claims it, on a fixed set of worker slots; streams, archive and backup stream are
        /// disposed at the end.
        /// </summary>
        private void RestoreContent()
        {
            if (Archive == null)
            {
                throw new NullReferenceException();
            }

            // Requestors come from _allTasks, while the listeners below come from the active
            // _tasks list.
            foreach (var taskNeedsEntry in _allTasks.Where(x=>x is IEntryRequestor).Cast<IEntryRequestor>())
            {
                var d = new Dictionary<string, (Stream, Stream)>();
                // Each name is tried as given, then with backslashes, because archives may store
                // either separator.
                foreach (var name in taskNeedsEntry.WhichEntriesNeeded())
                {
                    var entry = Archive.GetEntry(name);
                    if (entry != null)
                    {
                        var ms = _streamGetter();
                        // The key is the file name without extension, e.g.
                        // OtherSettings/MappingTable.xml gives MappingTable; two requested names
                        // with the same key make Dictionary.Add throw.
                        d.Add(Path.GetFileNameWithoutExtension(name), (OpenEntry(entry, ms), ms));
                        continue;
                    }

                    entry = Archive.GetEntry(name.Replace('/', '\\'));
                    if (entry != null)
                    {
                        var ms = _streamGetter();
                        d.Add(Path.GetFileNameWithoutExtension(name), (OpenEntry(entry, ms), ms));
                    }
                }

                taskNeedsEntry.Provide(d);
            }

            // One slot per processor with a minimum of two, so a single-core host still gets two
            // workers.
            var procCount = Environment.ProcessorCount;
            if (procCount < 2) procCount = 2;
            
            // streams[i] belongs to slot i and is created on first use; it is reused only after
            // that slot's previous task has finished.
            var streams = new Stream?[procCount];
            var tasks = new Task[procCount];
            for (int i = 0; i < tasks.Length; i++)
            {
                // Completed placeholders let the first WaitAny calls return at once.
                tasks[i] = Task.CompletedTask;
            }

            try
            {
                var fileListeners = _tasks.Where(x => x is IFileListener).Cast<IFileListener>().ToArray();
                foreach (var theEntry in Archive.Entries)
                {
                    // Skips the header entry and folder entries, whose Name is empty.
                    if (theEntry.FullName == "metadata" || string.IsNullOrEmpty(theEntry.Name))
                    {
                        continue;
                    }

                    // Both separators are changed to the local one before any check.
                    var fileName = theEntry.FullName.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                    
                    // Rejects relative path segments: on Linux, a/../b contains ./ and throws,
                    // which cancels the restore.
                    if (fileName.Contains($".{Path.DirectorySeparatorChar}"))
                    {
                        throw new InvalidDataException("Backup file is changed manually. Restore will be cancelled.");
                    }
                    var normalFileName = fileName;
                    var fileListener = fileListeners.FirstOrDefault(x => x.IsMyFile(normalFileName));
                    // Skips entries that no listener claims, and entries whose listener's task
                    // state is not below Working, such as a task already running or ended.
                    if (fileListener is not I3cxTask { State: < TaskState.Working })
                        continue;

                    // Blocks until a slot is free and takes its index.
                    var i = Task.WaitAny(tasks);
                    tasks[i].GetAwaiter().GetResult();
                    streams[i] ??= _streamGetter();

                    // The entry is opened and re-pointed at the slot's stream on the loop thread,
                    // before its task starts.
                    var stream = OpenEntry(theEntry, streams[i]);    
                    tasks[i] = new Task(() =>
                    {
                        // Extended listeners read the entry stream directly; the others get a
                        // fully buffered copy, disposed afterwards unless the listener sets
                        // keepStream.
                        if (fileListener is IFileListenerEx fe)
                        {
                            fe.RestoreFromStream(normalFileName, theEntry, stream);
                        }
                        else
                        {
                            var msStream = ExtractFile(stream);
                            var keepStream = false;
                            fileListener.RestoreFile(normalFileName, msStream, ref keepStream);
                            if (keepStream == false)
                            {
                                msStream.Dispose();
                            }
                        }
                    });

                    // Created unstarted and started only after it is stored in the slot, so
                    // WaitAny always sees the slot's current task.
                    tasks[i].Start();
                }

                // All slots must finish before any listener's Finish is called; a failed worker
                // makes WaitAll throw, which cancels the run.
                Task.WaitAll(tasks);

                Log.LogInformation("Unzipping is finished. Starting finishers...");
                foreach (var fileListener in fileListeners)
                {
                    fileListener.Finish();
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                Cancel();
                throw;
            }
            finally
            {
                // Runs on success and failure alike, so one RestoreContent call consumes the
                // backup stream.
                for (int i = 0; i < streams.Length; i++)
                {
                    streams[i]?.Dispose();
                }
                Archive?.Dispose();
                _backupStream?.Dispose();
            }
        }

        /// <summary>
        /// Copies the rest of the entry into a ProgressMemoryStream and rewinds it, so listeners
        /// read from the start.
        /// </summary>
        private static ProgressMemoryStream ExtractFile(Stream zipStream)
        {
            var fileStream = new ProgressMemoryStream();
            zipStream.CopyTo(fileStream);
            fileStream.Seek(0, SeekOrigin.Begin);
            return fileStream;
        }

        /// <summary>
        /// Sets or overwrites one licence parameter by name.
        /// </summary>
        internal void ReadLicenseParam(string name, string val)
        {
            License.LicParams[name] = val;
        }

        /// <summary>
        /// Template folder under the application data path, &lt;appdata&gt;/Data/Http/provsubdir,
        /// returned as a full path.
        /// </summary>
        private static string GetEtalonProvisioningPath()
        {
            return Path.GetFullPath(Path.Combine(PathUtils.GetAppDataPath(), "Data", "Http", "provsubdir"));
        }

        /// <summary>
        /// Existing files at the destination are overwritten; subfolders are copied by recursion
        /// only when copySubDirs is true.
        /// </summary>
        internal static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs = true)
        {
            // Get the subdirectories for the specified directory.
            var dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }
            // Subfolders are listed before the destination is created.
            DirectoryInfo[] dirs = dir.GetDirectories();

            // If the destination directory does not exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            foreach (var file in dir.GetFiles())
            {
                var temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, true);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (var subdir in dirs)
                {
                    var temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }
    }

}
