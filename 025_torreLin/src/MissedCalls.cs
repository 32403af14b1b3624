/*
 * Counts missed calls per extension, pushes a notification to the extension's mobile app and can
 * e-mail the extension's user, all driven by the call history receiver's call-ended event.
 * StartAsync first removes duplicate stored counter records, then subscribes to the static event
 * and starts the receiver; StopAsync stops the receiver and unsubscribes. For each missed call the
 * handler raises the owner's stored counter, sends the push when the licence is not expired, then
 * e-mails from the extension's template only if an address is set and the per-extension option is
 * "1". Exceptions are logged and never reach the event source.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using CallHistoryReceiver;
using SOLLAVEX.Configuration;
using ExtensionUtils;
using LoggerNet;
using _torreLin.OtherTasks;
using System.Linq;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using _BRIVOLIA.Push;
using _BRIVOLIA.CallHistory;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using _BRIVOLIA.Mail;
using System.Collections.Generic;

namespace _torreLin
{
	public class MissedCalls : IHostedService
	{
		private readonly IPhoneSystem phoneSystem;
		private readonly ICHReceiver CHRecv;
		private readonly QuareZa.ILicenseService licenseService;
		private readonly _BRIVOLIA.Mail.IMailSenderService mailSenderService;
		private readonly IPushTransport pushTransport;
		private readonly ILogger<MissedCalls> logger;

		public MissedCalls(IPhoneSystem phoneSystem, ICHReceiver CHRecv, QuareZa.ILicenseService licenseService, IMailSenderService mailSenderService, IPushTransport pushTransport, ILogger<MissedCalls> logger)
		{
			this.phoneSystem = phoneSystem;
			this.CHRecv = CHRecv;
			this.licenseService = licenseService;
			this.mailSenderService = mailSenderService;
			this.pushTransport = pushTransport;
			this.logger = logger;
		}

		/// <summary>
		/// Duplicates are removed before subscribing, so no call event can update a record that is
		/// about to be deleted.
		/// </summary>
		public Task StartAsync(CancellationToken cancellationToken)
		{
			InitializeMissedCallsStat();
			// OnCallEnded is declared on the CHReceiver type, not on the injected instance, so
			// StopAsync must remove the handler again to leave nothing attached after stopping.
			CHReceiver.OnCallEnded += CHReceiver_NewMissedCall;
			CHRecv.Start();

			return Task.CompletedTask;
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			logger.LogInformation("Stopping");
			CHRecv.Stop();
			CHReceiver.OnCallEnded -= CHReceiver_NewMissedCall;

			return Task.CompletedTask;
		}

		/// <summary>
		/// A missing key or a value that does not parse gives 0, so a damaged counter restarts at 1
		/// on the next missed call.
		/// </summary>
		static int GetMissedCallsCount(Statistics misseCallStat)
		{
			int totalMissedCalls;
			if (misseCallStat.Content.ContainsKey("MISSEDCALLSCOUNT"))
			{
				if (!int.TryParse(misseCallStat["MISSEDCALLSCOUNT"], out totalMissedCalls)) totalMissedCalls = 0;
			}
			else
			{
				totalMissedCalls = 0;
			}
			return totalMissedCalls;
		}

		private void CHReceiver_NewMissedCall(Object sender, CallEndedEventArgs args)
		{
			try
			{
				// The event fires for every ended call; only missed calls go on.
				if (args.CallType != CallHistoryReceiver.CallType.Missed)
					return;

				logger.LogInformation("CHReceiver_NewMissedCall called: {Data}", args);

				int totalMissedCalls = 0;
				using (var dnOwner = phoneSystem.GetDNByNumber(args.DnOwner))
				{
					// Owners that are not extensions get no counter, push or mail.
					if (!(dnOwner is Extension extToNotify))
						return;

					// Each owner has its own record, e.g. owner 101 uses MISSEDCALLS_101; a stored
					// count of 4 is read, becomes 5 and update() stores it.
					using (Statistics misseCallStat = phoneSystem.CreateStatistics("S_MISSEDCALLSSTAT", string.Format("MISSEDCALLS_{0}", args.DnOwner)))
					{
						misseCallStat["EXTID"] = extToNotify.ID.ToString();
						totalMissedCalls = GetMissedCallsCount(misseCallStat);
						totalMissedCalls++;
						misseCallStat["LAST_MISSED_CALL_STARTTIME"] = args.StartTime.ToString("yyyy/MM/dd HHmmss");
						misseCallStat["MISSEDCALLSCOUNT"] = totalMissedCalls.ToString();
						misseCallStat.update();
					}

                    var extNumber = extToNotify.Number;

					// The counter is raised whatever the licence state; only the push depends on
					// it, and the mail path below still runs.
					if (!licenseService.IsLicenseExpired)
					{
						string callerName = args.PartyName;
						string imageUrl = null;
						string callerId = args.PartyCallerId;
						if (args.PartyDNType == _BRIVOLIA.CallHistory.DNType.Extension)
						{
							// Internal callers carry an "Ext." prefix, e.g. "Ext.102" becomes
							// "102"; the stripped number is used for the lookup and also sent in
							// the push.
							callerId = callerId.Replace("Ext.", "");
							using (var partyDn = phoneSystem.GetDNByNumber(callerId))
							{
								if (partyDn is Extension partyExt)
									imageUrl = partyExt.GetContactImage();
							}
						}
						else if (args.PartyDNType == _BRIVOLIA.CallHistory.DNType.External)
						{
							// The owner's own contacts are searched first; the tenant-wide search
							// runs only when they have no match.
							var contact = extToNotify.FindContacts(args.PartyCallerId, uint.MaxValue).FirstOrDefault();
							if (contact == null)
							{
								using (var tenant = phoneSystem.GetTenant())
								{
									contact = tenant.FindContacts(args.PartyCallerId, uint.MaxValue).FirstOrDefault();
								}
							}
							if (contact != null)
								imageUrl = contact.GetContactImage();
						}
						// A missing parameter counts as "0"; only the exact value "1" turns the
						// option on.
						bool phonebookLastFirst = (phoneSystem.GetParameterValue("PHONEBOOK_LAST_FIRST") ?? "0") == "1";
						pushTransport.SendMissedCallPush(new MissedPushMessage
						{
							CallId = args.CallId,
							ExtNumber = extNumber,
							TimeOfCall = args.StartTime,
							CallerId = callerId,
							CallerName = callerName,
							MissedCount = totalMissedCalls,
							ImageUrl = imageUrl,
							PhonebookLastFirst = phonebookLastFirst
						});
					}

					if (string.IsNullOrEmpty(extToNotify.EmailAddress))
						return;

					if (extToNotify.GetPropertyValue(_torreLin.OtherTasks.SOLLAVEXConst.SendMailOnMissedCallPropName) != "1")
						return;

					var template = MailTemplateFuncs.LoadMailTemplate(extToNotify, phoneSystem, "NEWMISSEDCALL");

					var firstName = extToNotify.FirstName;
					var lastName = extToNotify.LastName;
					var emailToNotify = extToNotify.EmailAddress;
					var lang = extToNotify.GetPropertyValue("LANGUAGE_OVERRIDE");
					// Times default to server local time; when the primary group has a time zone,
					// the stored times are read as UTC and converted into that zone instead.
					var starttime = args.StartTime.ToLocalTime();
					var endtime = args.EndTime.ToLocalTime();
					var primaryGroup = extToNotify.GetPrimaryGroup();
					var tz = primaryGroup?.GetTimeZoneInfo();
					var grpNumber = primaryGroup?.Number;
					if (tz != null)
					{

						starttime = TimeZoneInfo.ConvertTime(args.StartTime, TimeZoneInfo.Utc, tz);
						endtime = TimeZoneInfo.ConvertTime(args.EndTime, TimeZoneInfo.Utc, tz);
					}

					// Maps each template placeholder to its value; unknown placeholders become
					// empty. Ring time is minutes and seconds, e.g. 95 seconds gives "01:35".
					Func<string, string> funcStrReplacer = x =>
					{
						if (x == "%%EXTNUMBER%%")
							return extNumber;
						if (x == "%%EXTFIRSTNAME%%")
							return firstName;
						if (x == "%%EXTLASTNAME%%")
							return lastName;
						if (x == "%%PARTYCALLERID%%")
							return args.PartyCallerId;
						if (x == "%%PARTYNAME%%")
							return args.PartyName;
						if (x == "%%START_TIME%%")
							return starttime.ToString("F", MailTemplateFuncs.GetMyCulture(lang));
						if (x == "%%END_TIME%%")
							return endtime.ToString("F", MailTemplateFuncs.GetMyCulture(lang));
						if (x == "%%RING_TIME%%")
							return (args.EndTime - args.StartTime).ToString("mm\\:ss");
						return "";
					};

					// The mail is sent in the background, so the handler returns without waiting;
					// nothing awaits this task, so its errors are logged here.
					_ = Task.Run(async () =>
					{
						try
						{
							string subj = null;
							var m = MailTemplateSender.PrepareMessage(template, funcStrReplacer, emailToNotify, out subj);
							m.GroupNumber = grpNumber;
							await mailSenderService.SendMailAsync(m);
						}
						catch (Exception e)
						{
							Log.Exception(e);
						}
					});
				}
			}
			catch (Exception e)
			{
				Log.Exception(e);
			}
		}

        /// <summary>
        /// Keeps the first stored record of each name and deletes every later one with the same
        /// name, leaving one counter per extension.
        /// </summary>
        private void InitializeMissedCallsStat()
		{
			using (var allMissedCallsStat = phoneSystem.InitializeStatistics("S_MISSEDCALLSSTAT").GetDisposer())
			{
				var hs = new HashSet<string>();
				foreach (var stat in allMissedCallsStat)
				{
					string name = stat.GetName();
					if (!hs.Contains(name))
						hs.Add(name);
					else
						stat.Delete();
				}
			}
		}
	}
}
