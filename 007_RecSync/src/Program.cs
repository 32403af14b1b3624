/*
 * Reconciles stored call recordings with the database in one run. Main builds an Autofac container
 * from a service collection, reads the recordings root from a phone-system parameter, then runs a
 * delete pass over database rows and an insert pass over files. Both passes and the mail step read
 * static fields that Main fills first, so they must not run before Main has set the configuration,
 * the recordings factory, the mail service and the folder. The outcome is written to the
 * RECS_SYNC_REQUIRED parameter and mailed to administrators, and the process exits with 0 or 1.
 */
using _BRIVOLIA.Mail;
using _BRIVOLIA.Mail.Autofac;
using _BRIVOLIA.Recordings;
using _BRIVOLIA.Recordings.Autofac;
using _BRIVOLIA.CallHistory;
using Autofac;
using Autofac.Builder;
using Autofac.Extensions.DependencyInjection;
using ExtensionUtils;
using Graph.Access;
using Integration.Google.Autofac;
using LoggerNet;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Extension.Hosting;
using System.Xml.Linq;
using _BRIVOLIA.Filesystem.Autofac;

namespace RecSync
{
    internal class Program
    {
        private static ApplicationConfiguration _appCfg;
        private static string _recsFolder;
        private static IRecordingsFactory recordingsFactory;
        private static IMailSenderService mailSenderService;
        /// <summary>
        /// Matches names such as [Reception]_101-5550100_ followed by a digit stamp and any suffix.
        /// The bracketed part becomes displayName, the text on either side of the hyphen becomes
        /// the two numbers, and the digits become startedAt. Because the groups are greedy,
        /// displayName runs to the last "]_" and fromNum runs to the last hyphen that still has an
        /// underscore and digits after it.
        /// </summary>
        private static readonly Regex _regRecFile = new Regex(@"^\[(?'displayName'.*)\]_(?'fromNum'.+)-(?'toNum'.+)_(?'startedAt'[0-9]+).*$");

        /// <summary>
        /// Returns 0 when both passes succeed and 1 on any exception. Either way the result goes
        /// into RECS_SYNC_REQUIRED (0 or 2) and an email is attempted before finally disconnects
        /// the configuration and closes the log.
        /// </summary>
        static async Task<int> Main(string[] args)
        {
            Console.WriteLine("BRIVOLIA Recordings Synchronization Tool");
            // The container outlives the try block: the catch still mails the failure through it.
            IContainer container = null;
            try
            {
                _appCfg = ApplicationConfiguration.FromPhoneSystem("RecSync");

                var sc = new ServiceCollection();
                sc.AddHttpClient3CX();
                sc.AddGoogleAPISupport();
                sc.AddMemoryCache();

                ContainerBuilder cb = new ContainerBuilder();
                // Populate copies the service-collection registrations into Autofac, so the
                // modules registered afterwards can use the HTTP client and the memory cache.
                cb.Populate(sc);
                // The phone-system root is exposed to the modules as one shared IPhoneSystem
                // instance.
                cb.Register(x => _appCfg.PhoneSystemRoot).As<IPhoneSystem>().SingleInstance();
                cb.RegisterInstance<ApplicationConfiguration>(_appCfg);
                cb.RegisterModule(new GraphAccessModule());
                cb.RegisterModule(new IntegrationGoogleModule());
                cb.RegisterModule(new FilesystemModule());
                cb.RegisterModule(new SollavexRecordingsModule());
                cb.RegisterModule(new SollavexMailModule());
                cb.RegisterNpgsqlDataSource();

                container = cb.Build(ContainerBuildOptions.None);
                {
                    // These services are kept in static fields because the passes and
                    // SendResultToEmail are static and read them directly.
                    recordingsFactory = container.Resolve<IRecordingsFactory>();
                    mailSenderService = container.Resolve<IMailSenderService>();

                    Log.Init(Path.Combine(_appCfg.LogFolder, "RecSync.log"), 16384, "%yyyy%/%MM%/%dd% %HH%:%mm%:%ss%.%fff%|%TID%|%SEV%| ");

                    _recsFolder = _appCfg.PhoneSystemRoot.GetParameterValue("CALLRECORDSROOT");
                    // A missing recordings root stops the run before any database change, so no
                    // rows are deleted against an absent folder.
                    if (!Directory.Exists(_recsFolder))
                    {
                        throw new DirectoryNotFoundException($"Could not find a part of the path '{_recsFolder}'");
                    }

                    // The data source is resolved from the container, which stays alive until
                    // finally disposes it.
                    await Synchronize(container.Resolve<NpgsqlDataSource>());

                    Console.WriteLine("Done");
                    Log.Info("Done");

                    // The parameter is cleared only after both passes finish. Any exception skips
                    // this line, and the catch sets the parameter to 2 instead.
                    _appCfg.PhoneSystemRoot.SetParameter("RECS_SYNC_REQUIRED", "0");

                    // Passing null selects the success template.
                    SendResultToEmail(null);

                    return 0;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                Console.WriteLine(ex.ToString());
                _appCfg?.PhoneSystemRoot.SetParameter("RECS_SYNC_REQUIRED", "2");

                SendResultToEmail(ex);

                return 1;
            }
            finally
            {
                // The ?. covers the case where configuration loading itself threw and _appCfg was
                // never set.
                container?.Dispose();
                _appCfg?.Disconnect();
                Log.Close();
            }
        }

        /// <summary>
        /// Stale rows are deleted before files are scanned, so the delete pass only visits rows
        /// that existed before this run's inserts.
        /// </summary>
        static async Task Synchronize(NpgsqlDataSource dataSource)
        {
            await FixDbRecords(dataSource);
            await FilesToDb();
        }

        static async Task FixDbRecords(NpgsqlDataSource dataSource)
        {
            Console.WriteLine("Fixing of DB records is in progress...");
            var Recordings = await recordingsFactory.CreateRecordings().GetAllRecordings(null, null, null, null, null);
            // One connection is opened for the whole loop and passed to each Delete. It is
            // disposed asynchronously when the loop ends or throws.
            await using (NpgsqlConnection conn = await dataSource.OpenConnectionAsync())
            {
                foreach (RecordingData r in Recordings)
                {
                    // Only rows whose audio no longer exists are deleted, and the checks run one
                    // at a time.
                    if (!await r.Exists(CancellationToken.None))
                    {
                        await r.Delete(conn); 
                    }
                }
            }            
        }

        static async Task FilesToDb()
        {
            Console.WriteLine("Files to DB conversion is in progress...");

            Log.Info("Adjusting of recordings started...");
            // Only direct subfolders of the recordings root are scanned, and only the files
            // directly inside them. Files in the root itself or at deeper levels are never
            // visited.
            foreach (var folderPath in Directory.GetDirectories(_recsFolder))
            {
                Log.Info($"Analyzing files in folder {folderPath}");
                foreach (var f in Directory.GetFiles(folderPath))
                {
                    Log.Info($"Checking recording {f}");
                    var fnData = ParseRecFileName(f);
                    // Files that are not .wav, or whose name does not match the pattern, come back
                    // with a null url and are skipped.
                    if (!string.IsNullOrEmpty(fnData.recordingUrl))
                    {
                        IDbOperationAsync dbOper = NpgsqlDbOperation.Create(_appCfg);
                        var existingId = await dbOper.ExecuteScalarAsync("select id_recording from recordings where recording_url=:rec;", new[] {
                            new NpgsqlParameter<string>("rec", fnData.recordingUrl)
                        });
                        // The url is the lookup key, so a file that already has a row is left
                        // alone and a rerun does not duplicate rows.
                        if (existingId == null)
                        {
                            //create a db record
                            Log.Info($"Creating DB record for {f}");
                            List<RecParticipant> participants = new List<RecParticipant>();
                            EndpointType dnTypeFrom = EndpointType.Unknown;
                            EndpointType dnTypeTo = EndpointType.Unknown;
                            // The side with the longer number is marked Extension, and equal
                            // lengths leave both sides Unknown. For example, from 101 to 5550100
                            // marks the to side and gives call_type 2.
                            if (fnData.fromNum.Length > fnData.toNum.Length)
                            {
                                dnTypeFrom = EndpointType.Extension;
                            }
                            else if (fnData.fromNum.Length < fnData.toNum.Length)
                            {
                                dnTypeTo = EndpointType.Extension;
                            }

                            // Start and end time both take the parsed start, and
                            // cl_participants_id is fixed at -1.
                            var parameters = new NpgsqlParameter[] {
                                new NpgsqlParameter<int>("cl_participants_id", -1),
                                new NpgsqlParameter<string>("recording_url", fnData.recordingUrl),
                                new NpgsqlParameter<DateTimeOffset>("start_time", fnData.startedAt),
                                new NpgsqlParameter<DateTimeOffset>("end_time", fnData.startedAt),
                                new NpgsqlParameter<int>("call_type", dnTypeFrom == EndpointType.Extension ? 1 : dnTypeTo == EndpointType.Extension ? 2 : 0)
                            };
                            // Parameter names double as column names, so the column list and the
                            // :placeholders are built from the same array and stay in step.
                            var parameterNames = parameters.Select(x => x.ParameterName).ToArray();

                            participants.Add(new RecParticipant()
                            {
                                DisplayName = fnData.displayName,
                                IsFrom = true,
                                CallerNumber = fnData.fromNum,
                                Dn = fnData.fromNum,
                                DnType = dnTypeFrom,
                            });
                            // The called party gets an empty display name because the file name
                            // carries only one name.
                            participants.Add(new RecParticipant()
                            {
                                DisplayName = "",
                                IsFrom = false,
                                CallerNumber = fnData.toNum,
                                Dn = fnData.toNum,
                                DnType = dnTypeTo,
                            });

                            string query = $@"insert into recordings ({string.Join(",", parameterNames)}) values ({string.Join(",", parameterNames.Select(z => ":" + z))}) RETURNING id_recording;";

                            // RETURNING id_recording makes the scalar result the new row's key,
                            // which is unboxed as int and used for the participant rows.
                            var id = await dbOper.ExecuteScalarAsync(query, parameters);
                            int recId = (int)id;

                            foreach (var p in participants)
                            {
                                var parameters2 = new List<NpgsqlParameter>(6)
                                {
                                    new NpgsqlParameter<int>("fkid_recordings", recId),
                                    new NpgsqlParameter<int>("dn_type", (int)p.DnType),
                                    new NpgsqlParameter<string>("dn", p.Dn),
                                    new NpgsqlParameter<string>("caller_number", p.CallerNumber),
                                    new NpgsqlParameter<string>("display_name", p.DisplayName),
                                    new NpgsqlParameter<bool>("is_from", p.IsFrom)
                                };
                                // did_number is added to both the column list and the values only
                                // when DidNumber is set.
                                if (p.DidNumber != null)
                                {
                                    parameters2.Add(new NpgsqlParameter<string>("did_number", p.DidNumber));
                                }

                                var parameters2Names = parameters2.Select(x => x.ParameterName).ToArray();
                                string query2 = $@"insert into recording_participant ({string.Join(",", parameters2Names)}) values ({string.Join(",", parameters2Names.Select(z => ":" + z))});";

                                // ExecuteScalarAsync only runs the insert here, and its result is
                                // ignored.
                                await dbOper.ExecuteScalarAsync(query2, parameters2.ToArray());
                            }
                        }
                    }
                }
            }
        }

        static (string recordingUrl, string displayName, string fromNum, string toNum, DateTimeOffset startedAt) ParseRecFileName(string fullName)
        {
            string fn = Path.GetFileName(fullName);
            // The extension check ignores case, so .WAV files are parsed too.
            if (string.Equals(Path.GetExtension(fn), ".wav", StringComparison.OrdinalIgnoreCase))
            {
                string foldername = Path.GetFileName(Path.GetDirectoryName(fullName));
                Match m = _regRecFile.Match(fn);
                if (m.Success)
                {
                    // Captured values are trimmed, so spaces inside the brackets or around the
                    // numbers are dropped.
                    string displayName = m.Groups["displayName"].Value.Trim();
                    string fromNum = m.Groups["fromNum"].Value.Trim();
                    string toNum = m.Groups["toNum"].Value.Trim();
                    // The 14-digit stamp is read as UTC. If it fails to parse, for example because
                    // it has a different number of digits, the current time is used so the file
                    // still gets a row.
                    if (!DateTimeOffset.TryParseExact(m.Groups["startedAt"].Value.Trim(), "yyyyMMddHHmmss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset startedAt))
                    {
                        startedAt = DateTimeOffset.Now;
                    }

                    // For the earlier example stored in folder 101, the url is 101/ followed by
                    // the file name, with display name Reception and numbers 101 and 5550100.
                    return (foldername + "/" + fn, displayName, fromNum, toNum, startedAt);
                }
            }
            // A null url is what tells the caller to skip the file.
            return (null, null, null, null, DateTimeOffset.Now);
        }

        static XDocument GetTemplate(string name)
        {
            var strTmplate = MailTemplateFuncs.GetMailTemplate(_appCfg.PhoneSystemRoot, name);
            // The template text comes from the phone system and is parsed into an XDocument for
            // the mail service.
            return GenericUtilsNet.SafeXDocument.Parse(strTmplate);
        }

        /// <summary>
        /// A null exception means success. Any error while sending is logged and swallowed, so mail
        /// problems never change the exit code or the sync parameter.
        /// </summary>
        public static void SendResultToEmail(Exception exception)
        {
            try
            {
                var to = MailTemplateFuncs.GetAdminEmails(_appCfg.PhoneSystemRoot);
                var sipDomain = _appCfg.PhoneSystemRoot.GetParameterValue("SIPDOMAIN");
                // Without admin addresses, nothing is sent.
                if (string.IsNullOrEmpty(to))
                {
                    Log.Info("Email about RecSync result will not be sent, admin email is not set");
                    return;
                }

                Log.Info("Sending email about RecSync result");

                XDocument tmpl;
                List<Attachment> attachments = null;
                if (exception != null)
                {
                    tmpl = GetTemplate("RECSYNC_FAILED");

                    // This is the file Log.Init opened in Main, and it is attached before
                    // Log.Close runs in finally.
                    string fileName = Path.Combine(_appCfg.LogFolder,"RecSync.log");
                    Log.Info("log {0} is added as attachemt", fileName);
                    Attachment att = new Attachment(fileName, null);
                    attachments = new List<Attachment>() { att };
                }
                else
                {
                    tmpl = GetTemplate("RECSYNC_SUCCESS");
                }
                
                // The callback fills template placeholders. %%EXCEPTIONS%% gets the exception
                // text, or an empty string on success, and %%SIPDOMAIN%% gets the SIPDOMAIN
                // parameter. Any other placeholder becomes empty. Wait blocks until the send
                // completes, so the process does not exit first.
                mailSenderService.SendMailAsync(tmpl, x =>
                {
                    if (x == "%%EXCEPTIONS%%")
                    {
                        return exception?.ToString() ?? "";
                    }
                    else if (x == "%%SIPDOMAIN%%")
                    {
                        return sipDomain;
                    }
                    else
                    {
                        return "";
                    }
                }, to, attachments).Wait();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}
