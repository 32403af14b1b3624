/*
 * Parses the command-line switches, then either prints help or builds the service container and
 * runs App once. App gets the parsed file name, password, option list and mail flag. Services
 * registered with Microsoft dependency injection are copied into an Autofac container, which then
 * adds the phone system, Npgsql data access, filesystem, mail and integration modules. Failures
 * inside the backup run are logged as critical and give exit code 1, and exceptions escaping the
 * setup print to the console and give exit code 1.
 */
using System.Runtime.InteropServices;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using _BRIVOLIA.Extension.Hosting;
using ExtensionUtils;
using Microsoft.Extensions.DependencyInjection;
using Mono.Options;
using Microsoft.Extensions.Logging;
using Graph.Access;
using _BRIVOLIA.Filesystem.Autofac;
using Integration.Google.Autofac;
using _BRIVOLIA.Mail.Autofac;
using Microsoft.Extensions.Logging.Console;

namespace BackupCmd
{
    internal class Program
    {
        /// <summary>
        /// Example paths are put into the help text, with the Unix pair on Linux and the Windows
        /// pair elsewhere; the doubled quotes make the help show each path in quotes.
        /// </summary>
        const string _example1Win = @"""C:\ProgramData\BRIVOLIA\text.log""";
        const string _example1Unx = @"""/var/lib/3cxpbx/text.log""";

        const string _example2Win = @"""C:\ProgramData\BRIVOLIA\Instance1\Data\Backups\backup.zip""";
        const string _example2Unx = @"""/var/lib/3cxpbx/Instance1/Data/Backups/backup.zip""";

        static async Task<int> Main(string[] args)
        {
            string logFilename = null;
            string backupFilename = string.Empty;
			bool show_help = false;
            // Defaults to "ALL", so leaving out --options backs up every part.
            var options = "ALL";
            string password = null;
            bool noemail = false;

            // Switches declared with "=" take a value; noemail and help take none, and their
            // handler gets a non-null value when the switch is present.
            var p = new OptionSet() {
                { "l|log=", "Path including log file name enclosed in quotes" +
                        $" example: {_example1Win} or {_example1Unx}", value => logFilename = value },
                { "f|file=", "Zip filename to backup", b => backupFilename = b},
                { "o|options=", "Backup options (what to include in the backup)" +
                    "\r\nALL - include all" +
                        "\r\nAny combination of following strings (comma-separated):" +
                        "\r\nCH - include CallHistory" +
                        "\r\nLIC - include license" +
                        "\r\nFQDN - include FQDN" +
                        "\r\nPROMPTS - include Prompts" +
                        "\r\nFW - include Firmware" +
                        "\r\nREC - include Recordings" +
                        "\r\nVM - include VoiceMails", o => options = o },
                { "pwd=", "Optional. Encrypt backup using provided password. Provide your password in quotas.", pwd => password = pwd},
                { "noemail", "Do not send emails after backup is finished.", ne => noemail = ne != null},
				{ "h|help",  "Show this help",  v => show_help = v != null}
            };

            try
            {
                // A parse error prints its message and falls through to the help text instead of
                // ending the program.
                p.Parse(args);
            }
            catch (OptionException e)
            {
                Console.WriteLine(e.Message);
                show_help = true;
            }

            try
            {
                // A missing --file also shows help, so no backup starts without a target name.
                if (show_help || string.IsNullOrEmpty(backupFilename))
                {
                    ShowHelp();
                }
                else
                {
                    var services = new ServiceCollection();
                    services.AddHttpClient3CX();
                    services.AddMemoryCache();
                    services.AddGoogleAPISupport();
                    // Only one log provider is chosen: the file logger when --log is given, the
                    // console otherwise.
                    services.AddLogging(logging => 
                    {
						if (!string.IsNullOrEmpty(logFilename))
                        {
							logging.AddProvider(new SimpleLoggerNetLoggerProvider(logFilename, true));
                        }
                        else
                        {
							logging.AddConsole();
						}
                    });

                    // Populate copies the collection's registrations into Autofac, so everything
                    // resolves from one container.
                    var builder = new ContainerBuilder();
                    builder.Populate(services);

                    builder.RegisterInstance(ApplicationConfiguration.FromPhoneSystem("BackupCmd"));

                    builder.AddPhoneSystem();
					// Registered as a single instance, so every consumer in this container shares
					// one database operation object.
					builder.RegisterType<NpgsqlDbOperation>().As<IDbOperationAsync>().SingleInstance();
					builder.RegisterNpgsqlDataSource();
					builder.RegisterModule<GraphAccessModule>();
					builder.RegisterModule<FilesystemModule>();
                    builder.RegisterModule<SollavexMailModule>();

                    builder.RegisterModule<IntegrationGoogleModule>();

                    builder.RegisterType<App>();
					// Disposing the container after the run also disposes the services it created.
					using (var container = builder.Build())
					{
						try
						{
							// Splitting on commas drops empty entries, so "LIC,,FQDN" becomes
							// ["LIC","FQDN"] and the default gives ["ALL"].
							await container.Resolve<App>().Run(
                                backupFilename,
                                password,
                                options.Split(',', StringSplitOptions.RemoveEmptyEntries),
                                noemail);
						}
						catch (Exception ex)
						{
							// The logger comes from the same container, so the failure goes to the
							// same file or console as the rest of the run.
							container.Resolve<ILogger<Program>>().LogCritical("Backup failed: {Message}", ex.ToString());
							return 1;
						}

						return 0;
					}
				}

                return 0;
            }
            catch (Exception ex)
            {
				Console.WriteLine(ex.ToString());
				return 1;
            }
        }

		/// <summary>
		/// Prints fixed help text instead of the OptionSet descriptions; the template's {0} and {1}
		/// take the log and backup-file examples for the current OS.
		/// </summary>
		private static void ShowHelp()
		{
			var template = new System.Text.StringBuilder()
			.AppendLine("  --log=VALUE      Path including log file name enclosed in quotes,")
			.AppendLine("                   example: --log={0}")
			.AppendLine("  --file=VALUE     Backup file name to create in Default Backup Location specified in Management Console.")
			.AppendLine("                   Or path including zip backup file name enclosed in quotes,")
			.AppendLine("                   example: --file={1}")
			.AppendLine("  --options=VALUE  What options you wish to include in the backup. The Value ALL includes everything.")
			.AppendLine("                   To select certain options in the backup use the below strings comma separated,")
			.AppendLine("                   example: --options=LIC,FQDN which will take a backup with License and FQDN only.")
			.AppendLine("                      CH - includes CallHistory")
			.AppendLine("                      LIC - includes your license information")
			.AppendLine("                      FQDN - includes FQDN")
			.AppendLine("                      PROMPTS - includes Prompts")
			.AppendLine("                      FW - includes Firmware")
			.AppendLine("                      REC - includes Recordings")
			.AppendLine("                      VM - includes VoiceMails")
			.AppendLine("                      MIN - minimal backup (backup only PhoneSystem configuration")
			.AppendLine("  --pwd=VALUE      Specify the --pwd parameter to set a password to encrypt the backup.")
			.AppendLine("                   Password must be enclosed in quotes. Example: --pwd=\"this is my pass\"")
			.AppendLine("                   Password must contain alpha numeric characters - no special characters allowed.")
			.AppendLine("  --noemail        Optional. Do not send email after backup is finished. If not specified email will be sent.")
			.AppendLine("  --help           Show this help")
			.ToString();														
			Console.WriteLine("BRIVOLIA Backup command line tool.");

			// Linux gets the Unix example paths, and every other OS gets the Windows ones.
			if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
			{
                Console.WriteLine(string.Format(template, _example1Unx, _example2Unx));
			}
			else
			{
				Console.WriteLine(string.Format(template, _example1Win, _example2Win));
			}
		}

    }      
}
