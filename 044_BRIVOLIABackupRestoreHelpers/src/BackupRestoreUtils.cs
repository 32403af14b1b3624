/*
 * Builds the backup, restore and support-information jobs for the phone system and supplies the
 * settings, license data, notifications, service control and input checks around them.
 * BackupRestoreUtils holds the IPhoneSystem root it is given, and every job it creates shares that
 * root and one database handle. CreateFolders first creates any missing data subfolders and then
 * opens the folder set that each job reads or writes. Backup jobs also carry the mail settings,
 * general settings and the license read by LicenseUtils. Results are reported through the root's
 * event log and the mail sender. ServicesUtils stops and starts the services that depend on
 * configuration, and ValidationUtils checks backup file names and cron schedules by regular
 * expression.
 */
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.Filesystem.Local;
using _BRIVOLIA.Mail;
using _BRIVOLIA.ServiceManager;
using _BRIVOLIA.Tasks;
using ExtensionUtils;
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using SOLLAVEX.Configuration;
using QuareZa;

namespace _BRIVOLIA.BackupRestore.Helpers
{
	public class BackupRestoreUtils
	{
		private IPhoneSystem _root;
		public BackupRestoreUtils(IPhoneSystem phoneSystem)
		{
			_root = phoneSystem;
		}

		/// <summary>
		/// Opens every folder a job works on, all under cfgPath except recordings and profile
		/// pictures. When supportInfo is true, FaxData and ProfilePictures stay null.
		/// WallboardSettings and VadFolder are always null.
		/// </summary>
		BackupFolders CreateFolders(string cfgPath, bool supportInfo)
		{
			// Starts as the Recordings folder under Data; a non-empty CALLRECORDSROOT parameter
			// replaces it.
			string _path3 = System.IO.Path.Combine(cfgPath, "Data", "Recordings");
			// The ".." makes this a sibling of cfgPath, for example cfgPath "/x/Instance1" gives
			// "/x/Data/Http/wwwroot", whose user_images subfolder holds profile pictures.
			string _userimages_path = System.IO.Path.GetFullPath(System.IO.Path.Combine(cfgPath, "..", "Data", "Http", "wwwroot"));
			var userImages = FsFactory.OpenFolder(_userimages_path);
			// Subfolders that can be absent are created before the initializer below opens them,
			// so every opened folder exists on disk.
			if (!userImages.SubfolderExists("user_images"))
			{
				userImages.CreateSubfolder("user_images");
			}
			var CallRecordingsPath = _root.GetParameterValue("CALLRECORDSROOT");
			if (!string.IsNullOrEmpty(CallRecordingsPath))
				_path3 = CallRecordingsPath;
			var _integration_os_path = System.IO.Path.Combine(cfgPath, "Data", "Http", "Interface", "MyPhone");
			var _integration_root = FsFactory.OpenFolder(_integration_os_path);
			if (!_integration_root.SubfolderExists("Integration")) _integration_root.CreateSubfolder("Integration");
			string _reports_root_path = System.IO.Path.Combine(cfgPath, "Data", "Http", "Reports");
			var _reports_root = FsFactory.OpenFolder(_reports_root_path);
			if (!_reports_root.SubfolderExists("Logo"))
				_reports_root.CreateSubfolder("Logo");
			var dataFolder = FsFactory.OpenFolder(System.IO.Path.Combine(cfgPath, "Data"));
			if (!dataFolder.SubfolderExists("Voiceapps"))
				dataFolder.CreateSubfolder("Voiceapps");
			if (!dataFolder.SubfolderExists("HotelModule"))
				dataFolder.CreateSubfolder("HotelModule");
			if (!dataFolder.SubfolderExists("Chat"))
				dataFolder.CreateSubfolder("Chat");

			var result = new BackupFolders
			{
				Prompts = FsFactory.OpenFolder(System.IO.Path.Combine(cfgPath, "Data", "Ivr", "Prompts")),
				VoiceMails = FsFactory.OpenFolder(System.IO.Path.Combine(cfgPath, "Data", "Ivr", "Voicemail")),
				Recordings = FsFactory.OpenFolder(_path3),
				ProvisioningAndFirmware = FsFactory.OpenFolder(System.IO.Path.Combine(cfgPath, "Data", "Http", "Interface", "provisioning")),
				Templates = FsFactory.OpenFolder(System.IO.Path.Combine(cfgPath, "Data", "Http", "Templates")),
				#pragma warning disable S2583
				FaxData = supportInfo ? null : FsFactory.OpenFolder(System.IO.Path.Combine(cfgPath, "Data", "Fax")),
				#pragma warning restore S2583
				Certificates = FsFactory.OpenFolder(System.IO.Path.Combine(cfgPath, "Bin", "Cert")),
				WmDocuments = FsFactory.OpenFolder(System.IO.Path.Combine(cfgPath, "Data", "Documents")),
				CrmIntegration = FsFactory.OpenFolder(System.IO.Path.Combine(cfgPath, "Data", "Http", "Interface", "MyPhone", "Integration")),
				ReportsLogo = FsFactory.OpenFolder(System.IO.Path.Combine(cfgPath, "Data", "Http", "Reports", "Logo")),
				WallboardSettings = null,
				VadFolder = null,
				#pragma warning disable S2583
				ProfilePictures = supportInfo ? null : FsFactory.OpenFolder(System.IO.Path.Combine(_userimages_path, "user_images")),
				#pragma warning restore S2583
				HotelModule = FsFactory.OpenFolder(System.IO.Path.Combine(cfgPath, "Data", "HotelModule")),
				ChatFiles = FsFactory.OpenFolder(System.IO.Path.Combine(cfgPath, "Data", "Chat")),
			};

			return result;
		}

		/// <summary>
		/// Restore sets Clean together with Restore for most parts, but recordings, voicemails and
		/// license get Restore only, and templates are not restored.
		/// </summary>
		static RestoreOptions CreateRestoreOptions()
		{
			return new RestoreOptions
			{
				IncludeCallHistory = { Clean = true, Restore = true },
				IncludeLicense = { Restore = true },
				IncludeMyPhoneHistory = { Clean = true, Restore = true },
				IncludePhoneSystem = { Clean = true, Restore = true },
				IncludePrompts = { Clean = true, Restore = true },
				IncludeProvisioningAndFirmware = { Clean = true, Restore = true },
				IncludeRecordings = { Restore = true },
				IncludeTemplates = { Restore = false },
				IncludeVoiceMails = { Restore = true },
				IncludeWmDocuments = { Clean = true, Restore = true },
				IncludeCrmIntegration = { Clean = true, Restore = true },
			};
		}

		/// <summary>
		/// The single CallHistory flag drives both call history and MyPhone history, while phone
		/// system, WM documents and CRM integration are always backed up.
		/// </summary>
		static BackupOptions CreateBackupOptions(BackupConfig _options)
		{
			return new BackupOptions
			{
				IncludeCallHistory = _options.CallHistory,
				IncludeLicense = _options.License,
				IncludeFQDN = _options.FqdnAndCerts,
				IncludeMyPhoneHistory = _options.CallHistory,
				IncludePhoneSystem = true,
				IncludePrompts = _options.Prompts,
				IncludeProvisioningAndFirmware = _options.PhoneFirmwares,
				IncludeRecordings = _options.Recordings,
				IncludeVoiceMails = _options.Voicemails,
				IncludeWmDocuments = true,
				IncludeCrmIntegration = true
			};
		}

		/// <summary>
		/// The same database handle serves call history, MyPhone and configuration, and folders are
		/// opened with supportInfo false so fax data and profile pictures are included.
		/// </summary>
		public _brivoliaRestore CreateRestore(string cfgPath, IDbOperationAsync db, ILogger logger)
		{
			var result = new _brivoliaRestore(logger)
			{
				PhoneSystemRoot = this._root,
				DbCallHistory = db,
				DbMyPhone = db,
				DbConfig = db,
				Folders = CreateFolders(cfgPath, false),
				Options = CreateRestoreOptions(),
				Invoker = new ThreadPoolInvoker()
			};
			return result;
		}
		public _brivoliaBackup CreateBackup(IDbOperationAsync db, BackupConfig options, ILogger logger)
		{
			// A backup always takes its folders from the application data instance path, unlike
			// CreateRestore, which uses the cfgPath it is given.
			var _dataPath = PathUtils.GetAppDataInstancePath();
			var result = new _brivoliaBackup(logger)
			{
				PhoneSystemRoot = this._root,
				DbCallHistory = db,
				DbMyPhone = db,
				DbConfig = db,
				Folders = CreateFolders(_dataPath, false),
				Options = CreateBackupOptions(options),
				Invoker = new ThreadPoolInvoker()
			};

			// If any step after construction throws, the half-configured backup is disposed and
			// the exception rethrown, so the caller never receives or leaks it.
			try
			{
				// Encryption turns on only for a non-empty password; a null or empty password
				// leaves the archive unencrypted.
				if (!string.IsNullOrEmpty(options.Password))
				{
					result.SetPassword(options.Password!);
					result.EncryptionEnabled = true;
				}
				result.SetMailSettings(this.CreateMailSettings());
				result.SetLicense(LicenseUtils.CreateLicenseInformation(this._root));
				result.SetGeneralSettings(this.CreateGeneralSettings());
				result.PutAdditionalFolders(new[] {
						FsFactory.OpenFolder(System.IO.Path.Combine(_dataPath, "Bin", "SSL", "BRIVOLIA", "SSL")),
					}
				);
				// foreach gives each iteration its own task variable, so every StateChanged
				// handler logs the name and state of its own task.
				foreach (var task in result.Tasks)
				{
					task.Error += (x, y) => Log.Exception(y);
					task.StateChanged += (x, y) => Log.Info($"{task.Name}: state={task.State}");
				}
			}
			catch
			{
				result.Dispose();
				throw;
			}
			return result;
		}
		/// <summary>
		/// Delegates to the restore class, which takes the stream before the logger.
		/// </summary>
		public static bool ReadHeader(ILogger logger, Stream backupStream, out BackupHeader header) => _brivoliaRestore.ReadHeader(backupStream, logger, out header);

		/// <summary>
		/// Port and UseTls are copied as strings through ToString, and the server type comes
		/// straight from the MAIL_SERVER_TYPE parameter.
		/// </summary>
		public MailSettings CreateMailSettings()
		{
			MailSettings _mailSettings = new MailSettings();
			var _ms = new _BRIVOLIA.Mail.MailSettings(_root);
			_mailSettings.MailServerHost = _ms.Host;
			_mailSettings.MailServerPort = _ms.Port.ToString();
			_mailSettings.MailServerUser = _ms.User;
			_mailSettings.MailServerPassword = _ms.Password;
			_mailSettings.MailFromAddress = _ms.FromAddress;
			_mailSettings.MailServerUseTLS = _ms.UseTls.ToString();
			_mailSettings.MailServerType = _root.GetParameterValue("MAIL_SERVER_TYPE");
			return _mailSettings;
		}

		public GeneralSettings CreateGeneralSettings()
		{
			return new GeneralSettings()
			{
				BackupPath = _root.GetParameterValue("INST_BACKUP_REPOSITORY"),
				RecordingPath = _root.GetParameterValue("CALLRECORDSROOT")
			};
		}


		/// <summary>
		/// Support info reuses the backup machinery with only the phone system included. It adds
		/// log folders, two ini files, the bin folder, registry data, caller-supplied logging
		/// actions and metrics streams.
		/// </summary>
		public _brivoliaSupportInfo CreateSupportInfo(string cfgPath, IDbOperationAsync db, string logFolder, Dictionary<string, Action<StreamWriter>> extraLoggingDynamicActions, IReadOnlyDictionary<string, Func<Stream>> metricsProviders, ILogger log)
		{
			var backupOptions = new BackupOptions
			{
				IncludeCallHistory = false,
				IncludeFQDN = false,
				IncludeLicense = false,
				IncludeMyPhoneHistory = false,
				IncludePhoneSystem = true,
				IncludePrompts = false,
				IncludeProvisioningAndFirmware = false,
				IncludeRecordings = false,
				IncludeVoiceMails = false,
				IncludeWmDocuments = false,
				IncludeCrmIntegration = false
			};

			var _iniFiles = new List<string>();
			FsFolder _osSystemLogsRoot =	null;
			var includeregistry = false;
			// On Linux the bin folder is a fixed path. Elsewhere it is the directory of the
			// running assembly, or "" when that cannot be found.
			var binFolder = RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
				? "/var/lib/3cxpbx/Bin"
				: Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
			var path = PathUtils.GetAppDataBinPath();
			var _nginxConfPath = Path.Combine(binFolder, "nginx", "conf");
			includeregistry = true;

			_osSystemLogsRoot = FsFactory.OpenFolder(Path.Combine(PathUtils.GetAppDataPath(), "Data", "Logs"));

			// The media server ini comes from the application data bin path, while nginx.conf
			// comes from the bin folder chosen above.
			_iniFiles.Add(Path.Combine(path, "3cxmediaserver.ini"));
			_iniFiles.Add(Path.Combine(_nginxConfPath, "nginx.conf"));

			return new _brivoliaSupportInfo(log)
			{
				PhoneSystemRoot = this._root,
				DbCallHistory = db,
				DbMyPhone = db,
				DbConfig = db,
				Folders = CreateFolders(cfgPath, true),
				Options = backupOptions,
				Invoker = new ThreadPoolInvoker(),
				LogsFolder = FsFactory.OpenFolder(logFolder),
				IniFiles = _iniFiles.ToArray(),
				GlobalLogsFolder = _osSystemLogsRoot,
				GlobalBinFolder = FsFactory.OpenFolder(binFolder),
				IncludeRegistry = includeregistry,
				ExtraLoggingDynamicActions = extraLoggingDynamicActions,
				MetricsProviders = metricsProviders,
				LinuxLogsGetter = !RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? null :
				() =>
				{
					// Select is lazy, so the log files are opened each time the result is
					// enumerated. A file that fails to open is logged and shows up as a null
					// entry, so consumers must skip nulls.
					return _linuxLogs.Select(f =>
					{
						try
						{
							return FsFactory.OpenFolder(Path.GetDirectoryName(f) ?? "").OpenFile(Path.GetFileName(f));
						}
						catch (Exception e)
						{
							log.LogException(e);
						}
						return null;
					});
				}
			};
		}

		private static readonly string[] _linuxLogs = ["/var/log/auth.log", "/var/log/apt/history.log", "/var/log/apt/term.log"];

		public void SetMailSettings(MailSettings ms)
		{
			// Any type not in the well-known list is stored as "Custom", so an unknown or empty
			// type never reaches MAIL_SERVER_TYPE.
			var mserv = MailServerTypes.WellKnownTypes.Contains(ms.MailServerType) ? ms.MailServerType : "Custom";
			_root.SetParameter("MLSRVADDR", ms.MailServerHost!);
			_root.SetParameter("MLSRVPORT", ms.MailServerPort!);
			_root.SetParameter("MLSRVUSER", ms.MailServerUser!);
			_root.SetParameter("MLSRVPASSWORD", ms.MailServerPassword!);
			_root.SetParameter("MLFROMADDR", ms.MailFromAddress!);
			_root.SetParameter("MLSRVTLS", ms.MailServerUseTLS!);
			_root.SetParameter("MAIL_SERVER_TYPE", mserv!);
		}

		#region Errors notification

		#region Email delivery

		/// <summary>
		/// A null exception list sends control down the success branch of NotifyBackupFailed, so
		/// both outcomes share one method.
		/// </summary>
		public Task NotifyBackupSucceeded(IMailSenderService mailSenderService, string file)
		{
			return NotifyBackupFailed(mailSenderService, file, null);
		}

		/// <summary>
		/// The failure branch runs only when exceptions holds at least one item; null or an empty
		/// list counts as success. Every exception is caught and logged here, so the returned task
		/// never faults.
		/// </summary>
		public async Task NotifyBackupFailed(IMailSenderService mailSenderService, string file, List<Exception>? exceptions)
		{
			try
			{
				var root = _root;
				var adminEmail = MailTemplateFuncs.GetAdminEmails(root);
				var domain = root.GetParameterValue("SIPDOMAIN");

				// The event log entry 50022 is always written with one message per line, before
				// the NOTIFY_BACKUP_FAILED check. That check only suppresses the e-mail.
				if (exceptions != null && exceptions.Any())
				{
					StringBuilder sb = new StringBuilder();
					foreach (Exception ex in exceptions) {
						sb.AppendLine(ex.Message);
					}
					root.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, "Web Manager", 50022, sb.ToString());
					// Only the exact value "1" allows the mail; "0", empty or null all return
					// early.
					var _eventsallowed = root.GetParameterValue("NOTIFY_BACKUP_FAILED");

					if (_eventsallowed != "1") {
						Log.Info($"Email about backup failure will not be sent, NOTIFY_BACKUP_FAILED=0");
						return;
					}
					if (!string.IsNullOrEmpty(adminEmail))
					{
						Log.Info("Sending email about backup is failed");

						var document = MailTemplateFuncs.LoadMailTemplate(root, "BACKUPFAILED");

						// The template's placeholders are resolved through this switch, and any
						// placeholder not listed becomes an empty string.
						await mailSenderService.SendMailAsync(document, x => x switch
						{
							"%%EXCEPTIONS%%" => sb.ToString(),
							"%%SIPDOMAIN%%" => domain,
							_ => ""
						}, adminEmail);
					}
					else
						Log.Info($"Email about backup failure will not be sent, admin email is not set");
					return;
				} else {
					// Both separator kinds become the platform separator, so on Windows
					// "D:/bk\\b1.zip" becomes "D:\bk\b1.zip" and Path.GetFileName yields "b1.zip"
					// for the event and the mail.
					file = file.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
					root.ReportLogEvent(PhoneSystem.LogEventEntryType.Information, "Web Manager", 10031, null, Path.GetFileName(file));
					if (!string.IsNullOrEmpty(adminEmail))
					{
						Log.Info("Sending email about backup is succeeded");

						var document = MailTemplateFuncs.LoadMailTemplate(root, "BACKUPSUCCESS");

						await mailSenderService.SendMailAsync(document, x => x switch
						{
							"%%BACKUPNAME%%" => Path.GetFileName(file),
							"%%BACKUPPATH%%" => file,
							"%%SIPDOMAIN%%" => domain,
							_ => ""
						}, adminEmail);
					}
					else
						Log.Info($"Email about backup failure will not be sent, admin email is not set");
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

		#endregion


		#endregion

		/// <summary>
		/// The byte range 0–128 is inclusive at both ends, so a download with these options asks
		/// for the first 129 bytes of a file.
		/// </summary>
		public static readonly DownloadOptions HeaderDownloadOptions = new DownloadOptions(new RangeHeaderValue(0, 128));

	}
	/// <summary>
	/// static class, incapsulates license operations 
	/// </summary>
	public static class LicenseUtils
	{
		/// <summary>
		/// Activate BRIVOLIA license
		/// </summary>
		public static bool ActivateLicense(IPhoneSystem ps, LicenseInformation license, out string errorMessage)
		{
			// The license wrapper is disposed on every return path, including the skip and the
			// caught failures.
			using (var lic = new QuareZa.License(ps))
			{
				if (license.LicParams.Count > 0)
				{
					Log.Info("Activating new license");
					// A missing or empty adminemail falls back to the PBXERRORMAIL parameter of
					// PhoneSystem.Root, and then to "".
					if (!license.LicParams.TryGetValue("adminemail", out var adminemail))
						adminemail = string.Empty;
					if (string.IsNullOrEmpty(adminemail))
					{
						adminemail = PhoneSystem.Root.GetParameterValue("PBXERRORMAIL") ?? "";
					}
					// Indexing a LicParams key that is absent throws inside this try, so
					// activation returns false with "Activation failed: " and the exception
					// message.
					try
					{
						var phone = "";
						// Only ASCII digits and '+' are kept, then the result is cut to 20
						// characters, so "+1 (555) 010-2000" becomes "+15550102000".
						foreach (var ch in license.LicParams["phone"])
						{
							if (char.IsAsciiDigit(ch) || ch == '+')
							{
								phone += ch;
							}
						}
						phone = phone.Substring(0, Math.Min(20, phone.Length));
						lic.Request.Version = GetPbxVersion(ps);
						lic.Request.CompanyName = license.LicParams["company"];
						lic.Request.ContactName = license.LicParams["contact"];
						lic.Request.EMail = license.LicParams["email"];
						lic.Request.AdminEMail = adminemail;
						lic.Request.Telephone = phone;
						lic.Request.Country = license.LicParams["country"];
						lic.Request.ResellerId = license.LicParams["reseller"];
						lic.LicenseKey = license.LicParams["licensekey"].ToUpperInvariant();
						// On rejection the wrapper's Error text goes back through errorMessage. On
						// success the license is loaded again before "Success" is returned.
						if (!lic.Activate())
						{
							errorMessage = lic.Error;
							Log.Error("Activation license error: {0}", errorMessage);
							return false;
						}
						lic.LoadLicense();
						errorMessage = "Success";
						return true;
					}
					catch (Exception ex)
					{
						errorMessage = "Activation failed: " + ex.Message;
						Log.Exception(ex);
						return false;
					}

				}
				errorMessage = "Activation skipped - required information was not provided";
				return false;
			}
		}
		private static QuareZa.Version GetPbxVersion(IPhoneSystem ps)
		{
			var vers = ps.GetParameterValue("VERSION") ?? "";
			// An empty VERSION falls back to 15.0.0.0. A two-part value such as "18.0" leaves
			// Build and Revision at -1, which the uint casts turn into 4294967295. A non-numeric
			// value throws FormatException.
			var sysVer = new System.Version(string.IsNullOrEmpty(vers) ? "15.0.0.0" : vers);
			return new QuareZa.Version()
			{
				Major = (uint)sysVer.Major,
				Minor = (uint)sysVer.Minor,
				Build = (uint)sysVer.Build,
				SP = (uint)sysVer.Revision
			};
		}

		/// <summary>
		/// The keys written here are the ones ActivateLicense reads back, so a backed-up license
		/// can be activated again on restore.
		/// </summary>
		public static LicenseInformation CreateLicenseInformation(IPhoneSystem ps)
		{
			var info = new LicenseInformation();
			// licparams
			using (var lic = new QuareZa.License(ps))
			{
				// The license fields are filled only when a license loads. The three FQDN values
				// below are copied in either case.
				if (lic.LoadLicense())
				{
					info.LicParams["licensekey"] = lic.LicenseKey ?? "";
					info.LicParams["company"] = lic.Request.CompanyName ?? "";
					info.LicParams["contact"] = lic.Request.ContactName ?? "";
					info.LicParams["email"] = lic.Request.EMail ?? "";
					info.LicParams["phone"] = lic.Request.Telephone ?? "";
					info.LicParams["country"] = lic.Request.Country ?? "";
					info.LicParams["reseller"] = lic.Request.ResellerId ?? "";
					info.LicParams["adminemail"] = lic.Request.AdminEMail ?? "";
				}

				info.ExternalFqdn = ps.GetParameterValue("INST_ERPEXTERNALFQDN");
				info.InternalFqdn = ps.GetParameterValue("INST_ERPINTERNALFQDN");
				info.FqdnDomainCode = ps.GetParameterValue("INST_ERPFQDNCODE");

				return info;
			}
		}

	}

	public class ServicesUtils
	{
		private readonly IServiceManager _serviceManager;
		/// <summary>
		/// The service manager's own messages are routed to Log.Info, so they appear with the stop
		/// and start summaries.
		/// </summary>
		public ServicesUtils()
		{
			_serviceManager = ServiceManagerFactory.CreateServiceManager();
			_serviceManager.SetLogger(x => Log.Info(x));
		}

		public void StopServices(bool includeCfgService)
		{
			// includeCfgService chooses whether the configuration service itself is stopped along
			// with the services that depend on it.
			var stoppedServices = ServiceManagerUtils.StopCfgDependentServices(_serviceManager, includeCfgService);
			Log.Info($"Stopped services: {string.Join(", ", stoppedServices)}");
		}

		public string StartServices(bool dontStartSvc, bool failoverMode)
		{
			// The names of the started services are joined with ", " into one string that is both
			// logged and returned, so an empty list gives "".
			var startedServices = ServiceManagerUtils.StartCfgDependentServices(_serviceManager, dontStartSvc, failoverMode);
			var result = string.Join(", ", startedServices);
			Log.Info($"Started services : {result}");
			return result;
		}

		/// <summary>
		/// Used to start cfgServer service
		/// </summary>
		public void StartConfigServer()
		{
			_serviceManager.Start([ServiceInfo.CfgService.Name]);
		}
	}

	public static partial class ValidationUtils
	{
		/// <summary>
		/// Only a bare name of word characters and hyphens ending in ".zip" passes, so "bk_2-1.zip"
		/// is accepted while "a.b.zip", "dir/b.zip" and "" throw.
		/// </summary>
		public static void ThrowIfFilenameInvalid(string filename)
		{
			if(!RgFile().IsMatch(filename))
				throw new Exception("Filename is invalid or not set");
		}

		/// <summary>
		/// Only Quartz-style six-field schedules with seconds 0 are accepted, in hourly, daily or
		/// weekly shape. The numbers are not range-checked.
		/// </summary>
		public static bool IsCronExpressionAllowed(string cron)
		{
			return RgHourly().IsMatch(cron) || RgDaily().IsMatch(cron) || RgWeekly().IsMatch(cron);
		}
		public static void ThrowIfCronExpressionNotAllowed(string cron)
		{
			if (!IsCronExpressionAllowed(cron))
				throw new Exception("Cron expression is invalid or not allowed");
		}

		[System.Text.RegularExpressions.GeneratedRegex(@"^[\w\-]+\.zip$", System.Text.RegularExpressions.RegexOptions.Compiled)]
		private static partial System.Text.RegularExpressions.Regex RgFile();

		[System.Text.RegularExpressions.GeneratedRegex(@"^0\s+0\s+\*/([0-9]+)\s+\*\s+\*\s+\?$", System.Text.RegularExpressions.RegexOptions.Compiled)]
		private static partial System.Text.RegularExpressions.Regex RgHourly();

		[System.Text.RegularExpressions.GeneratedRegex(@"^0\s+([0-9]+)\s+([0-9]+)\s+\*\s+\*\s+\?$", System.Text.RegularExpressions.RegexOptions.Compiled)]
		private static partial System.Text.RegularExpressions.Regex RgDaily();

		/// <summary>
		/// Matches a weekly schedule with day-of-month "?" and a single day-of-week digit, for
		/// example "0 30 2 ? * 1".
		/// </summary>
		[System.Text.RegularExpressions.GeneratedRegex(@"^0\s+([0-9]+)\s+([0-9]+)\s+\?\s+\*\s+([0-9])$", System.Text.RegularExpressions.RegexOptions.Compiled)]
		private static partial System.Text.RegularExpressions.Regex RgWeekly();
	}
}
