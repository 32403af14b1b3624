/*
 * Turns finished online-meeting reports stored as JSON into e-mails and marks them sent. One
 * background loop waits on a signal that is raised at start, when the WM_SEND_REPORTS parameter
 * changes, at stop, and by a one-shot retry timer. Each pass reads every unsent report and works
 * out the recipients: the organizer extension, or every manager and agent of a queue. It expands
 * the mail template per recipient and stamps sent_at only on reports that went through. Any
 * failure re-arms the timer, so those reports are read again ten minutes later.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using _BRIVOLIA.Mail;
using _torreLin.ObjectModelManager;
using ExtensionUtils;
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using SOLLAVEX.Configuration;

namespace _torreLin.Webmeeting;

internal class WmReportsSender : IHostedService
{
	private Task _thLogProcessor;
	private const int ResendInterval = 10;
	private readonly IDbOperationAsync _dbConn;
	private readonly ILogger<WmReportsSender> logger;
	private readonly Timer _tmResend;
	private readonly IPhoneSystem _phoneSystem;
	private readonly IMailSenderService _mailSenderService;
	private readonly IObjectModelManager objectModelManager;
	private readonly AsyncAutoResetEvent _newReportEvent = new AsyncAutoResetEvent(false);
	private volatile bool _working = true;
	public WmReportsSender(IPhoneSystem phoneSystem, IMailSenderService mailSenderService, IObjectModelManager objectModelManager, IDbOperationAsync db, ILogger<WmReportsSender> logger)
	{
		_dbConn = db;
		this.logger = logger;
		_mailSenderService = mailSenderService;
		this.objectModelManager = objectModelManager;
		_phoneSystem = phoneSystem;
		// The timer is created disabled (due time and period -1). It only runs when Resend arms
		// it, and its callback just wakes the sending loop.
		_tmResend = new Timer(delegate
		{
			_newReportEvent.Set();
		}, null, -1, -1);
	}

	public Task StartAsync(CancellationToken cancellationToken)
	{
		_working = true;
		// Starts the loop without awaiting it. StopAsync later returns this task, so the host
		// waits for the current pass to end.
		_thLogProcessor = SendingThread();
		objectModelManager.ParameterChanged += Instance_ParameterChanged;
		// Forces a first pass at start so reports left unsent from earlier are picked up at once.
		_newReportEvent.Set();
		return Task.CompletedTask;
	}

	private void Instance_ParameterChanged(NotificationEventArgs args, UpdateOperation op)
	{
		if (((Parameter)args.ConfObject).Name.Equals("WM_SEND_REPORTS"))
		{
			_newReportEvent.Set();
		}
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		_working = false;
		objectModelManager.ParameterChanged -= Instance_ParameterChanged;
		// Wakes the waiting loop so it sees _working is false and exits instead of blocking on the
		// next signal.
		_newReportEvent.Set();
		return _thLogProcessor ?? Task.CompletedTask;
	}

	private void Resend()
	{
		// Arms a single shot ten minutes out with no period. A later call before it fires pushes
		// the due time back rather than adding a second shot.
		_tmResend.Change((int)TimeSpan.FromMinutes(ResendInterval).TotalMilliseconds, Timeout.Infinite);
	}

	private async Task SendingThread()
	{
		logger.LogInformation("SendingThread started");
		while (_working)
		{
			await _newReportEvent.WaitAsync();
			// The signal may come from StopAsync, so the flag is checked again before doing any
			// work.
			if (!_working)
			{
				break;
			}
			try
			{
				await SendReports();
			}
			catch (Exception exception)
			{
				Log.Exception(exception);
			}
		}
		logger.LogInformation("SendingThread finished");
	}

	private async Task SendReports()
	{
		Dictionary<int, (string, string)> toSend = new Dictionary<int, (string, string)>();
		try
		{
			// Only rows with a report body, an organizer and no sent_at are pending. A row whose
			// columns fail the casts is logged and left out of toSend, so it never counts toward
			// the retry decision.
			await _dbConn.ExecuteReaderAsync("select * from meetingsession where report is not null and sent_at is null and organizer_extension is not null;", null, delegate(DbDataReader x)
			{
				try
				{
					int key = (int)x["id"];
					string report = (string)x["report"];
					string organizerExtension = (string)x["organizer_extension"];
					toSend.Add(key, (report, organizerExtension));
				}
				catch (Exception exception)
				{
					Log.Exception(exception);
				}
				return Task.CompletedTask;
			});
			HashSet<int> toUpdate = new HashSet<int>();
			foreach (KeyValuePair<int, (string, string)> rep in toSend)
			{
				try
				{
					// A report counts as done when SendReport returns without throwing, even if no
					// recipient had an address and nothing was mailed.
					await SendReport(rep.Value.Item1, rep.Value.Item2);
					toUpdate.Add(rep.Key);
				}
				catch (Exception exception)
				{
					Log.Exception(exception);
				}
			}
			if (toUpdate.Count > 0)
			{
				int[] ids = toUpdate.ToArray();
				// Marks all successful ids in one statement. Failed ids keep a null sent_at and
				// match the select on the next pass.
				await _dbConn.ExecuteScalarAsync("update meetingsession set sent_at=now() where id=ANY(:ids);", new NpgsqlParameter[1]
				{
					new NpgsqlParameter<int[]>("ids", ids)
				});
			}
			// Example: three pending reports and one throws. Two ids are stamped, and because 2 <
			// 3 the timer is armed to retry the third.
			if (toUpdate.Count < toSend.Count)
			{
				Resend();
			}
		}
		catch (Exception exception)
		{
			Log.Exception(exception);
			Resend();
		}
	}

	private static HashSet<string> GetQueueEmails(Queue q)
	{
		HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		hashSet.UnionWith(from x in q.QueueManagers.Select((QueueManager x) => x.DN).OfType<Extension>()
			where !string.IsNullOrEmpty(x.EmailAddress)
			select x.EmailAddress);
		hashSet.UnionWith(from x in q.QueueAgentsSet.Select((QueueAgent x) => x.DN).OfType<Extension>()
			where !string.IsNullOrEmpty(x.EmailAddress)
			select x.EmailAddress);
		return hashSet;
	}

	private async Task SendReport(string report, string organizer_extension)
	{
		DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(ReportObj));
		using MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(report));
		ReportObj repObj = jsonSerializer.ReadObject(ms) as ReportObj;
		if (repObj == null)
		{
			// Throwing here keeps the row unstamped so the caller schedules a retry.
			throw new Exception("Failed to deserialize report");
		}
		DN dn = _phoneSystem.GetDNByNumber(organizer_extension);
		try
		{
			HashSet<int> dnids = new HashSet<int>();
			// For a queue, managers are mailed first and then agents. The ID set makes sure a
			// person who is both gets one mail.
			if (dn is Queue q)
			{
				foreach (QueueManager queueManager in q.QueueManagers)
				{
					if (!(queueManager.DN is Extension extension))
					{
						continue;
					}
					string emailAddress = extension.EmailAddress;
					if (!string.IsNullOrEmpty(emailAddress) && !dnids.Contains(extension.ID))
					{
						dnids.Add(extension.ID);
						await DoSendReport(repObj, extension);
					}
				}
				foreach (QueueAgent queueAgent in q.QueueAgentsSet)
				{
					if (!(queueAgent.DN is Extension extension))
					{
						continue;
					}
					string emailAddress = extension.EmailAddress;
					if (!string.IsNullOrEmpty(emailAddress) && !dnids.Contains(extension.ID))
					{
						dnids.Add(extension.ID);
						await DoSendReport(repObj, extension);
					}
				}
			}
			else if (dn is Extension extension && !string.IsNullOrEmpty(extension.EmailAddress))
			{
				await DoSendReport(repObj, extension);
			}
		}
		finally
		{
			// The looked-up DN is disposed even when a send throws part way through the
			// recipients.
			dn?.Dispose();
		}
	}

	private async Task DoSendReport(ReportObj repObj, Extension dn)
	{
		// The template comes from the recipient's extension, and the language and time zone from
		// it and its primary group. Two recipients of the same queue report can therefore get
		// different text and times.
		string text = dn.GetMailTemplate("WMMEETING_REPORT");
		string propertyValue = dn.GetPropertyValue("LANGUAGE_OVERRIDE");
		Group primaryGroup = dn.GetPrimaryGroup();
		TimeZoneInfo timeZone = primaryGroup?.GetTimeZoneInfo();
		// Without a configured template a built-in one is used. It holds every marker the
		// splitting below depends on.
		if (string.IsNullOrEmpty(text))
		{
			text = "<?xml version='1.0' encoding='utf-8'?>\r\n<template>\r\n<from_display_name/>\r\n<subject>BRIVOLIA Meeting Report</subject>\r\n<body><![CDATA[\r\nDear %%ORGANIZER_NAME%%,\r\n\r\nBelow is the report for your completed meeting, %%MEETING_TITLE%%:\r\n%%IF_RECORDING_AVAILABLE_START%%\r\nYou have a new recording available:\r\n%%RECORDING_URL%%\r\nRecording will be kept for 7 days.\r\n%%IF_RECORDING_AVAILABLE_END%%\r\nStart: %%MEETING_START%%\r\nEnd: %%MEETING_END%%\r\nDuration: %%DURATION%%\r\nInvited participants: %%PARTICIPANT_COUNT%%\r\n%%PARTICIPANT_LIST_START%%\r\n - %%PARTICIPANT_NAME%% <%%PARTICIPANT_EMAIL%%>\r\n%%PARTICIPANT_LIST_END%%\r\nParticipants summary\r\n%%PARTICIPANT_SUMMARY_START%%\r\n    %%PARTICIPANT_POSITION%%. %%PSUMMARY_NAME%% <%%PSUMMARY_EMAIL%%> Joined %%PSUMMARY_JOINS%% time(s) and was connected for %%PSUMMARY_DURATION%%(%%PSUMMARY_DURATION_PERCENT%%)\r\n%%PARTICIPANT_SUMMARY_END%%\r\n]]></body>\r\n</template>";
		}
		if (string.IsNullOrEmpty(repObj.RecordingUrl))
		{
			// Drops the whole recording paragraph, markers included, when there is no recording
			// link.
			text = MailTemplateSender.RemoveMarkedBlock(text, "%%IF_RECORDING_AVAILABLE_START%%", "%%IF_RECORDING_AVAILABLE_END%%");
		}
		int startIndex = text.IndexOf("%%PARTICIPANT_LIST_START%%", StringComparison.Ordinal);
		int endIndex = (startIndex < 0) ? (-1) : text.IndexOf("%%PARTICIPANT_LIST_END%%", startIndex, StringComparison.Ordinal);
		if (startIndex >= 0 && endIndex >= 0)
		{
			// 26 and 24 are the lengths of the list start and end markers. The text between them is
			// repeated once per participant, and the markers themselves are dropped.
			string participantLine = text.Substring(startIndex + 26, endIndex - startIndex - 26);
			string beforeList = text.Substring(0, startIndex);
			string afterList = text.Substring(endIndex + 24);
			StringBuilder stringBuilder = new StringBuilder();
			foreach (ParticipantEntry participant in repObj.Participants)
			{
				stringBuilder.Append(participantLine.Replace("%%PARTICIPANT_NAME%%", participant.Name).Replace("%%PARTICIPANT_EMAIL%%", participant.Email));
			}
			text = beforeList + stringBuilder + afterList;
		}
		int summaryStartIndex = text.IndexOf("%%PARTICIPANT_SUMMARY_START%%", StringComparison.Ordinal);
		int summaryEndIndex = (summaryStartIndex < 0) ? (-1) : text.IndexOf("%%PARTICIPANT_SUMMARY_END%%", summaryStartIndex, StringComparison.Ordinal);
		if (summaryStartIndex >= 0 && summaryEndIndex >= 0)
		{
			// The same splitting with the summary markers, which are 29 and 27 characters long.
			string summaryLine = text.Substring(summaryStartIndex + 29, summaryEndIndex - summaryStartIndex - 29);
			string beforeSummary = text.Substring(0, summaryStartIndex);
			string afterSummary = text.Substring(summaryEndIndex + 27);
			int position = 1;
			StringBuilder summaryBuilder = new StringBuilder();
			foreach (SummaryEntry summaryEntry in repObj.Summary)
			{
				// Positions count from 1. Durations are seconds, so 5400 shows as 01:30:00. With P2,
				// 1800 seconds of a 3600-second meeting shows as 50.00 %.
				summaryBuilder.Append(summaryLine.Replace("%%PARTICIPANT_POSITION%%", position.ToString()).Replace("%%PSUMMARY_NAME%%", summaryEntry.Name).Replace("%%PSUMMARY_EMAIL%%", summaryEntry.Email).Replace("%%PSUMMARY_JOINS%%", summaryEntry.Joins.ToString())
					.Replace("%%PSUMMARY_DURATION%%", TimeSpan.FromSeconds(summaryEntry.Duration).ToString())
					.Replace("%%PSUMMARY_DURATION_PERCENT%%", ((double)summaryEntry.Duration / (double)repObj.Duration).ToString("P2")));
				position++;
			}
			text = beforeSummary + summaryBuilder + afterSummary;
		}
		XDocument template = SafeXDocument.Parse(text);
		string dtStart = repObj.MeetingStart;
		string dtEnd = repObj.MeetingEnd;
		// AssumeUniversal yields a local-kind value, so ToUniversalTime restores the UTC instant
		// before it is converted to the group's zone. If parsing fails, the raw string from the
		// report is shown.
		if (DateTime.TryParseExact(repObj.MeetingStart, "yyyy-MM-ddTHH\\:mm\\:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var result))
		{
			if (timeZone != null)
			{
				DateTime startInZone = TimeZoneInfo.ConvertTime(result.ToUniversalTime(), TimeZoneInfo.Utc, timeZone);
				dtStart = startInZone.ToString("F", MailTemplateFuncs.GetMyCulture(propertyValue));
			}
			else
			{
				// Without a group time zone, the server's local time is used.
				dtStart = result.ToLocalTime().ToString("F", MailTemplateFuncs.GetMyCulture(propertyValue));
			}
		}
		if (DateTime.TryParseExact(repObj.MeetingEnd, "yyyy-MM-ddTHH\\:mm\\:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out result))
		{
			if (timeZone != null)
			{
				DateTime endInZone = TimeZoneInfo.ConvertTime(result.ToUniversalTime(), TimeZoneInfo.Utc, timeZone);
				dtEnd = endInZone.ToString("F", MailTemplateFuncs.GetMyCulture(propertyValue));
			}
			else
			{
				dtEnd = result.ToLocalTime().ToString("F", MailTemplateFuncs.GetMyCulture(propertyValue));
			}
		}
		string pi = null;
		// PrepareMessage resolves the remaining %%...%% placeholders through this callback, and
		// any it does not know become empty text. The recipient address is the extension's own
		// e-mail.
		SollavexMessage sollavexMessage = MailTemplateSender.PrepareMessage(template, delegate(string x)
		{
			if (!(x == "%%ORGANIZER_NAME%%"))
			{
				if (!(x == "%%ORGANIZER_EMAIL%%"))
				{
					if (!(x == "%%RECORDING_URL%%"))
					{
						if (!(x == "%%MEETING_TITLE%%"))
						{
							if (!(x == "%%MEETING_START%%"))
							{
								if (!(x == "%%MEETING_END%%"))
								{
									if (!(x == "%%DURATION%%"))
									{
										return (x == "%%PARTICIPANT_COUNT%%") ? repObj.Participants.Length.ToString() : "";
									}
									return TimeSpan.FromSeconds(repObj.Duration).ToString();
								}
								return dtEnd;
							}
							return dtStart;
						}
						return repObj.MeetingTitle;
					}
					return repObj.RecordingUrl;
				}
				return repObj.OrganizerEmail;
			}
			return repObj.OrganizerName;
		}, dn.EmailAddress, out pi);
		// Attaches the recipient's primary group number, or null when the extension has no primary
		// group.
		sollavexMessage.GroupNumber = primaryGroup?.Number;
		await _mailSenderService.SendMailAsync(sollavexMessage);
	}
}
