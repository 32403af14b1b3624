/*
 * Provisions and removes phone-system tenants. It runs SQL scripts whose :{Name} placeholders are
 * filled from a configuration object's [ConfigurationScriptValue] properties, regenerates
 * BRIVOLIAPhoneSystem.ini, copies default folders, and drives services, hosts entries and the web
 * site through IPlatformSpecific. CreateCustomerDatabase builds a tenant database.
 * UpdateInstanceConfigurationTable then pushes the instance's parameters, ini settings and files
 * and starts its services. RemoveCustomer stops the services, strips the tenant from the ini file,
 * cleans its data folders and drops its database and user. The last two return gathered failure
 * text instead of throwing for their optional steps.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using _BRIVOLIA.BackupRestore;
using _BRIVOLIA.Filesystem.Local;
using GenericUtilsNet;
using IniParser.Model;
using IpUpdater;
using Npgsql;
using Microsoft.Extensions.Logging;

#endregion

#pragma warning disable IDE0130 // Does not seem to work well in the multiproject solution. Namespace does not match the folder structure, we would need to move this file in order to resolve warning.
namespace _BRIVOLIACloudDBManager
#pragma warning restore IDE0130
{
    public class CloudDBManager
    {
        /// <summary>
        /// Management-server connection used by the wrappers below and by LoadInitialParameters;
        /// tenant-side scripts go through connections passed in by the caller.
        /// </summary>
        private IDBConnection db;
        /// <summary>
        /// Host-specific operations: ini access, services, hosts file, web site and media-server
        /// notification.
        /// </summary>
        private IPlatformSpecific m_platform;
        private readonly ILogger logger;

        public CloudDBManager(IDBConnection db, IPlatformSpecific platform, ILogger logger)
        {
            this.db = db;
            m_platform = platform;
            this.logger = logger;
        }

        /// <summary>
        /// Wrappers that route management-side scripts through the placeholder-filling extension
        /// methods; asResourceName true treats scriptText as an embedded resource name, false as
        /// literal SQL.
        /// </summary>
        private void Execute(object configurationStructure, string scriptText, Action<IRecord> receiver, bool asResourceName = true)
        {
            db.Execute(configurationStructure, scriptText, receiver, asResourceName);
        }
        private object ExecuteScript(object configurationStructure, string scriptText, bool asResourceName = true)
        {
            return db.ExecuteScript(configurationStructure, scriptText, asResourceName);
        }

        /// <summary>
        /// Only the single-instance layout is handled: SingleInstance must equal exactly 1, so 0 or
        /// 2 both throw NotSupportedException before any SQL runs.
        /// </summary>
        public object CreateInstanceConfigurationTable(InstanceConfiguration instance_configuration)
        {
            if (instance_configuration.SingleInstance == 1)
            {
                return ExecuteScript(instance_configuration, "CreateInstanceConfigurationTable.sql", true);
            }
            else
            {
                throw new NotSupportedException("No support for more than 1 instance.");
            }
        }
        /// <summary>
        /// Creates the tenant database and user on the management connection, then builds the
        /// schema through customer_db_connector in a fixed order. That order is initial schema and
        /// static data, mail templates on the raw Npgsql connection, then call history, web
        /// reporter procedures, MyPhone history, event log and report schedule.
        /// </summary>
        public void CreateCustomerDatabase(IDBConnection customer_db_connector, CustomerDBConfiguration customerdb_configuration)
        {
            try
            {
                // CreateUserDatabase.sql sees each non-null marked property of
                // customerdb_configuration as a placeholder; referencing one that is absent throws
                // UndefinedParametersInScriptException.
                ExecuteScript(customerdb_configuration, "CreateUserDatabase.sql", true);
                try
                {
                    //customer database
                    customer_db_connector.ExecuteScript(customerdb_configuration, "InitialSchemaAndStaticData.sql", true);
                    using (NpgsqlConnection connection = customer_db_connector.Connection)
                    {
                        MailTemplates.AddTemplates(connection);
                    }
                    customer_db_connector.ExecuteScript(customerdb_configuration, "CallHistory_tables.sql", true);
                    customer_db_connector.ExecuteScript(customerdb_configuration, "WebReporter_sql_procedures.sql", true);
                    customer_db_connector.ExecuteScript(customerdb_configuration, "MyPhone_call_hist_table.sql", true);
                    customer_db_connector.ExecuteScript(customerdb_configuration, "EventLog.sql", true);
                    customer_db_connector.ExecuteScript(customerdb_configuration, "ReportSchedule.sql", true);
                }
                catch
                {
                    //drop just created db - because all atomary actions will be rolled back
                    ExecuteScript(customerdb_configuration, "drop database :{ConfigurationDatabaseName}", false);
                    // The schema error is rethrown to the outer handler after the new database is
                    // dropped; that handler also runs when CreateUserDatabase.sql itself fails.
                    throw;
                }
            }
            catch
            {
                // The database user is dropped only outside single-instance mode; in both cases
                // the original error is rethrown.
                if (customerdb_configuration.SingleInstance != 1)
                {
                    ExecuteScript(customerdb_configuration, "drop user :{ConfigurationDatabaseUser};", false);
                }
                throw;
            }
        }

        private void NotifyMediaServer()
        {
            m_platform.NotifyMediaServer();
        }

        /// <summary>
        /// Applies an instance's configuration in this order: instance table script, tenant
        /// parameters, ini regeneration, tenant list, media-server notification, folder copies,
        /// hosts file and services. Failures before the notification propagate. After it, copy and
        /// hosts-file errors are appended as exception text ending in "\r\n", and prompt-import and
        /// Backups-folder errors are dropped silently.
        /// </summary>
        public string UpdateInstanceConfigurationTable(InstanceConfiguration instanceConfiguration,
            CustomerDBConfiguration customerDBConfiguration, IDBConnection userConnection, BindingConfiguration bindingOptions, bool startServices = true)
        {
            // UpdateInstanceConfigurationTable.sql takes its placeholders from bindingOptions, not
            // from instanceConfiguration.
            ExecuteScript(bindingOptions, "UpdateInstanceConfigurationTable.sql", true);
            // Upserts the initialization parameters read from the master profile table into the
            // tenant database, then fills adjust_webrtc.sql with these WebRTC gateway values.
            UpdateUserParameters(userConnection, bindingOptions.InstanceMasterProfileTableName, new Dictionary<string, object> {
                {"INST_WRTC_SIPPORT", instanceConfiguration.WebRTCGatewaySIPPort},
                {"INST_WRTC_RTPFIRST", instanceConfiguration.WebRTCGatewayRTPFirst},
                {"INST_WRTC_RTPLAST", instanceConfiguration.WebRTCGatewayRTPLast},
                {"INST_WRTC_MEDIAFIRST", instanceConfiguration.WebRTCGatewayMediaFirst},
                {"INST_WRTC_MEDIALAST", instanceConfiguration.WebRTCGatewayMediaLast},
                {"INST_WRTC_INTERFACE", instanceConfiguration.WebRTCGatewayInteface},
                {"INST_WRTC_EXTERNALADDRESS", instanceConfiguration.WebRTCGatewayExternalAddress}
            });

            logger.LogInformation("Updating config files");

            // Resolves to AppDataFolder\Bin\BRIVOLIAPhoneSystem.ini; the same path is read again
            // below for the tenant list.
            string configfilepath = Path.Combine(Path.Combine(bindingOptions.AppDataFolder, "Bin"), "BRIVOLIAPhoneSystem.ini");
            // FileMode.Create replaces any existing file, so the ini is regenerated from the
            // embedded template on each call, written as ASCII.
            using (StreamWriter sw = new StreamWriter(new FileStream(configfilepath, FileMode.Create, FileAccess.Write), Encoding.ASCII))
            {
                // The template is the embedded resource BRIVOLIAPhoneSystem.ini. Each :{key} is
                // replaced with the matching value's ToString(). A placeholder missing from this
                // dictionary throws UndefinedParametersInScriptException, and a null value fails
                // at ToString().
                sw.WriteLine(DbConnectionExtensions.PrepareScript(new Dictionary<string, object> {
                    {"INST_CM_API_PORT", instanceConfiguration.CallManagerAPIPort},
                    {"INST_CM_API_INTERFACE", instanceConfiguration.CallManagerAPIBindingInterface},
                    {"INST_CM_API_USER", instanceConfiguration.CallManagerAPIUser},
                    {"INST_CM_API_PASSWORD", instanceConfiguration.CallManagerAPIPassword},
                    {"INST_DATADIR", instanceConfiguration.DataFolder},
                    {"instance_components_installation_path", instanceConfiguration.InstanceComponentsInstallationPath},
                    {"instanceid", instanceConfiguration.InstanceId},
                    {"CFGSERV_BINDING_INTERFACE", instanceConfiguration.ConfigurationServerBindingInterface},
                    {"CFGSERV_BINDING_PORT", instanceConfiguration.ConfigurationServerBindingPort},
                    {"configuration_server_user", customerDBConfiguration.ConfigurationServerUser},
                    {"configuration_server_pass", customerDBConfiguration.ConfigurationServerPassword},
                    {"instance_database_host", instanceConfiguration.InstanceDbHost},
                    {"instance_database_port", instanceConfiguration.InstanceDbPort},
                    {"instance_database_user", instanceConfiguration.InstanceDBUser},
                    {"instance_database_pass", instanceConfiguration.InstanceDBPassword},
                    {"instance_configuration_table", instanceConfiguration.InstanceDBConfigurationTable},
                    {"configuration_database_name", customerDBConfiguration.ConfigurationDatabaseName},
                    {"configuration_database_host", customerDBConfiguration.ConfigurationDatabaseServerHost},
                    {"configuration_database_port", customerDBConfiguration.ConfigurationDatabaseServerPort},
                }, "BRIVOLIAPhoneSystem.ini", true));
                logger.LogInformation("BRIVOLIAPhoneSystem.ini is updated");
            }
            ApplicationConfigData cfg = new ApplicationConfigData()
            {
                ApplicationName = "CFGManager",
                ApplicationTenantName = instanceConfiguration.InstanceId,
                ApplicationDbUser = "",
                ApplicationDbPassword = "",
            };
            cfg.ApplicationDbUser = customerDBConfiguration.ConfigurationDatabaseUser;
            cfg.ApplicationDbPassword = customerDBConfiguration.ConfigurationDatabasePassword;

            // Imports the default prompt set from PromptPath\Sets\<set folder>\SetInfo.xml; any
            // failure, a missing file included, adds no warning.
            try
            {
                // Import default prompt set
                PromptSetImporter.ImportPromptSetFromXml(userConnection, Path.Combine(instanceConfiguration.PromptPath, "Sets", "8210986B-9412-497f-AD77-3A554F4A9BDB", "SetInfo.xml"));
            }catch
            {
                // ignore exceptions while importing default prompt set
            }

            string inisectionname = instanceConfiguration.InstanceId;
            string path = configfilepath;
            StringBuilder tenants = new StringBuilder(8192);
            // Tenants are a space-separated list under [General] tenants, read through the
            // platform into an 8192-character buffer.
            m_platform.IniFileGetString("General", "tenants", "", tenants, tenants.Capacity, path);
            var res = new HashSet<string>(tenants.ToString().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            // The HashSet uses its default case-sensitive comparer, so this case-insensitive check
            // is what prevents duplicates. With tenants "acme Beta", id "beta" leaves the set
            // unchanged, while "gamma" is added.
            if (res.FirstOrDefault(x => x.Equals(inisectionname, StringComparison.OrdinalIgnoreCase)) == null)
            {
                res.Add(inisectionname);
            }

            // Writes the merged tenant list plus this instance's Call Manager API host, port, user
            // and password into its own section of the same ini file.
            WriteToIniFile(path, res, inisectionname, instanceConfiguration);

            //  notify service, that it should restart the instance now...
            NotifyMediaServer();

            string warnings = "";
            try
            {
                string src = m_platform.DefaultProvisioningFolder;
                // The default provisioning tree is merged into ProvisioningFolderRoot\<tenant
                // provisioning folder>; existing files are overwritten and extra ones are kept.
                string dst = Path.Combine(instanceConfiguration.ProvisioningFolderRoot, customerDBConfiguration.ProvisioningFolder);
                
                FileSystem.DirectoryCopy(src, dst);
            }
            catch (Exception x)
            {
                logger.LogInformation(x, "Unknown exception");
                warnings += x.ToString() + "\r\n";
            }

            try
            {
                // copy templates
                string src = m_platform.DefaultTemplatesFolder;
                string dst = Path.Combine(instanceConfiguration.DataFolder, "Data", "Http", "Templates");
                // Unlike provisioning, templates are replaced wholesale: the old folder is deleted
                // first, so files absent from the defaults do not survive.
                if (Directory.Exists(dst))
                {
                    Directory.Delete(dst, true);
                }
                FileSystem.DirectoryCopy(src, dst);
            }
            catch (Exception x)
            {
                logger.LogInformation(x, "Unknown exception");
                warnings += x.ToString() + "\r\n";
            }

            try
            {
                // create Backups folder if it doesn't exist
                string backups_folder = Path.Combine(instanceConfiguration.DataFolder, "Data", "Backups");
                if (!Directory.Exists(backups_folder))
                    Directory.CreateDirectory(backups_folder);
            }
            catch
            {
                //ignore exceptions
            }

            try
            {
                m_platform.UpdateHostsFile(bindingOptions.UserWebPathLocal, bindingOptions.UserWebPathExternal);
            }
            catch (Exception x)
            {
                warnings += x.ToString() + "\r\n";
            }

            IEnumerable<string> service_names = m_platform.GetServiceNames(bindingOptions.InstanceId);

            // SetStartType and StartServices return their own warning text, which is appended
            // unchanged.
            warnings += m_platform.SetStartType(service_names, "Automatic");

            // With startServices false only the configuration service is started, although every
            // instance service was still set to Automatic.
            if (startServices)
            {
                warnings += m_platform.StartServices(service_names);
            }
            else
            {
                warnings += m_platform.StartServices(new string[] { m_platform.CfgServiceName });
            }
            return warnings;
        }
        /// <summary>
        /// The superuser creates the management database, then this manager's connection loads the
        /// master profile template into it. If that fails, the superuser drops the masterprofiles
        /// database by its fixed name and the error is rethrown.
        /// </summary>
        public void CreateCloudServerManagementDatabase(IDBConnection superuser, CloudServerManagementDatabaseConfiguration configuration)
        {
            superuser.ExecuteScript(configuration, "CreatingCloudServerManagementDatabase.sql", true);
            try
            {
                ExecuteScript(configuration, "CreateMasterprofileTemplate.sql", true);
            }
            catch
            {
                // A null configuration builds no parameters, so this literal SQL runs without
                // placeholder checks or replacement.
                superuser.ExecuteScript(null, "drop database masterprofiles", false);
                throw;
            }
        }

        /// <summary>
        /// Loads the ini through ReadIniData, or starts from an empty IniData when that returns
        /// null. It sets the tenant list and the instance section, then saves to the same path;
        /// tenants are joined with single spaces, the format the readers split on.
        /// </summary>
        private void WriteToIniFile(string path, HashSet<string> res, string inisectionname, InstanceConfiguration instanceConfiguration)
        {            
            var ini_data = path.ReadIniData(logger) ?? new IniData();
            ini_data.SetValue("General", "tenants", string.Join(" ", res), logger);
            ini_data.SetValue(inisectionname, "pbxSLNIC", instanceConfiguration.CallManagerAPIHost, logger);
            ini_data.SetValue(inisectionname, "cmPort", instanceConfiguration.CallManagerAPIPort.ToString(), logger);
            ini_data.SetValue(inisectionname, "pbxuser", instanceConfiguration.CallManagerAPIUser, logger);
            ini_data.SetValue(inisectionname, "pbxpass", instanceConfiguration.CallManagerAPIPassword, logger);
            ini_data.Save(path, logger);            
        }

        /// <summary>
        /// For each initialization parameter, the id is looked up by name; a null result counts as
        /// 0 and inserts a row, otherwise the value is updated. Placeholders written as :Name
        /// without braces stay in the SQL and go to the connection together with the parameter
        /// dictionary.
        /// </summary>
        private void UpdateUserParameters(IDBConnection userconnection, string tablename, Dictionary<string, object> iniparams)
        {
            var set = LoadInitialParameters(tablename);
            foreach (var x in set)
            {
                ParamDescription prm = new ParamDescription() { ParameterName = x.Key, ParameterValue = x.Value };
                prm.ParameterId = (int)(userconnection.ExecuteScript(prm, "select idparameter from parameter where name=:ParameterName", false) ?? 0);
                if (prm.ParameterId == 0)
                {
                    userconnection.ExecuteScript(prm, "insert into parameter (name, value) values (:ParameterName, :ParameterValue)", false);
                }
                else
                {
                    userconnection.ExecuteScript(prm, "update parameter set value=:ParameterValue where idparameter=:ParameterId", false);
                }
            }
            // adjust_webrtc.sql gets its :{...} placeholders from iniparams, and the same
            // dictionary is passed again as execution parameters.
            string script = userconnection.PrepareScript(iniparams, "adjust_webrtc.sql", true);
            userconnection.ExecuteScript(script, iniparams);
        }

        /// <summary>
        /// Loads initial parameters from instance_configuration table and replaces place-holders with actual values
        /// </summary>
        private Dictionary<string, string> LoadInitialParameters(string tablename)
        {
            Dictionary<string, string> retval = new Dictionary<string, string>();
            //1. First replaces all params with StaticValue = False with their actual values (they could be used in place-holders)
            String begin_str = "select instanceparamname,";
            String end_str = "instanceparamvalue";
            // First pass: each row flagged placeholdersparam wraps the value expression in one
            // more replace() that swaps @name@ for that row's own value. With rows A and B the
            // final select reads replace(replace(instanceparamvalue,'@A@',(select ...
            // 'A')),'@B@',(select ... 'B')). The substituted values are raw column values, so
            // placeholders inside them are not expanded again.
            db.Execute(new Table() { TableName = tablename }, "select instanceparamname, instanceparamvalue from :{TableName} where placeholdersparam", new Action<IRecord>((IRecord x) =>
            {
                // Single quotes are doubled because the name is embedded in SQL string literals:
                // a'b becomes a''b.
                string name = x["instanceparamname"].ToString().Replace("'", "''");
                begin_str += "replace(";
                end_str += ",'@" + name + "@', (select instanceparamvalue from :{TableName} where instanceparamname = '" + name + "'))";
            }), false);
            // Second pass evaluates the composed expression over rows flagged Initialization; with
            // no placeholder rows it reduces to instanceparamvalue as paramval. :{TableName} is
            // filled from the Table object by PrepareScript in both passes.
            db.Execute(new Table() { TableName = tablename }, begin_str + end_str + " as paramval from :{TableName} where Initialization", x =>
            {
                // Dictionary.Add throws ArgumentException if two Initialization rows share a name.
                retval.Add(x["instanceparamname"].ToString(), x["paramval"].ToString());
            }, false);
            return retval;
        }

        /// <summary>
        /// Tears a tenant down in this order: services set to Manual and stopped, web site stopped,
        /// tenant removed from the ini list, media server notified, data folders cleaned, database
        /// and user dropped, hosts entries removed. Only the last three steps are guarded; their
        /// exceptions are put in front of the text gathered so far, so the newest failure reads
        /// first.
        /// </summary>
        public string RemoveCustomer(string appDataFolder, InstanceConfiguration instanceConfiguration, CustomerDBConfiguration customerDBConfiguration)
        {
            string warnings = "";

            //5. stop instance and IIS site

            // 5.1 Stop instance services
            string serviceId = instanceConfiguration.InstanceId;
            IEnumerable<string> service_names = m_platform.GetServiceNames(serviceId);

            // Plain assignment starts the warning text; later steps append to it.
            warnings = m_platform.SetStartType(service_names, "Manual");
            warnings += m_platform.StopServices(service_names);

            //5.2 Stop web site
            warnings += m_platform.StopWebSite(serviceId, true) + "\r\n";

            string path = Path.Combine(appDataFolder, "Bin", "BRIVOLIAPhoneSystem.ini");


            // remove tenant name from ini file
            StringBuilder tenants = new StringBuilder(8192);
            m_platform.IniFileGetString("General", "tenants", "", tenants, tenants.Capacity, path);
            var res = new HashSet<string>(tenants.ToString().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            // Removal matches case-insensitively, like the add in
            // UpdateInstanceConfigurationTable; the list is written back even when the tenant was
            // absent.
            if (res.FirstOrDefault(x => x.Equals(serviceId, StringComparison.OrdinalIgnoreCase)) != null)
            {
                res.RemoveWhere(x => x.Equals(serviceId, StringComparison.OrdinalIgnoreCase));
            }
            // Only the tenants key is rewritten here, through the platform's ini writer rather
            // than IniData.
            m_platform.IniFileWriteString("General", "tenants", string.Join(" ", res), path);
            m_platform.NotifyMediaServer();

            try
            {
                string root_folder = instanceConfiguration.DataFolder;

                //delete all recordings, templates, backups

                var folders = new BackupFolders
                {
                    Prompts = FsFactory.OpenFolder(Path.Combine(root_folder, "Data", "Ivr", "Prompts"), null),
                    VoiceMails = FsFactory.OpenFolder(Path.Combine(root_folder, "Data", "Ivr", "Voicemail"), null),
                    Recordings = FsFactory.OpenFolder(Path.Combine(root_folder, "Data", "Recordings"), null),
                    ProvisioningAndFirmware = FsFactory.OpenFolder(Path.Combine(root_folder, "Data", "Http", "Interface", "provisioning"), null),
                    Templates = FsFactory.OpenFolder(Path.Combine(root_folder, "Data", "Http", "Templates"), null),
                    FaxData = FsFactory.OpenFolder(Path.Combine(root_folder, "Data", "Fax"), null),
                    Certificates = FsFactory.OpenFolder(Path.Combine(root_folder, "Bin", "Cert"), null),
                    VadFolder = null
                };

                // Wallboard settings are cleaned only when their folder exists; the other folders
                // are opened without such a check.
                string wallboardFolder = Path.Combine(root_folder, "Data", "Http", "Interface", "Wallboard", "Config");
                if (Directory.Exists(wallboardFolder))
                    folders.WallboardSettings = FsFactory.OpenFolder(wallboardFolder, null);

                // Cleanup-only options: Restore is false throughout. Clean is true for prompts,
                // provisioning, recordings, templates, voicemails, WM documents and CRM
                // integration, and false for call history, MyPhone history and phone system data.
                var options = default(RestoreOptions);

                options.IncludeCallHistory.Clean = false;
                options.IncludeCallHistory.Restore = false;
                options.IncludeLicense.Restore = false;
                options.IncludeMyPhoneHistory.Clean = false;
                options.IncludeMyPhoneHistory.Restore = false;
                options.IncludePhoneSystem.Clean = false;
                options.IncludePhoneSystem.Restore = false;
                options.IncludePrompts.Clean = true;
                options.IncludePrompts.Restore = false;
                options.IncludeProvisioningAndFirmware.Clean = true;
                options.IncludeProvisioningAndFirmware.Restore = false;
                options.IncludeRecordings.Clean = true;
                options.IncludeRecordings.Restore = false;
                options.IncludeTemplates.Clean = true;
                options.IncludeTemplates.Restore = false;
                options.IncludeVoiceMails.Clean = true;
                options.IncludeVoiceMails.Restore = false;
                options.IncludeWmDocuments.Clean = true;
                options.IncludeWmDocuments.Restore = false;
                options.IncludeCrmIntegration.Clean = true;
                options.IncludeCrmIntegration.Restore = false;

                // StartCleanup runs on a thread-pool invoker and WaitForFinish blocks until it
                // ends, so Backups is deleted only afterwards and then recreated empty.
                using (var restore = new _brivoliaRestore(logger)
                {
                    Folders = folders,
                    Options = options
                })
                {
                    restore.Invoker = new _BRIVOLIA.Tasks.ThreadPoolInvoker();
                    restore.StartCleanup();
                    restore.WaitForFinish();
                    string backup_folder = Path.Combine(root_folder, "Data", "Backups");
                    if (Directory.Exists(backup_folder))
                    {
                        Directory.Delete(backup_folder, true);
                    }
                    Directory.CreateDirectory(backup_folder);
                }
            }
            catch (Exception x)
            {
                warnings = x.ToString() + "\r\n" + warnings;
            }

            try
            {
                //2. drop instance database
                //3.  drop instance user
                //4. drop configuration service user
                string dbname = customerDBConfiguration.ConfigurationDatabaseName;
                string user2 = customerDBConfiguration.ConfigurationDatabaseUser;
                string user3 = string.Empty;
                string user4 = string.Empty;

                // The configuration database is dropped on the management connection; with a null
                // structure no placeholders are checked or filled.
                string script = "drop database " + dbname;
                ExecuteScript(null, script, false);

                // Drops the tenant's configuration database user after its database.
                script = "drop user " + user2;
                if (!string.IsNullOrEmpty(user3))
                    script += ";drop user " + user3;
                if (!string.IsNullOrEmpty(user4))
                    script += ";drop user " + user4;
                ExecuteScript(null, script, false);
            }
            catch (Exception x)
            {
                warnings = x.ToString() + "\r\n" + warnings;
            }


            try
            {
                // Hosts entries are removed by the tenant's local and external web paths.
                m_platform.RemoveFromHostsFile(customerDBConfiguration.LocalWebPath, customerDBConfiguration.ExternalWebPath);
            }
            catch (Exception x)
            {
                warnings = x.ToString() + "\r\n" + warnings;
            }
            // Trim strips the trailing "\r\n" left by the separators.
            return warnings.Trim();
        }
    }

    //set of structures, that contain database usage parameters that are described through "sql-injection-prone" parameters.
    public class CloudServerManagementDatabaseConfiguration : MailSettingsConfiguration
    {
        /// <summary>
        /// Each marked property becomes a :{PropertyName} placeholder for
        /// CreatingCloudServerManagementDatabase.sql and CreateMasterprofileTemplate.sql; a null
        /// value is skipped and cannot satisfy a placeholder.
        /// </summary>
        [ConfigurationScriptValue]
        public string MailServerHost { get; set; }
        [ConfigurationScriptValue]
        public string MailServerPort { get; set; }
        [ConfigurationScriptValue]
        public string MailServerUseTLS { get; set; }
        [ConfigurationScriptValue]
        public string MailServerUser { get; set; }
        [ConfigurationScriptValue]
        public string MailServerPassword { get; set; }
        [ConfigurationScriptValue]
        public string MailFromAddress { get; set; }
        [ConfigurationScriptValue]
        public string CloudServerManagementDatabase { get; set; }
        [ConfigurationScriptValue]
        public string CloudServerAdminUser { get; set; }
        [ConfigurationScriptValue]
        public string CloudServerAdminPassword { get; set; }
        [ConfigurationScriptValue]
        public string NetworkInstallation { get; set; }
        [ConfigurationScriptValue]
        public string CloudWebService { get; set; }
        [ConfigurationScriptValue]
        public string Sep { get; set; }
    }
}
