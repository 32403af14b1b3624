/*
 * Reads an answers file from a URL, standard input or a local path and installs it as the setup
 * configuration. In unattended config installs, CheckBeforeRequest jumps straight to config-file
 * mode; otherwise RequestData takes a location. ProcessResult then loads and deserializes the
 * file, marks the install as config-driven, and returns BackupRestore or UseConfigFile according
 * to the file's InstallationType answer. Any loading or parsing failure becomes a Repeat carrying
 * the exception message.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using PostInstall.DataProviders;

namespace PostInstall;

/// <summary>
/// Required to be last answered question - it is hiding other questions if settings are provided
/// </summary>
internal sealed class SetupConfigPathRequest : RequestBase
{
    private IHttpClientFactory httpClientFactory;
    private ILogger<MenuBuilder> logger;
    private readonly StringProvider stringProvider;

    /// <summary>
    /// Overrides the base flag with its own auto-property, which starts as false.
    /// </summary>
    public SetupConfigPathRequest(IDataProviderFactory dataProviderFactory, IHttpClientFactory httpClientFactory, ILogger<MenuBuilder> logger)
        : base("SetupConfigPath")
    {
        this.httpClientFactory = httpClientFactory;
        this.logger = logger;
        stringProvider = dataProviderFactory.CreateStringProvider(Strings.Get("SETUP_CONFIG_PATH_REQUEST"), Strings.Get("SETUP_CONFIG_PATH_PROMPT"));
    }

    public override bool IsManualInputAllowed { get; set; }

    public override dynamic CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
        // Both flags must be set to skip the prompt; if either is missing, the location is asked
        // for.
        if (!settings.InstallFromConfig || !settings.IsAutoInstallation)
        {
            return StdRequestResults.NotSkipRequest;
        }

        return SetupType.UseConfigFile;
    }

    public override dynamic RequestData(IConsoleWrapper console, SetupSettings settings, string? existingValue)
    {
        // Without an existing answer, this never prompts in auto mode or while manual input is
        // off.
        if (string.IsNullOrWhiteSpace(existingValue) && (!IsManualInputAllowed || settings.IsAutoInstallation))
        {
            return Repeat.UndefinedAnswer(RequestCode);
        }
        return stringProvider.RequestData(existingValue, value =>
        {
            // Blank input typed at the prompt is also treated as an undefined answer rather than a
            // path.
            if (string.IsNullOrWhiteSpace(value))
            {
                return Repeat.UndefinedAnswer(RequestCode);
            }

            return ProcessResult(settings, value);
        }, null);
    }

    private object ProcessResult(SetupSettings settings, string value)
    {
        try
        {
            string? answersFileContent = LoadConfigFileContent(httpClientFactory, value, logger);
            // Empty content, including the empty string returned for a missing local file, ends in
            // FILE_NOT_FOUND below.
            if (answersFileContent is not null && !string.IsNullOrEmpty(answersFileContent))
            {
                var setupConfig = SetupConfig.Deserialize(answersFileContent, false);

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Readed answers file from `{Value}`", value);
                }

                // These are set before the InstallationType lookup because the lookup reads from
                // settings.SetupConfig.
                settings.InstallFromConfig = true;
                settings.SetupConfig = setupConfig;

                var installationType = settings.SetupConfig.Options.FirstOrDefault(o => string.Equals(o.Code, "InstallationType", StringComparison.Ordinal));
                // Only the exact, case-sensitive answer "restore" switches to backup restore. Any
                // other answer, or none, means a normal config install.
                if (installationType is not null && string.Equals(installationType.Answer, "restore", StringComparison.Ordinal))
                {
                    settings.SetupType = SetupType.BackupRestore;
                    return SetupType.BackupRestore;
                }

                return SetupType.UseConfigFile;
            }

            return new Repeat("FILE_NOT_FOUND", null);
        }
        catch (Exception ex)
        {
            // Catches every exception, including a failed download wrapped in AggregateException
            // by Result, file read errors and deserialization errors.
            logger.LogInformation(ex, "Can't deserialize `{Value}`", value);
            return new Repeat("LOAD_SETUP_CONFIG_ERROR", new { error = ex.Message });
        }
    }

    public static string? LoadConfigFileContent(IHttpClientFactory httpClientFactory, string path, ILogger logger)
    {
        string content;
        if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // This is treated like this is an URI of a cloud-hosted configuration file
            logger.LogInformation("Loading answers file from `{Value}`", path);

            using var client = httpClientFactory.CreateClient();
            // Blocks until the download finishes; the client is disposed when the method returns.
            content = client.GetStringAsync(path).Result;
        }
        else if (path == "-")
        {
            // This is treated like this is a marker that we can read the content
            // from the input stream
            logger.LogInformation("Reading answers file from input stream");
            // A path of "-" reads all of standard input to its end and returns it unchanged.
            return Console.In.ReadToEnd();
        }
        else
        {
            // This is treated like this is an absolute path to the file with answers
            if (!File.Exists(path))
            {
                logger.LogInformation("Predifined answers file not found");
                // A missing file yields an empty string rather than null, which ProcessResult
                // treats as not found.
                return string.Empty;
            }

            return File.ReadAllText(path);
        }

        return content;
    }
}
