/*
 * Reads the command line of the installer and of the web configuration tool. Options start with
 * "-", "--" or "/" and are matched ignoring case; those with a value take it from the next
 * argument. The first unknown option or missing value is reported in ParseError.
 */
using System.Globalization;

namespace PostInstall;

public class ParametersParser : IParametersParser
{
    /// <summary>
    /// Each option line is one element, joined with the platform's line break, so the help text
    /// ends without a trailing newline.
    /// </summary>
    public string GetHelp() => string.Join(Environment.NewLine,
        "Options:",
        "  -help                    this text",
        "  -answers <file or URL>   answers file (setup config XML)",
        "  -nologo                  no logo at start",
        "  -appbin <folder>         installation folder",
        "  -appdata <folder>        application data folder",
        "  -mode <SINGLE|MULTI>     installation mode",
        "  -regeneratenginxconfig   only rewrite the web server configuration of the installed phone system",
        "  -renewcertificates       only renew the certificates that expire soon",
        "  -pbxupdate               only hand the web certificate to secure SIP after an update",
        "  -port <number>           port of the web configuration tool",
        "  -webroot <folder>        root folder of the web configuration tool",
        "  -nobrowser               open no browser");

    public CommandLineArguments Parse(string[] args)
    {
        var result = new CommandLineArguments();
        var passedOn = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            // All leading dashes and slashes are stripped, so "--Help", "/help" and "-HELP" all
            // give "help"; an argument made only of such signs gives an empty name and is reported
            // as unknown.
            var name = args[i].TrimStart('-', '/').ToLowerInvariant();
            // This local function shares i with the loop: taking a value moves i past it, so the
            // value is never read as an option itself.
            string Value()
            {
                // At the last argument there is no value, so the field gets null; for example,
                // "-appbin" alone leaves AppBin null.
                if (i + 1 >= args.Length)
                {
                    result.ParseError ??= $"Missing value of {args[i]}";
                    return null;
                }

                return args[++i];
            }

            // i is saved before Value() can move it, so the range added after the switch covers
            // the option and its value; "-mode multi" adds both.
            var start = i;
            switch (name)
            {
                case "help" or "h" or "?":
                    result.Help = true;
                    break;
                case "answers":
                    result.AnswersFilePath = Value();
                    break;
                case "nologo":
                    result.NoLogo = true;
                    break;
                case "appbin":
                    result.AppBin = Value();
                    break;
                case "appdata":
                    result.AppData = Value();
                    break;
                case "mode":
                    // A missing value gives null here, and so Multiinstance stays false; "multi"
                    // in any letter case becomes "MULTI".
                    result.InstallationMode = Value()?.ToUpperInvariant();
                    result.Multiinstance = result.InstallationMode == "MULTI";
                    break;
                case "regeneratenginxconfig":
                    result.RegenerateNginxConfig = true;
                    break;
                case "renewcertificates":
                    result.RenewCertificates = true;
                    break;
                case "pbxupdate":
                    result.PbxUpdate = true;
                    break;
                case "webroot":
                    result.WebWizardRootBasePath = Value();
                    break;
                case "nobrowser":
                    result.NoBrowser = true;
                    // continue skips the AddRange below, so this option is not handed on.
                    continue;
                case "port":
                    var port = Value();
                    // NumberStyles.None accepts digits only, so "+80" and " 80" fail, as do 0 and
                    // 65536; "8080" gives 8080.
                    if (port != null && int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number is > 0 and <= ushort.MaxValue)
                    {
                        result.WebWizardPortNumber = number;
                    }
                    else if (port != null)
                    {
                        // Value() has already reported a missing value, so this error is added
                        // only when a value is present but invalid.
                        result.ParseError ??= $"Invalid port {port}";
                    }

                    // As with -nobrowser, neither the port option nor its value is handed on.
                    continue;
                default:
                    result.ParseError ??= $"Unknown option {args[i]}";
                    break;
            }

            // What the web configuration tool is started with: all but its own port and browser options.
            passedOn.AddRange(args[start..(i + 1)]);
        }

        result.Args = passedOn.ToArray();
        return result;
    }
}
