/*
 * Runs the whole server setup in a fixed order from ExecuteSetup. It first sets the Linux
 * timezone, generates passwords and the customer database name, starts the database service and
 * creates the management, instance and customer databases. It then connects to the configuration
 * server and, while connected, optionally restores a backup, applies the setup file, updates
 * secure SIP and ini files and runs the config adjuster, disconnecting in a finally block.
 * Afterwards it starts the media, configuration and watcher services, saves certificates and opens
 * firewall ports. Every helper reads the settings held in _setupSettings, and BuildConfigs must
 * fill in the passwords and database name before any database step.
 */
using System.Diagnostics;
using System.Globalization;
using _BRIVOLIA.Adjuster;
using Npgsql;
using ExtensionUtils.Passwords;
using GenericUtilsNet.Directories;
using IpUpdater;
using PostInstall.Logger;
using Newtonsoft.Json;
using System.IO.Compression;
using System.Runtime.InteropServices;
using _BRIVOLIA.BackupRestore;
using _BRIVOLIA.Filesystem.Local;
using _BRIVOLIA.Mail;
using _BRIVOLIA.ServiceManager;
using _BRIVOLIA.Tasks;
using _BRIVOLIACloudDBManager;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using QuareZa;
using Directory = System.IO.Directory;
using File = System.IO.File;
using Path = System.IO.Path;
using static ExtensionUtils.ExtensionUtilsExtensions;
using Version = QuareZa.Version;

using static _BRIVOLIA.ServiceManager.ServiceManagerUtils;

namespace PostInstall;

/// <summary>
/// Keeps the settings of the current run in fields, so one instance drives one ExecuteSetup at a
/// time. The injected services supply configuration constants, database connections, service
/// control, certificates and firewall rules.
/// </summary>
internal class SetupExecutor(
    IInstallConfig config,
    CustomLoggerConfiguration customLoggerConfiguration,
    Func<IIniFilesUpdater> ipUpdaterFactory,
    IHttpClientFactory httpClientFactory,
    CreateDBConnection createDBConnection,
    IConsoleWrapper consoleWrapper,
    Func<ITemplatesFactory> templateFactoryAccess,
    ILogger<SetupExecutor> logger,
    ILoggerFactory loggerFactory,
    ICertificateGenerator certificateHelper,
    IFirewall firewall,
    IServiceManager serviceManager,
    InitialPbxSetup initialPbxSetup,
    Func<SetupSettings, IPlatformSpecific> platformSpecificGetter,
    SecureSipConfigurationUpdater secureSipConfigurationUpdater,
    PortHelper portHelper) : ISetupExecutor
{
    /// <summary>
    /// Assigned at the start of ExecuteSetup and then filled further by BuildConfigs with the
    /// passwords, tenant id and customer database name. Every helper reads it, so none of them may
    /// run before ExecuteSetup sets it.
    /// </summary>
    private SetupSettings _setupSettings;
    /// <summary>
    /// Created in PostInstallationSetup just before the setup-file steps. CreateTrunks,
    /// CreateExtensions and the initial PBX setup look up templates through it, so they must run
    /// after that assignment.
    /// </summary>
    private ITemplatesFactory _templatesFactory;

    /// <summary>
    /// Rebuilt on each read from the template database user, the generated password and the
    /// customer database name, so it only gives a usable string after BuildConfigs has run.
    /// DoRestore and the adjustment step in ExecuteSetup each build an Npgsql data source from it.
    /// </summary>
    private string DbConnectionString =>
        $"Server={config.DbHost};Port={config.DatabasePort};User Id={config.TemplateDbUser};Password={_setupSettings.PhoneSystemConfiguration.Password};Database={_setupSettings.PhoneSystemConfiguration.CustomerDb};";

    /// <summary>
    /// Restores the backup file named in the settings into the running server and shows progress on
    /// the console. It returns true only when no restore task raised an error, and returns false
    /// when an exception escapes setup or the wait. Licence activation, backup and recording paths
    /// and mail settings are applied in the Finished handler, after the restore tasks end.
    /// </summary>
    private bool DoRestore(Action<CreatePbxState> stateChanged)
    {
        var nwSettings = _setupSettings.NetworkSettings;
        var fqdnSettings = _setupSettings.BackupSettings?.FqdnSettings;

        // True when the internal FQDN, the external FQDN or the domain code differs, ignoring
        // case, between the current network settings and the backup. When the backup has no FQDN
        // settings, every backup value is null, so string.Equals matches only a null current
        // value; for example, a current InternalFqdn of pbx against a missing backup gives true.
        bool ignoreFqdn =
            !string.Equals(nwSettings.InternalFqdn, fqdnSettings?.InternalFqdn, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(nwSettings.ExternalFqdn, fqdnSettings?.ExternalFqdn, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(nwSettings.FqdnDomain?.Code, fqdnSettings?.FqdnDomainCode, StringComparison.OrdinalIgnoreCase);

        logger.LogInformation("Current InternalFqdn = `{CurrentValue}`, backup = `{BackupValue}`",
            nwSettings.InternalFqdn, fqdnSettings?.InternalFqdn);
        logger.LogInformation("Current ExternalFqdn = `{CurrentValue}`, backup = `{BackupValue}`",
            nwSettings.ExternalFqdn, fqdnSettings?.ExternalFqdn);
        logger.LogInformation("Current FqdnDomain = `{CurrentValue}`, backup = `{BackupValue}`",
            nwSettings.FqdnDomain?.Code, fqdnSettings?.FqdnDomainCode);

        logger.LogInformation("IgnoreFqdn = {IsIgnore}", ignoreFqdn);

        // The using declaration disposes the data source only when DoRestore returns, after the
        // wait on the restore. One NpgsqlDbOperation over it serves the call history, MyPhone and
        // configuration database roles.
        using var dataSource = new NpgsqlDataSourceBuilder(DbConnectionString).Build();
        var dbOperation = new NpgsqlDbOperation(dataSource);

        // The instance folder is AppData plus the instance folder name. CreateFolders creates the
        // subfolders the restore writes to before it opens them.
        var restore = new _brivoliaRestore(logger)
        {
            Options = CreateRestoreOptions(),
            IgnoreFqdn = ignoreFqdn,
            PhoneSystemRoot = PhoneSystem.Root,
            DbCallHistory = dbOperation,
            DbMyPhone = dbOperation,
            DbConfig = dbOperation,
            Folders = CreateFolders(Path.Combine(_setupSettings.AppData, config.SollavexInstanceFolderName)),
            Invoker = new ThreadPoolInvoker()
        };

        // An encrypted backup needs the password set before StartRestore. An unencrypted one
        // leaves encryption off.
        if (_setupSettings.BackupEncrypted)
        {
            restore.EncryptionEnabled = true;
            restore.SetPassword(_setupSettings.BackupPassword);
        }

        // The cursor position right after the label is saved in cx and cy, so ShowProgress can
        // redraw the bar in place. ShowProgress must not run before these are set, because their
        // initial -1 is not a valid cursor position.
        Console.Write("Restoring backup...  ");
        cx = Console.CursorLeft;
        cy = Console.CursorTop;

        // Filled from task Error events. A non-empty list makes DoRestore return false, and its
        // entries are printed and logged when the restore finishes.
        var errors = new List<string>();

        try
        {
            // Holds the tasks that reported progress while running. It is a set, so a task that
            // enters Running again is counted once. The event handlers and the display loop both
            // use it under lock(this).
            var progresses = new HashSet<I3cxTask>();

            var cts = new CancellationTokenSource();

            // Set by task events and awaited by the display loop, so redraws happen on a
            // background task and not inside the event handlers. Several signals that arrive
            // before the next wait lead to a single redraw.
            var changed = new AsyncAutoResetEvent(false);

            string lastMsg = "";
            // Display loop: on each signal it redraws the bar at the average progress of the
            // collected tasks, then stores the description of the first running task as the text.
            // The loop runs until cts is cancelled in the Finished handler. The empty catch ends
            // the loop quietly on that cancellation or on any other exception.
            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        await changed.WaitAsync().WithCancellation(cts.Token);
                        lock (this)
                        {
                            // The text drawn is lastMsg as it stood before this pass, so a new
                            // task description appears on the following redraw.
                            ShowProgress(progresses.Average(a => a.ProgressPercentage), lastMsg, stateChanged);

                            string? newDescription = progresses.FirstOrDefault(x => x.State == TaskState.Running)?.Description;
                            if (!string.IsNullOrEmpty(newDescription))
                            {
                                lastMsg = newDescription;
                            }
                        }
                    }
                }
                catch
                {
                }
            });

            // Handlers are attached to every task before StartRestore is called. Only tasks with
            // HasProgress take part in the average.
            foreach (var tsk in restore.Tasks)
            {
                tsk.ProgressChanged += (_, __) =>
                {
                    if (tsk.HasProgress)
                        changed.Set();
                };

                // A task joins the average only when it enters Running and has progress. The
                // average therefore covers started tasks, not every task in the restore.
                tsk.StateChanged += (x, _) =>
                {
                    if (((I3cxTask)x).State == TaskState.Running && tsk.HasProgress)
                    {
                        lock (this)
                        {
                            progresses.Add(tsk);
                            changed.Set();
                        }
                    }
                };

                tsk.Error += (_, x) =>
                {
                    lock (this)
                    {
                        errors.Add(x.ToString());
                    }
                };
            }

            // Runs once the restore ends: it stops the display loop, disposes the restore and
            // draws the final bar. It then applies the restored licence and general settings to
            // PhoneSystem.Root, which ConnectToConfigurationServer has already connected.
            restore.Finished += (_, _) =>
            {
                // Cancelling first stops the display loop, so it can't redraw over the final bar
                // printed just below.
                cts.Cancel();

                restore.Dispose();

                // A value of 1.0 fills all 30 cells, because i/30 ≤ 1 holds for every i from 0 to
                // 29.
                ShowProgress(1.0, "Restore Finished.", stateChanged);
                Console.WriteLine();

                if (errors.Count != 0)
                {
                    foreach (string error in errors)
                    {
                        Console.WriteLine(error);
                        logger.LogInformation("{Message}", error);
                    }
                }

                // now restore license
                if (!ActivateLicense(PhoneSystem.Root, restore.License, out string licenseError) && !string.IsNullOrEmpty(licenseError))
                {
                    // Any failed activation prints its message here, including the skip when the
                    // backup carries no licence parameters. The restore result does not depend on
                    // it.
                    Console.WriteLine(licenseError);
                    logger.LogInformation("{Message}", licenseError);
                }
                else
                {
                    Console.WriteLine("License activated");
                    logger.LogInformation("License activated");
                }

                // update backup path
                if (!string.IsNullOrEmpty(restore.GeneralSettings.BackupPath))
                {
                    // The backup path is kept when the INST_BACKUP_REPOSITORY_FILESYSTEM parameter
                    // is anything other than "0", or when the path exists on this machine. When
                    // the flag is "0" and there is no such folder, the current repository stays.
                    if (PhoneSystem.Root.GetParameterValue("INST_BACKUP_REPOSITORY_FILESYSTEM") != "0" ||
                        Directory.Exists(restore.GeneralSettings.BackupPath))
                        PhoneSystem.Root.SetParameter("INST_BACKUP_REPOSITORY", restore.GeneralSettings.BackupPath);
                }

                // update recordings path
                if (!string.IsNullOrEmpty(restore.GeneralSettings.RecordingPath))
                {
                    // A recording path is taken over only if that folder exists here, so a path
                    // that doesn't exist on this machine doesn't replace the current one.
                    if (Directory.Exists(restore.GeneralSettings.RecordingPath))
                        PhoneSystem.Root.SetParameter("CALLRECORDSROOT", restore.GeneralSettings.RecordingPath);
                }

                // restore mail
                PhoneSystem.Root.SetParameter("MLSRVADDR", restore.MailSettings.MailServerHost);
                // Mail settings are copied from the backup without any check, whatever values the
                // backup holds.
                PhoneSystem.Root.SetParameter("MLSRVPORT", restore.MailSettings.MailServerPort);
                PhoneSystem.Root.SetParameter("MLSRVUSER", restore.MailSettings.MailServerUser);
                PhoneSystem.Root.SetParameter("MLSRVPASSWORD", restore.MailSettings.MailServerPassword);
                PhoneSystem.Root.SetParameter("MLFROMADDR", restore.MailSettings.MailFromAddress);
                PhoneSystem.Root.SetParameter("MLSRVTLS", restore.MailSettings.MailServerUseTLS);
                PhoneSystem.Root.SetParameter("MAIL_SERVER_TYPE", restore.MailSettings.MailServerType);
            };

            // The stream factory opens the backup read-only with shared read access. WaitForFinish
            // then blocks the calling thread on the restore, so the error count checked below
            // comes from the run.
            restore.StartRestore(() => File.Open(_setupSettings.BackupFilePath, FileMode.Open, FileAccess.Read, FileShare.Read), false);
            restore.WaitForFinish();
        }
        catch (Exception ex)
        {
            // Any exception while setting up or waiting is printed, logged as a warning and turned
            // into a false result instead of propagating.
            Console.WriteLine(ex.ToString());
            logger.LogWarning(ex, "Unknown error");
            return false;
        }

        logger.LogInformation("DoRestore finished");
        // True only when no task reported an error.
        return errors.Count == 0;
    }

    /// <summary>
    /// Console column and row where the progress text starts. DoRestore sets them before the first
    /// redraw; -1 means they are not set yet.
    /// </summary>
    int cx = -1;
    int cy = -1;

    /// <summary>
    /// Redraws one console line at the saved position with a 30-character bar, the percentage and
    /// the message. The line is cut or padded to the window width.
    /// </summary>
    void ShowProgress(double pc, string msg, Action<CreatePbxState> stateChanged)
    {
        const int progressbarwidth = 30;
        var pg = new char[progressbarwidth];
        for (int i = 0; i < progressbarwidth; i++)
        {
            // Cell i is filled when i/30 ≤ pc, so pc is read as a fraction from 0 to 1. For
            // example, pc = 0.5 fills cells 0 to 15, giving 16 '=' and 14 '.', and even pc = 0
            // fills the first cell.
            if ((double)i / progressbarwidth <= pc)
                pg[i] = '=';
            else
                pg[i] = '.';
        }

        Console.SetCursorPosition(cx, cy);

        // The P format multiplies by 100 and uses the current culture's percent pattern with two
        // decimals, so 1.0 shows as 100.00 % or 100.00% depending on the culture.
        string str = $"[{new string(pg)}] {pc:P}    {msg}";
        // Text that is too long keeps WindowWidth − 3 characters and gets "..." added, so the
        // result is exactly the window width; with width 80, 77 characters are kept.
        if (str.Length > Console.WindowWidth)
        {
            str = $"{str.AsSpan(0, Console.WindowWidth - 3)}...";
        }

        // Padding to the full width overwrites any leftover characters from a longer previous
        // line.
        str = str.PadRight(Console.WindowWidth);

        Console.Write(str);
    }

    /// <summary>
    /// Activates the licence described by the backup's LicParams against ps and puts the outcome in
    /// errorMessage. It returns false with a skip message when LicParams is empty. A missing key or
    /// any other exception in the activation steps is caught and returned as an activation failure.
    /// </summary>
    private static bool ActivateLicense(PhoneSystem ps, LicenseInformation license, out string errorMessage)
    {
        using var license1 = new License(ps);

        if (license.LicParams.Count > 0)
        {
            // The admin e-mail falls back from the backup's adminemail entry to the server's
            // PBXERRORMAIL parameter, and then to an empty string.
            if (!license.LicParams.TryGetValue("adminemail", out string? adminMail))
                adminMail = string.Empty;
            if (string.IsNullOrEmpty(adminMail))
                adminMail = PhoneSystem.Root.GetParameterValue("PBXERRORMAIL") ?? "";

            try
            {
                // Keeps only digits and '+' from the stored phone number, then at most 20
                // characters; for example, "+1 (555) 010-2030" becomes "+15550102030".
                var phone = "";
                foreach (char ch in license.LicParams["phone"])
                {
                    if ((ch >= '0' && ch <= '9') || ch == '+')
                        phone += ch;
                }
                phone = phone.Substring(0, Math.Min(20, phone.Length));

                license1.LicenseKey = license.LicParams["licensekey"];
                // The version comes from the server's VERSION parameter through GetPbxVersion. A
                // malformed value throws into the catch below.
                license1.Request.Version = GetPbxVersion(ps);
                license1.Request.CompanyName = license.LicParams["company"];
                license1.Request.ContactName = license.LicParams["contact"];
                license1.Request.EMail = license.LicParams["email"];
                license1.Request.AdminEMail = adminMail;
                license1.Request.Telephone = phone;
                license1.Request.Country = license.LicParams["country"];
                license1.Request.ResellerId = license.LicParams["reseller"];

                // When Activate returns false, the error text is taken from license1.Error. On
                // success the message is the literal "Success".
                if (!license1.Activate())
                {
                    errorMessage = "License Error: " + license1.Error;
                    return false;
                }

                errorMessage = "Success";
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "Activation failed: " + ex.Message;
                return false;
            }
        }

        errorMessage = "Activation skipped - required information was not provided";
        return false;
    }

    private static Version GetPbxVersion(PhoneSystem ps)
    {
        string versionStr = ps.GetParameterValue("VERSION");

        var v = new System.Version(string.IsNullOrEmpty(versionStr) ? "15.0.0.0" : versionStr);

        return new Version
        {
            Major = (uint)v.Major,
            Minor = (uint)v.Minor,
            Build = (uint)v.Build,
            SP = (uint)v.Revision
        };
    }

    /// <summary>
    /// Creates the subfolders the restore needs, then opens every folder the backup covers,
    /// relative to cfgPath. The subfolders are created first because the BackupFolders entries
    /// below open them directly. WallboardSettings and VadFolder are left null.
    /// </summary>
    private BackupFolders CreateFolders(string cfgPath)
    {
        // wwwroot sits beside cfgPath, not inside it: ".." climbs one level before
        // Data/Http/wwwroot, and GetFullPath resolves it. For example, cfgPath C:\A\Inst gives
        // C:\A\Data\Http\wwwroot.
        string wwwroot = Path.GetFullPath(Path.Combine(cfgPath, "..", "Data", "Http", "wwwroot"));

        var wwwrootFolder = FsFactory.OpenFolder(wwwroot, null);
        if (!wwwrootFolder.SubfolderExists("user_images"))
        {
            wwwrootFolder.CreateSubfolder("user_images");
        }

        var myPhoneFolder = FsFactory.OpenFolder(Path.Combine(cfgPath, "Data", "Http", "Interface", "MyPhone"), null);
        if (!myPhoneFolder.SubfolderExists("Integration"))
        {
            myPhoneFolder.CreateSubfolder("Integration");
        }

        var reportsFolder = FsFactory.OpenFolder(Path.Combine(cfgPath, "Data", "Http", "Reports"), null);
        if (!reportsFolder.SubfolderExists("Logo"))
        {
            reportsFolder.CreateSubfolder("Logo");
        }

        var dataFolder = FsFactory.OpenFolder(Path.Combine(cfgPath, "Data"), null);
        if (!dataFolder.SubfolderExists("Voiceapps"))
        {
            dataFolder.CreateSubfolder("Voiceapps");
        }

        if (!dataFolder.SubfolderExists("HotelModule"))
        {
            dataFolder.CreateSubfolder("HotelModule");
        }

        if (!dataFolder.SubfolderExists("Chat"))
        {
            dataFolder.CreateSubfolder("Chat");
        }

        // Recordings uses config.RecordingsPath under the instance folder. This is the same
        // setting CreateSingleInstanceConfiguration uses for RecordingPath, so both point at the
        // same folder.
        var folders = new BackupFolders
        {
            Prompts = FsFactory.OpenFolder(Path.Combine(cfgPath, "Data", "Ivr", "Prompts"), null),
            VoiceMails = FsFactory.OpenFolder(Path.Combine(cfgPath, "Data", "Ivr", "Voicemail"), null),
            Recordings = FsFactory.OpenFolder(Path.Combine(cfgPath, config.RecordingsPath), null),
            ProvisioningAndFirmware = FsFactory.OpenFolder(Path.Combine(cfgPath, "Data", "Http", "Interface", "provisioning"), null),
            Templates = FsFactory.OpenFolder(Path.Combine(cfgPath, "Data", "Http", "Templates"), null),
            FaxData = FsFactory.OpenFolder(Path.Combine(cfgPath, "Data", "Fax"), null),
            Certificates = FsFactory.OpenFolder(Path.Combine(cfgPath, "Bin", "Cert"), null),
            WmDocuments = FsFactory.OpenFolder(Path.Combine(cfgPath, "Data", "Documents"), null),
            CrmIntegration = FsFactory.OpenFolder(Path.Combine(cfgPath, "Data", "Http", "Interface", "MyPhone", "Integration"), null),
            ReportsLogo = FsFactory.OpenFolder(Path.Combine(cfgPath, "Data", "Http", "Reports", "Logo"), null),
            WallboardSettings = null,
            VadFolder = null,
            ProfilePictures = FsFactory.OpenFolder(Path.Combine(wwwroot, "user_images"), null),
            HotelModule = FsFactory.OpenFolder(Path.Combine(cfgPath, "Data", "HotelModule"), null),
            ChatFiles = FsFactory.OpenFolder(Path.Combine(cfgPath, "Data", "Chat"), null)
        };

        return folders;
    }

    /// <summary>
    /// Every category is restored except templates, which are neither cleaned nor restored.
    /// Recordings and voicemails are restored with Clean off. Call history, MyPhone history, phone
    /// system, prompts, provisioning, documents and CRM integration have Clean on, and the licence
    /// sets only Restore.
    /// </summary>
    private static RestoreOptions CreateRestoreOptions()
    {
        return new RestoreOptions
        {
            IncludeCallHistory = { Clean = true, Restore = true },
            IncludeLicense = { Restore = true },
            IncludeMyPhoneHistory = { Clean = true, Restore = true },
            IncludePhoneSystem = { Clean = true, Restore = true },
            IncludePrompts = { Clean = true, Restore = true },
            IncludeProvisioningAndFirmware = { Clean = true, Restore = true },
            IncludeRecordings = { Clean = false, Restore = true },
            IncludeTemplates = { Clean = false, Restore = false },
            IncludeVoiceMails = { Clean = false, Restore = true },
            IncludeWmDocuments = { Clean = true, Restore = true },
            IncludeCrmIntegration = { Clean = true, Restore = true }
        };
    }

    /// <summary>
    /// On Linux it opens the web, SIP and tunnel ports through a helper program; on every platform
    /// it then adds HTTP and HTTPS inbound rules through IFirewall. Every exception is logged and
    /// reported on the console but not rethrown, so a firewall failure doesn't fail the setup.
    /// </summary>
    private void SetupFirewall()
    {
        try
        {
            logger.LogInformation("SetupFirewall started");

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                try
                {
                    const string cmd = "/usr/sbin/BRIVOLIAPostInstall";

                    // Ports are formatted with the invariant culture. For example, HTTP 5000,
                    // HTTPS 5001, SIP 5060 and tunnel 5090 give the arguments " --http=5000
                    // --https=5001 --sip=5060 --tunnel=5090".
                    string httpPort = _setupSettings.NetworkSettings.NginxHttpPort.ToString(CultureInfo.InvariantCulture);
                    string httpsPort = _setupSettings.NetworkSettings.NginxHttpsPort.ToString(CultureInfo.InvariantCulture);
                    string sipPort = _setupSettings.NetworkSettings.SipPort.ToString(CultureInfo.InvariantCulture);
                    string tunnelPort = _setupSettings.NetworkSettings.TunnelPort.ToString(CultureInfo.InvariantCulture);

                    string args = $" --http={httpPort} --https={httpsPort} --sip={sipPort} --tunnel={tunnelPort}";

                    logger.LogInformation("Configuring linux ip tables, starting `{ProcessName}{Args}`", cmd, args);

                    using var sshProcess = Process.Start(cmd, args);

                    logger.LogInformation("Process to configure ip tables started");

                    // Waits for the helper to exit before the IFirewall rules below are added.
                    sshProcess.WaitForExit();

                    logger.LogInformation("Linux ip tables configured");
                }
                catch (Exception x)
                {
                    // A failure of the helper is only logged, and the HTTP and HTTPS rules below
                    // are still attempted.
                    logger.LogInformation(x, "Error configuring ip tables");
                }
            }

            // On other platforms a console note is printed before the rules are added; Linux gets
            // no extra message.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                consoleWrapper.WriteLine(Strings.Get("SETUP_WINDOWS_FIREWALL"));
            }

            logger.LogInformation("Adding HTTP rule");
            firewall.AddFirewallRule(_setupSettings.NetworkSettings.NginxHttpPort, "BRIVOLIA Phone System Web Server (HTTP-In)");
            logger.LogInformation("HTTP rule added");

            logger.LogInformation("Adding HTTPS rule");
            firewall.AddFirewallRule(_setupSettings.NetworkSettings.NginxHttpsPort, "BRIVOLIA Phone System Web Server (HTTPS-In)");
            logger.LogInformation("HTTPS rule added");

            logger.LogInformation("SetupWindowsFirewall finished");
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "Setup firewall exception");
            consoleWrapper.WriteLine(Strings.Get("SETUP_FIREWALL_ERROR"));
        }
    }

    /// <summary>
    /// Throws SetupException when the database service fails to start. ExecuteSetup logs it,
    /// reports it through errorNotifier and rethrows it, so no database step runs against a stopped
    /// service.
    /// </summary>
    private void StartDbService()
    {
        consoleWrapper.WriteLine(Strings.Get("STARTING_DB_SERVICE"));

        if (!serviceManager.StartDatabase())
        {
            string message = string.Format(Strings.Get("ERROR_STARTING_SERVICE"), config.DbServiceName);
            consoleWrapper.WriteLine(message);
            throw new SetupException(message);
        }

        consoleWrapper.WriteLine(Strings.Get("DATABASE_SERVICE_STARTED"));
    }

    /// <summary>
    /// Starts the media server service without checking a result. ExecuteSetup sets its start mode
    /// to Automatic first.
    /// </summary>
    private void StartMediaService()
    {
        consoleWrapper.WriteLine(Strings.Get("STARTING_MEDIA_SERVER"));
        serviceManager.Start(new[] { config.MediaServerName });
        consoleWrapper.WriteLine(Strings.Get("MEDIA_SERVICE_STARTED"));
    }

    /// <summary>
    /// Starts the configuration service, resets the PhoneSystem connection with the generated
    /// configuration server password, and waits up to 900 one-second attempts, about 15 minutes,
    /// printing a dot for each. On timeout or an exception it throws SetupException with the
    /// attempt count, and with any caught exception as the inner one. Steps that use
    /// PhoneSystem.Root run only after this returns.
    /// </summary>
    private void ConnectToConfigurationServer()
    {
        StartCfgService();

        logger.LogInformation("Connecting to Configuration server");
        consoleWrapper.WriteLine(Strings.Get("CONNECTING_TO_PBX"));

        Exception? exception = null;
        bool succeeded = false;
        int i = 0;
        try
        {
            // Uses the CfgServerPassword set in BuildConfigs. CreateCustomerDatabase also writes
            // that value into the customer database as ConfigurationServerPassword, so the two
            // must stay the same.
            var ps = PhoneSystem.Reset("CloudInstallWizard", config.LocalHost.ToString(), (int)config.CfgServerPort, config.CfgUserDefault, _setupSettings.PhoneSystemConfiguration.CfgServerPassword, null, null, null);

            logger.LogInformation("Wait for Configuration server connection on ");
            // i is declared outside the loop so the error message can report how many attempts
            // were made; an exception on the first WaitForConnect leaves i at 0.
            for (; i < 900; i++)
            {
                consoleWrapper.Write(".");

                // The assignment inside the condition records the result, so the check after the
                // try knows whether a connection was made.
                if (succeeded = ps.WaitForConnect(TimeSpan.FromSeconds(1.0)))
                    break;
            }
        }
        catch (Exception ex)
        {
            exception = ex;

            logger.LogInformation("Can't connect to Configuration server");
        }

        consoleWrapper.WriteLine();

        if (!succeeded)
        {
            string message = "Can't connect to PBX configuration server. Number of tries = " + i;
            logger.LogInformation("{Message}", message);
            throw new SetupException(message, exception);
        }

        logger.LogInformation("Connected to Configuration server");
    }

    /// <summary>
    /// Shuts down the PhoneSystem connection and then stops the configuration service. Each step
    /// has its own catch, so a failed shutdown still lets the service stop. Nothing is thrown,
    /// which matters because ExecuteSetup calls this from a finally block.
    /// </summary>
    private void DisconnectFromConfigurationServer()
    {
        try
        {
            PhoneSystem.Shutdown();
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "Can't disconnect from configuration server");
        }

        try
        {
            StopCfgServer();
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "Can't stop Configuration service");
        }
    }

    /// <summary>
    /// Only Linux stops the default nginx site through PortHelper; on Windows this just writes a
    /// log line.
    /// </summary>
    private void StopDefaultNginxSite()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            portHelper.StopNginxDefaultSite();
        }
        else
        {
            logger.LogInformation("Skip stopping of default nginx site on Windows.");
        }
    }

    /// <summary>
    /// Runs every setup step in order and reports progress through stateChanged; both callbacks may
    /// be null. The database steps come before the connected block, and the connected block ends
    /// with a disconnect before the services are started again. Any exception is logged, its
    /// message is passed to errorNotifier, and it is rethrown. The returned result carries the
    /// licence and operator values set during the connected steps.
    /// </summary>
    public SetupExecutionResult ExecuteSetup(
        SetupSettings setupSettings,
        Action<CreatePbxState> stateChanged = null,
        Action<string> errorNotifier = null)

    {
        try
        {
            var result = new SetupExecutionResult();

            // start setup process
            stateChanged?.Invoke(new CreatePbxState(CreatePbxStep.Initial));

            // Stored before any helper runs, because they all read _setupSettings. The settings
            // are logged here before BuildConfigs adds the passwords.
            _setupSettings = setupSettings;
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("Starting setup, setupSettings `{Data}`", JsonConvert.SerializeObject(setupSettings));

            // The timezone and nginx steps log their own errors, so a failure there doesn't stop
            // the setup.
            ConfigureTimezone();

            StopDefaultNginxSite();

            stateChanged?.Invoke(new CreatePbxState(CreatePbxStep.CreatingConfigFiles));
            // Generates the passwords and the customer database name; every later database and
            // connection step depends on them.
            BuildConfigs();

            stateChanged?.Invoke(new CreatePbxState(CreatePbxStep.StartingDatabaseService));
            StartDbService();

            // Runs before ConnectToConfigurationServer, whose password this step writes into the
            // customer database.
            CreateDatabase(stateChanged);

            ConnectToConfigurationServer();

            // Every step in this try needs the live connection. The finally disconnects and stops
            // the configuration service even when a step throws, and the exception then leaves
            // through the outer catch.
            try
            {
                // restore backup if required
                if (_setupSettings.SetupType == SetupType.BackupRestore)
                {
                    stateChanged?.Invoke(new CreatePbxState(CreatePbxStep.RestoringBackup));
                    // Restore errors are printed and logged inside DoRestore, and setup continues
                    // with the post-installation steps in either case.
                    DoRestore(stateChanged);
                }

                // Applies the setup file after any restore. Extensions that already exist are left
                // alone, except for the operator's details.
                PostInstallationSetup(setupSettings, stateChanged, result);

                // if STUN_RESOLVED_PUBLIC_IP is not configured in db, then set it to the default configured public ip
                if (string.IsNullOrEmpty(PhoneSystem.Root.GetParameterValue("STUN_RESOLVED_PUBLIC_IP")))
                {
                    PhoneSystem.Root.SetParameter(
                        "STUN_RESOLVED_PUBLIC_IP",
                        PhoneSystem.Root.GetParameterValue("DEFAULT_CONFIGURED_PUBLIC_IP"));
                }

                secureSipConfigurationUpdater.UpdateSecureSipConfiguration(
                    _setupSettings.CertificateSettings?.Certificate,
                    _setupSettings.CertificateSettings?.CertificateKey,
                    _setupSettings.CertificateSettings?.CertificateIssuer == CertificateIssuer.SollavexCertificate,
                    false,
                    false,
                    PhoneSystem.Root);

                // Rewrites the phone system ini and, through the connected root, the media server
                // ini with the current IP settings and the generated password.
                UpdateIniFiles(PhoneSystem.Root);

                // A second data source over the customer database serves the ConfigAdjuster and is
                // disposed at the end of the try block. AdjustAll is waited on synchronously, so
                // its failures come out here wrapped in an AggregateException.
                using var dataSource = new NpgsqlDataSourceBuilder(DbConnectionString).Build();
                var dbOperation = new NpgsqlDbOperation(dataSource);

                logger.LogInformation("Starting adjustments..");
                Console.WriteLine("Starting adjustments..");
                var configAdjuster = new ConfigAdjuster(PhoneSystem.Root, dbOperation, logger);
                configAdjuster.AdjustAll().Wait();
                Console.WriteLine("Adjustments are finished.");
            }
            finally
            {
                DisconnectFromConfigurationServer();
            }

            stateChanged?.Invoke(new CreatePbxState(CreatePbxStep.StartingMediaService));
            // The media server is switched to automatic start before it is started.
            serviceManager.SetStartMode(config.MediaServerName, ServiceStartMode.Automatic);
            StartMediaService();

            stateChanged?.Invoke(new CreatePbxState(CreatePbxStep.StartingServices));
            // DisconnectFromConfigurationServer stopped the configuration service, so it is
            // started again here before SwitchToActive brings up the remaining services.
            StartCfgService();
            StartServices();

            consoleWrapper.WriteLine();
            stateChanged?.Invoke(new CreatePbxState(CreatePbxStep.StartingEventNotificationManager));
            consoleWrapper.WriteLine(Strings.Get("STARTING_EVENT_NOTIFICATION_MANAGER"));
            // The service watcher is also set to automatic start, and it is started after the
            // other services.
            serviceManager.SetStartMode(config.ServiceWatcher, ServiceStartMode.Automatic);
            serviceManager.Start(new[] { config.ServiceWatcher });

            // create certificates
            stateChanged?.Invoke(new CreatePbxState(CreatePbxStep.UpdatingNginxConfiguration));
            // Certificates are saved from the settings argument, which is the same object held in
            // _setupSettings.
            certificateHelper.SaveCertificates(setupSettings);

            // setup firewall
            stateChanged?.Invoke(new CreatePbxState(CreatePbxStep.FirewallSetup));
            SetupFirewall();

            consoleWrapper.WriteLine(Strings.Get("DONE_STATUS"));

            return result;
        }
        catch (Exception ex)
        {
            // Any failure is logged and its message passed to errorNotifier. It is then rethrown
            // with throw, which keeps the original stack trace.
            logger.LogInformation(ex, "Setup exception");
            errorNotifier?.Invoke(ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Starts only the configuration service. It is called before connecting and again after the
    /// disconnect.
    /// </summary>
    private void StartCfgService()
    {
        logger.LogInformation("StartCfgService called");
        var services = new List<string> { ServiceInfo.CfgService.Name };
        Console.WriteLine("Starting Config Service");
        serviceManager.Start(services);
        logger.LogInformation("StartCfgService finished");
    }

    /// <summary>
    /// Used by DisconnectFromConfigurationServer, which catches anything it throws.
    /// </summary>
    private void StopCfgServer()
    {
        logger.LogInformation("StopCfgService called");
        var services = new List<string> { ServiceInfo.CfgService.Name };
        Console.WriteLine("Stopping Config Service");
        serviceManager.Stop(services);
        logger.LogInformation("StopCfgService finished");
    }

    /// <summary>
    /// Delegates to the service manager's SwitchToActive; ExecuteSetup calls it after the
    /// configuration service has been restarted.
    /// </summary>
    private void StartServices()
    {
        logger.LogInformation("StartServices called");
        serviceManager.SwitchToActive();
        logger.LogInformation("StartServices finished");
    }

    /// <summary>
    /// Uses the same ini updater settings as UpdatePhoneSystemIni and also updates the media server
    /// ini, which takes the connected root. It can therefore run only inside the connected block of
    /// ExecuteSetup. Both ini updates write the master database user with the generated password.
    /// </summary>
    private void UpdateIniFiles(IPhoneSystem root)
    {
        var iniFilesUpdater = ipUpdaterFactory.Invoke();
        iniFilesUpdater.ConfigurationPath = Path.Combine(_setupSettings.AppData, config.BinPath);
        // IsDynamicIP is true only for IpType.Dynamic; every other type is written as not dynamic.
        iniFilesUpdater.IsDynamicIP = _setupSettings.NetworkSettings.IpType == IpType.Dynamic;
        iniFilesUpdater.LocalIP = _setupSettings.NetworkSettings.LocalIp.ToString();
        iniFilesUpdater.PublicIP = _setupSettings.NetworkSettings.PublicIp.ToString();
        iniFilesUpdater.Multiinstance = _setupSettings.Multiinstance;
        iniFilesUpdater.LogDirectoryPath = Path.Combine(_setupSettings.AppData, config.LogDirectoryPath);

        iniFilesUpdater.UpdatePhoneSystemIni(config.MasterDbUser, _setupSettings.PhoneSystemConfiguration.Password);
        iniFilesUpdater.UpdateMediaServerIni(root);
    }

    /// <summary>
    /// Writes the generated credentials and names into the shared settings. DbConnectionString,
    /// CreateDatabase and the configuration server connection all depend on these values, so this
    /// runs before them.
    /// </summary>
    private void BuildConfigs()
    {
        logger.LogInformation("Creating configs");

        // generate passwords
        _setupSettings.PhoneSystemConfiguration.Password = PasswordGenerator.GenerateRandomPassword(config.MinPasswordLength, config.MaxPasswordLength);
        // The configuration server password is a separate random value from the database password
        // and is generated with StartWithUppercase.
        _setupSettings.PhoneSystemConfiguration.CfgServerPassword = PasswordGenerator.GenerateRandomPassword(config.MinPasswordLength, config.MaxPasswordLength, PasswordGenerationOptions.StartWithUppercase);

        // Both secrets are registered with the logger configuration right after generation, before
        // the settings are logged at the end of this method.
        customLoggerConfiguration.DoNotLogString(_setupSettings.PhoneSystemConfiguration.Password);
        customLoggerConfiguration.DoNotLogString(_setupSettings.PhoneSystemConfiguration.CfgServerPassword);

        logger.LogInformation("Password generated");

        _setupSettings.PhoneSystemConfiguration.TenantId = config.TenantId;
        // The customer database name is "database_" plus the tenant id; for example, tenant 42
        // gives database_42.
        _setupSettings.PhoneSystemConfiguration.CustomerDb = "database_" + _setupSettings.PhoneSystemConfiguration.TenantId;

        logger.LogInformation("SetupSettings after initializing path fields = `{Data}`", _setupSettings);
    }

    /// <summary>
    /// On Linux it maps the wizard's timezone id to a zoneinfo name and runs the set-timezone
    /// helper through sudo. A non-Linux platform, an unknown id or a missing zoneinfo file each end
    /// the method with a log line. Exceptions are logged and swallowed, so setup never stops here.
    /// </summary>
    private void ConfigureTimezone()
    {
        try
        {
            logger.LogInformation("ConfigureTimezone started");

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                logger.LogInformation("We should configure timezone only on Linux. Skip");
                return;
            }

            // A null SetupConfig or wizard settings throws here, and the catch below absorbs it,
            // leaving the timezone unchanged.
            string? timezoneId = _setupSettings.SetupConfig.ManagementConsoleWizardSettings.TimezoneId;

            logger.LogInformation("Selected Timezone Id = `{Value}`", timezoneId);

            Timezone? timezone = Timezones.GetTimezone(timezoneId);
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("Found timezone: `{Data}`", JsonConvert.SerializeObject(timezone, Formatting.Indented));

            if (timezone == null)
            {
                logger.LogInformation("Timezone with id = `{Value}` is not found", timezoneId);
                return;
            }

            logger.LogInformation("Try to configure linux timezone = `{Filename}`", timezone.LinuxTimezone);

            // The zoneinfo file is checked first, so only names that exist under
            // /usr/share/zoneinfo reach the helper; for example, Europe/Berlin maps to
            // /usr/share/zoneinfo/Europe/Berlin.
            var timezoneFilePath = Path.Combine("/usr", "share", "zoneinfo", timezone.LinuxTimezone);

            logger.LogInformation("Linux timezone file path = `{Filename}`", timezoneFilePath);

            if (!File.Exists(timezoneFilePath))
            {
                logger.LogInformation("Linux timezone file `{Filename}` not found", timezoneFilePath);
                return;
            }

            logger.LogInformation("Configuring Linux timezone");
            logger.LogInformation("Running /usr/bin/sudo /usr/sbin/BRIVOLIASetTimezone \"{Value}\"", timezone.LinuxTimezone);

            var psi = new ProcessStartInfo();
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.FileName = "/usr/bin/sudo";
            // ArgumentList passes each argument to the process separately, so the timezone name
            // isn't split at spaces or read by a shell.
            psi.ArgumentList.Add("/usr/sbin/BRIVOLIASetTimezone");
            psi.ArgumentList.Add(timezone.LinuxTimezone);

            using var sshProcess = Process.Start(psi);

            // Both redirected pipes are read to the end at the same time before WaitForExit. A
            // helper that fills one pipe therefore can't block while this process waits on the
            // other.
            var errorTask = sshProcess.StandardError.ReadToEndAsync();
            var outputTask = sshProcess.StandardOutput.ReadToEndAsync();
            Task.WaitAll(errorTask, outputTask);

            logger.LogInformation("Error output: `{Data}`", errorTask.Result);
            logger.LogInformation("Output: `{Data}`", outputTask.Result);

            sshProcess.WaitForExit();
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "Error configuring timezone");
        }

        logger.LogInformation("ConfigureTimezone completed");
    }

    /// <summary>
    /// Creates the management database with the initial credentials and writes the phone system
    /// ini. It then switches the phonesystem database user to the generated password and reconnects
    /// to the master database with it. Multi-instance mode creates one instance configuration per
    /// instance folder; single-instance mode creates one instance plus the customer database.
    /// Script parameter errors are logged whether they are thrown directly or as an inner
    /// exception, and every exception propagates to ExecuteSetup.
    /// </summary>
    private void CreateDatabase(Action<CreatePbxState> stateChanged)
    {
        try
        {
            consoleWrapper.WriteLine(
                string.Format(
                    Strings.Get("CREATE_DATABASE"),
                    _setupSettings.Multiinstance
                        ? Strings.Get("MULTIINSTANCE")
                        : Strings.Get("SINGLEINSTANCE")));

            stateChanged?.Invoke(new CreatePbxState(CreatePbxStep.CreatingDatabase, null));

            // create db connection
            var masterConnection = CreateMasterDbConnection();
            // Both first connections use the initial passwords from config, because the generated
            // password is only applied to the database by the ALTER USER below.
            var templateConnection = CreateTemplateDbConnection();

            var cloudDB = new CloudDBManager(masterConnection, platformSpecificGetter(_setupSettings), logger);

            // create default cloud server management db
            var databaseConfiguration = CreateCloudServerManagementDatabase(cloudDB, templateConnection);

            // update ini files
            stateChanged?.Invoke(new CreatePbxState(CreatePbxStep.UpdatingConfigFiles));
            // The phone system ini is written with the generated password before the database user
            // is switched to it.
            UpdatePhoneSystemIni();

            // change password
            templateConnection.ExecuteScript($"ALTER USER phonesystem PASSWORD '{_setupSettings.PhoneSystemConfiguration.Password?.Replace("'", "''")}'");

            // The ALTER USER above doubles any single quote inside the SQL literal, so ab'c is
            // sent as 'ab''c'. From here on the master connection authenticates with the generated
            // password.
            masterConnection = CreateConnection(config.MasterDbName, config.MasterDbUser, _setupSettings.PhoneSystemConfiguration.Password);

            // The full program path is the base for the multi-instance component folders and, on
            // Windows, for the single instance's components.
            string safeProgramsPath = Path.GetFullPath(_setupSettings.AppBin);

            InstanceConfiguration? instanceConfiguration = null;

            if (_setupSettings.Multiinstance)
            {
                consoleWrapper.WriteLine(Strings.Get("INITIALIZING_INSTANCES"));

                CreateMultiInstanceConfiguration(
                    databaseConfiguration,
                    masterConnection,
                    safeProgramsPath,
                    _setupSettings.NetworkSettings.LocalIp.ToString(),
                    _setupSettings.NetworkSettings.PublicIp.ToString(),
                    _setupSettings.NetworkSettings.FullInternalFqdn,
                    _setupSettings.NetworkSettings.FullExternalFqdn);
            }
            else
            {
                var dataFolder = Path.Combine(_setupSettings.AppData, config.SollavexInstanceFolderName);
                // Path.Combine with a single argument returns it unchanged, so the components
                // folder is the full program path itself.
                var componentsInstallationFolder = Path.Combine(safeProgramsPath);
                var webInstallationFolder = Path.Combine(dataFolder, config.HttpPath);

                if (stateChanged != null)
                {
                    stateChanged.Invoke(new CreatePbxState(CreatePbxStep.CreatingInstanceConfiguration, null));
                }

                instanceConfiguration = CreateSingleInstanceConfiguration(databaseConfiguration,
                    masterConnection,
                    dataFolder,
                    componentsInstallationFolder,
                    webInstallationFolder);
            }

            // A second manager over the reconnected master connection. CreateCustomerDatabase uses
            // it to create and bind the customer database.
            var cloudDB2 = new CloudDBManager(masterConnection, platformSpecificGetter(_setupSettings), logger);

            if (!_setupSettings.Multiinstance)
            {
                if (stateChanged != null)
                {
                    stateChanged.Invoke(new CreatePbxState(CreatePbxStep.CreatingCustomerDatabase, null));
                }

                // instanceConfiguration was assigned in the single-instance branch above, so Value
                // is set here. Multi-instance setups create no customer database in this method.
                CreateCustomerDatabase(instanceConfiguration.Value, cloudDB2, masterConnection, createDBConnection, stateChanged);
            }
        }
        catch (UndefinedParametersInScriptException ex)
        {
            logger.LogInformation(ex, "UndefinedParametersInScriptException");
            throw;
        }
        catch (Exception ex) when (ex.InnerException is UndefinedParametersInScriptException undefinedParameters)
        {
            // An exception whose inner exception is UndefinedParametersInScriptException gets that
            // inner exception logged. Both catches rethrow, and other exceptions leave without a
            // log entry here.
            logger.LogInformation(ex.InnerException, "UndefinedParametersInScriptException");
            throw;
        }
    }

    /// <summary>
    /// Builds the management database configuration and has CloudDBManager create the database over
    /// the template connection. The configuration holds the admin user with the generated password,
    /// empty mail settings, the NAT mode and the web service URL. The same object is returned so
    /// the instance configurations copy its mail, notification, network and separator values.
    /// </summary>
    private CloudServerManagementDatabaseConfiguration CreateCloudServerManagementDatabase(
        CloudDBManager cloudDbManager,
        IDBConnection templateConnection)
    {

        var uriBuilder = config.CloudWebServiceUrl;

        uriBuilder.Port = (int)config.DefaultWsApiPort;

        // NetworkInstallation is "NAT" when UseNat is set and "NONAT" otherwise.
        // NotifyServicesDown is fixed at "1", and all mail fields start empty.
        var csmdbConfiguration = new CloudServerManagementDatabaseConfiguration
        {
            CloudServerAdminUser = config.CloudSystemAdminUserName,
            CloudServerAdminPassword = _setupSettings.PhoneSystemConfiguration.Password,
            CloudServerManagementDatabase = config.MasterDbName,

            CloudAdminEmail = string.Empty,
            NotifyServicesDown = "1",
            MailServerHost = string.Empty,
            MailServerPort = string.Empty,
            MailServerUseTLS = string.Empty,
            MailServerUser = string.Empty,
            MailServerPassword = string.Empty,
            MailFromAddress = string.Empty,

            NetworkInstallation = _setupSettings.NetworkSettings.UseNat ? "NAT" : "NONAT",
            CloudWebService = uriBuilder.Uri.ToString(),
            Sep = config.OsPathSeparatorForSqlString,
        };

        logger.Debug("CreateCloudServerManagementDatabase params = {0}", csmdbConfiguration);

        cloudDbManager.CreateCloudServerManagementDatabase(templateConnection, csmdbConfiguration);

        return csmdbConfiguration;
    }

    /// <summary>
    /// Creates the single-instance customer database, then binds the instance to the customer by
    /// updating the instance configuration table. If binding fails, RemoveCustomer removes the
    /// customer and the binding exception is rethrown; if removal also fails, the removal exception
    /// is thrown instead. Messages are prepended to generatedCredentialsMessage, so the newest text
    /// comes first.
    /// </summary>
    private void CreateCustomerDatabase(
        InstanceConfiguration instanceConfiguration,
        CloudDBManager cloudDB,
        IDBConnection masterConnection,
        CreateDBConnection createDBConnection,
        Action<CreatePbxState>? stateChanged)
    {
        consoleWrapper.WriteLine(Strings.Get("INITIALIZING_DEFAULT_DATABASE"));

        string databaseServerHost = config.DbHost;
        ushort databaseServerPort = config.DatabasePort;
        string databaseUsername = config.TemplateDbUser;
        // The customer database is reached as the template user with the generated password.
        // DbConnectionString uses the same pair, so the restore and adjuster connections reach
        // this database.
        string databaseUserPassword = _setupSettings.PhoneSystemConfiguration.Password;
        string generatedCredentialsMessage = string.Empty;

        var customerDBConfiguration = new CustomerDBConfiguration
        {
            ExternalSystemId = config.ExternalSystemId,
            CustomerId = config.TenantId,
            CustomerName = Strings.Get("NOT_SPECIFIED_CUSTOMER_NAME"),
            ConfigurationDatabaseServerHost = databaseServerHost,
            ConfigurationDatabaseServerPort = (int)databaseServerPort,
            ConfigurationDatabaseName = _setupSettings.PhoneSystemConfiguration.CustomerDb,
            ConfigurationDatabaseUser = databaseUsername,
            ConfigurationDatabasePassword = databaseUserPassword,
            ConfigurationServerUser = config.CfgUserDefault,
            ConfigurationServerPassword = _setupSettings.PhoneSystemConfiguration.CfgServerPassword,
            ExtensionNumberLength = config.DefaultExtensionNumberLength,
            ConferencePlaceExtension = config.ConferencePlaceExtension,
            FaxToEmailGatewayExtension = config.FaxToEmailGatewayExtension,
            FaxToEmailGatewayAuthId = PasswordGenerator.DefaultAuthId(),
            FaxToEmailGatewayPass = PasswordGenerator.DefaultPassword(),
            PINProtectIVRExtension = config.PINProtectIVRExtension,
            VoiceMailSpecialMenuExtension = config.VoiceMailSpecialMenuExtension,
            LanguageCode = config.LanguageCode,
            ProvisioningFolder = PasswordGenerator.GenerateRandomPassword(config.MinPasswordLength, config.MaxPasswordLength, PasswordGenerationOptions.StartWithUppercase),
            BlockedCountryCodes = string.Empty,
            WebRTCGatewayDNPassword = PasswordGenerator.DefaultPassword(),
            LocalWebPath = _setupSettings.NetworkSettings.FullInternalFqdn,
            ExternalWebPath = _setupSettings.NetworkSettings.FullExternalFqdn,
            InitializationParameters = string.Empty,
            SingleInstance = 1,
            TenantAdminEmail = string.Empty,
            AutoDeleteRecsAfter = 30,
            AutoDeleteVmBoxAfter = 30,
            ProductVersion = config.ProductVersion.ToString(),
            Sep = config.OsPathSeparatorForSqlString,
            MyPhoneVersion = config.MyPhonePatchVersion
        };

        // The random provisioning folder name is registered as a string not to log before the
        // configuration is written to the debug log.
        customLoggerConfiguration.DoNotLogString(customerDBConfiguration.ProvisioningFolder);

        logger.Debug("CreateCustomerDatabase, params = {0}", customerDBConfiguration);
        // A new connection straight to the customer database, built from the same host, port,
        // name, user and password as the configuration.
        cloudDB.CreateCustomerDatabase(createDBConnection.Invoke(new DBConnectionParams(
            databaseServerHost,
            (int)databaseServerPort,
            _setupSettings.PhoneSystemConfiguration.CustomerDb,
            databaseUsername,
            databaseUserPassword)), customerDBConfiguration);

        stateChanged?.Invoke(new CreatePbxState(CreatePbxStep.BindingInstanceToUser));

        try
        {
            string serverHost = customerDBConfiguration.ConfigurationDatabaseServerHost;
            int serverPort = customerDBConfiguration.ConfigurationDatabaseServerPort;
            string database = customerDBConfiguration.ConfigurationDatabaseName;
            string user = customerDBConfiguration.ConfigurationDatabaseUser;
            string password = customerDBConfiguration.ConfigurationDatabasePassword;

            consoleWrapper.WriteLine(Strings.Get("BINDING_INSTANCE_TO_USER"));

            // On Linux the global bin folder is AppBin itself, elsewhere it is AppBin\Bin.
            // Backslashes are later turned into forward slashes, so C:\P\App\Bin becomes
            // C:/P/App/Bin.
            string globalBinFolder = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? _setupSettings.AppBin : Path.Combine(_setupSettings.AppBin, "Bin");

            // With EnableDnsHelper, the local web path, the SIP local domain and the ERP internal
            // FQDN take the external values instead of the internal ones. The quotas are fixed at
            // 5 and auto-delete is off.
            var bindingConfiguration = new BindingConfiguration
            {
                InstanceId = instanceConfiguration.InstanceId,
                InstanceMasterProfileTableName = instanceConfiguration.InstanceDBConfigurationTable,
                CustomerId = config.TenantId,
                HttpPort = _setupSettings.NetworkSettings.NginxHttpPort.ToString(CultureInfo.InvariantCulture),
                HttpsPort = _setupSettings.NetworkSettings.NginxHttpsPort.ToString(CultureInfo.InvariantCulture),
                BackendServerUrl = _setupSettings.NetworkSettings.BackendServerUrl,
                BackendServerListenUrls = _setupSettings.NetworkSettings.BackendServerListenUrls,
                UserWebPathLocal = _setupSettings.NetworkSettings.EnableDnsHelper ? _setupSettings.NetworkSettings.FullExternalFqdn : _setupSettings.NetworkSettings.FullInternalFqdn,
                UserWebPathExternal = customerDBConfiguration.ExternalWebPath,
                CustomerProvisingFolder = customerDBConfiguration.ProvisioningFolder,
                XmlParams = string.Empty,
                QuotaRecordings = 5,
                QuotaVmBox = 5,
                AutoDeleteRecordings = "0",
                AutoDeleteVmBox = "0",
                SingleInstance = 1,
                SIPExternalDomain = _setupSettings.NetworkSettings.FullExternalFqdn,
                SIPLocalDomain = _setupSettings.NetworkSettings.EnableDnsHelper ? _setupSettings.NetworkSettings.FullExternalFqdn : _setupSettings.NetworkSettings.FullInternalFqdn,
                ERPInternalFqdn = (_setupSettings.NetworkSettings.EnableDnsHelper ? _setupSettings.NetworkSettings.ExternalFqdn : _setupSettings.NetworkSettings.InternalFqdn),
                ERPExternalFqdn = _setupSettings.NetworkSettings.ExternalFqdn,
                ERPFqdnCode = _setupSettings.NetworkSettings.FqdnDomain?.Code ?? string.Empty,
                NginxCertFolder = Path.Combine(Utils.NginxConfigFolder, config.InstanceName),
                DefaultConfiguredPublicIP = _setupSettings.NetworkSettings.PublicIp.ToString(),
                WebmeetingFqdn = instanceConfiguration.WebmeetingFqdn,
                LicenseKey = _setupSettings.LicenseKey,
                Use3cxFqdn = _setupSettings.NetworkSettings.Need3cxFqdn ? config.TrueString : config.FalseString,
                GlobalBinFolder = globalBinFolder.Replace("\\", "/"),
                AppDataFolder = _setupSettings.AppData
            };

            logger.Debug("BindInstanceToUser params = `{0}`", bindingConfiguration);
            bool createDBAccess = false;
            // The text returned by the binding is prepended to the message and logged on the next
            // line.
            generatedCredentialsMessage = cloudDB.UpdateInstanceConfigurationTable(instanceConfiguration, customerDBConfiguration,
                               createDBConnection.Invoke(new DBConnectionParams(
                                   serverHost,
                                   serverPort,
                                   database,
                                   user,
                                   password)), bindingConfiguration, createDBAccess) + generatedCredentialsMessage;
            logger.LogInformation("{Message}", generatedCredentialsMessage);
        }
        catch (Exception ex)
        {
            // On failure the error text is prepended first, then RemoveCustomer rolls back the
            // customer.
            generatedCredentialsMessage =
                   string.Format(Strings.Get("TENANT_BINDING_ERROR") + Environment.NewLine, ex.ToString()) + generatedCredentialsMessage;
            logger.LogInformation(ex, "CreateCustomerDatabase error");

            try
            {
                generatedCredentialsMessage = cloudDB.RemoveCustomer(
                    _setupSettings.AppData,
                    instanceConfiguration,
                    customerDBConfiguration) + generatedCredentialsMessage;
            }
            catch (Exception ex2)
            {
                logger.LogInformation(ex2, "CreateCustomerDatabase error");
                generatedCredentialsMessage =
                    string.Format(Strings.Get("TENANT_CREATION_ROLLBACK_ERROR") + Environment.NewLine, ex2.ToString()) +
                    generatedCredentialsMessage;
                // This throw rethrows the rollback exception, so the binding exception is only
                // logged above.
                throw;
            }

            // After a successful rollback, the original binding exception propagates to
            // CreateDatabase.
            throw;
        }
    }

    /// <summary>
    /// Builds the single instance's configuration with fixed ports, the web admin database user and
    /// the generated password. It copies the shared values from the management database
    /// configuration and writes the result through CreateInstanceConfigurationTable. The returned
    /// configuration is needed later for the customer database and the binding step.
    /// </summary>
    private InstanceConfiguration CreateSingleInstanceConfiguration(
        CloudServerManagementDatabaseConfiguration databaseConfiguration,
        IDBConnection masterConnection,
        string instanceDataFolder,
        string ComponentsInstallationFolder,
        string WebInstallationFolder)
    {
        // With a dynamic IP, the external SIP and WebRTC addresses are left empty. STUN stays
        // enabled for every IP type except Static.
        string publicIp = _setupSettings.NetworkSettings.IpType == IpType.Dynamic ? String.Empty : _setupSettings.NetworkSettings.PublicIp.ToString();

        // On Linux the components path is the data folder; elsewhere it is the program folder. The
        // ports are fixed: base 5000, call manager 5482, IVR 5483 with RTP 12000–13999, WebRTC
        // gateway SIP 5062 with RTP 7500–7755, call history 5484, and tunnel SIP 5080 with RTP
        // 14000–14999 and listen port 5090. The call manager user is "instance_" plus the instance
        // name plus five random letters.
        var instanceConfiguration = new InstanceConfiguration
        {
            InstanceId = config.InstanceName,
            InstanceDbHost = config.DbHost,
            InstanceDbPort = (int)config.DatabasePort,
            InstanceDBUser = config.WebAdminUserName,
            InstanceDBPassword = _setupSettings.PhoneSystemConfiguration.Password,
            InstanceComponentsInstallationPath = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? instanceDataFolder : ComponentsInstallationFolder,
            InstanceWebInstallationPath = WebInstallationFolder,
            ProvisioningFolderRoot = Path.Combine(WebInstallationFolder, config.InterfaceProvisioningPath),
            InstanceBasePort = 5000,
            DataFolder = instanceDataFolder,
            RecordingPath = Path.Combine(instanceDataFolder, config.RecordingsPath),
            RecordingWebAccessURL = Path.Combine(instanceDataFolder, config.RecordingsPath),
            PromptPath = Path.Combine(instanceDataFolder, config.IvrPromptsPath),
            PromptWebAccessURL = Path.Combine(instanceDataFolder, config.IvrPromptsPath),
            VoiceMailBoxPath = Path.Combine(instanceDataFolder, config.IvrVoicemailPath),
            VoiceMailBoxWebAccessURL = Path.Combine(instanceDataFolder, config.IvrVoicemailPath),
            CallManagerAPIBindingInterface = config.LocalHost.ToString(),
            CallManagerAPIHost = config.LocalHost.ToString(),
            CallManagerAPIPort = 5482,
            CallManagerAPIUser = "instance_" + config.InstanceName + PasswordGenerator.GenerateRandomPassword(5, 5, PasswordGenerationOptions.Letters),
            CallManagerAPIPassword = PasswordGenerator.GenerateRandomPassword(config.MinPasswordLength, config.MaxPasswordLength, PasswordGenerationOptions.StartWithUppercase),
            ConfigurationServerBindingInterface = config.LocalHost.ToString(),
            ConfigurationServerBindingPort = (int)config.CfgServerPort,
            ConfigurationServerApplicationName = config.ConfigurationServerApplicationName,
            SIPLocalIP = _setupSettings.NetworkSettings.LocalIp.ToString(),
            SIPLocalDomain = _setupSettings.NetworkSettings.FullInternalFqdn,
            SIPPort = (int)_setupSettings.NetworkSettings.SipPort,
            SIPExternalIP = publicIp,
            SIPExternalDomain = _setupSettings.NetworkSettings.FullExternalFqdn,
            ERPInternalFqdn = (_setupSettings.NetworkSettings.EnableDnsHelper ? _setupSettings.NetworkSettings.ExternalFqdn : _setupSettings.NetworkSettings.InternalFqdn),
            ERPExternalFqdn = _setupSettings.NetworkSettings.ExternalFqdn,
            ERPFqdnCode = _setupSettings.NetworkSettings.FqdnDomain?.Code ?? string.Empty,
            NginxCertFolder = Path.Combine(Utils.NginxConfigFolder, config.InstanceName),
            SIPExternalPort = (int)_setupSettings.NetworkSettings.SipPort,
            StunDisabled = _setupSettings.NetworkSettings.IpType == IpType.Static,
            DefaultConfiguredPublicIP = _setupSettings.NetworkSettings.PublicIp.ToString(),
            WebmeetingFqdn = _setupSettings.NetworkSettings.WebmeetingFqdn,
            LicenseKey = _setupSettings.LicenseKey,
            IVRserver = new InstanceConfiguration.ComponentNetworkConfiguration
            {
                SIPInterface = config.LocalHost.ToString(),
                SIPPort = 5483,
                RTPPortFirst = 12000,
                RTPPortLast = 13999
            },
            WebRTCGatewayIP = config.LocalHost.ToString(),
            WebRTCGatewaySIPPort = 5062,
            WebRTCGatewayRTPFirst = 7500,
            WebRTCGatewayRTPLast = 7755,
            WebRTCGatewayMediaFirst = (int)config.WebRtcExternalPortFirst,
            WebRTCGatewayMediaLast = (int)config.WebRtcExternalPortLast,
            WebRTCGatewayInteface = _setupSettings.NetworkSettings.LocalIp.ToString(),
            WebRTCGatewayExternalAddress = publicIp,
            CallHistoryReceiverListenIP = config.LocalHost.ToString(),
            CallHistoryReceiverConnectionIP = config.LocalHost.ToString(),
            CallHistoryReceiverConnectionPort = 5484,
            CallHistoryReceiverPort = 5484,
            ClientTunnel = new InstanceConfiguration.ComponentNetworkConfiguration
            {
                SIPInterface = config.LocalHost.ToString(),
                SIPPort = 5080,
                RTPPortFirst = 14000,
                RTPPortLast = 14999
            },
            ClientTunnelListenInterface = string.Empty,
            ClientTunnelListenPort = 5090,
            SingleInstance = _setupSettings.Multiinstance ? 0 : 1,
            BackupRepository = Path.Combine(instanceDataFolder, config.BackupsFolder),
            BackupRepositoryUser = string.Empty,
            BackupRepositoryPass = string.Empty,
            Use3cxFqdn = _setupSettings.NetworkSettings.Need3cxFqdn ? config.TrueString : config.FalseString,

            MailServerHost = databaseConfiguration.MailServerHost,
            MailServerPort = databaseConfiguration.MailServerPort,
            MailServerUseTLS = databaseConfiguration.MailServerUseTLS,
            MailServerUser = databaseConfiguration.MailServerUser,
            MailServerPassword = databaseConfiguration.MailServerPassword,
            MailFromAddress = databaseConfiguration.MailFromAddress,
            CloudAdminEmail = databaseConfiguration.CloudAdminEmail,
            NotifyServicesDown = databaseConfiguration.NotifyServicesDown,
            NetworkInstallation = databaseConfiguration.NetworkInstallation,
            CloudWebService = databaseConfiguration.CloudWebService,
            Sep = databaseConfiguration.Sep
        };

        consoleWrapper.WriteLine(Strings.Get("CREATE_SINGLE_INSTANCE_CONFIGURATION"));

        logger.Debug("CreateInstanceMasterProfile params = {0}", instanceConfiguration);
        new CloudDBManager(masterConnection, platformSpecificGetter(_setupSettings), logger).CreateInstanceConfigurationTable(instanceConfiguration);
        return instanceConfiguration;
    }

    /// <summary>
    /// All database connections go through the injected factory to config.DbHost and DatabasePort;
    /// only the database name, user and password vary.
    /// </summary>
    private IDBConnection CreateConnection(string dbName, string user, string password)
    {
        return createDBConnection.Invoke(
            new DBConnectionParams(config.DbHost, (int)config.DatabasePort, dbName, user, password));
    }

    /// <summary>
    /// Uses the initial master password from config. CreateDatabase later reconnects with the
    /// generated password instead.
    /// </summary>
    private IDBConnection CreateMasterDbConnection()
    {
        return CreateConnection(config.MasterDbName, config.MasterDbUser, config.MasterDbInitialPassword);
    }

    private IDBConnection CreateTemplateDbConnection()
    {
        return CreateConnection(config.TemplateDbName, config.TemplateDbUser, config.TemplateDbInitialPassword);
    }

    /// <summary>
    /// Writes only the phone system ini, not the media server ini, so it can run in CreateDatabase
    /// before any configuration server connection exists.
    /// </summary>
    private void UpdatePhoneSystemIni()
    {
        var iniFilesUpdater = ipUpdaterFactory.Invoke();
        iniFilesUpdater.ConfigurationPath = Path.Combine(_setupSettings.AppData, config.BinPath);
        iniFilesUpdater.IsDynamicIP = _setupSettings.NetworkSettings.IpType == IpType.Dynamic;
        iniFilesUpdater.LocalIP = _setupSettings.NetworkSettings.LocalIp.ToString();
        iniFilesUpdater.PublicIP = _setupSettings.NetworkSettings.PublicIp.ToString();
        iniFilesUpdater.Multiinstance = _setupSettings.Multiinstance;
        iniFilesUpdater.LogDirectoryPath = Path.Combine(_setupSettings.AppData, config.LogDirectoryPath);

        iniFilesUpdater.UpdatePhoneSystemIni(config.MasterDbUser, _setupSettings.PhoneSystemConfiguration.Password);
    }

    /// <summary>
    /// Creates one instance configuration for each AppBin subfolder that matches the instance
    /// folder pattern. The folder's name must parse as "instance" plus a number, and a components
    /// folder of the same name must exist under the program path. Each instance gets its own
    /// 1000-port block and a 50-port WebRTC media range derived from its number.
    /// </summary>
    private void CreateMultiInstanceConfiguration(
        CloudServerManagementDatabaseConfiguration databaseConfiguration,
        IDBConnection masterConnection,
        string programPath,
        string serverLocalIP,
        string serverExternalIP,
        string serverLocalFQDN,
        string serverExternalFQDN)
    {
        // Folders are enumerated in AppBin, while the components folders are looked up under
        // programPath, which is the full path of the same AppBin.
        var instanceDirectories = Directory.EnumerateDirectories(_setupSettings.AppBin, config.SollavexInstanceFoldersTemplate);

        foreach (string folder in instanceDirectories)
        {
            // Folder names are lowercased, so Instance2 and instance2 give the same id.
            string instanceId = Path.GetFileName(folder).ToLowerInvariant();

            logger.LogInformation("Processing instance: `{Value}`", instanceId);

            int instanceNumber = 0;

            try
            {
                // Removing "instance" must leave a number; for example, instance3 gives 3 − 1 = 2.
                // Any other name, such as instance_a, fails to parse, and that folder is skipped
                // with a console message.
                instanceNumber = int.Parse(instanceId.Replace("instance", "")) - 1;
            }
            catch
            {
                consoleWrapper.WriteLine(string.Format(Strings.Get("INSTANCE_FOLDER_MALFORMED_NAME"), Path.GetFileName(folder)));
                continue;
            }

            consoleWrapper.WriteLine(string.Format(Strings.Get("INITIALIZING_INSTANCE"), instanceId));


            if (!string.IsNullOrWhiteSpace(instanceId))
            {
                string componentsInstallationFolder = Path.Combine(programPath, instanceId);

                // Only folders that also exist under the program path get a configuration; the
                // others are passed over without a message.
                if (Directory.Exists(componentsInstallationFolder))
                {
                    // Port blocks are 1000 apart and WebRTC media ranges 50 apart. instanceNumber
                    // 2 gives base 7000 and media ports 62850–62899, and instance1 gives base 5000
                    // and 62750–62799. instance0 would give a number of −1 and base 4000.
                    int basePort = 5000 + instanceNumber * 1000;
                    int webRTCExternalPortFirst = 62750 + instanceNumber * 50;
                    int webRTCExternalPortLast = webRTCExternalPortFirst + 49;

                    var dataFolder = folder;
                    var webInstallationFolder = Path.Combine(dataFolder, "Data", "Http");



                    CreateInstanceConfiguration(
                        databaseConfiguration,
                        masterConnection,
                        serverLocalIP,
                        serverExternalIP,
                        serverLocalFQDN,
                        serverExternalFQDN,
                        instanceId,
                        dataFolder,
                        componentsInstallationFolder,
                        webInstallationFolder,
                        basePort,
                        webRTCExternalPortFirst,
                        webRTCExternalPortLast);
                }
            }
        }
    }

    /// <summary>
    /// Builds one multi-instance configuration with every port as an offset from baseport and
    /// writes it to the instance configuration table. Unlike the single instance, each one gets its
    /// own database user, instance_&lt;id&gt;, with a fresh random password.
    /// </summary>
    private void CreateInstanceConfiguration(
        CloudServerManagementDatabaseConfiguration databaseConfiguration,
        IDBConnection masterConnection,
        string serverLocalIP,
        string serverExternalIP,
        string serverLocalFQDN,
        string serverExternalFQDN,
        string instanceid,
        string instanceDataFolder,
        string ComponentsInstallationFolder,
        string WebInstallationFolder,
        int baseport,
        int WebRTCExternalPortFirst,
        int WebRTCExternalPortLast)
    {
        string publicIp = _setupSettings.NetworkSettings.IpType == IpType.Dynamic ? String.Empty : _setupSettings.NetworkSettings.PublicIp.ToString();

        // Offsets from baseport stay below 1000, so instances 1000 ports apart never share a port.
        // With baseport 6000: call manager 6482, configuration server 6485, SIP 6060, IVR 6483
        // with RTP 6660–6699, WebRTC SIP 6062 with RTP 6800–6899, call history 6484, and tunnel
        // SIP 6080 with RTP 6900–6999 and listen port 6090.
        var instanceConfiguration = new InstanceConfiguration
        {
            InstanceId = instanceid,
            InstanceDbHost = config.DbHost,
            InstanceDbPort = (int)config.DatabasePort,
            InstanceDBUser = $"instance_{instanceid}",
            InstanceDBPassword = PasswordGenerator.GenerateRandomPassword(config.MinPasswordLength, config.MaxPasswordLength, PasswordGenerationOptions.StartWithUppercase),
            InstanceComponentsInstallationPath = ComponentsInstallationFolder,
            InstanceWebInstallationPath = WebInstallationFolder,
            ProvisioningFolderRoot = Path.Combine(WebInstallationFolder, config.InterfaceProvisioningPath),
            InstanceBasePort = baseport,

            DataFolder = instanceDataFolder,
            RecordingPath = Path.Combine(instanceDataFolder, config.RecordingsPath),
            RecordingWebAccessURL = Path.Combine(instanceDataFolder, config.RecordingsPath),
            PromptPath = Path.Combine(instanceDataFolder, config.IvrPromptsPath),
            PromptWebAccessURL = Path.Combine(instanceDataFolder, config.IvrPromptsPath),
            VoiceMailBoxPath = Path.Combine(instanceDataFolder, config.IvrVoicemailPath),
            VoiceMailBoxWebAccessURL = Path.Combine(instanceDataFolder, config.IvrVoicemailPath),
            CallManagerAPIBindingInterface = config.LocalHost.ToString(),
            CallManagerAPIHost = config.LocalHost.ToString(),
            CallManagerAPIPort = baseport + 482,
            CallManagerAPIUser = $"instance_{instanceid}{PasswordGenerator.GenerateRandomPassword(5, 5, PasswordGenerationOptions.Letters)}",
            CallManagerAPIPassword = PasswordGenerator.GenerateRandomPassword(config.MinPasswordLength, config.MaxPasswordLength, PasswordGenerationOptions.StartWithUppercase),
            ConfigurationServerBindingInterface = config.LocalHost.ToString(),
            ConfigurationServerBindingPort = baseport + 485,
            ConfigurationServerApplicationName = config.ConfigurationServerApplicationName,
            SIPLocalIP = serverLocalIP,
            SIPLocalDomain = serverLocalFQDN,
            SIPPort = baseport + 60,
            SIPExternalIP = publicIp,
            SIPExternalDomain = serverExternalFQDN,
            ERPInternalFqdn = (_setupSettings.NetworkSettings.EnableDnsHelper ? _setupSettings.NetworkSettings.ExternalFqdn : _setupSettings.NetworkSettings.InternalFqdn),
            ERPExternalFqdn = _setupSettings.NetworkSettings.ExternalFqdn,
            ERPFqdnCode = _setupSettings.NetworkSettings.FqdnDomain?.Code ?? string.Empty,
            NginxCertFolder = Path.Combine(Utils.NginxConfigFolder, config.InstanceName),
            SIPExternalPort = baseport + 60,
            StunDisabled = _setupSettings.NetworkSettings.IpType == IpType.Static,
            DefaultConfiguredPublicIP = _setupSettings.NetworkSettings.PublicIp.ToString(),
            WebmeetingFqdn = _setupSettings.NetworkSettings.WebmeetingFqdn,
            LicenseKey = _setupSettings.LicenseKey,
            IVRserver = new InstanceConfiguration.ComponentNetworkConfiguration
            {
                SIPInterface = config.LocalHost.ToString(),
                SIPPort = baseport + 483,
                RTPPortFirst = baseport + 660,
                RTPPortLast = baseport + 699
            },
            WebRTCGatewayIP = config.LocalHost.ToString(),
            WebRTCGatewaySIPPort = baseport + 62,
            WebRTCGatewayRTPFirst = baseport + 800,
            WebRTCGatewayRTPLast = baseport + 899,
            WebRTCGatewayMediaFirst = WebRTCExternalPortFirst,
            WebRTCGatewayMediaLast = WebRTCExternalPortLast,
            WebRTCGatewayInteface = serverLocalIP,
            WebRTCGatewayExternalAddress = publicIp,
            CallHistoryReceiverListenIP = config.LocalHost.ToString(),
            CallHistoryReceiverConnectionIP = config.LocalHost.ToString(),
            CallHistoryReceiverConnectionPort = baseport + 484,
            CallHistoryReceiverPort = baseport + 484,
            ClientTunnel = new InstanceConfiguration.ComponentNetworkConfiguration
            {
                SIPInterface = config.LocalHost.ToString(),
                SIPPort = baseport + 80,
                RTPPortFirst = baseport + 900,
                RTPPortLast = baseport + 999
            },
            ClientTunnelListenInterface = serverLocalIP,
            ClientTunnelListenPort = baseport + 90,
            BackupRepository = Path.Combine(instanceDataFolder, config.BackupsFolder),
            BackupRepositoryUser = string.Empty,
            BackupRepositoryPass = string.Empty,
            Use3cxFqdn = _setupSettings.NetworkSettings.Need3cxFqdn ? config.TrueString : config.FalseString,

            MailServerHost = databaseConfiguration.MailServerHost,
            MailServerPort = databaseConfiguration.MailServerPort,
            MailServerUseTLS = databaseConfiguration.MailServerUseTLS,
            MailServerUser = databaseConfiguration.MailServerUser,
            MailServerPassword = databaseConfiguration.MailServerPassword,
            MailFromAddress = databaseConfiguration.MailFromAddress,
            CloudAdminEmail = databaseConfiguration.CloudAdminEmail,
            NotifyServicesDown = databaseConfiguration.NotifyServicesDown,
            NetworkInstallation = databaseConfiguration.NetworkInstallation,
            CloudWebService = databaseConfiguration.CloudWebService,
            Sep = databaseConfiguration.Sep
        };

        logger.Debug("CreateInstanceMasterProfile params = {0}", instanceConfiguration);
        new CloudDBManager(masterConnection, platformSpecificGetter(_setupSettings), logger).CreateInstanceConfigurationTable(instanceConfiguration);
    }

    /// <summary>
    /// Creates one VoIP provider per SipData entry from the template named by its file name. It
    /// copies the connection, registration, codec and caller settings, builds the inbound DID rules
    /// plus a catch-all default rule, and saves the provider. A missing template skips only that
    /// trunk. Any exception ends the whole loop and is logged, so trunks already saved stay and
    /// later ones aren't created.
    /// </summary>
    private void CreateTrunks(SetupConfig setupInfo, PhoneSystem root, Action<CreatePbxState> stateChanged)
    {
        logger.LogInformation("SetupSip started");

        try
        {
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("SetupSip, sipSettings = `{Data}`", JsonConvert.SerializeObject(setupInfo.SipData));

            if (setupInfo.SipData == null || setupInfo.SipData.Length == 0)
            {
                logger.LogInformation("No sip settings - skip");
                return;
            }

            stateChanged?.Invoke(new CreatePbxState(CreatePbxStep.CreatingSipTrunk));
            consoleWrapper.WriteLine(Strings.Get("CREATING_SIP_TRUNK"));

            foreach (var sipTrunk in setupInfo.SipData)
            {
                if (logger.IsEnabled(LogLevel.Information))
                    logger.LogInformation("Creating SipTrunk: `{Data}`", JsonConvert.SerializeObject(sipTrunk, Formatting.Indented));

                var trunkTemplate = _templatesFactory.Providers.FirstOrDefault(x => x.TemplateFilename == sipTrunk.TemplateFilename);
                if (trunkTemplate == null)
                {
                    logger.LogInformation("Template with name = `{Name}` not found. Skip SipTrunk", sipTrunk.TemplateFilename);
                    continue;
                }

                // A tenant is opened for each trunk and disposed at the end of that loop pass. The
                // trunk's number is the next free DN returned for these arguments.
                using var t = root.GetTenant();
                string dn = t.GetNextAvailableDN("1", 5);
                var vd = trunkTemplate.CreateVoipProvider(dn);

                var gw = (VoipProvider)vd.Gateway;
                gw.Type = GatewayType.Sip;
                gw.Name = sipTrunk.Name;
                gw.Host = sipTrunk.Host;
                gw.Port = (int)sipTrunk.Port;

                // ProxyHost keeps the template's value when none is given, while ProxyPort is
                // always copied from the setup file.
                if (!string.IsNullOrEmpty(sipTrunk.ProxyHost))
                {
                    gw.ProxyHost = sipTrunk.ProxyHost;
                }

                gw.ProxyPort = sipTrunk.ProxyPort;
                gw.RequireRegistrationFor = sipTrunk.RequireRegistrationFor;
                gw.TimeBetweenReg = sipTrunk.TimeBetweenReg;
                gw.DeliverAudio = sipTrunk.DeliverAudio;
                gw.SupportReinvite = sipTrunk.SupportReinvite;
                gw.SupportReplaces = sipTrunk.SupportReplaces;
                // SRTP is either Mandatory or Off; this setting offers no optional mode.
                gw.SRTPMode = sipTrunk.EnableSRTP ? SRTPModeType.Mandatory : SRTPModeType.Off;

                // Enum values other than these three leave the template's contact setting
                // unchanged.
                switch (sipTrunk.IPInRegistrationContact)
                {
                    case IPInRegistrationType.Default:
                        gw.IPInRegistrationContact = IPInRegistrationContactType.Default;
                        break;
                    case IPInRegistrationType.Local:
                        gw.IPInRegistrationContact = IPInRegistrationContactType.LocalMachine;
                        break;
                    case IPInRegistrationType.Specified:
                        gw.IPInRegistrationContact = IPInRegistrationContactType.Specified;
                        gw.SpecifiedIPForRegistrationContact = sipTrunk.SpecifiedIPForRegistrationContact;
                        break;
                }

                logger.LogInformation("Adding codecs");
                // Duplicate codec names collapse to one, and names the server doesn't know give
                // null and are dropped, keeping the given order. For example, PCMU, PCMU, an
                // unknown name and G722 become PCMU, G722.
                gw.Codecs = sipTrunk.Codecs
                    .Distinct()
                    .Select(x => root.GetCodecByRFCName(x))
                    .Where(x => x != null)
                    .ToArray();

                vd.AuthID = sipTrunk.AuthID;
                vd.AuthPassword = sipTrunk.AuthPassword;
                vd.ExternalNumber = sipTrunk.ExternalNumber;
                vd.Direction = sipTrunk.Direction;
                vd.SimultaneousCalls = sipTrunk.SimultaneousCalls;
                vd.DIDNumbers = sipTrunk.DIDNumbers;
                vd.OutboundCallerID = sipTrunk.OutboundCallerID;


                // Flags are stored as "1" or "0" properties; the optional string properties below
                // are set only when they are non-empty.
                vd.SetProperty("DISABLE_VIDEO_CALLS", sipTrunk.DisableVideoCalls ? "1" : "0");
                vd.SetProperty("USESEPARATEAUTHID", sipTrunk.Use3WayAuth ? "1" : "0");

                if (!string.IsNullOrEmpty(sipTrunk.SeparateAuthPassword))
                {
                    vd.SetProperty("SEPARATEAUTHID", sipTrunk.SeparateAuthPassword);
                }

                if (!string.IsNullOrEmpty(sipTrunk.PublicIpInSipViaHeader))
                {
                    vd.SetProperty("PUBLICIP_IN_SIP_VIA_HEADER", sipTrunk.PublicIpInSipViaHeader);
                }

                if (!string.IsNullOrEmpty(sipTrunk.AlternativeProxy))
                {
                    vd.SetProperty("SECONDARY_REGISTRAR", sipTrunk.AlternativeProxy);
                }

                if (!string.IsNullOrEmpty(sipTrunk.TransportProtocol))
                {
                    vd.SetProperty("TRANSPORT_RESTRICTION", sipTrunk.TransportProtocol);
                }

                if (!string.IsNullOrEmpty(sipTrunk.IPMode))
                {
                    vd.SetProperty("IP_RESTRICTION", sipTrunk.IPMode);
                }

                var list = new List<ExternalLineRule>();

                if (sipTrunk.InboundRules != null)
                {
                    logger.LogInformation("Creating inbound rules");
                    foreach (var inboundRule in sipTrunk.InboundRules)
                    {
                        if (logger.IsEnabled(LogLevel.Information))
                            logger.LogInformation("Creating rule: `{Data}`", JsonConvert.SerializeObject(inboundRule, Formatting.Indented));

                        // Each inbound rule matches its DID value, stored in the rule data, with
                        // an Internal call type.
                        var ib = vd.CreateRoutingRule();
                        ib.RuleName = inboundRule.Name;
                        ib.Data = inboundRule.DID;
                        ib.Conditions.CallType = root.GetRuleCallTypeByType(RuleCallTypeType.Internal);
                        ib.Conditions.Condition = root.GetRuleConditionByType(RuleConditionType.DIDValue);

                        // With SpecificHours, each range is added to a specific-hours schedule,
                        // with its start and end parsed by TimeSpan.Parse, for example "09:00" to
                        // "17:30". Without them, the rule follows office hours.
                        if (inboundRule.SpecificHours != null && inboundRule.SpecificHours.Length != 0)
                        {
                            ib.Conditions.Hours = root.GetRuleHourTypeByType(RuleHoursType.SpecificHours);
                            var s = new Schedule(PhoneSystem.Root.GetRuleHourTypeByType(RuleHoursType.SpecificHours));
                            foreach (var range in inboundRule.SpecificHours)
                            {
                                s.Add(range.DayOfWeek, TimeSpan.Parse(range.StartTime), TimeSpan.Parse(range.EndTime));
                            }
                            ib.Hours = s;
                        }
                        else
                        {
                            ib.Hours = new Schedule(root.GetRuleHourTypeByType(RuleHoursType.OfficeHoursOnly));
                        }

                        var dd = ib.ForwardDestinations;

                        dd.AlterDestinationDuringOutOfOfficeHours = true;

                        // For a TrunkGroup destination, the raw destination string goes in the
                        // third argument and no DN is looked up. Any other type looks up the DN by
                        // number, so that number must already exist; PostInstallationSetup
                        // therefore creates extensions before trunks.
                        dd.OfficeHoursDestination = new DestinationStruct(
                            inboundRule.OfficeHoursDestinationType,
                            inboundRule.OfficeHoursDestinationType == DestinationType.TrunkGroup
                                ? null
                                : root.GetDNByNumber(inboundRule.OfficeHoursDestination),
                            inboundRule.OfficeHoursDestinationType == DestinationType.TrunkGroup
                                ? inboundRule.OfficeHoursDestination
                                : null);

                        dd.OutOfOfficeHoursDestination = new DestinationStruct(
                            inboundRule.OutOfOfficeHoursDestinationType,
                            inboundRule.OutOfOfficeHoursDestinationType == DestinationType.TrunkGroup
                                ? null
                                : root.GetDNByNumber(inboundRule.OutOfOfficeHoursDestination),
                            inboundRule.OutOfOfficeHoursDestinationType == DestinationType.TrunkGroup
                                ? inboundRule.OutOfOfficeHoursDestination
                                : null);

                        list.Add(ib);
                        logger.LogInformation("Added `{Value}`", ib);
                    }
                }

                logger.LogInformation("Creating default forwarding rule");

                // The default rule is appended after the inbound rules, so the last element is the
                // catch-all with an Undefined condition. It routes to the trunk's own office-hours
                // and out-of-office destinations.
                vd.RoutingRules = list.Concat(new[]
                {
                    vd.CreateRoutingRule()
                }).ToArray();

                var defaultRule = vd.RoutingRules.Last();
                defaultRule.Conditions.CallType = root.GetRuleCallTypeByType(RuleCallTypeType.Internal);
                defaultRule.Conditions.Condition = root.GetRuleConditionByType(RuleConditionType.Undefined);
                defaultRule.Hours = new Schedule(root.GetRuleHourTypeByType(RuleHoursType.OfficeHoursOnly));
                var forwardDestinations = defaultRule.ForwardDestinations;
                defaultRule.ForwardDestinations.AlterDestinationDuringOutOfOfficeHours = true;

                forwardDestinations.OfficeHoursDestination = new DestinationStruct(
                    sipTrunk.OfficeHoursDestinationType,
                    sipTrunk.OfficeHoursDestinationType == DestinationType.TrunkGroup ? null : root.GetDNByNumber(sipTrunk.OfficeHoursDestination),
                    sipTrunk.OfficeHoursDestinationType == DestinationType.TrunkGroup ? sipTrunk.OfficeHoursDestination : null);

                forwardDestinations.OutOfOfficeHoursDestination = new DestinationStruct(
                    sipTrunk.OutOfOfficeHoursDestinationType,
                    sipTrunk.OutOfOfficeHoursDestinationType == DestinationType.TrunkGroup ? null : root.GetDNByNumber(sipTrunk.OutOfOfficeHoursDestination),
                    sipTrunk.OutOfOfficeHoursDestinationType == DestinationType.TrunkGroup ? sipTrunk.OutOfOfficeHoursDestination : null);

                logger.LogInformation("Added defaultRule `{Value}`", vd);

                // Saved once per trunk, after all properties and rules have been set.
                vd.Save();
            }
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "SetupSip exception");
        }

        logger.LogInformation("SetupSip ended");
    }

    /// <summary>
    /// Builds "/p/&lt;folder&gt;/&lt;name&gt;" from the provisioning file name, dropping its
    /// extension and its first 8 characters; for example, folder F and file abcdefgh1234.xml give
    /// /p/F/1234. It returns null when there is no file. A name shorter than 8 characters throws,
    /// and the caller catches and logs that.
    /// </summary>
    private static string GetShortProvisioningLink(string? provFolder, string? provFile)
    {
        if (string.IsNullOrEmpty(provFile))
        {
            return null;
        }

        return string.Concat("/p/", provFolder ?? "", "/", Path.GetFileNameWithoutExtension(provFile).AsSpan(8));
    }

    /// <summary>
    /// Creates each extension from the setup file. When the number already exists, only the
    /// operator's names, e-mail and admin rights are updated. New extensions get their credentials,
    /// properties, an optional provisioned phone, default group membership and, for RPS, a
    /// registration. The first short provisioning link obtained is sent through stateChanged after
    /// the loop, and an exception ends the loop and is only logged.
    /// </summary>
    private void CreateExtensions(
        SetupConfig setupInfo,
        PhoneSystem root,
        Action<CreatePbxState> stateChanged,
        IMailSenderService mailSenderService,
        SetupExecutionResult result)
    {
        logger.LogInformation("CreateExtensions started");

        try
        {
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("CreateExtensions, Extensions list = `{Data}`", JsonConvert.SerializeObject(setupInfo.Extensions, Formatting.Indented));

            if (setupInfo.Extensions == null || setupInfo.Extensions.Length == 0)
            {
                logger.LogInformation("No extensions in SetupConfigFile - skip");
                return;
            }

            stateChanged?.Invoke(new CreatePbxState(CreatePbxStep.CreatingExtensions));
            consoleWrapper.WriteLine(Strings.Get("CREATING_EXTENSIONS"));

            using var t = root.GetTenant();

            // The default group is updated before "__DEFAULT__" is looked up below; every new
            // extension joins that group.
            InitialPbxSetup.UpdateDefaultGroup(t);

            using var group = root.GetGroupByName("__DEFAULT__");

            string provisioningUrl = "";

            foreach (var extensionData in setupInfo.Extensions)
            {
                if (logger.IsEnabled(LogLevel.Information))
                    logger.LogInformation("Creating extension: `{Data}`", JsonConvert.SerializeObject(extensionData, Formatting.Indented));

                // Compared, ignoring case, with the wizard's operator extension. A missing wizard
                // section gives null, so then no extension counts as the operator.
                bool isOperator = string.Equals(extensionData.Number, setupInfo.ManagementConsoleWizardSettings?.OperatorExtension, StringComparison.OrdinalIgnoreCase);

                string friendlyName = ExtensionUtils.FriendlyNameGenerator.GenerateWebmeeting(root, extensionData.FirstName, extensionData.LastName);

                // An existing extension is never recreated: only the operator is updated here, and
                // every existing extension is then skipped.
                if (root.GetDNByNumber(extensionData.Number) is SOLLAVEX.Configuration.Extension ext)
                {
                    if (isOperator)
                    {
                        logger.LogInformation("Updating operator extension");

                        ext.FirstName = extensionData.FirstName;
                        ext.LastName = extensionData.LastName;
                        ext.EmailAddress = extensionData.EmailAddress;

                        // For an existing operator, the friendly name and C2CID are filled only
                        // when empty, so values already set stay.
                        if (string.IsNullOrEmpty(ext.GetPropertyValue("WM_FRIENDLYNAME")))
                        {
                            ext.SetProperty("WM_FRIENDLYNAME", friendlyName);
                        }

                        if (string.IsNullOrEmpty(ext.GetPropertyValue("C2CID")))
                        {
                            ext.SetProperty("C2CID", friendlyName);
                        }

                        // The operator's last-updated value is read before the admin properties
                        // are changed and saved.
                        result.OperatorLastUpdated = ext.GetOrInitLastUpdated(false);

                        ext.SetProperty("PHONESYSUSER_ACCESS", "1");
                        ext.SetProperty("EXT_MC_ACCESS_TYPE", "2");
                        ext.SetProperty("EXT_MC_ACCESS_SYSTEM", "1");
                        ext.SetProperty("EXT_MC_ACCESS_GATEWAYS", "1");
                        ext.SetProperty("REPORTER_ACCESS", "1");
                        ext.SetProperty("EXT_MC_PHONE_SYSTEM_ADMIN", "1");
                        ext.SetProperty("REPORTER_SEE_RECORDINGS", "1");

                        ext.Save();
                    }

                    logger.LogInformation("Extension `{Value}` already exists. Skip.", extensionData.Number);
                    continue;
                }

                logger.LogInformation("Creating extension on ConfigServer: `{Number}`", extensionData.Number);

                // The new extension is created in tenant t and saved only near the end of the
                // pass, after its group membership and properties are set.
                ext = ExtensionHelper.CreateExtension(extensionData.Number, t, null);
                ext.FirstName = extensionData.FirstName;
                ext.LastName = extensionData.LastName;
                ext.AuthID = extensionData.AuthID;
                ext.AuthPassword = extensionData.AuthPassword;
                ext.OutboundCallerID = extensionData.OutboundCallerId;
                ext.RecordCalls = extensionData.RecordCalls;
                ext.EmailAddress = extensionData.EmailAddress;
                ext.SupportReinvite = extensionData.SupportReinvites;
                ext.SupportReplaces = extensionData.SupportReplacesHeader;
                ext.DeliverAudio = extensionData.PbxDeliversAudio;

                ext.SetProperty("WM_FRIENDLYNAME", friendlyName);
                ext.SetProperty("C2CID", friendlyName);

                if (!string.IsNullOrEmpty(extensionData.MobileNumber))
                {
                    ext.SetProperty("MOBILENUMBER", extensionData.MobileNumber);
                }

                ext.SetProperty("ALLOW_LAN_ONLY", extensionData.AllowLanOnly ? "1" : "0");

                if (!string.IsNullOrEmpty(extensionData.WebclientPassword))
                {
                    ext.SetUserPassword(root, extensionData.WebclientPassword);
                }

                if (isOperator)
                    result.OperatorLastUpdated = ext.GetOrInitLastUpdated(false);

                ext.VMEmailOptions = extensionData.VMEmailOptions;

                // provision
                string prov = ext.SetProvisioningFileProperty();
                // The provisioning file name returned by SetProvisioningFileProperty feeds
                // GetShortProvisioningLink after the save. The SIPDOMAIN parameter goes into
                // LocalInterface, followed by a fixed codec list.
                string domain = root.GetParameterValue("SIPDOMAIN");
                ext.SetProperty("MYPHONETEMPLATEINFO", $"<MyPhoneTemplateInfo><LocalInterface>{domain}</LocalInterface><Codec>G729</Codec><Codec>PCMU</Codec><Codec>PCMA</Codec><Codec>G722</Codec><Codec>GSM</Codec></MyPhoneTemplateInfo>");
                ext.SetProperty("REQUEST_WELCOME_EMAIL", "1");
                ext.SetProperty("USECTI", "0");

                PhoneTemplate? template = null;
                LocalPhoneDevice? settings = null;

                // create RPS device
                if (!string.IsNullOrEmpty(extensionData.MAC))
                {
                    // A phone device is created only when a MAC is given. Otherwise template and
                    // settings stay null, which also rules out the RPS registration below.
                    logger.LogInformation("MAC = `{Value}`", extensionData.MAC);

                    var pd = ext.CreatePhoneDevice();
                    pd.MAC = extensionData.MAC;
                    pd.TemplateFilename = extensionData.TemplateFilename;
                    pd.ProvisioningFilename2 = extensionData.PhoneModel;
                    pd.Interface = root.GetParameterValue("DEFAULTLOCALIP");

                    // The phone settings carry the language, the provisioning type and a secret
                    // generated from root; the same secret is passed to the RPS registration.
                    settings = LocalPhoneDevice.CreatePhoneDevice();
                    settings.PhoneLanguage = extensionData.Language;
                    settings.ProvisionType = extensionData.ProvisionType;
                    settings.Secret = LocalPhoneDevice.GenerateSecret(root);
                    template = _templatesFactory.GetPhoneTemplateByName(extensionData.TemplateFilename, extensionData.PhoneModel);

                    logger.LogInformation("Template is null = `{Value}`", template == null);
                    if (template == null)
                    {
                        logger.LogInformation("template with name `{Filename}` is not found", extensionData.TemplateFilename);
                    }

                    settings.LocalSipPort = (int)extensionData.SipPort;
                    settings.LocalRTPPortStart = (int)extensionData.AudioFirts;
                    settings.LocalRTPPortEnd = (int)extensionData.AudioLast;

                    if (extensionData.Codecs.Length != 0 && template != null)
                    {
                        // Codec priorities are keyed "1", "2" and so on by position. Each takes
                        // the template's entry whose display text matches, or else the first entry
                        // of that priority; for example, [PCMU, G722] looks for PCMU at "1" and
                        // G722 at "2".
                        for (int i = 0; i < extensionData.Codecs.Length; i++)
                        {
                            string priority = (i + 1).ToString();
                            var cp = template.CodecPrToCodecs[priority].Find(x => x.DisplayText == extensionData.Codecs[i]) ??
                                      template.CodecPrToCodecs[priority].FirstOrDefault();

                            settings.Codecs[priority] = cp;
                        }
                    }

                    pd.Settings = settings.ToXml();

                    logger.LogInformation("pd.Settings = `{Data}`", pd.Settings);

                    ext.PhoneDevices = new[] { pd };
                }

                // The group role is system_owners for the operator and users for everyone else.
                ext.GroupMembership = new GroupMember[]
                {
                    group.CreateGroupMember(ext, "<role name=\"" + (isOperator ? "system_owners" : "users") + "\"/>")
                };

                ext.ResetPrimaryGroup(group);

                // register in RPS
                if (template != null && extensionData.ProvisionType == ProvType.Rps)
                {
                    var pd = ext.PhoneDevices.FirstOrDefault();
                    if (pd != null)
                    {
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            string name = ext.FirstName + " " + ext.LastName + " (" + ext.Number + ")";
                            logger.LogInformation("register RegisterInRps with name = `{Value}`", name);
                        }

                        var rpsService = new RpsService(loggerFactory.CreateLogger<RpsService>(), PhoneSystem.Root, mailSenderService, httpClientFactory);
                        // The model string is cut at its first space, so "Brand Model X" registers
                        // as "Brand"; a model without a space is not registered. Register is
                        // waited on synchronously.
                        int ip = pd.ProvisioningFilename2.IndexOf(' ');
                        if (ip != -1)
                        {
                            rpsService.Register((pd.MAC, pd.ProvisioningFilename2.Substring(0, ip), settings?.Secret, pd.Interface), ext, true, true).Wait();
                        }
                    }
                }

                // ALLOW_OWN_RECORDINGS is "0" only when the extension sets AllowOwnRecordings to
                // false and the licence key is an enterprise key. A null value, or a key that is
                // not an enterprise key, gives "1".
                ext.SetProperty("ALLOW_OWN_RECORDINGS", (extensionData.AllowOwnRecordings ?? true) || !_setupSettings.IsEnterpriseLicenseKey ? "1" : "0", PropertyType.String, "Allow user to start and stop recording");

                if (extensionData.CustomParameters != null)
                {
                    foreach (var p in extensionData.CustomParameters)
                    {
                        logger.LogInformation("Configuring extension `{A}` parameter name = `{B}` create = `{C}` type = `{D}` desc = `{E}` value = `{F}`",
                            extensionData.Number, p.Name, p.Create, p.ParameterType, p.Description, p.Value);

                        // With Create set, a typed property with a description is added through
                        // MapPropertyType, which throws for types other than String and Int32 and
                        // so ends the whole loop. Otherwise the plain overload sets only the
                        // value.
                        if (p.Create)
                        {
                            ext.SetProperty(p.Name, p.Value, MapPropertyType(p.ParameterType), p.Description);
                        }
                        else
                        {
                            ext.SetProperty(p.Name, p.Value);
                        }
                    }
                }

                // Operator rights are set here for a newly created operator; an existing operator
                // got them in the update branch above.
                if (string.Equals(extensionData.Number, setupInfo.ManagementConsoleWizardSettings?.OperatorExtension, StringComparison.OrdinalIgnoreCase))
                {
                    ext.SetProperty("PHONESYSUSER_ACCESS", "1");
                    ext.SetProperty("EXT_MC_ACCESS_TYPE", "2");
                    ext.SetProperty("EXT_MC_ACCESS_SYSTEM", "1");
                    ext.SetProperty("EXT_MC_ACCESS_GATEWAYS", "1");
                    ext.SetProperty("REPORTER_ACCESS", "1");
                    ext.SetProperty("EXT_MC_PHONE_SYSTEM_ADMIN", "1");
                    ext.SetProperty("REPORTER_SEE_RECORDINGS", "1");
                }

                logger.LogInformation("Saving extension `{Value}`", extensionData.Number);
                ext.Save();
                logger.LogInformation("Extension `{Value}` created", extensionData.Number);

                // Only the first non-empty link is kept. If building the link fails for one
                // extension, the error is logged and the next extension tries again.
                if (string.IsNullOrEmpty(provisioningUrl))
                {
                    try
                    {
                        string u = GetShortProvisioningLink(root.GetParameterValue("PROVISIONING_FOLDER"), prov);
                        provisioningUrl = u;
                    }
                    catch (Exception ex)
                    {
                        logger.LogInformation(ex, "CreateExtensions GetShortProvisioningLink exception");
                    }
                }
            }

            // The link is reported once, after the loop, in MessageParams under FirstExtProvUrl.
            if (!string.IsNullOrEmpty(provisioningUrl))
            {
                stateChanged?.Invoke(new CreatePbxState(CreatePbxStep.CreatingExtensions)
                {
                    MessageParams = new Dictionary<string, string>
                    {
                        { "FirstExtProvUrl", provisioningUrl }
                    }
                });
            }
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "CreateExtensions exception");
        }

        logger.LogInformation("CreateExtensions ended");
    }

    /// <summary>
    /// Creates each configured outbound rule after the existing ones, with DN ranges, extension
    /// groups and, for each route, append, prepend, strip digits and gateway. Any exception is
    /// logged and ends the loop; rules already saved stay in place.
    /// </summary>
    private void CreateOutboundRules(SetupConfig setupInfo, PhoneSystem root, Action<CreatePbxState> stateChanged)
    {
        logger.LogInformation("CreateOutboundRules started");

        try
        {
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("CreateOutboundRules, OutboundRules list = `{Data}`", JsonConvert.SerializeObject(setupInfo.OutboundRules));

            if (setupInfo.OutboundRules == null || setupInfo.OutboundRules.Length == 0)
            {
                logger.LogInformation("No OutboundRules in SetupConfigFile - skip");
                return;
            }

            stateChanged?.Invoke(new CreatePbxState(CreatePbxStep.CreatingOutboundRules));
            consoleWrapper.WriteLine(Strings.Get("CREATING_OUTBOUND_RULES"));

            int prio = 0;
            // New priorities start one above the highest existing priority, or at 0 when there are
            // none. For example, existing priorities 0, 1 and 4 give the new rules 5, 6 and so on,
            // in file order.
            using (var outboundRules = root.GetOutboundRules().GetDisposer())
            {
                if (outboundRules.Length!=0)
                {
                    prio = outboundRules.Max(x => x.Priority) + 1;
                }
            }

            using var t = root.GetTenant();
            // Gateways, including trunks created earlier in PostInstallationSetup, are loaded once
            // and matched by name for every route.
            using var gws = root.GetGateways().GetDisposer();

            foreach (var rule in setupInfo.OutboundRules)
            {
                logger.LogInformation("Creating outbound rule `{Value}`", rule.Name);

                // Each rule is disposed at the end of its loop pass, after Save.
                using var obr = t.CreateOutboundRule();
                obr.Name = rule.Name;
                obr.NumberLengthRanges = rule.NumberLengthRanges;
                // At least 5 route slots are made, and more when the rule lists more routes, so
                // obr[i] exists for every configured route.
                obr.NumberOfRoutes = Math.Max(rule.OutboundRoutes.Length, 5);
                obr.Prefix = rule.Prefix;
                obr.Priority = prio++;

                if (rule.DNRanges.Length != 0)
                {
                    var dns = new List<SOLLAVEX.Configuration.DNRange>();
                    foreach (var intRange in rule.DNRanges)
                    {
                        var dn = obr.CreateDNRange();
                        dn.From = intRange.From;
                        dn.To = intRange.To;
                        dns.Add(dn);
                    }

                    obr.DNRanges = dns.ToArray();
                }

                if (rule.DNGroups.Length != 0)
                {
                    // Groups are matched by exact name; names that don't match any group are left
                    // out of the result.
                    obr.DNGroups = root.GetExtensionGroups()
                        .Where(x => rule.DNGroups.Contains(x.Name))
                        .ToArray();
                }

                for (int i = 0; i < rule.OutboundRoutes.Length; i++)
                {
                    var route = rule.OutboundRoutes[i];

                    if (!string.IsNullOrEmpty(route.Append))
                    {
                        obr[i].Append = route.Append;
                    }

                    if (!string.IsNullOrEmpty(route.Prepend))
                    {
                        obr[i].Prepend = route.Prepend;
                    }

                    obr[i].StripDigits = route.StripDigits;

                    if (!string.IsNullOrEmpty(route.Gateway))
                    {
                        // A gateway name with no match leaves the route's gateway null.
                        obr[i].Gateway = gws.FirstOrDefault(x => x.Name == route.Gateway);
                    }
                }

                obr.Save();
            }
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "CreateOutboundRules exception");
        }

        logger.LogInformation("CreateOutboundRules ended");
    }

    /// <summary>
    /// Activates the setup licence key with the wizard's contact details and the product version
    /// from config, in Setup mode. PBX_LICKEY and LICENSE_NOTIFY are written only on success, and a
    /// failed Activate returns false. Exceptions propagate to the catch in
    /// SetupManagementConsoleWizard, which has already checked the wizard settings for null.
    /// </summary>
    private bool ActivateLicense(SetupConfig setupConfig, PhoneSystem root)
    {
        logger.LogInformation("ActivateLicense start");

        var managementConsoleWizardSettings = setupConfig.ManagementConsoleWizardSettings;

        var pv = config.ProductVersion;

        // The version comes from config.ProductVersion, with Revision going to SP, whereas the
        // restore path reads the server's VERSION parameter.
        var version = new Version
        {
            Major = (uint)pv.Major,
            Minor = (uint)pv.Minor,
            Build = (uint)pv.Build,
            SP = (uint)pv.Revision
        };

        var requestInfo = new RequestInfo
        {
            AdminEMail = managementConsoleWizardSettings.AdminEmail,
            CompanyName = managementConsoleWizardSettings.LicenseCompanyName,
            ContactName = managementConsoleWizardSettings.LicenseContactName,
            Country = managementConsoleWizardSettings.LicenseCountry,
            EMail = managementConsoleWizardSettings.LicenseMail,
            Telephone = managementConsoleWizardSettings.LicensePhone,
            ResellerId = managementConsoleWizardSettings.LicenseResellerId,
            InstallationMode = InstallationMode.Setup,
            Version = version
        };

        if (logger.IsEnabled(LogLevel.Information))
            logger.LogInformation("ActivateLicense. Request info = `{Data}`", JsonConvert.SerializeObject(requestInfo, Formatting.Indented));

        using (var license = new License(root))
        {
            license.LicenseKey = _setupSettings.LicenseKey;
            // Only whether a key is present is logged, not the key itself.
            logger.LogInformation("License key is set = `{Value}`", !string.IsNullOrEmpty(license.LicenseKey));

            license.Request = requestInfo;

            if (!license.Activate())
            {
                logger.LogInformation("Can't activate license");
                return false;
            }
        }

        logger.LogInformation("License activated");
        // These parameters are written only after a successful activation, so a failed attempt
        // leaves the previous PBX_LICKEY unchanged.
        root.SetParameter("PBX_LICKEY", _setupSettings.LicenseKey);
        root.SetParameter("LICENSE_NOTIFY", "Updated");

        logger.LogInformation("ActivateLicense end");

        return true;
    }

    /// <summary>
    /// Runs only when the setup file has wizard settings. It activates the licence, storing the
    /// outcome in result.LicenseActivated, then applies the initial PBX parameters through the
    /// templates factory. Exceptions are logged and swallowed, so extensions and trunks are still
    /// attempted afterwards.
    /// </summary>
    private void SetupManagementConsoleWizard(PhoneSystem root, SetupSettings settings, Action<CreatePbxState> stateChanged, SetupExecutionResult result)
    {
        logger.LogInformation("SetupManagementConsoleWizard started");

        try
        {
            var setupInfo = settings.SetupConfig;
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("ManagementConsoleWizardSettings = `{Data}`", JsonConvert.SerializeObject(setupInfo.ManagementConsoleWizardSettings, Formatting.Indented));

            if (setupInfo.ManagementConsoleWizardSettings == null)
            {
                logger.LogInformation("No ManagementConsoleWizardSettings. Skip.");
                return;
            }

            stateChanged?.Invoke(new CreatePbxState(CreatePbxStep.ConfiguringPbx));
            consoleWrapper.WriteLine(Strings.Get("CONFIGURING_PBX"));

            // activate license
            result.LicenseActivated = ActivateLicense(setupInfo, root);

            // Runs after licence activation even when activation failed, using the templates
            // factory created in PostInstallationSetup.
            initialPbxSetup.SetupInitialParams(settings, root, _templatesFactory, result);
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "SetupManagementConsoleWizard exception");
        }

        logger.LogInformation("SetupManagementConsoleWizard ended");
    }

    /// <summary>
    /// Maps the setup file's parameter type to the configuration parameter type. Only String and
    /// Int32 are supported; any other value throws, with the value in the message.
    /// </summary>
    private static SOLLAVEX.Configuration.ParameterType MapParameterType(ParameterType erpParameterType)
    {
        switch (erpParameterType)
        {
            case ParameterType.String:
                return SOLLAVEX.Configuration.ParameterType.String;
            case ParameterType.Int32:
                return SOLLAVEX.Configuration.ParameterType.Int32;
            default:
                throw new Exception("Unknown parameter type " + erpParameterType);
        }
    }

    /// <summary>
    /// Same mapping for extension properties. CreateExtensions uses it for custom parameters with
    /// Create set, and an unsupported type ends its extension loop.
    /// </summary>
    private static PropertyType MapPropertyType(ParameterType erpParameterType)
    {
        switch (erpParameterType)
        {
            case ParameterType.String:
                return PropertyType.String;
            case ParameterType.Int32:
                return PropertyType.Int32;
            default:
                throw new Exception("Unknown parameter type " + erpParameterType);
        }
    }

    /// <summary>
    /// Sets each server parameter, creating it with type and description when Create is set and
    /// otherwise setting only its value. There is no catch here, so a failure, such as an
    /// unsupported type from MapParameterType, propagates to PostInstallationSetup, which rethrows
    /// it and fails the setup.
    /// </summary>
    private void ConfigureCustomParameters(SetupConfig setupInfo, PhoneSystem root, Action<CreatePbxState> stateChanged)
    {
        if (setupInfo.CustomParameters == null || setupInfo.CustomParameters.Length == 0)
        {
            logger.LogInformation("No custom parameters to configure");
            return;
        }

        foreach (var p in setupInfo.CustomParameters)
        {
            logger.LogInformation("Configuring parameter name = `{A}` create = `{B}` type = `{C}` desc = `{D}` value = `{E}`", p.Name, p.Create, p.ParameterType, p.Description, p.Value);
            if (p.Create)
            {
                root.SetParameter(p.Name, p.Value, MapParameterType(p.ParameterType), p.Description);
            }
            else
            {
                root.SetParameter(p.Name, p.Value);
            }
        }
    }

    /// <summary>
    /// Adds one entry per blacklist item. Allowed maps to Included and anything else to Excluded,
    /// and each entry expires 20 years after now, in UTC. As with ConfigureCustomParameters, any
    /// exception here fails the setup.
    /// </summary>
    private void ConfigureBlacklist(SetupConfig setupInfo, PhoneSystem root)
    {
        if (setupInfo.IpBlackList == null || setupInfo.IpBlackList.Length == 0)
        {
            logger.LogInformation("No IP blacklist to configure");
            return;
        }

        foreach (var p in setupInfo.IpBlackList)
        {
            logger.LogInformation("Configuring IP blacklist {Description} addr={Address}, mask={Mask}, Allowed={IsAllowed}",
                p.Description, p.Address, p.Mask, p.Allowed);

            // Each entry is disposed at the end of its loop pass, after its Save.
            using var be = root.CreateBlackListEntry();

            be.IPAddr = p.Address;
            be.IPMask = p.Mask;
            be.BlockType = (int)(p.Allowed ? BlockType.Included : BlockType.Excluded);
            be.Description = p.Description;
            be.ExpiresAt = DateTime.UtcNow.AddYears(20);

            be.Save();
        }
    }

    /// <summary>
    /// Sets RPS_LOCAL, then applies the setup file in dependency order: licence and initial
    /// parameters, extensions, trunks, outbound rules, custom parameters and blacklist. Extensions
    /// come before trunks because trunk rules look up destination numbers, and trunks come before
    /// outbound rules because routes find gateways by name. Exceptions are logged and rethrown to
    /// ExecuteSetup.
    /// </summary>
    private void PostInstallationSetup(SetupSettings settings, Action<CreatePbxState> stateChanged, SetupExecutionResult result)
    {
        if (logger.IsEnabled(LogLevel.Information))
            logger.LogInformation("PostInstallationSetup started, settings = `{Data}`", JsonConvert.SerializeObject(settings, Formatting.Indented));

        try
        {
            var root = PhoneSystem.Root;

            // RPS_LOCAL is "1" when the full internal and external FQDNs match, ignoring case, and
            // "0" otherwise. It is written even when no setup file is loaded.
            if (string.Equals(_setupSettings.NetworkSettings.FullInternalFqdn, _setupSettings.NetworkSettings.FullExternalFqdn,
                    StringComparison.OrdinalIgnoreCase))
            {
                root.SetParameter("RPS_LOCAL", "1");
            }
            else
            {
                root.SetParameter("RPS_LOCAL", "0");
            }

            SetupConfig setupInfo = settings.SetupConfig;

            // Setup-file handling is skipped when the file is missing or has no wizard settings,
            // extensions or SIP data. A file that holds only outbound rules, parameters or
            // blacklist entries is skipped as well.
            if (setupInfo == null ||
                (setupInfo.ManagementConsoleWizardSettings == null && setupInfo.Extensions == null && setupInfo.SipData == null))
            {
                logger.LogInformation("No Setup configuration file loaded. Skip");
                return;
            }

            // The templates factory is created only here, so _templatesFactory stays null whenever
            // setup-file handling is skipped.
            _templatesFactory = templateFactoryAccess.Invoke();

            SetupManagementConsoleWizard(root, settings, stateChanged, result);
            CreateExtensions(setupInfo, root, stateChanged, MailSenderService.Instance, result);
            CreateTrunks(setupInfo, root, stateChanged);
            CreateOutboundRules(setupInfo, root, stateChanged);
            ConfigureCustomParameters(setupInfo, root, stateChanged);
            ConfigureBlacklist(setupInfo, root);
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "PostInstallationSetup exception");
            throw;
        }

        logger.LogInformation("PostInstallationSetup end");
    }
}
