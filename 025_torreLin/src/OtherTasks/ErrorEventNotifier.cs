/*
 * Watches the phone system's event log table and acts on each new row: emails administrators or
 * queue managers, runs the emergency routine, and batches selected events for a remote monitoring
 * service. StartAsync loads the enabled error codes and the persisted high-water id, then starts
 * two loops. LogProcessor wakes whenever _newLogEvent is set and has ProcessNewEvents read every
 * row above the mark, in id order. SendingTask drains the shared _toSend batch on a timer, or at
 * once when a row with entry type 1 is queued. The mark is saved as a phone system parameter after
 * each batch, so a restart resumes where the last batch ended.
 */
using _BRIVOLIA.Mail;
using _torreLin.ObjectModelManager;
using _torreLin.RED;
using ExtensionUtils;
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAgent;
using QuareZa;

using System.Net.Http.Headers;

using Newtonsoft.Json;

namespace _torreLin.OtherTasks
{
	internal class ErrorEventNotifier : IHostedService
	{
		private IPhoneSystem _phoneSystem;
		private IMailSenderService _mailSender;
		private ILicenseService _licenseService;
		private ILogger<ErrorEventNotifier> _logger;
		private IObjectModelManager _objectModelManager;
		private IHttpClientFactory _httpClientFactory;
		private BlacklistNotifier _blacklistNotifier;
		private IDbOperationAsync _db;

		/// <summary>
		/// Rows with this event id are routed to the blocked-countries mail instead of the generic
		/// template switch in SendPbxErrorCodeEmail.
		/// </summary>
		private const ushort CallToBlockCountryCode = 12296;

		private const int LongWaitEv = 104;
		private const int FailCallBackEv = 103;
		private const int MadeCallBackEv = 102;
		private const int QueueLostCallEv = 105;

		private const string QUEUEERRCODES = "QUEUE_ERRORCODES";

		/// <summary>
		/// Set by StartAsync, by the EVENTLOGUPDATED parameter change and by StopAsync; an
		/// auto-reset event releases one wait per Set, so several Sets before a wait collapse into
		/// one batch.
		/// </summary>
		private readonly AsyncAutoResetEvent _newLogEvent = new AsyncAutoResetEvent(false);
		/// <summary>
		/// Set when an alert with entry type 1 is queued, so SendingTask posts the batch without
		/// waiting for its delay.
		/// </summary>
		private readonly AsyncAutoResetEvent _sendNowEvent = new AsyncAutoResetEvent(false);

		/// <summary>
		/// Volatile because StopAsync clears it on another thread while LogProcessor checks it
		/// after each wake.
		/// </summary>
		private volatile bool _working = true;
		/// <summary>
		/// Highest ideventlog handled so far; rows above it are read next, and it is only ever
		/// raised, never lowered, while running.
		/// </summary>
		private int _lastProcessedId = 0;
		/// <summary>
		/// Event ids parsed from PBXERRORCODES that enable administrator mail; rebuilt by
		/// LoadErrorCodes.
		/// </summary>
		private readonly HashSet<int> _pbxErrorCodes = new HashSet<int>();

		/// <summary>
		/// Only events whose id is in this set are queued for the monitoring service, and only when
		/// forwarding is enabled.
		/// </summary>
		private readonly int[] _idsForPagerduty = new int[]
		{
			4100,
			4102,
			8193,
			10010,
			10012,
			12293,
			12296,
			12297,
			30018,
			30030,
			30031,
			30032,
			30033,
			30034,
			30038,
			30039,
			30040,
			30051,
			30053,
			50011,
			50020,
			50021,
			50022,
			50023,
			50029
		};

		/// <summary>
		/// The single outgoing batch, shared by ProcessNewEvents, LogProcessor and SendToPagerduty;
		/// every access locks on this object.
		/// </summary>
		private readonly AlertEventHeader _toSend = new AlertEventHeader();
		private Task? _tskLogProcessor;
		private Task? _sendingtoPagerDuty;
		private readonly CancellationToken _applicationStopping;

		private const int MaxParticipantsInChat = 200;

		public ErrorEventNotifier(IPhoneSystem phoneSystem, IMailSenderService mailSenderService,
			ILicenseService licenseService, ILogger<ErrorEventNotifier> logger, IHostApplicationLifetime applicationLifetime,
			IObjectModelManager objectModelManager, IHttpClientFactory httpClientFactory, BlacklistNotifier blacklistNotifier,
			IDbOperationAsync db)
		{
			_phoneSystem = phoneSystem;
			_mailSender = mailSenderService;
			_licenseService = licenseService;
			_logger = logger;
			_objectModelManager = objectModelManager;
			_httpClientFactory = httpClientFactory;
			_blacklistNotifier = blacklistNotifier;
			_db = db;

			_applicationStopping = applicationLifetime.ApplicationStopping;
		}

		/// <summary>
		/// Returns 0 for an empty table, because max() over no rows yields null or DBNull.
		/// </summary>
		private async Task<int> GetCurrentMaxId()
		{
			var n = await _db.ExecuteScalarAsync("select max(ideventlog) from eventlog", null).ConfigureAwait(false);
			if (n == null || n == DBNull.Value)
				return 0;
			return (int)n;
		}

		private int GetLastProcessedId()
		{
			// A missing or unparsable value gives 0, so every row with a positive id is processed
			// again.
			if (!int.TryParse(_phoneSystem.GetParameterValue("LAST_PROCESSED_LOGEVENT_ID"), out var lastid))
				return 0;
			return lastid;
		}

		private void SetLastProcessedId(int id)
		{
			_phoneSystem.SetParameter("LAST_PROCESSED_LOGEVENT_ID", id.ToString());
		}

		private bool IsPagerdutyEnabled
		{
			// Forwarding follows the phone system's hosted check; ProcessNewEvents reads it once
			// per batch, so a change applies from the next batch.
			get { return _phoneSystem.IsHosted3CX(); }
		}

		private async Task LogProcessor()
		{
			_logger.LogInformation("LogEvent processor started");

			// Locked because SendToPagerduty serializes the whole header, FQDN included, under the
			// same lock.
			lock (_toSend)
			{
				_toSend.FQDN = _phoneSystem.GetParameterValue("SIPDOMAIN");
			}

			while (_working)
			{
				// Blocks until a Set; StopAsync sets the event after clearing _working, so this
				// wait cannot hang shutdown.
				await _newLogEvent.WaitAsync();

				if (!_working)
					break;

				try
				{
					var lastId = _lastProcessedId;
					var maxId = await GetCurrentMaxId();

					// The max-id query is cheap compared with the join, so the full read runs only
					// when rows exist above the mark.
					if (lastId < maxId)
						await ProcessNewEvents();
				}
				catch (Exception exc)
				{
					Log.Exception(exc);
				}
			}

			_logger.LogInformation("LogEvent processor finished");
		}

		private async Task ProcessNewEvents()
		{
			var pdEnabled = IsPagerdutyEnabled;

			if (!pdEnabled)
			{
				// With forwarding off, pending alerts are dropped so a later enable does not send
				// stale ones.
				lock (_toSend)
				{
					if (_toSend.ALERTS.Count != 0)
						_toSend.ALERTS.Clear();
				}
			}

			try
			{
				// Rows arrive ordered by ideventlog, so the mark rises steadily; each row has its
				// own try, so a row that throws is logged and skipped, and a later good row moves
				// the mark past it.
				await _db.ExecuteReaderAsync(
					"select * from eventlog join eventmessage on eventlog.eventid=eventmessage.eventid where ideventlog > @lastId order by ideventlog",
					new[] { new NpgsqlParameter("lastId", _lastProcessedId) },
					async x =>
					{
						try
						{
							var timeGenerated = (DateTime)x["timegenerated"];
							var entryType = (int)x["entrytype"];
							var eventId = (int)x["eventid"];
							// Drops the "Instance1" text from the source name before it goes into
							// mails.
							var source = x["source"]?.ToString()?.Replace("Instance1", "").Trim() ?? "";
							var evtText = x["message"].ToString() ?? "";
							var prms = (string[])x["params"];
							var ideventlog = (int)x["ideventlog"];
							var groupDn = x["group_dn"]?.ToString();
							Group? grp = null;
							if (groupDn != null)
								grp = _phoneSystem.GetDNByNumber(groupDn) as Group;

							// Every row is offered to the blacklist notifier while the phone
							// system reports the security program as enabled, whatever the event
							// id.
							if (_phoneSystem.GetSecDefenseProgramEnabled())
							{
								_blacklistNotifier.PostForBlacklist(eventId, prms);
							}

							// 4099 is left out here because it has its own emergency path below;
							// because this is an if/else, an id listed in PBXERRORCODES never
							// reaches the queue branch.
							if (eventId != 4099 && HasErrorCode(eventId))
							{
								// A 4102 row with entry type 4 sends no administrator mail.
								if (!(eventId == 4102 && entryType == 4))
								{
									await SendPbxErrorCodeEmail(eventId, timeGenerated, source, grp, prms);
								}
							}
							else if (_licenseService.IsFunctionalityEnabled(Functionality.QueueManagement))
							{
								// Queue ids each map to one mail routine; each routine then checks
								// the queue's own filter before sending.
								if (eventId == QueueLostCallEv)
									await EmailQueueLostCall(eventId, grp, prms);
								else if (eventId == LongWaitEv)
									await EmailQueueOnSLA(eventId, grp, prms);
								else if (eventId == FailCallBackEv || eventId == MadeCallBackEv)
									await SendEmailFromQueueEvent(eventId, grp, prms);
							}

							if (eventId == 4099)
							{
								await ProcessEmergencyEvent(ideventlog, source, grp, prms);
							}

							// A 4100 row whose second parameter does not start with
							// "unregistered", or a 4102 row whose fourth does not start with
							// "Down", is not forwarded; other listed ids go through.
							var isConfigured = (eventId == 4100 && prms.Length > 1 && !prms[1].StartsWith("unregistered", StringComparison.Ordinal))
								|| (eventId == 4102 && prms.Length > 3 && !prms[3].StartsWith("Down", StringComparison.Ordinal));

							if (!isConfigured && pdEnabled && _idsForPagerduty.Contains(eventId))
							{
								var al = new AlertEvent
								{
									ALERTID = eventId,
									UNIQUEID = ideventlog,
									ALERTTYPE = entryType,
									MESSAGE = evtText,
									TIME = timeGenerated.ToUniversalTime(),
									PARAMS = prms
								};
								lock (_toSend)
								{
									// List.Contains uses AlertEvent's equality, so an alert equal
									// to one already pending is not added twice and does not wake
									// the sender again.
									if (!_toSend.ALERTS.Contains(al))
									{
										_toSend.ALERTS.Add(al);
										if (entryType == 1)
											_sendNowEvent.Set();
									}
								}
							}
							// Updated per row inside the callback, so rows handled before a later
							// failure still count as processed.
							if (ideventlog > _lastProcessedId)
								_lastProcessedId = ideventlog;

							_logger.LogInformation("Id of last processed eventlog is {Id}", _lastProcessedId);

						}
						catch (Exception exc)
						{
							Log.Exception(exc);
						}
					}).ConfigureAwait(false);
			}
			catch (Exception exc)
			{
				Log.Exception(exc);
			}
			finally
			{
				// Persisted in finally, so progress made before a reader failure survives a
				// restart.
				SetLastProcessedId(_lastProcessedId);
			}
		}

		/// <summary>
		/// Runs until shutdown; each cycle sends whatever is queued, after the delay or an early
		/// wake.
		/// </summary>
		private async Task SendingTask()
		{
			_logger.LogInformation("Sending to Pagerduty task is started");
			while (!_applicationStopping.IsCancellationRequested)
			{
				// Read every cycle so a changed value applies on the next wait; missing or
				// unparsable means 300000 ms, five minutes.
				if (!int.TryParse(_phoneSystem.GetParameterValue("PAGERDUTY_DELAY_MS"), out var delay))
					delay = 300000;

				using (var cts = CancellationTokenSource.CreateLinkedTokenSource(_applicationStopping))
				{
					try
					{
						// The wait is started before CancelAfter, and the linked source also
						// reacts to shutdown; a timeout ends the wait through the empty catch,
						// counting as a normal wake.
						var t = _sendNowEvent.WaitAsync(cts.Token);
						cts.CancelAfter(delay);
						await t;
					}
					catch { }
					// Shutdown also ends the wait by cancellation, so this check keeps a final
					// send from running after stop begins.
					if (_applicationStopping.IsCancellationRequested)
						break;

					await SendToPagerduty();
				}
			}
		}

		/// <summary>
		/// Copies and clears the batch under the lock, then posts it outside the lock; alerts are
		/// not put back if the post fails, and an empty batch returns before any request is made.
		/// </summary>
		private async Task SendToPagerduty()
		{
			List<AlertEvent>? lst = null;

			try
			{
				using (var hc = _httpClientFactory.CreateClient())
				{
					// The bearer token is the Base64 of the facility id's UTF-8 bytes, built fresh
					// for each send.
					var encodedBytes = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(_licenseService.FacilityId));
					var authHeader = "Bearer " + encodedBytes;

					hc.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", authHeader);
					hc.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
					hc.DefaultRequestHeaders.Add("User-Agent", "TCXMON");

					string s = "";

					lock (_toSend)
					{
						lst = new List<AlertEvent>(_toSend.ALERTS);
						if (lst.Count == 0)
							return;
						// The whole header is serialized, not just the copied list, so the FQDN
						// set in LogProcessor travels with the alerts.
						s = JsonConvert.SerializeObject(_toSend);
						_toSend.ALERTS.Clear();
					}

					_logger.LogInformation("Sending {Count} events to Pagerduty", lst.Count);

					using (var request = new StringContent(s, Encoding.UTF8))
					{
						request.Headers.ContentType = new MediaTypeHeaderValue("application/json");
						// The status code is only written to the debug log; cancellation from
						// shutdown lands in the empty TaskCanceledException catch.
						using (var response = await hc.PostAsync("https://monitoring.example/api/v1/alerts", request, _applicationStopping))
						{
							var reason = await response.Content.ReadAsStringAsync(_applicationStopping);

							Log.Debug($"Status: {(int)response.StatusCode}, Reason: {reason}");
						}
					}
				}
			}
			catch (TaskCanceledException)
			{
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

		/// <summary>
		/// Needs prms[0] to prms[2] (number dialled, caller number, caller name); prms[3] is
		/// optional. It runs three steps in order, mail, announcement call, chat, each failing on
		/// its own, and the chat reuses the mail body that PrepareMessage returns through ref.
		/// </summary>
		private async Task ProcessEmergencyEvent(int id, string source, Group? grp, string[] prms)
		{
			_logger.LogInformation("ProcessEmergencyEvent({Id}, {Source}, ..", id, source);

			var tplParams = new Dictionary<string, string>()
			{
				["%%GROUPNAME%%"] = grp?.GetDisplayName() ?? "System wide",
				["%%SOURCE%%"] = source,
				["%%SIPDOMAIN%%"] = _phoneSystem.GetParameterValue("SIPDOMAIN") ?? "",
				["%%EMERGENCYNUMBER%%"] = prms[0],
				["%%CALLFROM%%"] = prms[1],
				["%%CALLERNAME%%"] = prms[2]
			};

			var em = prms.Length > 3 ? prms[3] : "";

			// A rule name such as "EM_No_Main" is shown as "Main"; names without that prefix stay
			// as they are.
			if (em.StartsWith("EM_No_", StringComparison.Ordinal))
			{
				em = em.Substring("EM_No_".Length, em.Length - "EM_No_".Length);
			}

			tplParams["%%EMERGENCYRULENAME%%"] = em;

			string? body = null;

			string? admintEmail = "";
			// Administrators are included only when 4099 is listed in PBXERRORCODES; external
			// addresses are added either way.
			if (HasErrorCode(4099)) // enabled
				admintEmail = AdminEmail;
			var set_email = _phoneSystem.GetParameterValue("EMERGENCY_EXTERNAL_EMAILS");

			// Trimming commas removes the separator left by an empty side, so an empty admin list
			// plus one external list gives just the external list; with both empty the result is
			// "" and no mail is sent.
			admintEmail = (admintEmail + "," + set_email).Trim(',');

			var xd = GetTemplate("EMERGENCYCALL");
			try
			{
				// PrepareMessage runs even with no recipients, so body is filled for the chat
				// step; if it throws, body stays null and no chat is sent.
				var msg = MailTemplateSender.PrepareMessage(xd, s => tplParams.TryGetValue(s, out var x) ? x : "", admintEmail, out body);
				if (admintEmail != "")
					await _mailSender.SendMailAsync(msg);
			}
			catch (Exception exc)
			{
				Log.Exception(exc);
			}

			//make call
			try
			{
				var call_to = _phoneSystem.GetParameterValue("EMERGENCY_CALL_TO");
				var play_prompt = _phoneSystem.GetParameterValue("EMERGENCY_PLAY_PROMPT");

				// Both an extension and a prompt file are required; otherwise the call step is
				// skipped silently.
				if (!string.IsNullOrEmpty(call_to) && !string.IsNullOrEmpty(play_prompt))
				{
					_phoneSystem.ServiceCall("PlayFile", new System.Collections.Generic.Dictionary<string, string>() {
					{ "extension", call_to },
					{ "filename", play_prompt }
				});
				}
			}
			catch (Exception exc)
			{
				Log.Exception(exc);
			}

			if (body != null)
			{
				var settingsValue = _phoneSystem.GetParameterValue("EMERGENCY_CHAT_RECIPIENTS");
				// EMERGENCY_CHAT_RECIPIENTS chooses the audience: empty or "0" turns chat off, "1"
				// to "3" select a rule below, and any other value sends nothing.
				if (string.IsNullOrEmpty(settingsValue) || settingsValue == "0")
				{
					_logger.LogInformation("Chat is turned off for emergency");
					return;
				}
				// The caller's number decides the groups used by modes 1 and 2; favorite groups
				// are always skipped.
				var dn_number = prms[1];
				HashSet<string>? participants = null;
				if (settingsValue == "1") // user with the managers role in the group the dialer is in 
				{
					using var dn = _phoneSystem.GetDNByNumber(dn_number);
					if (dn != null)
					{
						participants = dn.Groups
							.Where(x => !x.IsFavorite())
							.SelectMany(x => x.GroupMembers)
							.Where(x => x.RoleTag.Contains("managers"))
							.Select(x => x.DN.Number)
							.ToHashSet();
					}
				}
				else if (settingsValue == "2") // all extensions in the same groups as the dialer
				{
					using var dn = _phoneSystem.GetDNByNumber(dn_number);
					if (dn != null)
					{
						participants = dn.Groups
							.Where(x => !x.IsFavorite())
							.SelectMany(x => x.GroupMembers)
							.Where(x => x.DN is Extension && !x.DN.IsHotdesking())
							.Select(x => x.DN.Number)
							.ToHashSet();
					}
				}
				else if (settingsValue == "3") // all users with the managers role in any group
				{
					// Mode 3 ignores the caller and takes every extension holding a managers role
					// in any non-favorite group.
					using var exts = _phoneSystem.GetExtensions().GetDisposer();
					{
						participants = exts.Where(x => x.GroupMembership
							.Where(c => !c.Group.IsFavorite())
							.Any(y => y.RoleTag.Contains("managers"))).Select(ext => ext.Number).ToHashSet();
					}
				}
				else
				{
					return;
				}
				if (participants?.Count > 0)
				{
					// Sorting gives a stable recipient order, so the chunks below are repeatable.
					var participantsArray = participants.OrderBy(x => x).ToArray();
					_logger.LogInformation("Chat will be sent to {Count} participants", participantsArray.Length);
					if (participantsArray.Length > MaxParticipantsInChat)
					{
						_logger.LogInformation("Too much users, sending several chats");
					}
					// Ceiling division: 450 participants give 450/200 = 2 plus 1 for the remainder
					// of 50, so three chats of 200, 200 and 50.
					var count = (participantsArray.Length / MaxParticipantsInChat) + (participantsArray.Length % MaxParticipantsInChat > 0 ? 1 : 0);
					for (var i = 0; i < count; i++)
					{
						// Each chunk becomes its own S_SENDCHAT record under a fresh GUID;
						// recipients are joined with colons and update() commits the record.
						using var s = _phoneSystem.CreateStatistics("S_SENDCHAT", Guid.NewGuid().ToString());
						s["message"] = body.Trim();
						s["sender_number"] = "BRIVOLIA";
						s["sender_name"] = "EMERGENCY";
						s["recipients"] = string.Join(":",
							participantsArray.Skip(i * MaxParticipantsInChat).Take(Math.Min(participantsArray.Length - (i * MaxParticipantsInChat), MaxParticipantsInChat)));
						s.update();
					}
				}
			}
		}

		private string AdminEmail
		{
			get
			{
				// Read on every access, so edits to the administrator addresses apply to the next
				// mail.
				return MailTemplateFuncs.GetAdminEmails(_phoneSystem);
			}
		}

		private XDocument GetTemplate(string name)
		{
			// Loads the system-level template by name; the DN overload below takes the template
			// for that DN, used for queue managers.
			return SafeXDocument.Parse(MailTemplateFuncs.GetMailTemplate(_phoneSystem, name) ?? "");
		}

		private static XDocument GetTemplate(DN dn, string name)
		{
			return SafeXDocument.Parse(MailTemplateFuncs.GetMailTemplate(dn, name) ?? "");
		}

		/// <summary>
		/// Uses prms[0] to prms[2] as called number, caller and matched prefix; returns before
		/// building the mail when no administrator address is set.
		/// </summary>
		private async Task SendBlockedCountries(Group? grp, string[] prms)
		{
			_logger.LogInformation("Sending email 'call to blocked country'");

			var admintEmail = AdminEmail;

			if (string.IsNullOrEmpty(admintEmail))
				return;

			try
			{
				var sipDomain = _phoneSystem.GetParameterValue("SIPDOMAIN");

				var xd = GetTemplate("BLOCKEDCOUNTRIES");

				await _mailSender.SendMailAsync(xd, x =>
				{
					if (x == "%%CALLTO%%")
						return prms[0];
					else if (x == "%%CALLFROM%%")
						return prms[1];
					else if (x == "%%CALLPREFIX%%")
						return prms[2];
					else if (x == "%%SIPDOMAIN%%")
						return sipDomain;
					else if (x == "%%GROUPNAME%%")
						return grp?.GetDisplayName() ?? "System wide";
					else
						return "";
				}, admintEmail);
			}
			catch (Exception exc)
			{
				Log.Exception(exc);
			}
		}

		private async Task SendPbxErrorCodeEmail(int evtId, DateTime dt, string source, Group? grp, string[] prms)
		{
			// The blocked-country id always takes its own route, even though it also appears among
			// the templated ids checked by the caller.
			if (evtId == CallToBlockCountryCode)
			{
				await SendBlockedCountries(grp, prms);
				return;
			}

			_logger.LogInformation("Sending email for evtId={EventId}", evtId);

			var admintEmail = AdminEmail;

			if (string.IsNullOrEmpty(admintEmail))
				return;

			XDocument? xd = null;

			var tplParams = new Dictionary<string, string>()
			{
				["%%GROUPNAME%%"] = grp?.GetDisplayName() ?? "System wide",
				["%%SOURCE%%"] = source,
				["%%SIPDOMAIN%%"] = _phoneSystem.GetParameterValue("SIPDOMAIN") ?? ""
			};

			// Each id expects fixed parameter positions; an id with no branch leaves xd null and
			// sends nothing.
			if (evtId == 4100)
			{
				xd = GetTemplate("TRUNKSTATUS");
				tplParams["%%TRUNKNUMBER%%"] = prms[0];
				tplParams["%%STATUS%%"] = prms[1];
			}
			else if (evtId == 4102)
			{
				xd = GetTemplate("TRUNKSTATUS");
				// An SBC status is shown as a trunk, for example name "A" with parts "b" and "c"
				// becomes "SBC 'A' (b/c)".
				tplParams["%%TRUNKNUMBER%%"] = $"SBC '{prms[0]}' ({prms[1]}/{prms[2]})";
				tplParams["%%STATUS%%"] = prms[3];
			}
			else if (evtId == 12289)
			{
				xd = GetTemplate("TRUNKFAILOVER");
				tplParams["%%DEVICE%%"] = prms[0];
				tplParams["%%CALL%%"] = prms[1];
			}
			else if (evtId == 12294)
			{
				xd = GetTemplate("TRUNKERROR");
				tplParams["%%CALLTO%%"] = prms[0];
				tplParams["%%CALLFROM%%"] = prms[1];
				tplParams["%%REPLY%%"] = prms[2];
			}
			else if (evtId == 4101)
			{
				xd = GetTemplate("REGISTRATIONSTATUS");
				tplParams["%%EXTENSIONNUMBER%%"] = prms[0];
				tplParams["%%STATUS%%"] = prms[1];
				tplParams["%%SIPREGISTRATION%%"] = prms[2];
				tplParams["%%RECEIVEDFROM%%"] = prms[3];
			}
			else if (evtId == 8193)
			{
				xd = GetTemplate("LICENSELIMITREACHED");
				tplParams["%%ACTIVECALLS%%"] = prms[0];
			}
			else if (evtId == 12290)
			{
				xd = GetTemplate("IPBLACKLISTED");
				tplParams["%%IPADDRESS%%"] = prms[0];
				tplParams["%%TIME%%"] = prms[1];
				tplParams["%%EXPIREDATE%%"] = prms[2];
				tplParams["%%REASONBLACKLISTED%%"] = prms[3];
				// The user agent is optional, so it is added only when a fifth parameter exists.
				if (prms.Length > 4)
					tplParams["%%USERAGENT%%"] = prms[4];
			}
			else if (evtId == 12292)
			{
				xd = GetTemplate("ANTIHACKINGIPBLACKLISTED");
				tplParams["%%IPADDRESS%%"] = prms[0];
				tplParams["%%TIME%%"] = prms[1];
				// The expiry is the event time plus prms[1] seconds, formatted with the mail
				// culture; "3600" gives one hour after the event.
				tplParams["%%EXPIREDATE%%"] = dt.AddSeconds(int.Parse(prms[1])).ToString("F",
					MailTemplateFuncs.GetMyCulture(null));
				if (prms.Length > 2)
					tplParams["%%USERAGENT%%"] = prms[2];
			}
			else if (evtId == 12293)
			{
				xd = GetTemplate("DNSFAILURE");
				tplParams["%%PRODUCTION%%"] = prms[0];
				tplParams["%%DESTINATION%%"] = prms[1];
			}
			else if (evtId == 12295)
			{
				xd = GetTemplate("STUNRESOLUTIONFAILS");
				tplParams["%%STUNSERVER%%"] = prms[0];
				tplParams["%%PORT%%"] = prms[1];
				tplParams["%%REASON%%"] = prms[2];
			}

			if (xd == null)
				return;

			try
			{
				await _mailSender.SendMailAsync(xd, x => tplParams.TryGetValue(x, out var y) ? y : "", admintEmail);
			}
			catch (Exception exc)
			{
				Log.Exception(exc);
			}
		}

		/// <summary>
		/// Order matters: error codes and the saved mark are loaded before the loops start,
		/// handlers are attached, then the event is set once so rows logged while the service was
		/// down are processed without waiting for a notification. Both loops run as background
		/// tasks, so this returns at once.
		/// </summary>
		public Task StartAsync(CancellationToken cancellationToken)
		{
			if (_logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation("OSArchitecture: {Value}", System.Runtime.InteropServices.RuntimeInformation.OSArchitecture);
				_logger.LogInformation("ProcessArchitecture: {Value}", System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture);
				_logger.LogInformation("OSDescription: {Value}", System.Runtime.InteropServices.RuntimeInformation.OSDescription);
				_logger.LogInformation("FrameworkDescription: {Value}", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
				_logger.LogInformation("IsOSPlatform(OSPlatform.Linux) = {Value}", System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux));
				_logger.LogInformation("IsOSPlatform(OSPlatform.Windows) = {Value}", System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows));
				_logger.LogInformation("IsOSPlatform(OSPlatform.FreeBSD) = {Value}", System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.FreeBSD));
				_logger.LogInformation("IsOSPlatform(OSPlatform.OSX) = {Value}", System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX));
				_logger.LogInformation("Environment.ProcessorCount = {Value}", Environment.ProcessorCount);
			}

			LoadErrorCodes();

			_logger.LogInformation("EventNotifier.QueueNotificationsEnabled = {Value}",
				_licenseService.IsFunctionalityEnabled(Functionality.QueueManagement));

			_lastProcessedId = GetLastProcessedId();

			_logger.LogInformation("Last processed event log ID is {Id}", _lastProcessedId);

			_working = true;
			// connect event log
			_tskLogProcessor = LogProcessor();
			_sendingtoPagerDuty = SendingTask();
			// wire events to objects
			_objectModelManager.ParameterChanged += ObjectModelManager_ParameterChanged;
			_objectModelManager.RoutePointChanged += ObjectModelManager_RoutePointChanged;

			_newLogEvent.Set();

			// Runs once per start; any warnings are written back through ReportLogEvents.
			ReportWeakPasswords(_phoneSystem);

			return Task.CompletedTask;
		}

		private void ObjectModelManager_RoutePointChanged(NotificationEventArgs evtArgs, UpdateOperation op)
		{
		}

		/// <summary>
		/// Checks the tunnel password, each SBC password and extension authentication passwords,
		/// collects warnings with event id 30031, and reports them all in one call.
		/// </summary>
		private static void ReportWeakPasswords(IPhoneSystem ps)
		{
			var events = new List<SOLLAVEXLogEvent>();

			if (!PasswordGenerator.IsPasswordStrong(ps.GetParameterValue("TNL_CLIENT_PASSWORD") ?? ""))
				events.Add(new SOLLAVEXLogEvent("Web Manager", false) { entrytype = PhoneSystem.LogEventEntryType.Warning, eventid = 30031, prms = new string[] { "Tunnel", "password" } });


			using (var sbcs = ps.InitializeStatistics("S_SBC").GetDisposer())
			{
				foreach (var sbc in sbcs)
				{
					if (!PasswordGenerator.IsPasswordStrong(sbc["password"]))
						events.Add(new SOLLAVEXLogEvent("Web Manager", false) { entrytype = PhoneSystem.LogEventEntryType.Warning, eventid = 30031, prms = new string[] { "SBC." + sbc["link"], "password" } });
				}

				// Extension numbers with weak passwords; typeFlag records which password kinds
				// failed and selects the message text.
				var cu = new HashSet<string>();
				var typeFlag = 0;
				using (var exts = ps.GetExtensions().GetDisposer())
				{
					// Ordered by number and stopped after 11 hits, which is just enough to tell
					// that more than ten exist; with 15 weak ones the warning lists the first ten
					// followed by ",...".
					foreach (var ext in exts.OrderBy(x => x.Number))
					{
						if (!PasswordGenerator.IsPasswordStrong(ext.AuthPassword))
						{
							cu.Add(ext.Number);
							typeFlag |= 0x02;
						}
						if (cu.Count > 10) break;
					}

					var msg = "";
					if (typeFlag == 0x01) msg = "WebClient password is";
					else if (typeFlag == 0x02) msg = "Authentication password is";
					else if (typeFlag == 0x03) msg = "WebClient and Authentication passwords are";

					// A single number gets an "ext." prefix; several are listed comma-separated
					// instead.
					if (cu.Count == 1)
						events.Add(new SOLLAVEXLogEvent("Web Manager", false) { entrytype = PhoneSystem.LogEventEntryType.Warning, eventid = 30031, prms = new string[] { "ext." + cu.First(), msg } });
					else if (cu.Count > 1)
					{
						var s = string.Join(',', cu.Take(10));
						if (cu.Count > 10)
							s = s + ",...";
						events.Add(new SOLLAVEXLogEvent("Web Manager", false)
						{
							entrytype = PhoneSystem.LogEventEntryType.Warning,
							eventid = 30031,
							prms = new string[] { s, msg }
						});
					}

					if (events.Count != 0)
						ps.ReportLogEvents(events.ToArray());
				}
			}
		}

		/// <summary>
		/// A PBXERRORCODES change rebuilds the code set; EVENTLOGUPDATED wakes LogProcessor; other
		/// parameters are ignored. The cast assumes the changed object is a Parameter.
		/// </summary>
		private void ObjectModelManager_ParameterChanged(NotificationEventArgs args, UpdateOperation op)
		{
			var p = (Parameter)args.ConfObject;

			if (p.Name.Equals("PBXERRORCODES"))
				LoadErrorCodes();
			else if (p.Name.Equals("EVENTLOGUPDATED"))
				_newLogEvent.Set();
		}

		private static string GetQueueFilter(Queue? q)
		{
			if (q == null)
				return "";
			// The queue's QUEUE_ERRORCODES property; a null queue or missing property gives "",
			// which matches no event id.
			return q.GetPropertyValue(QUEUEERRCODES) ?? "";
		}

		/// <summary>
		/// prms[1] is the queue number; every queue manager with an email address gets a mail from
		/// their own template, and a missing template stops the loop for all remaining managers.
		/// </summary>
		private async Task SendEmailFromQueueEvent(int evtId, Group? grp, string[] prms)
		{
			string queueNumber = prms[1];

			using var dn = _phoneSystem.GetDNByNumber(queueNumber);

			var groupdn = grp?.Number;

			_logger.LogInformation("SendEmailFromQueueEvent: event {EventId}, Queue #{Number}", evtId, queueNumber);

			if (!(dn is Queue rule))
				return;

			var filter = GetQueueFilter(rule);
			_logger.LogInformation("filter: {Value}", filter);
			// Plain substring test on the id text: a filter of "103,105" passes 103 and 105 and
			// rejects 102.
			if (!filter.Contains(evtId.ToString()))
				return;

			foreach (var m in rule.QueueManagers)
			{
				if (!(m.DN is Extension ext) || string.IsNullOrEmpty(ext.EmailAddress))
					continue;

				var managerEmailAddress = ext.EmailAddress;

				Func<string, string?> repl = null!;

				string? body = null;

				XDocument? emailTemplate = null;

				var tplParams = new Dictionary<string, string>()
				{
					["%%GROUPNAME%%"] = grp?.GetDisplayName() ?? "System wide"
				};

				if (evtId == FailCallBackEv)
				{
					_logger.LogInformation("Sending email 'FailCallBackEv'");

					emailTemplate = GetTemplate(ext, "QUEUEFAILCALLBACK");
					tplParams["%%TOCALLER%%"] = prms[0];
					tplParams["%%QUEUENUMBER%%"] = prms[1];
					tplParams["%%QUEUENAME%%"] = prms[2];
					tplParams["%%CALLER%%"] = prms[3];
				}
				else if (evtId == MadeCallBackEv)
				{
					_logger.LogInformation("Sending email 'MadeCallBackEv'");

					emailTemplate = GetTemplate(ext, "QUEUEEVENTCALLBACK");
					tplParams["%%TOCALLER%%"] = prms[0];
					tplParams["%%QUEUENUMBER%%"] = prms[1];
					tplParams["%%CALLER%%"] = prms[2];
					tplParams["%%QUEUENAME%%"] = prms[3];
				}

				if (emailTemplate == null)
				{
					Log.Error("e-mail template not found");
					return;
				}

				repl = s => tplParams.TryGetValue(s, out var r) ? r : "";

				try
				{
					//send mail
					var msg = MailTemplateSender.PrepareMessage(emailTemplate, repl, managerEmailAddress, out body);
					// Tags the mail with the event's group number so the sender can attribute it.
					msg.GroupNumber = groupdn;
					await _mailSender.SendMailAsync(msg);
				}
				catch (Exception exc)
				{
					Log.Exception(exc);
				}
			}
		}

		/// <summary>
		/// prms[0] to prms[2] are queue number, queue name and caller; a number that is not a queue
		/// sends nothing.
		/// </summary>
		private async Task EmailQueueLostCall(int evtId, Group? grp, string[] prms)
		{
			string queueNumber = prms[0];

			_logger.LogInformation("EmailQueueLostCall: event {EventId}, queue #{Number}", evtId, queueNumber);

			using var dn = _phoneSystem.GetDNByNumber(queueNumber);

			if (dn is Queue rule)
			{
				var filter = GetQueueFilter(rule);
				_logger.LogInformation("filter: {Value}", filter);
				if (!filter.Contains(evtId.ToString()))
					return;

				var groupdn = grp?.Number;

				foreach (var m in rule.QueueManagers)
				{
					if (!(m.DN is Extension ext) || string.IsNullOrEmpty(ext.EmailAddress))
						continue;

					var managerEmailAddress = ext.EmailAddress;

					_logger.LogInformation("Sending email 'QueueLostCall'");

					string? body = null;
					try
					{
						//send mail
						var msg = MailTemplateSender.PrepareMessage(GetTemplate(ext, "QUEUELOSTCALL"), x =>
						{
							if (x == "%%QUEUENUMBER%%") return prms[0];
							if (x == "%%QUEUENAME%%") return prms[1];
							if (x == "%%CALLER%%") return prms[2];
							if (x == "%%GROUPNAME%%") return grp?.GetDisplayName() ?? "System wide";
							return "";
						}, managerEmailAddress, out body);

						msg.GroupNumber = groupdn;
						await _mailSender.SendMailAsync(msg);
					}
					catch (Exception exc)
					{
						Log.Exception(exc);
					}
				}
			}
		}

		/// <summary>
		/// Needs eight parameters, with the queue number at prms[1]; each manager's mail lists
		/// caller, counts, waiting time and internal call id.
		/// </summary>
		private async Task EmailQueueOnSLA(int evtId, Group? grp, string[] prms)
		{
			_logger.LogInformation("EmailQueueOnSLA for event {EventId}", evtId);

			string queueNumber = prms[1];

			using var dn = _phoneSystem.GetDNByNumber(queueNumber);

			_logger.LogInformation("EmailQueueOnSLA: event {EventId}, queue #{Number}", evtId, queueNumber);

			if (dn is Queue rule)
			{
				var filter = GetQueueFilter(rule);
				_logger.LogInformation("filter: {Value}", filter);
				if (!filter.Contains(evtId.ToString()))
					return;

				_logger.LogInformation("Sending email 'QueueOnSLA'");

				var groupdn = grp?.Number;

				foreach (var m in rule.QueueManagers)
				{
					if (!(m.DN is Extension ext) || string.IsNullOrEmpty(ext.EmailAddress))
						continue;

					var managerEmailAddress = ext.EmailAddress;

					try
					{
						string? body = null;

						//send mail
						var msg = MailTemplateSender.PrepareMessage(GetTemplate(ext, "QUEUEONSLA"), x =>
						{
							if (x == "%%CALLER%%") return prms[0];
							if (x == "%%QUEUENUMBER%%") return prms[1];
							if (x == "%%QUEUENAME%%") return prms[2];
							if (x == "%%TOTALNUMBERCALLERS%%") return prms[3];
							if (x == "%%CALLSINSERVICE%%") return prms[4];
							if (x == "%%CALLSWAITING%%") return prms[5];
							if (x == "%%WAITINGTIME%%") return prms[6];
							if (x == "%%INTERNALCALLID%%") return prms[7];
							if (x == "%%GROUPNAME%%") return grp?.GetDisplayName() ?? "System wide";
							return "";
						}, managerEmailAddress, out body);
						msg.GroupNumber = groupdn;
						await _mailSender.SendMailAsync(msg);
					}
					catch (Exception exc)
					{
						Log.Exception(exc);
					}
				}
			}
		}

		/// <summary>
		/// Clears first, so an empty or removed setting turns all administrator mail off; parts
		/// that are not integers are skipped.
		/// </summary>
		private void LoadErrorCodes()
		{
			lock (_pbxErrorCodes)
			{
				_pbxErrorCodes.Clear();

				var pbxErrCodes = _phoneSystem.GetParameterValue("PBXERRORCODES");

				if (!string.IsNullOrEmpty(pbxErrCodes))
				{
					_logger.LogInformation("PBXERRORCODES param is set to {Data}", pbxErrCodes);
					foreach (var ec in pbxErrCodes.Split(',', StringSplitOptions.RemoveEmptyEntries))
					{
						if (int.TryParse(ec, out int e))
						{
							_pbxErrorCodes.Add(e);
							// Enabling 4100 also enables 4102, so SBC status mails follow the trunk
							// status setting.
							if (e == 4100)
								_pbxErrorCodes.Add(4102);
						}
					}
				}
			}
		}

		private bool HasErrorCode(int id)
		{
			lock (_pbxErrorCodes)
			{
				return _pbxErrorCodes.Contains(id);
			}
		}

		/// <summary>
		/// Clearing _working and then setting the event lets LogProcessor leave its wait and end;
		/// SendingTask ends on the host's ApplicationStopping token, and both are awaited so no
		/// batch is cut off midway.
		/// </summary>
		public async Task StopAsync(CancellationToken cancellationToken)
		{
			_logger.LogInformation("Stopping");

			_working = false;

			_objectModelManager.ParameterChanged -= ObjectModelManager_ParameterChanged;
			_objectModelManager.RoutePointChanged -= ObjectModelManager_RoutePointChanged;

			_newLogEvent.Set();

			if (_tskLogProcessor != null)
				await _tskLogProcessor;

			if (_sendingtoPagerDuty != null)
				await _sendingtoPagerDuty;
		}
	}
}
