/*
 * Builds a support-info archive by reusing the backup pipeline with its own task list. The
 * constructor queues tasks for logs, event logs, nginx and updater logs, extra logging, metrics,
 * ini files, templates and, on Linux, system logs. Each task reads folders and settings through
 * lambdas, so values set later are used. Setters throw while IsWorking, so inputs are fixed for a
 * run. IniFileTask copies each ini file into the archive line by line, blanking credential lines.
 */
using _BRIVOLIA.Filesystem.Local;
using System;
using _BRIVOLIA.Tasks;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using _BRIVOLIA.Filesystem; 
using System.IO;
using System.IO.Compression;
using _BRIVOLIA.BackupRestore.BackupTasks;
using System.Security.Cryptography; 
using System.Security.Cryptography.X509Certificates;

namespace _BRIVOLIA.BackupRestore
{
    public class _brivoliaSupportInfo : _brivoliaBackup
    {
        public _brivoliaSupportInfo(ILogger logger) : base(logger)
        {
            // Tasks run in the order they are added. A skip lambda of () => false means the task
            // is never skipped. Later ones skip when their folder field is null.
            _tasks.Add(new LogFilesTask(this, "Logs", "Logs", () => false, () => _logsFolder) { });
            _tasks.Add(new EventLogsToCSV(this, () => false));
            _tasks.Add(new FilesTask(this, "Logs", "Logs", () => _globalLogsFolder is null, () => _globalLogsFolder, false)
                {
                    ExcludeFiles = new string[] { "VCEHost.resip.log" }
                }
            );
            _tasks.Add(new FilesTask(this, "Nginx Logs", "NginxLogs", () => _globalBinFolder is null, () => _globalBinFolder?.OpenSubfolder("nginx")?.OpenSubfolder("logs"), false)
            {
                ExcludeFiles=new string[] {"VCEHost.resip.log"}
            });
            _tasks.Add(new ExtraLoggingTask(this, () => false));
            _tasks.Add(new AddMetrics(this, () => false)); 
            _tasks.Add(new IniFileTask(this)); 
            _tasks.Add(new FilesTask(this, "Templates", "templates", () => false, () => Folders.Templates, true));
            _tasks.Add(new FilesTask(this, "Custom Templates", "CustomTemplates", () => false, () =>
            {
                // A missing PROVISIONING_FOLDER parameter falls back to "". A null
                // ProvisioningAndFirmware or subfolder returns null here.
                var prov = Folders.ProvisioningAndFirmware?.OpenSubfolder(PhoneSystemRoot.GetParameterValue("PROVISIONING_FOLDER") ?? "");
                if (prov == null)
                {
                    return null;
                }
                return prov.OpenSubfolder("CustomTemplates");
            }, true));

            // Reads only *.log files from the bin folder and stores them under the same "Logs"
            // name as the earlier log tasks.
            _tasks.Add(new FilesTask(this, "Updater logs", "Logs", () => _globalBinFolder is null, () => _globalBinFolder, false)
                {SearchPattern = "*.log"});

            // The platform is checked once, at construction, so the Linux task is added only when
            // running on Linux.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                _tasks.Add(new LinuxLogsGetterTask(this, "Linux System Logs", "LinuxLogs"));
            }
        }
 
        protected internal override bool GenerateSupportInfo => true;
        private Dictionary<string, Action<StreamWriter>> _extraLoggingDynamicActions = new();
        private bool _includeRegistry;
        private FsFolder? _logsFolder;
        public Func<IEnumerable<FsFile>>? LinuxLogsGetter { get; set; }
        public bool IncludeRegistry
        {
            get => _includeRegistry;
            set
            {
                // Every guarded setter follows this rule: changing inputs during a run throws
                // InvalidOperationException instead of altering tasks already started.
                if (IsWorking) throw new InvalidOperationException("Cannot change parameter while processing");
                _includeRegistry = value;
            }
        }

        public Dictionary<string, Action<StreamWriter>> ExtraLoggingDynamicActions
        {
            get => _extraLoggingDynamicActions;
            set
            {
                if (IsWorking) throw new InvalidOperationException("Cannot change parameter while processing");
                _extraLoggingDynamicActions = value;
            }
        }

        private IReadOnlyDictionary<string, System.Func<Stream>> _metricsProviders = new Dictionary<string, Func<Stream>>();
        public IReadOnlyDictionary<string, System.Func<System.IO.Stream>> MetricsProviders
        {
            get => _metricsProviders;
            set
            {
                if (IsWorking) throw new InvalidOperationException("Cannot change parameter while processing");
                _metricsProviders = value;
            }
        }
        public override void CheckParameters()
        {
            base.CheckParameters();
            // LogsFolder is the only extra required input; the global logs and bin folders may
            // stay null, and their tasks then skip.
            if (_logsFolder is null)
            {
                throw new ArgumentNullException(nameof(this.LogsFolder));
            }
        }

        public FsFolder? LogsFolder
        {
            get => _logsFolder;
            set
            {
                if (IsWorking) throw new InvalidOperationException("Cannot change parameter while processing");
                _logsFolder = value;
            }
        }

        public FsFolder? GlobalLogsFolder
        {
            get => _globalLogsFolder;
            set
            {
                if (IsWorking) throw new InvalidOperationException("Cannot change parameter while processing");
                _globalLogsFolder = value;
            }
        }

        public FsFolder? GlobalBinFolder
        {
            get => _globalBinFolder;
            set
            {
                if (IsWorking) throw new InvalidOperationException("Cannot change parameter while processing");
                _globalBinFolder = value;
            }
        }

        public string[]? IniFiles
        {
            get => _iniFiles;
            set
            {
                if (IsWorking) throw new InvalidOperationException("Cannot change parameter while processing");
                _iniFiles = value;
            }
        }

        private string[]? _iniFiles;
        private FsFolder? _globalLogsFolder;
        private FsFolder? _globalBinFolder;
    }

    internal class IniFileTask : BaseTask
    {
        public IniFileTask(_brivoliaSupportInfo owner)
        {
            Name = "ini files";
            Description = "Saving ini files";
            HasProgress = true;
            // Skipping on a null or empty list is what makes the null-forgiving uses of IniFiles
            // below hold.
            SkipTask = () => owner.IniFiles == null || owner.IniFiles.Length == 0;
            _action = (task) =>
            {
                this.MaxProgressValue = owner.IniFiles!.Length;
                this.CurrentProgressValue = 0;

                foreach (var @file in owner.IniFiles!)
                {
                    // Stops between files when cancelled, leaving progress short of the maximum.
                    if (!CanContinue)
                        return;
                    owner.Log.LogInformation("Saving ini file: {Value}", @file);
                    try
                    {
                        // The whole file is copied into memory under FileShare.Read, so the
                        // archive gets a fixed snapshot even if another process writes to the
                        // file.
                        using (var memoryStream = new MemoryStream())
                        {
                            using (var fileStream = File.Open(@file, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                fileStream.CopyTo(memoryStream);
                            }
                            memoryStream.Seek(0, SeekOrigin.Begin);

                            var sr = new StreamReader(memoryStream);
                            // The callback reads the memory stream, which is disposed when this
                            // using block ends. ZipFile must therefore finish reading before it
                            // returns. ReadLine returns null at the end of the file.
                            owner.ZipFile(Path.GetFileName(@file), () =>
                            {
                                var i = sr.ReadLine();
                                // Matched case-sensitively at the start of the line; a matching
                                // line is written as an empty line rather than dropped.
                                if (i is not null && (i.StartsWith("pbxuser", StringComparison.Ordinal)
                                    || i.StartsWith("pbxpass", StringComparison.Ordinal)
                                    || i.StartsWith("dbPassword", StringComparison.Ordinal)
                                    || i.StartsWith("Password", StringComparison.Ordinal))
                                   )
                                {
                                    return ""; // Never provides those data
                                }
                                return i;
                            });
                        }

                    }
                    catch (Exception x)
                    {
                        // A failed file is logged and skipped; progress still advances, so the
                        // counter reaches the file count.
                        owner.Log.LogError(x, "IniFileTask");
                    }
                    CurrentProgressValue += 1;
                    FireProgressChanged();
                }
            };
        }
    }
}
