/*
 * Reads the phone system's ini settings file once to build what an add-on needs to connect:
 * configuration-service credentials and a PostgreSQL connection string. FromPhoneSystem opens the
 * file with retries and requires the CfgServerProfile and ConfService sections. It applies
 * optional pool and timeout overrides from a section named after the application and stores the
 * result in the static Instance. The configuration-service connection is created lazily on first
 * access to PhoneSystemRoot and is waited on only until it first succeeds; Disconnect drops it so
 * the next access starts over.
 */
namespace ExtensionUtils;

using GenericUtilsNet;
using IniParser;
using IniParser.Model;
using Npgsql;
using System;
using System.IO;
using System.Threading;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Exceptions;



public class ApplicationConfiguration
{
    private ConfigServiceInfo ci;
    private PhoneSystem? _root;
    /// <summary>
    /// True while the next access must still wait for the connection before returning it.
    /// </summary>
    private bool _initial;

    public required string LogFolder { get; init; }
    public required string DBConnectionString { get; init; }


    /// <summary>
    /// With the one-second pause after each failure, opening the file can take about ten seconds
    /// before giving up.
    /// </summary>
    private const int ConfigOpenRetryCount = 10;
    public ApplicationConfiguration(ConfigServiceInfo cfgServer)
    {        
        ci = cfgServer;        
        _initial = true;
    }
    public IPhoneSystem PhoneSystemRoot
    {
        get
        {
            if (_root == null)
            {
                try
                {
                    _root = PhoneSystem.Reset(ci.ApplicationName, ci.Host, ci.Port, ci.User, ci.Password);
                }
                catch
                {
                    // Leaving _root null means the next access tries again instead of reusing a
                    // half-made root.
                    _root = null;
                    throw;
                }
            }

            if (_initial)
            {
                // If the wait times out, _root stays set and _initial stays true, so the next
                // access waits again on the same object rather than creating a new one.
                if (_root.WaitForConnect(TimeSpan.FromSeconds(10)))
                {
                    _initial = false;
                    return _root;
                }

                throw new PhoneSystemException("ConfigServer is not connected");
            }

            return _root;
        }
    }

    public void Disconnect()
    {
        if (_root != null)
        {
            // Resetting _initial makes the next PhoneSystemRoot access create a fresh root and
            // wait for it.
            _root.Disconnect();
            _root = null;
            _initial = true;
        }
    }

    private static FileStream OpenWithRetry(string configurationPath)
    {
        Exception? ex = null;
        for (int i = 0; i < ConfigOpenRetryCount; i++)
        {
            try
            {
                return File.OpenRead(configurationPath);
            }
            catch (Exception e)
            {
                ex = e;
                // The pause also runs after the last failed try, and the final exception becomes
                // the inner exception of the one thrown.
                Thread.Sleep(1000);
            }
        }

        throw new Exception("BRIVOLIAPhoneSystem.ini file can't be opened", ex);
    }
    public static ApplicationConfiguration FromPhoneSystem(string applicationName)
    {
        using var fs = OpenWithRetry(Path.Combine(PathUtils.GetAppDataBinPath(), "BRIVOLIAPhoneSystem.ini"));        
        using var reader = new StreamReader(fs);
        var parser = new StreamIniDataParser();
        var phoneSystemConfiguration = parser.ReadData(reader) ?? throw new Exception("Error reading BRIVOLIAPhoneSystem.ini");
        // A missing section yields null from the indexer, which is turned here into an exception;
        // the application's own section on the next line is optional.
        var cfgServerProfile = phoneSystemConfiguration.Sections["CfgServerProfile"] ?? throw new Exception("CfgServerProfile section required");
        var extraConfig = phoneSystemConfiguration.Sections[applicationName];

        var cs = phoneSystemConfiguration.Sections["ConfService"] ?? throw new Exception("ConfService section required");



        // MaxPoolSize starts at 60. DBPort is parsed with int.Parse, so a non-numeric port throws
        // FormatException, while DBHost and the master credentials are taken as they are, even
        // when absent.
        static string buildConnectionString(string applicationName, KeyDataCollection cfgServerProfile, KeyDataCollection? extraConfig, string database)
        {
            var builder = new NpgsqlConnectionStringBuilder()
            {
                ApplicationName = applicationName,
                MaxPoolSize = 60,
                Host = cfgServerProfile["DBHost"],
                Port = int.Parse(cfgServerProfile["DBPort"] ?? throw new Exception("DBPort required")),
                Database = database,
                Username = cfgServerProfile["MasterDBUser"],
                Password = cfgServerProfile["MasterDBPassword"]
            };

            if(extraConfig != null)
            {
                // Each override applies only when its value parses; a missing or malformed key
                // keeps the earlier value, so MaxPoolSize=abc leaves 60.
                if(int.TryParse(extraConfig["MaxPoolSize"], out int maxPoolSize))
                {
                    builder.MaxPoolSize = maxPoolSize;
                }

                if (int.TryParse(extraConfig["MinPoolSize"], out int minPoolSize))
                {
                    builder.MinPoolSize = minPoolSize;
                }

                if (int.TryParse(extraConfig["Timeout"], out int timeout))
                {
                    builder.Timeout = timeout;
                }

                if (int.TryParse(extraConfig["ReadBufferSize"], out int readBufferSize))
                {
                    builder.ReadBufferSize = readBufferSize;
                }

                if (int.TryParse(extraConfig["WriteBufferSize"], out int writeBufferSize))
                {
                    builder.WriteBufferSize = writeBufferSize;
                }

                var sslMode = extraConfig["SslMode"];
                // Enum.TryParse matches SslMode member names case-sensitively, so "Require"
                // applies but "require" is ignored.
                if (sslMode is not null && Enum.TryParse<SslMode>(sslMode, out var sslModeEnum))
                {
                    builder.SslMode = sslModeEnum;
                }

                if (int.TryParse(extraConfig["CommandTimeout"], out int commandTimeout))
                {
                    builder.CommandTimeout = commandTimeout;
                }

                if (int.TryParse(extraConfig["MaxAutoPrepare"], out int maxAutoPrepare))
                {
                    builder.MaxAutoPrepare = maxAutoPrepare;
                }
            }

            // This runs after the section overrides, so for Updater pooling is always off and
            // commands have no time limit, whatever the section says.
            if (applicationName == "Updater")
            {
                builder.Pooling = false;
                builder.CommandTimeout = 0; // infinite
            }

            return builder.ToString();
        }

        // Each ConfService key is required, and ConfPort must be an integer or int.Parse throws.
        var cfg = new ApplicationConfiguration(new ConfigServiceInfo
        {
            ApplicationName = applicationName,
            Host = cs["confNIC"] ?? throw new Exception("confNIC required"),
            Port = int.Parse(cs["ConfPort"] ?? throw new Exception("ConfPort required")),
            User = cs["confUser"] ?? throw new Exception("confUser required"),
            Password = cs["confPass"] ?? throw new Exception("confPass required")
        })
        {
            LogFolder = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Logs"),
            DBConnectionString = buildConnectionString(applicationName, cfgServerProfile, extraConfig, "database_single")
        };

        // Each call replaces Instance, so it holds the configuration from the most recent call.
        Instance = cfg;

        return cfg;
    }
    public static ApplicationConfiguration? Instance { get; private set; }
}
