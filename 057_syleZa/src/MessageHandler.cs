/*
 * Runs as a hosted service that connects phone-system configuration events to a PMS link speaking
 * one of three protocols. StartAsync starts a worker thread that checks the license, caches
 * extensions and pending wake-ups, and opens the PMS connection chosen by parameters. It then
 * polls: the connection is handed MessageQueue, and Run drains that queue through the
 * MessageParser delegate picked for the protocol, while about once a second it handles overdue
 * wake-ups and queued call-cost lookups. In the other direction, Root_Updated and Root_Deleted
 * react to voicemail, extension property, parameter, wake-up and call changes and send them out
 * through the protocol's notify delegates. The Extensions and WakeUpCalls caches are shared by
 * both directions, and StopEvent ends every loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using ExtensionUtils;
using _BRIVOLIA.UserData;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using System.Globalization;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using GenericUtilsNet;

namespace syleZa
{
	public class MessageHandler : IHostedService
	{
		/// <summary>
		/// Protocol read from parameters in InitPMS; Run and Stop check it to decide on the
		/// Fidelio-only cost polling and the link-end record.
		/// </summary>
		private SuppProtocols Proto;
		private ErrorHandler StopService = null;
		// holds all the extensions with their hotel states in case the PMS asks for it
		private readonly ConcurrentDictionary<string, Extension> Extensions = new ConcurrentDictionary<string, Extension>();
		// holds the wakeup calls
		private readonly ConcurrentDictionary<string, DateTime> WakeUpCalls = new ConcurrentDictionary<string, DateTime>();
		//Cost scheduled call - as temporary solution: only used to delay till the CDR is available in the DB
		private ConcurrentQueue<SheduledCostCall> ScheduledCostCalls;
		/// <summary>
		/// Last sequence number used for a posting; it is incremented before each PS record and
		/// registered in sequenceDescriptorMap so that a later PA reply can be matched.
		/// </summary>
		private int _seqNo;
		/// <summary>
		/// Seconds to wait after a call ends before its CDR is looked up; it defaults to 60 and is
		/// replaced by CALLHISTITERIVL in InitFidelio and on parameter updates.
		/// </summary>
		private int _callHistInt = 60;

		/// <summary>
		/// Created in InitFidelio with no due time, so it fires only after the Connected handler
		/// calls Change on it.
		/// </summary>
		private System.Threading.Timer LinkAliveTimer = null;

		/// <summary>
		/// Maps a sequence number to the posting type of a posting awaiting its PA reply; both
		/// helpers lock the dictionary itself before touching it.
		/// </summary>
		private Dictionary<int, SequenceDescriptor> sequenceDescriptorMap = new Dictionary<int, SequenceDescriptor>();
		/// <summary>
		/// LogicLink notifications awaiting acknowledgment, keyed by transaction number; a type 45
		/// reply removes the entry, and a type 46 reply for a pending transaction causes a send.
		/// </summary>
		private Dictionary<int, UHLLObj> _ackUhlDict = new Dictionary<int, UHLLObj>();

		public static readonly List<int> SupportedMessList = new List<int>
		{
			14,
			15,
			17,
			18,
			19,
			22,
			28,
			36,
			60
		};

		// PMS message constants
		internal const string AuditUser = "PMS";

		/// <summary>
		/// Set by Close or Stop and never reset in this class, so an instance runs once; IsRunning
		/// and the Run loop test it, and it is handed to the connection objects.
		/// </summary>
		private readonly ManualResetEvent StopEvent = new ManualResetEvent(false);

		/// <summary>
		/// Handed to the connection created in InitPMS and drained on the worker thread by
		/// ProcessQueue.
		/// </summary>
		private readonly ConcurrentQueue<object> MessageQueue = new ConcurrentQueue<object>();

		/// <summary>
		/// InitFidelio, InitLogicLink or InitMyPMS assign a set of the delegates below and leave
		/// the rest null; callers that use ?.Invoke skip the null ones.
		/// </summary>
		private MessageParserDelegate MessageParser;

		private delegate void MessageParserDelegate(
			object obj
		);

		private delegate void WakeupNotifyDelegate(string extNo, DateTime date, bool failed);
		private WakeupNotifyDelegate WakeupNotify;


		private delegate void CallNotifyDelegate(
			int talk_duration_seconds,
			DN dn,
			DateTime answTime
		);

		private MessageParserDelegate VMBoxNotify;
		private CallNotifyDelegate CallNotify;
		private MaidCodeDelegate MaidCode;
		private MaidCodeDelegate MinibarCode;

		private delegate void ConnectionDelegate();
		/// <summary>
		/// Run from the link's Connected and Disconnected events, after LoadMaid on connect; only
		/// InitFidelio assigns them, to drive the link-alive timer and the resync.
		/// </summary>
		private ConnectionDelegate Connected;
		private ConnectionDelegate Disconnected;

		private delegate void MaidCodeDelegate(
			string code,
			string extNo
		);

		/// <summary>
		/// Dependencies come from the host's container; the worker thread is only created here and
		/// starts in StartAsync, so nothing talks to the PMS before the host starts the service.
		/// </summary>
		public MessageHandler(
			ILogger<MessageHandler> logger,
			IPhoneSystem phoneSystem,
			IHotelService hotelService,
			ApplicationConfiguration applicationConfiguration,
			NpgsqlDataSource dataSource
		)
		{
			this.hotelService = hotelService;
			this.applicationConfiguration = applicationConfiguration;
			this.dataSource = dataSource;
			this.logger = logger;
			PSRoot = phoneSystem;
			StopService = null;

			WorkerThread = new Thread(ProcessingThread);
			WorkerThread.Name = "ProcessingThread";
		}

		private void InitFidelio()
		{
			MessageParser = InterPretFidelioMess;
			WakeupNotify = FiasSendWakeUpAnsw;
			VMBoxNotify = FiasNewVMessNotif;
			CallNotify = FiasSendExtLineCost;
			MaidCode = FiasSendMaidCode;
			MinibarCode = FiasSendMinibar;

			// Only the Fidelio path creates this queue, and CheckCostCalls, which reads it, runs
			// only when Proto is Fidelio.
			ScheduledCostCalls = new ConcurrentQueue<SheduledCostCall>();

			// A blank parameter keeps the 60 second default; an unparseable one becomes
			// int.MinValue through the fallback given to StringToInt.
			string call_history_int = PSRoot.GetParameterValue("CALLHISTITERIVL");
			// call_history_int must be greater than 60 - billing the call data must be written in the db
			if (!string.IsNullOrWhiteSpace(call_history_int))
				_callHistInt = Utilities.StringToInt(call_history_int, int.MinValue);
			// Each tick sends an LA record to the PMS.
			LinkAliveTimer = new System.Threading.Timer(x => { FiasLinkAlive(); });
			Connected = () =>
			{
				// Example: HOTEL_MODULE_LINK_ALIVE of 30 sends LA 30 seconds after connecting and
				// every 30 seconds after that; a missing, non-numeric or non-positive value leaves
				// the timer idle.
				if (int.TryParse(PSRoot.GetParameterValue("HOTEL_MODULE_LINK_ALIVE"), out int interval) && interval > 0)
					LinkAliveTimer.Change(TimeSpan.FromSeconds(interval), TimeSpan.FromSeconds(interval));
				// Only a value of exactly "1" asks the PMS for a database resync (DR), and it does
				// so on every connect.
				if (PSRoot.GetParameterValue("HOTEL_MODULE_RESYNC_DATABASE") == "1")
					SyncDatabase();
			};
			Disconnected = () =>
			{
				// A due time and period of -1 disable the timer until the next Connected.
				LinkAliveTimer.Change(-1, -1);
			};
		}

		/// <summary>
		/// Called about once a second from Run. Only the head of the queue is examined, so no entry
		/// is sent before its CheckDbTime or ahead of earlier entries. An entry is removed when
		/// FiasSendExtLineCost returns true, which happens whether or not a CDR row was found; it
		/// returns false only when it caught an exception.
		/// </summary>
		private void CheckCostCalls()
		{
			while (ScheduledCostCalls.TryPeek(out var score) && score.CheckDbTime <= DateTime.Now)
			{
				// Cost data is sent regardless if fias accepts it or not!
				if (FiasSendExtLineCost(score))
					ScheduledCostCalls.TryDequeue(out score);
				else
					break;
			}
		}

		/// <summary>
		/// Example: "GI|RN101|" yields "GI", which is looked up in FiasRecords.SuppMessages; text
		/// without '|' is never reported as supported.
		/// </summary>
		public static bool IsSuppMess(string mess)
		{
			int ix = mess.IndexOf('|');
			if (ix == -1)
				return false;
			return FiasRecords.SuppMessages.Contains(mess.Substring(0, ix));
		}

		/// <summary>
		/// Takes the record type before the first '|'; with no '|' Substring gets -1 and throws,
		/// and InterPretFidelioMess catches and logs it.
		/// </summary>
		private static string GetRecordID(string mess)
		{
			return mess.Substring(0, mess.IndexOf('|'));
		}

		/// <summary>
		/// Fidelio MessageParser: splitting on '|' and dropping empty pieces makes fields[0] the
		/// record type, and every other piece starts with a FiasFields prefix that each handler
		/// matches; record types not listed in the switch are ignored without logging.
		/// </summary>
		private void InterPretFidelioMess(object obj)
		{
			try
			{
				string mess = obj.ToString();
				string[] fields = mess.Split('|', StringSplitOptions.RemoveEmptyEntries);
				switch (GetRecordID(mess))
				{
					case "GI":
						FiasCheckIn(fields);
						break;
					case "GO":
						FiasCheckOut(fields);
						break;
					case "GC":
						FiasGuestChange(fields);
						break;
					case "WR":
						FiasWakeUpReq(fields);
						break;
					case "WC":
						FiasClearWakeup(fields);
						break;
					case "RE":
						FiasRoomEquipmentStat(fields);
						break;
					case "XC":
						FiasRemoteCheckOut(fields);
						break;
					case "LS":
						FiasLinkStart();
						break;
					case "LE":
						FiasLinkEnd();
						break;
					case "PA":
						FiasPostingAccepted(fields);
						break;
				}
			}
			catch (Exception e)
			{
				logger.LogError(e, "Error when interpreting the fidelio message: {Message}", obj);
			}
		}

		/// <summary>
		/// Link start message descriptor
		/// </summary>
		private void FiasLinkStart()
		{
			// Answers the PMS's LS with a fixed order: first an LD link description with the
			// current client date, time, version and interface, then one LR record per record type
			// this side uses, listing its fields, and last an LA. A send failure aborts the
			// remaining records and is logged.
			try
			{
				DateTime dtNow = Utilities.ClientNow();
				StringBuilder sb = new StringBuilder();
				sb.Append('\u0002');
				sb.Append("LD");
				sb.Append('|');
				sb.Append(FiasFields.FiasDate);
				sb.Append(dtNow.ToString("yyMMdd", DateTimeFormatInfo.InvariantInfo));
				sb.Append('|');
				sb.Append(FiasFields.FiasTime);
				sb.Append(dtNow.ToString("HHmmss", DateTimeFormatInfo.InvariantInfo));
				sb.Append('|');
				sb.Append(FiasFields.Vers);
				sb.Append("1.01");
				sb.Append('|');
				sb.Append(FiasFields.Interface);
				sb.Append("PB");
				sb.Append('|');
				sb.Append('\u0003');
				var txt = sb.ToString();
				logger.LogDebug("Sending message to PMS: {Data}", txt);
				Link.SendMessage(txt);
				logger.LogInformation("Link description message sent");
				// send link records
				SendFiasRecords("GI", FiasFields.RoomNO, FiasFields.GuestNumber, FiasFields.ShareFlag, FiasFields.GuestName, FiasFields.FirstName, FiasFields.GuestTitle, FiasFields.SwapFlag);
				SendFiasRecords("GO", FiasFields.RoomNO, FiasFields.GuestNumber, FiasFields.ShareFlag, FiasFields.SwapFlag);
				SendFiasRecords("GC", FiasFields.RoomNO, FiasFields.OldRoomNo, FiasFields.GuestNumber, FiasFields.ShareFlag, FiasFields.GuestName, FiasFields.FirstName, FiasFields.GuestTitle);
				SendFiasRecords("WR", FiasFields.RoomNO, FiasFields.FiasDate, FiasFields.FiasTime);
				SendFiasRecords("WC", FiasFields.RoomNO, FiasFields.FiasDate, FiasFields.FiasTime);
				SendFiasRecords("WA", FiasFields.RoomNO, FiasFields.FiasDate, FiasFields.FiasTime, FiasFields.AnswStat);
				SendFiasRecords("RE", FiasFields.RoomNO, FiasFields.DND, FiasFields.RoomRest, FiasFields.RoomStatus, FiasFields.VMStatus, FiasFields.MLStatus);
				SendFiasRecords("PS", FiasFields.RoomNO, FiasFields.TotalAmount, FiasFields.FiasDate, FiasFields.FiasTime,
								FiasFields.SequenceNo, FiasFields.DialedDigits, FiasFields.PostType, FiasFields.MinibarArticle, FiasFields.NoOfArticles,
								FiasFields.Duration, FiasFields.WorkstationID, FiasFields.SalesOutlet
				);
				SendFiasRecords("PA", FiasFields.RoomNO, FiasFields.FiasDate, FiasFields.FiasTime, FiasFields.AnswStat,
								FiasFields.SequenceNo, FiasFields.WorkstationID, FiasFields.SalesOutlet
				);

				// The time is read again so that the LA carries the moment after the LR records
				// were sent.
				dtNow = Utilities.ClientNow();
				StringBuilder linkAlive = new StringBuilder();
				linkAlive.Append('\u0002');
				linkAlive.Append("LA");
				linkAlive.Append('|');
				linkAlive.Append(FiasFields.FiasDate);
				linkAlive.Append(dtNow.ToString("yyMMdd", DateTimeFormatInfo.InvariantInfo));
				linkAlive.Append('|');
				linkAlive.Append(FiasFields.FiasTime);
				linkAlive.Append(dtNow.ToString("HHmmss", DateTimeFormatInfo.InvariantInfo));
				linkAlive.Append('|');
				linkAlive.Append('\u0003');
				txt = linkAlive.ToString();
				logger.LogDebug("Sending message to PMS: {Data}", txt);
				Link.SendMessage(txt);
				logger.LogInformation("Send link description message");
			}
			catch (Exception e)
			{
				logger.LogError(e, "An error occurred while interpreting the Link start message");
			}
		}

		/// <summary>
		/// Send link Alive message with date and time
		/// </summary>
		private void FiasLinkAlive()
		{
			// Timer callback running on a thread-pool thread, so every exception is caught and
			// logged here.
			try
			{
				DateTime dtNow = Utilities.ClientNow();
				StringBuilder sb = new StringBuilder();
				sb.Append('\u0002');
				sb.Append("LA");
				sb.Append('|');
				sb.Append(FiasFields.FiasDate);
				sb.Append(dtNow.ToString("yyMMdd", DateTimeFormatInfo.InvariantInfo));
				sb.Append('|');
				sb.Append(FiasFields.FiasTime);
				sb.Append(dtNow.ToString("HHmmss", DateTimeFormatInfo.InvariantInfo));
				sb.Append('|');
				sb.Append('\u0003');
				var txt = sb.ToString();
				logger.LogDebug("Sending message to PMS: {Data}", txt);
				Link.SendMessage(txt);
				logger.LogInformation("Link alive request message sent");
			}
			catch (Exception e)
			{
				logger.LogError(e, "An error occurred while sending the Link Alive message");
			}
		}

		/// <summary>
		/// Link end Message
		/// </summary>
		private void FiasLinkEnd()
		{
			// Called for an incoming LE record and from Stop before StopEvent is set; it answers
			// with an LE stamped with the current client time.
			try
			{
				DateTime dtNow = Utilities.ClientNow();
				StringBuilder sb = new StringBuilder();
				sb.Append('\u0002');
				sb.Append("LE");
				sb.Append('|');
				sb.Append(FiasFields.FiasDate);
				sb.Append(dtNow.ToString("yyMMdd", DateTimeFormatInfo.InvariantInfo));
				sb.Append('|');
				sb.Append(FiasFields.FiasTime);
				sb.Append(dtNow.ToString("HHmmss", DateTimeFormatInfo.InvariantInfo));
				sb.Append('|');
				sb.Append('\u0003');
				var txt = sb.ToString();
				logger.LogDebug("Sending message to PMS: {Data}", txt);
				if (Link != null)   // can be null when stopping the service
				{
					Link.SendMessage(txt);
					logger.LogInformation("Link end message sent");
				}
			}
			catch (Exception e)
			{
				logger.LogError(e, "An error occurred while interpreting the Link end message");
			}
		}

		/// <summary>
		/// Database resync
		/// </summary>
		private void SyncDatabase()
		{
			// Asks the PMS to resend its room data with a DR record; the Fidelio Connected handler
			// calls it when HOTEL_MODULE_RESYNC_DATABASE is "1".
			try
			{
				StringBuilder sb = new StringBuilder();
				sb.Append('\u0002');
				sb.Append("DR");
				sb.Append('|');
				sb.Append(FiasFields.FiasDate);
				sb.Append(DateTime.Now.ToString("yyMMdd", DateTimeFormatInfo.InvariantInfo));
				sb.Append('|');
				sb.Append(FiasFields.FiasTime);
				sb.Append(DateTime.Now.ToString("HHmmss", DateTimeFormatInfo.InvariantInfo));
				sb.Append('|');
				sb.Append('\u0003');
				var txt = sb.ToString();
				logger.LogDebug("Sending message to PMS: {Data}", txt);
				Link.SendMessage(txt);
				logger.LogInformation("Database synchronization request message sent");
			}
			catch (Exception e)
			{

				logger.LogError(e, "An error occurred while sending Database Resync message");

			}
		}

		/// <summary>
		/// Builds one LR record: the record indicator followed by the command, then the field list
		/// prefix followed by the field identifiers joined without separators. With no fields
		/// nothing is sent, and records[0] is used only for the log line.
		/// </summary>
		private void SendFiasRecords(string command, params string[] records)
		{
			if (records.Length == 0)
				return;
			StringBuilder sb = new StringBuilder();
			sb.Append('\u0002');
			sb.Append("LR");
			sb.Append('|');
			sb.Append(FiasFields.RecIndicator);
			sb.Append(command);
			sb.Append('|');
			sb.Append(FiasFields.FieldList);
			foreach (var record in records)
				sb.Append(record);
			sb.Append('|');
			sb.Append('\u0003');
			var txt = sb.ToString();
			logger.LogDebug("Sending message to PMS: {Data}", txt);
			Link.SendMessage(txt);
			logger.LogInformation("Send link record for: {Record}", records[0]);
		}

		/// <summary>
		/// Guest check in record
		/// </summary>
		/// <param name="fieldsArr">extNo,  fName, lName, title</param>
		private void FiasCheckIn(string[] fieldsArr)
		{
			string fName = string.Empty;
			string lName = string.Empty;
			string title = string.Empty;
			string extNo = string.Empty;

			// Each field is recognized by its prefix and the prefix removed; a repeated field
			// keeps its last value, and a missing room number leaves extNo empty.
			foreach (var txt in fieldsArr)
			{
				if (txt.StartsWith(FiasFields.RoomNO, StringComparison.Ordinal)) extNo = txt.Replace(FiasFields.RoomNO, string.Empty);
				else if (txt.StartsWith(FiasFields.GuestName, StringComparison.Ordinal)) fName = txt.Replace(FiasFields.GuestName, string.Empty);
				else if (txt.StartsWith(FiasFields.FirstName, StringComparison.Ordinal)) lName = txt.Replace(FiasFields.FirstName, string.Empty);
				else if (txt.StartsWith(FiasFields.GuestTitle, StringComparison.Ordinal)) title = txt.Replace(FiasFields.GuestTitle, string.Empty);
			}
			// With first-name value F and guest-name (surname) value G the result is "F G", which
			// RoomCheckin splits at the first space into first name F and last name G; without F
			// the first name is empty. The title is not stored, as in a guest change.
			fName = $"{lName} {fName}";

			RoomCheckin(extNo, fName);
			return;
		}

		/// <summary>
		/// Guest check out record
		/// </summary>
		/// <param name="fieldsArr">extNo, share flag, and swap flag</param>
		private void FiasCheckOut(string[] fieldsArr)
		{
			// Defaults to "N" so that a GO without a share flag still checks the room out.
			string shareStatus = "N";
			string extNo = string.Empty;

			foreach (var txt in fieldsArr)
			{
				if (txt.StartsWith(FiasFields.RoomNO, StringComparison.Ordinal)) extNo = txt.Replace(FiasFields.RoomNO, string.Empty);
				// Swap shareFlag is never used
				else if (txt.StartsWith(FiasFields.ShareFlag, StringComparison.Ordinal)) shareStatus = txt.Replace(FiasFields.ShareFlag, string.Empty);
			}
			// A share flag of "Y" skips the checkout; any other value clears the room.
			if (shareStatus != "Y")
				RoomCheckout(extNo);
		}

		/// <summary>
		/// Remote Checkout record
		/// </summary>
		/// <param name="fieldsArr">extNo, answer status</param>
		private void FiasRemoteCheckOut(string[] fieldsArr)
		{
			string extNo = string.Empty;
			string answerStat = string.Empty;

			foreach (var txt in fieldsArr)
			{
				if (txt.StartsWith(FiasFields.RoomNO, StringComparison.Ordinal)) extNo = txt.Replace(FiasFields.RoomNO, string.Empty);
				else if (txt.StartsWith(FiasFields.AnswStat, StringComparison.Ordinal)) answerStat = txt.Replace(FiasFields.AnswStat, string.Empty);
			}

			// Only an answer status of exactly "OK" clears the room; other statuses are dropped.
			if (answerStat == "OK")
			{
				logger.LogInformation("Received remote check out message");
				RoomCheckout(extNo);
			}
		}

		/// <summary>
		/// Guest Change record: moves the guest from the old room or updates the guest name
		/// </summary>
		/// <param name="fieldsArr">roomNo, oldRoomNo, fName, lName, title</param>
		private void FiasGuestChange(string[] fieldsArr)
		{
			string newRoomNo = string.Empty;
			string oldRoomNo = string.Empty;
			string firstname = "";
			string lastname = "";
			foreach (var txt in fieldsArr)
			{
				if (txt.StartsWith(FiasFields.RoomNO, StringComparison.Ordinal)) newRoomNo = txt.Replace(FiasFields.RoomNO, string.Empty);
				else if (txt.StartsWith(FiasFields.OldRoomNo, StringComparison.Ordinal)) oldRoomNo = txt.Replace(FiasFields.OldRoomNo, string.Empty);
				else if (txt.StartsWith(FiasFields.GuestName, StringComparison.Ordinal)) lastname = txt.Replace(FiasFields.GuestName, string.Empty);
				else if (txt.StartsWith(FiasFields.FirstName, StringComparison.Ordinal)) firstname = txt.Replace(FiasFields.FirstName, string.Empty) + " ";
				else if (txt.StartsWith(FiasFields.GuestTitle, StringComparison.Ordinal)) txt.Replace(FiasFields.GuestTitle, string.Empty);
			}

			// The target room must be in the in-memory cache, not just in the phone system; an
			// unknown number is logged and ignored.
			var toRoom = FindExtension(newRoomNo);

			if (toRoom == null)
			{
				logger.LogInformation("The provided extension for guest change is invalid {Number}", newRoomNo);
				return;
			}
			if (!IsHotelRoom(toRoom))
				return;

			// the guest was moved from another room: take over the name of the old room
			if (oldRoomNo != string.Empty)
			{
				// The old room must also be cached. Its names are read before RoomCheckout so the
				// move carries them over, and the new room is checked in with "FirstName
				// LastName", which RoomCheckin splits back at the first space; in this branch the
				// names in the GC record are not used.
				var fromRoom = FindExtension(oldRoomNo);
				if (fromRoom == null)
				{
					logger.LogInformation("The provided old extension for guest change is invalid {Number}", oldRoomNo);
					return;
				}
				var oldFirstName = fromRoom.FirstName;
				var oldLastName = fromRoom.LastName;
				RoomCheckout(oldRoomNo);
				RoomCheckin(newRoomNo, oldFirstName + " " + oldLastName);
				return;
			}
			// Without an old room number the record renames the guest: nameOnly is true, and the
			// link's remote address is passed along with AuditUser.
			hotelService.Assign(newRoomNo, firstname, lastname, true, AuditUser, Link.GetRemoteAddress());
		}

		/// <summary>
		/// Wake Up Request
		/// </summary>
		/// <param name="fieldsArr">extNo, wakeUp date, and time</param>
		private void FiasWakeUpReq(string[] fieldsArr)
		{
			string extNo = string.Empty;
			string date = string.Empty;
			string time = string.Empty;

			foreach (var txt in fieldsArr)
			{
				if (txt.StartsWith(FiasFields.RoomNO, StringComparison.Ordinal)) extNo = txt.Replace(FiasFields.RoomNO, string.Empty);
				else if (txt.StartsWith(FiasFields.FiasDate, StringComparison.Ordinal)) date = txt.Replace(FiasFields.FiasDate, string.Empty);
				else if (txt.StartsWith(FiasFields.FiasTime, StringComparison.Ordinal)) time = txt.Replace(FiasFields.FiasTime, string.Empty);
			}

			// Requires a cached extension that is a hotel room. Date (yyMMdd) and time (HHmmss)
			// are joined and parsed as local time, so a missing or malformed part throws out to
			// the catch in InterPretFidelioMess.
			var ext = FindExtension(extNo);
			if (ext == null)
			{
				logger.LogInformation("The provided extension '{Number}' for wake-up time is invalid", extNo);
				return;
			}
			if (!IsHotelRoom(ext))
				return;
			var dt = DateTime.ParseExact(date + time, "yyMMddHHmmss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeLocal);
			logger.LogInformation("Set wake-up for extension {Number} at {Time} (local time of PMS)", extNo, dt);
			// SetWakeup converts to UTC, and that UTC value is what the hotel service and
			// WakeUpCalls keep.
			SetWakeup(extNo, dt);
		}
		/// <summary>
		/// Clear Wake Up Request
		/// </summary>
		/// <param name="fieldsArr">extNo, wakeUp date, time</param>
		private void FiasClearWakeup(string[] fieldsArr)
		{
			string extNo = string.Empty;

			// Only the room number matters; the loop stops at the first room number field and
			// never reads the date or time.
			foreach (var txt in fieldsArr)
				if (txt.StartsWith(FiasFields.RoomNO, StringComparison.Ordinal)) { extNo = txt.Replace(FiasFields.RoomNO, string.Empty); break; }

			// This overload looks the room up in the phone system rather than in the cache.
			if (!IsHotelRoom(extNo))
				return;
			DeleteWakeup(extNo);
		}

		private void FiasSendClear(string extNo)
		{
			try
			{
				StringBuilder sb = new StringBuilder();
				sb.Append('\u0002');
				sb.Append("WC");
				sb.Append('|');
				sb.Append(FiasFields.RoomNO);
				sb.Append(extNo);
				sb.Append('|');
				sb.Append(FiasFields.FiasDate);
				sb.Append('|');
				sb.Append(FiasFields.FiasTime);
				sb.Append('|');
				sb.Append('\u0003');
				var txt = sb.ToString();
				logger.LogDebug("Sending message to PMS: {Data}", txt);
				Link.SendMessage(txt);
				logger.LogInformation("Send clear wake-up call(fidelio) for extension: {Number}", extNo);
			}
			catch (Exception e)
			{
				logger.LogError(e, "An error occurred while sending the clear wake-up call fias message");
			}
		}

		private void FiasSendWakeUpAnsw(string extNo, DateTime date, bool failed)
		{
			// WakeUpCalls holds UTC times. When HOTEL_MODULE_WAKE_UP_TIME is missing or "0" the
			// time is converted to local before formatting; any other value sends the stored value
			// as is.
			var useCorrectPmsTime = PSRoot.GetParameterValue("HOTEL_MODULE_WAKE_UP_TIME");
			if (useCorrectPmsTime == null || useCorrectPmsTime == "0")
				date = date.ToLocalTime();

			try
			{
				StringBuilder sb = new StringBuilder();
				sb.Append('\u0002');
				sb.Append("WA");
				sb.Append('|');
				sb.Append(FiasFields.RoomNO);
				sb.Append(extNo);
				sb.Append('|');
				sb.Append(FiasFields.FiasDate);
				sb.Append(date.ToString("yyMMdd", DateTimeFormatInfo.InvariantInfo));
				sb.Append('|');
				sb.Append(FiasFields.FiasTime);
				sb.Append(date.ToString("HHmmss", DateTimeFormatInfo.InvariantInfo));
				sb.Append('|');
				sb.Append(FiasFields.AnswStat);
				// failed selects the no-response status; otherwise the OK status is sent.
				sb.Append(failed ? FiasFields.AnswStatNoResp : FiasFields.AnswStatOk);
				sb.Append('|');
				sb.Append('\u0003');
				var txt = sb.ToString();
				logger.LogDebug("Sending message to PMS: {Data}", txt);
				Link.SendMessage(txt);
				logger.LogInformation("Send answer wake-up call for extension: {Number}", extNo);
			}
			catch (Exception e)
			{
				logger.LogError(e, "An error occurred while sending the wake-up answer for extension: {Number}", extNo);
			}
		}
		/// <summary>
		/// Room Equipment Status
		/// </summary>
		/// <param name="fieldsArr">extNo, do not disturb status, and restricting status</param>
		private void FiasRoomEquipmentStat(string[] fieldsArr)
		{
			string extNo = string.Empty;
			string dndStat = string.Empty;
			string restrStat = string.Empty;

			foreach (var txt in fieldsArr)
			{
				if (txt.StartsWith(FiasFields.RoomNO, StringComparison.Ordinal)) extNo = txt.Replace(FiasFields.RoomNO, string.Empty);
				else if (txt.StartsWith(FiasFields.DND, StringComparison.Ordinal)) dndStat = txt.Replace(FiasFields.DND, string.Empty);
				else if (txt.StartsWith(FiasFields.RoomRest, StringComparison.Ordinal)) restrStat = txt.Replace(FiasFields.RoomRest, string.Empty);
			}

			// The lookup uses the cache; DND and restriction are applied independently, each only
			// when its field is present in the record.
			var dn = FindExtension(extNo);
			if (dn == null)
			{
				logger.LogInformation("Extension ext {Number} doesn't exists in the system. Pms message failed", extNo);
				return;
			}

			if (dndStat != string.Empty)
				SetDNStatus(extNo, string.Equals(dndStat, "y", StringComparison.OrdinalIgnoreCase) ? "1" : "0");
			if (restrStat != string.Empty)
				RestrictPhone(dn, restrStat.Trim());
		}

		/// <summary>
		/// Reports a maid code as an RE record whose room status is the dialed code;
		/// SendMaidCode(Extension) calls it through the MaidCode delegate.
		/// </summary>
		private void FiasSendMaidCode(string dialCode, string extNo)
		{
			try
			{
				StringBuilder sb = new StringBuilder();
				sb.Append('\u0002');
				sb.Append("RE");
				sb.Append('|');
				sb.Append(FiasFields.RoomNO);
				sb.Append(extNo);
				sb.Append('|');
				sb.Append(FiasFields.RoomStatus);
				sb.Append(dialCode);
				sb.Append('|');
				sb.Append('\u0003');
				var txt = sb.ToString();
				logger.LogDebug("Sending message to PMS: {Data}", txt);
				Link.SendMessage(txt);
				logger.LogInformation("Send made code {Code} for extension: {Number}", dialCode, extNo);
			}
			catch (Exception e)
			{
				logger.LogError(e, "An error occurred while sending the maid code for extension: {Number}", extNo);
			}
		}

		/// <summary>
		/// Fidelio VMBoxNotify: sends an RE whose voicemail status is two two-digit counts, new
		/// then old. Example: New 3 and Total 5 give "0302"; counts above 99 give more digits,
		/// because PadLeft never shortens.
		/// </summary>
		private void FiasNewVMessNotif(object obj)
		{
			try
			{
				Extension ext = obj as Extension;
				StringBuilder sb = new StringBuilder();
				sb.Append('\u0002');
				sb.Append("RE");
				sb.Append('|');
				sb.Append(FiasFields.RoomNO);
				sb.Append(ext.Number);
				sb.Append('|');
				sb.Append(FiasFields.VMStatus);
				//New and old vmails
				sb.Append(ext.VoiceMailBox.New.ToString().PadLeft(2, '0') +
						  (ext.VoiceMailBox.Total - ext.VoiceMailBox.New).ToString().PadLeft(2, '0'));
				sb.Append('|');
				sb.Append('\u0003');
				var txt = sb.ToString();
				logger.LogDebug("Sending message to PMS: {Data}", txt);
				Link.SendMessage(txt);
			}
			catch (Exception e)
			{
				logger.LogError(e, "An error occurred while sending new voice mail message notification");
			}
		}

		/// <summary>
		/// Add a new sequence number and posting type to the collection
		/// </summary>
		/// <param name="seqNo">The sequence number sent to the PMS with a posting request.</param>
		/// <param name="postingType">Specifies the posting (charge) type to distinguish between different kinds of charges</param>
		private void addPostingSequence(int seqNo, PostingTypes postingType)
		{
			// Expired entries are purged on every add, so postings whose reply never comes do not
			// pile up. Dictionary.Add throws when seqNo is still present, and the posting senders'
			// catch blocks log it.
			lock (sequenceDescriptorMap)
			{
				// remove expired sequence numbers
				List<int> expiredSequenceNos = new List<int>();
				foreach (var kvp in sequenceDescriptorMap)
				{
					if (kvp.Value.IsExpired)
					{
						expiredSequenceNos.Add(kvp.Key);
					}
				}
				foreach (var expiredSeqNo in expiredSequenceNos)
				{
					sequenceDescriptorMap.Remove(expiredSeqNo);
				}
				// add new sequence number
				sequenceDescriptorMap.Add(seqNo, new SequenceDescriptor(postingType));
			}
		}

		/// <summary>
		/// Get the posting type for a sequence number.  The sequence number is removed
		/// during the process.
		/// </summary>
		/// <param name="seqNo">The sequence number to get the assoiciated posting type for.</param>
		/// <returns>The posting type associated with the given sequence number</returns>
		private PostingTypes getPostingType(int seqNo)
		{
			lock (sequenceDescriptorMap)
			{
				// Remove both reads and deletes the entry, so a second PA for the same sequence
				// number gets Unknown.
				if (sequenceDescriptorMap.Remove(seqNo, out var desc))
				{
					return desc.PostingType;
				}
				else
				{
					return PostingTypes.Unknown;
				}
			}
		}

		/// <summary>
		/// Only the sequence number is used. An empty or non-numeric value makes Convert.ToInt32
		/// throw, which InterPretFidelioMess catches. A number that is unknown or already expired
		/// is logged as an error.
		/// </summary>
		private void FiasPostingAccepted(string[] fieldsArr)
		{
			var sequenceNoStr = "";

			foreach (var txt in fieldsArr)
			{
				if (txt.StartsWith(FiasFields.RoomNO, StringComparison.Ordinal)) txt.Replace(FiasFields.RoomNO, string.Empty);
				else if (txt.StartsWith(FiasFields.FiasDate, StringComparison.Ordinal)) txt.Replace(FiasFields.FiasDate, string.Empty);
				else if (txt.StartsWith(FiasFields.FiasTime, StringComparison.Ordinal)) txt.Replace(FiasFields.FiasTime, string.Empty);
				else if (txt.StartsWith(FiasFields.AnswStat, StringComparison.Ordinal)) txt.Replace(FiasFields.AnswStat, string.Empty);
				else if (txt.StartsWith(FiasFields.SequenceNo, StringComparison.Ordinal)) sequenceNoStr = txt.Replace(FiasFields.SequenceNo, string.Empty);
			}

			var postingType = getPostingType(Convert.ToInt32(sequenceNoStr));

			if (postingType == PostingTypes.Unknown)
			{
				logger.LogError("Posting response arrived for sequence '{Seq}', but posting type could not be matched.", sequenceNoStr);
			}
		}

		/// <summary>
		/// Send External line call cost to Fidelio PMS
		/// </summary>
		/// <param name="seconds">Talking time in seconds</param>
		/// <param name="dnNo">Extension Number</param>
		private void FiasSendExtLineCost(int seconds, DN dnNo, DateTime ansTime)
		{
			// Fidelio CallNotify: posts nothing itself but queues the call so that CheckCostCalls
			// looks up its CDR later; the seconds argument is only logged.
			try
			{
				logger.LogInformation("Send external line cost for extension: {Number} with talking time: {Seconds}", dnNo, seconds);
				// A year below 1000 is moved to the current UTC year, keeping month, day and time
				// of day.
				if (ansTime.Year < 1000)
					ansTime = ansTime.AddYears(DateTime.UtcNow.Year - ansTime.Year);
				// call information for charging can be written in the CDR database with huge delay only (this making time is stored originally by the media server)
				// as temporary solution will wait some time after the end of call as a workaround
				DateTime checkTime = DateTime.Now;
				// (if call was started at 12:34:00 and ended at 12:54:05 only 12:54 is stored as start time)
				// so aded to the timespan a little offset
				checkTime = checkTime.AddSeconds(_callHistInt + 5);
				// Example: with _callHistInt 60, a call reported at 12:54:05 is looked up no
				// earlier than 12:55:10.
				ScheduledCostCalls.Enqueue(new SheduledCostCall(ansTime, checkTime, dnNo.Number));
			}
			catch (Exception e)
			{
				logger.LogError(e, "An error occurred while sending the external line cost for extension: {Number}", dnNo.Number);
			}
		}

		static DateTime RoundToSeconds(DateTime dt)
		{
			return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
		}

		/// <summary>
		/// Formats a time as yyyy-MM-ddTHH:mm:ss with Utilities.EnCulture, for the one-second
		/// window literals in the CDR query.
		/// </summary>
		static string ToDBTime(DateTime dt)
		{
			return dt.ToString("yyyy-MM-ddTHH:mm:ss", Utilities.EnCulture);
		}

		/// <summary>
		/// Looks up the CDR of a queued call and posts its charge as a PS record. The query matches
		/// an answered call whose start plus ringing duration lies within one second either side of
		/// the queued answer time, through a participant with positive billing cost whose segment
		/// source party has the extension's number; only the first row is used.
		/// </summary>
		private bool FiasSendExtLineCost(SheduledCostCall sheduledCostCall)
		{
			var extNo = sheduledCostCall.ExtNo;
			var answTime = sheduledCostCall.AnswTime;
			//Just check that the answer time is cas the same as of the scheduled task
			string sql = "SELECT @ext AS from_no, i.caller_number AS to_no, p.start_time AS starttime, p.end_time AS endtime, p.answer_time AS answertime, " +
						 "p.billing_rate AS rate, p.billing_duration AS duration, round(p.billing_cost, 2) AS totalcost FROM cl_calls c, cl_participants p, cl_party_info i, cl_segments s " +
						 "WHERE " +
						$"c.is_answered AND c.start_time + c.ringing_dur between '{ToDBTime(answTime.AddSeconds(-1))}' AND '{ToDBTime(answTime.AddSeconds(1))}' AND " +
						  "c.id = p.call_id AND p.billing_cost > 0 AND p.info_id = i.id AND s.call_id = p.call_id AND s.dst_part_id = p.id AND " +
						  "@ext = (SELECT ii.dn FROM cl_participants pp, cl_party_info ii WHERE pp.call_id = p.call_id AND pp.id = s.src_part_id AND pp.info_id = ii.id)";
			try
			{
				using var cn = dataSource.OpenConnection();
				using var cmd = new NpgsqlCommand(sql, cn) { CommandTimeout = 0 };
				cmd.Parameters.AddWithValue("ext", extNo ?? string.Empty);
				using var rdr = cmd.ExecuteReader(CommandBehavior.Default);
				// When no row matches, the method still returns true, so the entry leaves the
				// queue without a posting.
				if (rdr.Read())
				{
					if (!(rdr["duration"] is TimeSpan))
					{
						logger.LogError("The duration '{Duration}' obtained from database could not be converted to TimeSpan, call information will not be sent to PMS.", rdr["duration"]);
						// Returning true here also drops the entry instead of retrying it.
						return true;
					}
					TimeSpan dur = (TimeSpan)rdr["duration"];
					DateTime startTime = (DateTime)rdr["starttime"];
					decimal totalcost = (decimal)rdr["totalcost"];
					decimal rate = (decimal)rdr["rate"];
					// The charge is recomputed from billed duration and rate; the database total
					// cost only goes to the log.
					var total_amount = dur.TotalMinutes;
					var roundUpStr = PSRoot.GetParameterValue("BILLINGROUNDUP");
					bool bRoundUp = !string.IsNullOrEmpty(roundUpStr) && roundUpStr == "1";
					if (bRoundUp)
						// round up by minute - math.ceiling cannot be used here
						total_amount = (long)(total_amount + .999);
					// Example: 3 minutes at rate 0.20 gives 0.60; without round-up, 2.5 minutes
					// gives 0.50.
					var calculatedTotalcost = decimal.Round((decimal)total_amount * rate, 2);
					// Whole units and two-digit cents are concatenated, and leading zeros are then
					// trimmed: 0.60 gives "060" and then "60", while 12.05 gives "1205".
					string total_charge = ((int)Math.Truncate(calculatedTotalcost)).ToString() + ((int)((calculatedTotalcost - Math.Truncate(calculatedTotalcost)) * 100)).ToString("D2");
					total_charge = total_charge.TrimStart('0');       // The PBX does the charging round math
					logger.LogDebug("totalcost from DB={Total}, duration={Duration}, roundup={Roundup}, calculated={Calculated}, rate={Rate}", totalcost, dur, bRoundUp ? "min" : "sec", calculatedTotalcost, rate);

					// The sequence number is registered before sending, so a quick PA reply can
					// already be matched.
					var seqNo = Interlocked.Increment(ref _seqNo);
					addPostingSequence(seqNo, PostingTypes.CallCharge);

					StringBuilder sb = new StringBuilder();
					sb.Append('\u0002');
					sb.Append("PS");
					sb.Append('|');
					sb.Append(FiasFields.RoomNO);
					sb.Append(extNo);
					sb.Append('|');
					sb.Append(FiasFields.TotalAmount);
					sb.Append(total_charge);
					sb.Append('|');
					sb.Append(FiasFields.FiasDate);
					sb.Append(startTime.ToString("yyMMdd", DateTimeFormatInfo.InvariantInfo));
					sb.Append('|');
					sb.Append(FiasFields.FiasTime);
					sb.Append(startTime.ToString("HHmmss", DateTimeFormatInfo.InvariantInfo));
					sb.Append('|');
					sb.Append(FiasFields.SequenceNo);
					sb.Append(seqNo);
					sb.Append('|');
					string to_no = rdr["to_no"].ToString();
					if (to_no == null) to_no = string.Empty;
					sb.Append(FiasFields.DialedDigits);
					sb.Append(to_no);
					sb.Append('|');
					sb.Append(FiasFields.PostType);
					sb.Append('C');         // call charge
					sb.Append('|');
					sb.Append(FiasFields.Duration);
					// The duration is sent as HHmmss built from the TimeSpan components, e.g.
					// 1:02:03 becomes "010203".
					sb.Append(string.Format("{0:D2}{1:D2}{2:D2}", dur.Hours, dur.Minutes, dur.Seconds));
					sb.Append('|');
					// Destinations starting with the international prefix (default "00") are
					// posted with sales outlet 2, all others with 1.
					var interPrefix = PSRoot.GetParameterValue(ParameterDefinitions.SalesOutletInternationalPrefix.Name);
					if (string.IsNullOrWhiteSpace(interPrefix))
					{
						interPrefix = "00";
					}
					sb.Append(FiasFields.SalesOutlet);
					sb.Append(to_no.StartsWith(interPrefix, StringComparison.Ordinal) ? 2 : 1);     // foreign / domestic call
					sb.Append('|');
					sb.Append('\u0003');
					var txt = sb.ToString();
					logger.LogDebug("Sending message to PMS: {Data}", txt);
					Link.SendMessage(txt);
					logger.LogInformation("Call charge information successfully sent for extension: {Number} to destination {Dest} with sequence no {Seq}", extNo, rdr["to_no"], seqNo);
				}
				return true;
			}
			catch (Exception e)
			{
				logger.LogError(e, "An error occurred while sending the external line cost for extension: {Number}", extNo);
				// False keeps the entry at the head of the queue for CheckCostCalls.
				return false;
			}
		}

		/// <summary>
		/// Fidelio MinibarCode: the dialed code is split on '*' into article and count pairs, all
		/// posted in one PS record with post type M and a new sequence number. Example:
		/// "*12*3*45*1" gives article 12 with count 3 and article 45 with count 1; "*12*3*45" has
		/// an odd number of parts and is rejected with a warning.
		/// </summary>
		private void FiasSendMinibar(string dialCode, string extNo)
		{
			var AnyMinibar = dialCode.Split('*', StringSplitOptions.RemoveEmptyEntries);

			if (AnyMinibar.Length == 0 || AnyMinibar.Length % 2 != 0)
			{
				logger.LogWarning("Invalid minibar sequence {DialCode} from room {Number}", dialCode, extNo);
				return;
			}

			try
			{
				StringBuilder sb = new StringBuilder();
				sb.Append('\u0002');
				sb.Append("PS");
				sb.Append('|');
				sb.Append(FiasFields.RoomNO);
				sb.Append(extNo);
				sb.Append('|');
				sb.Append(FiasFields.PostType);
				sb.Append('M'); //minibar
				sb.Append('|');
				// Registered before the record is sent, so the PA reply can be matched.
				var seqNo = Interlocked.Increment(ref _seqNo);
				addPostingSequence(seqNo, PostingTypes.Minibar);
				for (int i = 0; i < AnyMinibar.Length; i += 2)
				{
					sb.Append(FiasFields.MinibarArticle);
					sb.Append(AnyMinibar[i]);
					sb.Append('|');
					sb.Append(FiasFields.NoOfArticles);
					var count = AnyMinibar[i + 1];
					sb.Append(count);
					sb.Append('|');
					logger.LogInformation("Minibar article {Article}, #{Count} for room {Number}", AnyMinibar[i], count, extNo);
				}
				DateTime dt = DateTime.Now;
				sb.Append(FiasFields.FiasDate);
				sb.Append(dt.ToString("yyMMdd", DateTimeFormatInfo.InvariantInfo));
				sb.Append('|');
				sb.Append(FiasFields.FiasTime);
				sb.Append(dt.ToString("HHmmss", DateTimeFormatInfo.InvariantInfo));
				sb.Append('|');
				sb.Append(FiasFields.SequenceNo);
				sb.Append(seqNo);
				sb.Append('|');
				sb.Append('\u0003');
				var txt = sb.ToString();
				logger.LogDebug("Sending message to PMS: {Data}", txt);
				Link.SendMessage(txt);
				logger.LogInformation("Send minibar code {Code} for extension: {Number}", dialCode, extNo);
			}
			catch (Exception e)
			{
				logger.LogError(e, "An error occurred while sending the minibar code for extension: {Number}", extNo);
			}
		}

		/// <summary>
		/// Initialize BRIVOLIA LogicLink protocol spectific properties
		/// </summary>
		private void InitLogicLink()
		{
			// LogicLink assigns only a parser and a voicemail notifier; the other protocol
			// delegates stay null.
			MessageParser = InterpretUHLLMess;
			VMBoxNotify = SendUHLLNewMessNotif;
		}

		/// <summary>
		/// Message delegate method to interpret LogicLink messages.
		/// </summary>
		/// <param name="obj">Received LogicLink message</param>
		private void InterpretUHLLMess(object obj)
		{
			// Every incoming message except types 45 and 46 is acknowledged first, with a type 45
			// reply that carries the same transaction and sequence numbers, and only then handled.
			var uhllObj = obj as UHLLObj;
			//The acknowledment message type is: 45
			if (!(uhllObj.messType == 45 || uhllObj.messType == 46))
			{
				var respMess = new UHLLObj
				{
					dmm = "333",
					messType = 45,
					transaction = uhllObj.transaction,
					seqNo = uhllObj.seqNo
				};
				Link.SendMessage(FlattenUhlData(respMess));
			}
			switch (uhllObj.messType)
			{
				case 14:  // check in
				{
					UhllCheckinRoom(uhllObj);
					return;
				}
				case 15:  // check out
				{
					UhllCheckOutRoom(uhllObj);
					return;
				}
				case 18:  // move room
				{
					UhllMoveRoom(uhllObj);
					return;
				}
				case 19:  // do not disturb
				{
					SetUhllDndStat(uhllObj);
					return;
				}
				case 22:  // request message count
				{
					UhllRequestMessCount(uhllObj);
					return;
				}
				case 60:  // restrict phone
				{
					UhllRestrictPhone(uhllObj);
					return;
				}
				case 45:  //This is the MESP message used only for acknowledging the messages in LogicLink protocol:
				{
					// Completes a notification recorded by SendUHLLNewMessNotif; removing an
					// unknown transaction does nothing.
					lock (_ackUhlDict)
						_ackUhlDict.Remove(uhllObj.transaction);
					return;
				}
				case 46:
				{
					// Resends the stored notification only while its transaction is still
					// awaiting acknowledgment.
					lock (_ackUhlDict)
					{
						if (_ackUhlDict.TryGetValue(uhllObj.transaction, out var pending))
						{
							Link.SendMessage(FlattenUhlData(pending));
						}
					}
					break;
				}
			}
		}

		/// <summary>
		/// Protocol specific function. Interpret the message for checkin the phone's user.
		/// </summary>
		/// <param name="uhllObj"> PMS Message holding the extension number and room guest name</param>
		private void UhllCheckinRoom(UHLLObj uhllObj)
		{
			try
			{
				// GetDFIDData collects the message fields by identifier, and the handlers below
				// read the room data from that result.
				var drawer = GetDFIDData(uhllObj);

				RoomCheckin(drawer.ExtNumber, drawer.FulName);
			}
			catch (Exception e)
			{
				logger.LogError(e, "Uhll Check in Room error: ");
			}
		}

		/// <summary>
		/// Protocol specific function. Interpret the message for checkout the phone's user.
		/// </summary>
		/// <param name="uhllObj"> PMS Message holding the extension number</param>
		private void UhllCheckOutRoom(UHLLObj uhllObj)
		{
			try
			{
				var drawer = GetDFIDData(uhllObj);

				RoomCheckout(drawer.ExtNumber);
				logger.LogTrace("Check out for extension: {Number}", drawer.ExtNumber);
			}
			catch (Exception e)
			{
				logger.LogError(e, "Uhll Check out Room error: ");
			}
		}

		/// <summary>
		/// Moves phone's user from one room to another
		/// </summary>
		/// <param name="uhllObj"> PMS Message holding the extension number and new extension number</param>
		private void UhllMoveRoom(UHLLObj uhllObj)
		{
			try
			{
				var drawer = GetDFIDData(uhllObj);

				// The old room is cleared before the new one is checked in with the name from the
				// message.
				RoomCheckout(drawer.ExtNumber);
				RoomCheckin(drawer.NewExtNumber, drawer.FulName);
				logger.LogTrace("Check out from: {Number}", drawer.ExtNumber);
			}
			catch (Exception e)
			{
				logger.LogError(e, "Uhll move Room error: ");
			}
		}

		/// <summary>
		/// Set extension's do not disturb status
		/// </summary>
		/// <param name="uhllObj">PMS Message holding the extension number and dnd statue</param>
		private void SetUhllDndStat(UHLLObj uhllObj)
		{
			try
			{
				var drawer = GetDFIDData(uhllObj);

				// GenStat goes straight to SetDNStatus, where "0" means available and any other
				// value busy.
				SetDNStatus(drawer.ExtNumber, drawer.GenStat);
			}
			catch (Exception e)
			{
				logger.LogError(e, "Uhll DnD status error: ");
			}
		}

		/// <summary>
		/// Protocol specific: Set new message waiting indicator for room
		/// </summary>
		/// <param name="uhllObj">PMS Message holding the extension number</param>
		private void UhllGuestMessStat(UHLLObj uhllObj)
		{
			try
			{
				var drawer = GetDFIDData(uhllObj);

				FindExtension(drawer.ExtNumber);
				logger.LogTrace("Set quest message status for extension: {Number}", drawer.ExtNumber);
			}
			catch (Exception e)
			{
				logger.LogError(e, "Uhll guest message status error: ");
			}
		}

		/// <summary>
		/// Sets extension's phone restriction status to prevent phone from making international or external calls
		/// </summary>
		/// <param name="uhllObj">PMS Message holding the extension number and restricting status</param>
		private void UhllRestrictPhone(UHLLObj uhllObj)
		{
			try
			{
				var drawer = GetDFIDData(uhllObj);

				// FindExtension may return null, which RestrictPhone ignores.
				RestrictPhone(FindExtension(drawer.ExtNumber), drawer.GenStat);
			}
			catch (Exception e)
			{
				logger.LogError(e, "Uhll restrict phone error: ");
			}
		}

		/// <summary>
		/// Response for request extension's message.
		/// Sends the new message number back to PMS
		/// </summary>
		/// <param name="uhllObj">PMS Message holding the extension number</param>
		private void UhllRequestMessCount(UHLLObj uhllObj)
		{
			try
			{
				var drawer = GetDFIDData(uhllObj);
				var dn = FindExtension(drawer.ExtNumber);
				if (dn == null) return;

				// The reply reuses the received object: its sequence number is incremented and a
				// message count field is appended before the whole object is sent back. Example: 7
				// new messages give data "7" with length 1.
				uhllObj.seqNo++;
				UhllMess tpMess = new UhllMess();
				tpMess.dfID = 171; // message count
				tpMess.data = dn.VoiceMailBox.New.ToString();
				tpMess.length = tpMess.data.Length;
				uhllObj.messageList.Add(tpMess);
				Link.SendMessage(FlattenUhlData(uhllObj));
				logger.LogTrace("Send message count for extension: {Number}", drawer.ExtNumber);
			}
			catch (Exception e)
			{
				logger.LogError(e, "Uhll guest message status error: ");
			}
		}

		/// <summary>
		/// LogicLink VMBoxNotify: builds a type 36 message with message waiting, message count and
		/// extension fields, records it in _ackUhlDict under its transaction number, and sends it.
		/// </summary>
		private void SendUHLLNewMessNotif(object obj)
		{
			try
			{
				Extension ext = obj as Extension;
				UHLLObj nObj = new UHLLObj
				{
					messType = 36,
					dmm = "333",
					transaction = 0,
					seqNo = 0
				};

				UhllMess xd = new UhllMess
				{
					dfID = 144, // message waiting
					length = 1,
					data = "0"
				};
				nObj.messageList.Add(xd);

				xd = new UhllMess
				{
					dfID = 171, // message count
					data = ext.VoiceMailBox.New.ToString()
				};
				xd.length = xd.data.Length;
				nObj.messageList.Add(xd);

				xd = new UhllMess
				{
					dfID = 174, // extension number
					data = ext.Number,
					length = ext.Number.Length
				};
				nObj.messageList.Add(xd);
				lock (_ackUhlDict)
					_ackUhlDict[nObj.transaction] = nObj;
				Link.SendMessage(FlattenUhlData(nObj));
				logger.LogTrace("Send new message notification for extension: {Number}", ext.Number);
			}
			catch (Exception exp)
			{
				logger.LogError(exp, "Uhll new message notification failed:");
			}
		}

		/// <summary>
		/// Fields are read in order, so a repeated identifier keeps its last value; unknown
		/// identifiers are ignored.
		/// </summary>
		private static DFIDData GetDFIDData(UHLLObj uhllObj)
		{
			var retVal = new DFIDData(1);
			foreach (UhllMess uhlMess in uhllObj.messageList)
				switch (uhlMess.dfID)
				{
					case 8:   // full name
						retVal.FulName = uhlMess.data;
						break;
					case 174: // extension number
						retVal.ExtNumber = uhlMess.data;
						break;
					case 165: // new extension number
						retVal.NewExtNumber = uhlMess.data;
						break;
					case 144: // general status
						retVal.GenStat = uhlMess.data;
						break;
				}
			return retVal;
		}

		/// <summary>
		/// Serializes a LogicLink message: a 15-character header (type padded to 2, dmm to 3, two
		/// zeros, transaction and sequence to 4 each), then for each field a 3-digit identifier,
		/// its UTF-8 byte length padded to 3, and the data. UhllMess.length is never read here; the
		/// length is always recomputed.
		/// </summary>
		public static byte[] FlattenUhlData(UHLLObj uhllObj)
		{
			var retVal = string.Empty;
			retVal += uhllObj.messType.ToString().PadLeft(2, '0') +
					  uhllObj.dmm.ToString().PadLeft(3, '0') +
					  string.Empty.PadLeft(2, '0') +
					  uhllObj.transaction.ToString().PadLeft(4, '0') +
					  uhllObj.seqNo.ToString().PadLeft(4, '0');

			foreach (UhllMess uhlMess in uhllObj.messageList)
				retVal += uhlMess.dfID.ToString().PadLeft(3, '0') +
						  Encoding.UTF8.GetBytes(uhlMess.data).Length.ToString().PadLeft(3, '0') +
						  uhlMess.data;

			// The output is STX, the UTF-8 data, ETX, then a check byte; the header makes the data
			// at least 15 bytes long, so dataBuffer[0] always exists.
			var dataBuffer = Encoding.UTF8.GetBytes(retVal);
			var byteData = new byte[dataBuffer.Length + 1 + 1 + 1];  //STX, CHK, ETX

			byteData[0] = 0x02; //STX mark
			byteData[1] = dataBuffer[0];
			// The check byte is the XOR of every data byte and finally of the ETX value 3; STX is
			// not included.
			byte checkByte = byteData[1];
			//XOR CHK byte calc
			for (int i = 2; i <= dataBuffer.Length; i++)
			{
				byteData[i] = dataBuffer[i - 1];
				checkByte = (byte)(checkByte ^ byteData[i]);
			}

			checkByte = (byte)(checkByte ^ (byte)3);

			byteData[byteData.Length - 2] = 0x03;   //ETX mark
			byteData[byteData.Length - 1] = checkByte;
			return byteData;
		}

		private readonly Microsoft.Extensions.Logging.ILogger<MessageHandler> logger;
		private readonly SOLLAVEX.Configuration.IPhoneSystem PSRoot;
		private readonly IHotelService hotelService;
		private readonly ExtensionUtils.ApplicationConfiguration applicationConfiguration;
		private readonly NpgsqlDataSource dataSource;

		private IPMSConnection Link = null;

		/// <summary>
		/// A non-blocking test of StopEvent: true until Close or Stop sets it.
		/// </summary>
		public bool IsRunning { get { return !StopEvent.WaitOne(0); } }

		/// <summary>
		/// Polls every 100 ms until StopEvent is set. cnt grows by 100 per pass and the slower
		/// checks run when it reaches 1000, so stale wake-ups and, for Fidelio, due call costs are
		/// handled about once a second, plus processing time.
		/// </summary>
		private void Run()
		{
			int cnt = 0;
			while (!StopEvent.WaitOne(100))
			{
				ProcessQueue();
				if (cnt >= 1000)
				{
					cnt = 0;
					CheckStaleCalls();
					if (Proto == SuppProtocols.Fidelio)
						CheckCostCalls();
				}
				cnt += 100;
			}
		}

		/// <summary>
		/// Drains the queue on the worker thread, so parsers never run concurrently with each
		/// other. An exception from one message is logged and the next one is processed, and
		/// draining stops as soon as IsRunning turns false.
		/// </summary>
		private void ProcessQueue()
		{
			while (MessageQueue.TryDequeue(out object obj) && IsRunning)
				try
				{
					MessageParser.Invoke(obj);
				}
				catch (Exception e)
				{
					logger.LogError(e, "Error when interpreting message");
				}
		}

		/// <summary>
		/// Event handlers are detached first so that no callback reaches a stopping instance.
		/// StopEvent is then set before the link stops and the phone-system connection shuts down,
		/// and errors are logged, not thrown.
		/// </summary>
		private void Close()
		{
			if (PSRoot != null)
			{
				PSRoot.Updated -= Root_Updated;
				PSRoot.Inserted -= Root_Updated;
				PSRoot.Deleted -= Root_Deleted;
			}

			logger.LogTrace("Closing...");
			StopEvent.Set();
			try
			{
				Link?.Stop();
				logger.LogTrace("Disconnecting PhoneSystem");
				PhoneSystem.Shutdown();
			}
			catch (Exception e)
			{
				logger.LogError(e, "Error when closing");
			}
			logger.LogTrace("Closed");
		}

		/// <summary>
		/// Initialize PMS protocol connected to the hotels PMS system
		/// </summary>
		private void InitPMS()
		{
			// Up to ten attempts one second apart, re-reading the parameters each time, so a
			// setting corrected within about ten seconds is picked up; after that the exception
			// below ends the worker thread.
			for (int i = 0; i < 10; i++, Thread.Sleep(1000))
			{
				var pmsIp = PSRoot.GetParameterValue(ParameterDefinitions.TCXPMSIP.Name); //Private ip address where the other software is installed in the same lan
				var pmsPort = PSRoot.GetParameterValue(ParameterDefinitions.TCXPMSPort.Name);  //Tcp port on wich PMS is communicating
				var pmsProto = PSRoot.GetParameterValue(ParameterDefinitions.TCXPMSProtocol.Name);  //The protocol, can be MyPms, LogicLink or Fidelio
				logger.LogInformation("Settings: proto {Proto}, ip {Ip}, port {Port}", pmsProto, pmsIp, pmsPort);
				// validate ip
				if (!string.IsNullOrWhiteSpace(pmsIp) && !Utilities.IPValidatorRegex().IsMatch(pmsIp))
				{
					logger.LogError("Error when initializing the PMS connection: the IP specified is not invalid address");
					continue;
				}
				// StringToInt falls back to 0, so a missing or non-numeric port counts as invalid.
				int port = Utilities.StringToInt(pmsPort, 0);
				if (port == 0)
				{
					logger.LogError("Error when initializing the PMS connection: the port specified is invalid");
					continue;
				}
				if (string.IsNullOrEmpty(pmsProto))
				{
					logger.LogError("Error when initializing the PMS connection: no protocol is specified");
					continue;
				}
				// Case-insensitive; a name matching no SuppProtocols value throws
				// ArgumentException, which is not retried and ends the thread through the catch in
				// ProcessingThread.
				Proto = Enum.Parse<SuppProtocols>(pmsProto, true);
				// LogicLink and Fidelio use TCPClientConn and need the PMS address. Any other
				// protocol uses TCPServerCon, which is created even when the address is empty.
				if (Proto == SuppProtocols.LogicLink || Proto == SuppProtocols.Fidelio)
				{
					if (string.IsNullOrWhiteSpace(pmsIp))
					{
						logger.LogError("No address is specified to connect to the PMS server");
						continue;
					}
					Link = new TCPClientConn(logger, StopEvent, pmsIp, port, MessageQueue, Proto);
					if (Proto == SuppProtocols.LogicLink)
						InitLogicLink();
					else
						InitFidelio();
				}
				else
				{
					Link = new TCPServerCon(logger, StopEvent, pmsIp, port, MessageQueue);
					InitMyPMS();
				}
				// Every connect first sends pending maid codes and then runs the protocol's
				// Connected delegate.
				Link.Connected += (x, y) =>
				{
					LoadMaid();
					Connected?.Invoke();
				};
				Link.Disconnected += (x, y) =>
				{
					Disconnected?.Invoke();
				};
				Link.Start();
				return;
			}
			throw new Exception("Initialization timeout");
		}

		/// <summary>
		/// Worker thread body: LoadData, InitPMS and Run run in that order, and only after the
		/// license check passes. If StopEvent is not yet set when the finally block runs, the exit
		/// came from an error or a failed license, and the stop action from StartAsync is invoked.
		/// That action calls Stop, which returns -1 on the worker thread, so Close is what sets
		/// StopEvent and stops the link.
		/// </summary>
		public void ProcessingThread(object arg)
		{
			try
			{
				if (CheckLicense())
				{
					LoadData();
					InitPMS();
					Run();
				}
			}
			catch (Exception e)
			{
				logger.LogError(e, "Error in processing thread");
			}
			finally
			{
				if (IsRunning)
				{
					logger.LogInformation("Stopping service due to error...");
					(arg as Action)?.Invoke();
				}
				Close();
			}
		}

		/// <summary>
		/// Returns true only when the license loads and its product code starts with the required
		/// prefix; every other outcome, including an exception, returns false.
		/// </summary>
		private bool CheckLicense()
		{
			try
			{
				using var license = new QuareZa.License(PSRoot);
				if (!license.LoadLicense())
					logger.LogError("Cannot load license: {LastError} {Extra}", license.LastError, license.ExtraErrorInfo);
				else if (license.Response.ProductCode.StartsWith("3CXPSPROF", StringComparison.Ordinal))
				{
					logger.LogInformation("License verification succeeded");
					return true;
				}
				logger.LogInformation("License verification failed - you need a BRIVOLIA Professional or Enterprise license to use the hotel module.");
			}
			catch (Exception e)
			{
				logger.LogError(e, "Cannot load license");
			}
			return false;
		}

		/// <summary>
		/// Returns -1 when called on the worker thread, -2 when the thread does not end within 15
		/// seconds, and 0 otherwise. For Fidelio the LE record is sent while the link is still up,
		/// before StopEvent is set.
		/// </summary>
		public int Stop()
		{
			// can't stop from within the worker thread
			if (WorkerThread.ManagedThreadId == Environment.CurrentManagedThreadId)
				return -1;

			if (Proto == SuppProtocols.Fidelio)
			{
				FiasLinkEnd();
				System.Threading.Thread.Sleep(100);     // give it some time to send the link end
			}

			// request thread stop and wait for the end
			logger.LogInformation("Stopping worker...");

			StopEvent.Set();

			if (!Join(15000))
				return -2;

			return 0;
		}

		/// <summary>
		/// True when the thread has already ended or ends within timeout; the default of -1 waits
		/// without limit.
		/// </summary>
		public bool Join(int timeout = -1)
		{
			logger.LogInformation("Awaiting worker thread to exit...");
			if (WorkerThread.IsAlive && !WorkerThread.Join(timeout))
			{
				logger.LogInformation("Failed to stop worker thread in a timely manner...");
				return false;
			}
			return true;
		}

		private readonly Thread WorkerThread;
		public delegate void ErrorHandler();

		/// <summary>
		/// Subscribes to configuration changes before loading, so none are missed during the load.
		/// It then fills the extension cache and restores wake-ups that the PMS scheduled or that
		/// are calling right now.
		/// </summary>
		private void LoadData()
		{
			PSRoot.Updated += Root_Updated;
			PSRoot.Inserted += Root_Updated;
			PSRoot.Deleted += Root_Deleted;

			foreach (var ext in PSRoot.GetExtensions())
				UpdateExt(ext);

			using var wakeupCalls = PSRoot.InitializeStatistics("S_WAKEUPCALLS").GetDisposer();
			foreach (var call in wakeupCalls)
				if ((call["type"] == "pms_wakeup" && call["status"] == "scheduled") || (call["status"] == "calling"))
					LoadWakeUp(call);
		}

		/// <summary>
		/// Load wakeup calls
		/// </summary>
		/// <param name="call"></param>
		private void LoadWakeUp(Statistics call)
		{
			try
			{
				// Entries scheduled a day or more in the past are skipped. One a few hours past is
				// still loaded, and CheckStaleCalls then reports it as failed within about a
				// second.
				var dtNow = DateTime.UtcNow;
				var time = Utilities.FromUnixTimestamp(long.Parse(call["schedule"]));

				// Dates in the far past are considered invalid.
				if (dtNow >= time && (dtNow - time).TotalDays >= 1)
					return;
				logger.LogInformation("Loading wakeup for extension {Name} at {When}", call.GetName(), time);
				// Keyed by the statistics name; a later load for the same room overwrites the
				// earlier time.
				WakeUpCalls[call.GetName()] = time;
			}
			catch (Exception e)
			{
				logger.LogError(e, "LoadWakeUp");
			}
		}

		/// <summary>
		/// Runs on every PMS connect: each extension with a pending maid code is tried again and
		/// saved when SendMaidCode changed its properties; each extension object is disposed after
		/// use.
		/// </summary>
		private void LoadMaid()
		{
			logger.LogInformation("Checking pending maid codes");
			foreach (var ext in PSRoot.GetExtensions())
				using (ext)
					if (SendMaidCode(ext))
						ext.Save();
		}

		/// <summary>
		/// Monitor handler to get changes in group member, group, registration, parameter and statistics
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Root_Updated(object sender, NotificationEventArgs e)
		{
			// Handles phone-system inserts and updates. It returns at once when stopping and logs
			// every error instead of throwing.
			logger.LogDebug("Root Updated: {Name}", e.EntityName);
			if (!IsRunning)
				return;
			try
			{
				if (e.ConfObject is Extension ext)
				{
					if (e.EntityName.Equals("VMBOXINFO"))
					{
						logger.LogInformation("New message notification arrived for {Number}: {VoiceMailBox}", ext.Number, ext.VoiceMailBox.New);
						//Notify the PMS if it's new message waiting
						if (!Extensions.TryGetValue(ext.Number, out Extension curr) || curr.VoiceMailBox.New != ext.VoiceMailBox.New)
						{
							// Only a change in the new-message count against the cached copy
							// refreshes the cache and, for hotel extensions, notifies the PMS;
							// repeated notifications with the same count are not forwarded.
							UpdateExt(ext);
							if (IsAnyGroupIncluded(ext.Groups))
								VMBoxNotify?.Invoke(ext);
						}
					}
					else if (!e.EntityName.Equals("REGISTRATION"))
					{
						// Other extension changes refresh the cache, and then a clone is used for
						// the maid and minibar checks, so the cached object is not the one changed
						// and saved. The single | runs both checks even when the maid check
						// already succeeded, and the clone is saved when either of them changed a
						// property.
						UpdateExt(ext);
						using var extCopy = (Extension)ext.Clone();
						if (SendMaidCode(extCopy) |
							SendMinibarCode(extCopy))
							extCopy.Save();
					}
				}
				else if (e.ConfObject is Parameter param)
				{
					if (!param.Name.Contains("password", StringComparison.OrdinalIgnoreCase))
						logger.LogTrace("Updated {Name}: {Value}", param.Name, param.Value);

					switch (param.Name)
					{
						case "CALLHISTITERIVL":
							if (Utilities.StringToInt(param.Value, int.MinValue) != _callHistInt)
								Interlocked.Add(ref _callHistInt, Utilities.StringToInt(param.Value, int.MinValue) - _callHistInt);
							break;
						case "HOTEL_MODULE_PMS_IP":
							Link?.SetRemoteAddress(param.Value);
							break;
						case "LICENSE_NOTIFY":
							// A license that no longer passes stops the service, either through
							// StopService or by setting StopEvent, which ends the worker loop.
							if (!CheckLicense())
							{
								if (StopService != null)
									StopService();
								else
									StopEvent.Set();
							}
							break;
					}
				}
				else if (e.ConfObject is Statistics call)
				{
					if (e.EntityName == "S_WAKEUPCALLS")
					{
						string room = call.GetName();
						string status = call["status"];
						logger.LogInformation("{Name} insert/update for {Room}", e.EntityName, room);
						// A newly scheduled wake-up is loaded again. For any other status except
						// calling and cancelled, a cached wake-up is finished: complete counts as
						// success and anything else as failure, the PMS is told, a CDR line is
						// written and the entry is removed.
						if (status == "scheduled")
							LoadWakeUp(call);
						else if (WakeUpCalls.TryGetValue(room, out var dt) && status != "calling" && status != "cancelled")
						{
							var failed = status != "complete";
							WakeupNotify?.Invoke(room, dt, failed);
							CreateCDR(room, dt, !failed);
							WakeUpCalls.TryRemove(room, out var _);
						}
					}
				}
			}
			catch (Exception exp)
			{
				logger.LogError(exp, "An exception occurred when receiving the update/insert mess OM: ");
			}
		}

		/// <summary>
		/// Monitor handler to get changes in group member, group, registration and statistics records
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Root_Deleted(object sender, NotificationEventArgs e)
		{
			if (!IsRunning) return;

			try
			{
				if (e.EntityName.Equals("VMBOXINFO"))
				{
					logger.LogInformation("The VMBOX info was deleted for extension {Number}", (e.ConfObject as DN).Number);
					return;
				}
				if (e.ConfObject is DN dn && !e.EntityName.Equals("REGISTRATION"))
				{
					// After removal, later PMS messages for that number fail their FindExtension
					// lookups.
					Extensions.TryRemove(dn.Number, out _);
				}
				else if (e.ConfObject is Statistics call && e.EntityName == "S_WAKEUPCALLS")
				{
					// user might delete a wake-up call before of after it's execution
					string room = call.GetName();
					logger.LogInformation("{Name} delete for {Room}", e.EntityName, room);
					// Removing it keeps CheckStaleCalls from later reporting this wake-up as
					// failed.
					WakeUpCalls.TryRemove(room, out _);
				}
				else if (e.ConfObject is ActiveConnection conn && (conn.Status == ConnectionStatus.Connected))
				{
					// this can happen when the connection between the participant and the PBX is ended by user (or the PBX)
					// just send the cost information to the PMS
					Extension internalParty = null;
					DN externalLine = null;
					// Only connections between an external line and an extension count, and they
					// are forwarded only for hotel extensions; the duration is the time since
					// LastChangeStatus, which is also passed as the answer time.
					if (conn.IsOutbound && conn.InternalParty is ExternalLine)
					{
						internalParty = conn.DN as Extension;
						externalLine = conn.DN;
					}
					else if (conn.IsInbound && conn.DN is ExternalLine)
					{
						internalParty = conn.InternalParty as Extension;
						externalLine = internalParty;
					}
					if (internalParty != null && IsAnyGroupIncluded(internalParty.Groups))
					{
						CallNotify((int)(DateTime.UtcNow - conn.LastChangeStatus).TotalSeconds, externalLine, conn.LastChangeStatus);
					}
				}
			}
			catch (Exception exp)
			{
				logger.LogError(exp, "An exception occurred when receiving the delete mess OM: ");
			}
		}

		/// <summary>
		/// Wakeup call CDR data
		/// </summary>
		/// <param name="roomNumber">Phone number that the wakeup was set for</param>
		/// <param name="dt">Wakeup Date and Time</param>
		/// <param name="status">Successful or not</param>
		private static void CreateCDR(string roomNumber, DateTime dt, bool status)
		{
			// Lines go to HotelDataPath/WakeupCalls/<year>/<month>/<day>.txt, taken from dt, which
			// holds the UTC time from WakeUpCalls. Each line is time, room and result, e.g.
			// "06:30:00,101,SUCCESS".
			string path = Path.Combine(Utilities.HotelDataPath, "WakeupCalls", dt.ToString("yyyy"), dt.ToString("MM"));
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			var cdr = dt.ToString("HH:mm:ss") + "," +
					  roomNumber + "," +
					  (status ? "SUCCESS" : "FAILURE") + Environment.NewLine;
			File.AppendAllText(Path.Combine(path, dt.ToString("dd") + ".txt"), cdr);
		}

		/// <summary>
		/// Remove the stale calls
		/// </summary>
		private void CheckStaleCalls()
		{
			// Removing entries while enumerating a ConcurrentDictionary is allowed. A wake-up
			// still cached three minutes after its UTC time is reported to the PMS as failed,
			// written to the CDR file and dropped, each entry in its own try so one error does not
			// stop the rest.
			foreach (var kp in WakeUpCalls)
			{
				try
				{
					if (kp.Value.AddMinutes(3) <= DateTime.UtcNow)
					{
						logger.LogError("Wakeup call for extension is overdue: {Key}", kp.Key);
						var dt = kp.Value;
						WakeupNotify?.Invoke(kp.Key, dt, true);
						CreateCDR(kp.Key, dt, false);
						WakeUpCalls.TryRemove(kp.Key, out _);
					}
				}
				catch (Exception exp)
				{
					logger.LogError(exp, "Error on waking up function");
				}
			}
		}

		/// <summary>
		/// Save the wakeup call and store it in the list
		/// </summary>
		/// <param name="number">the extension to set wakeup call</param>
		/// <param name="local_time">the wakeup time</param>
		/// <returns></returns>
		private bool SetWakeup(string number, DateTime local_time)
		{
			//SOLLAVEX administration store the time in UTC time so change the time before saving it
			DateTime utcTime = local_time.ToUniversalTime();
			// The cache is updated only when the hotel service accepts the wake-up, so WakeUpCalls
			// holds no wake-up that the service refused.
			if (!hotelService.SetWakeupCall(number, utcTime, true))
				return false;
			WakeUpCalls[number] = utcTime;
			return true;
		}

		/// <summary>
		/// Delete the wakeup call from the registry
		/// </summary>
		/// <param name="number"></param>
		private void DeleteWakeup(string number)
		{
			// The cache entry is removed after the service call; removing a missing entry does
			// nothing.
			hotelService.DeleteWakeupCall(number);
			WakeUpCalls.TryRemove(number, out _);
		}

		/// <summary>
		/// Find extension in the memory
		/// </summary>
		/// <param name="number"></param>
		/// <returns></returns>
		private Extension FindExtension(string number)
		{
			// Reads only the cache filled by LoadData and the update handler; numbers never seen
			// there return null.
			return Extensions.TryGetValue(number, out var ext) ? ext : null;
		}

		/// <summary>
		/// Check if group belongs to Hotel system.
		/// </summary>
		/// <param name="groups">Groups that a members belongs to</param>
		/// <returns></returns>
		public bool IsAnyGroupIncluded(Group[] groups)
		{
			// Hotel groups come from a comma-separated parameter, and the phone system's
			// __DEFAULT__ group is matched by the entry DEFAULT. Example: "Rooms,DEFAULT" accepts
			// members of Rooms or of __DEFAULT__; null groups give false.
			if (groups != null)
			{
				string[] hotelGroups = PSRoot.GetParameterValue(ParameterDefinitions.HotelGroups.Name).Split(',', StringSplitOptions.RemoveEmptyEntries);

				foreach (var @group in groups)
				{
					if (@group == null)
						continue;

					foreach (var hotel in hotelGroups)
						if (hotel == @group.Name ||
							(@group.Name == "__DEFAULT__" && hotel == "DEFAULT"))
							return true;
				}
			}
			return false;
		}

		private bool IsHotelRoom(string room)
		{
			// Looks the number up in the phone system rather than the cache and disposes the
			// result afterwards.
			using var ext = PSRoot.GetDNByNumber(room) as Extension;

			if (ext == null)
				logger.LogDebug("{Room} does not belong to Hotel!", room);
			else
				return IsHotelRoom(ext);
			return false;
		}

		private bool IsHotelRoom(Extension ext)
		{
			if (!IsAnyGroupIncluded(ext.Groups))
			{
				logger.LogDebug("{Number} does not belong to Hotel!", ext.Number);
				return false;
			}

			// Extensions holding the system_owners role in any membership are refused even when
			// they are in a hotel group.
			if (ext.GroupMembership.Any(m => m.CumulativeRights.rolename == "system_owners"))
			{
				logger.LogInformation("Cannot operate on system owner extension {Number}!", ext.Number);
				return false;
			}
			return true;
		}

		private void RoomCheckin(string room, string firstName, string lastName, bool nameOnly)
		{
			hotelService.Assign(room, firstName, lastName, nameOnly, AuditUser, Link.GetRemoteAddress());
		}

		/// <summary>
		/// Example: "A B C" becomes first name "A" and last name "B C", and a name without a space
		/// is used whole as the first name with an empty last name. A name starting with a space,
		/// as MyPMS check-in sends, gives an empty first name.
		/// </summary>
		private void RoomCheckin(string room, string name)
		{
			if (!IsHotelRoom(room))
				return;
			// Split the names
			var nameArr = name.Split(' ', 2);
			var firstName = "";
			var lastName = "";
			if (nameArr.Length > 1)
			{
				firstName = nameArr[0].Trim();
				lastName = nameArr[1].Trim();
			}
			else
			{
				firstName = name;
			}
			RoomCheckin(room, firstName, lastName, false);
		}

		private void RoomCheckout(string room)
		{
			if (!IsHotelRoom(room))
				return;

			// After the hotel service clears the room, any cached wake-up for it is also deleted,
			// both in the service and in WakeUpCalls.
			hotelService.Clear(room, AuditUser, Link.GetRemoteAddress());

			if (WakeUpCalls.ContainsKey(room))
				DeleteWakeup(room);
		}

		/// <summary>
		/// Sets the dnd status of extension
		/// </summary>
		/// <param name="room">Extension number</param>
		/// <param name="stat">Dnd status, available for receiving calls only if 0;</param>
		private void SetDNStatus(string room, string stat)
		{
			if (!IsHotelRoom(room))
				return;
			using var ext = PSRoot.GetDNByNumber(room) as Extension;
			if (ext == null)
				return;

			// Only "0" makes the extension available with the Available profile; every other value
			// sets busy and the Out of office profile.
			UserStatusType status = ext.UserStatus = stat.Equals("0") ? UserStatusType.Available : UserStatusType.Busy;
			ExtensionHelper.SetCurrentProfile(ext, status == UserStatusType.Busy ? "Out of office" : "Available");
			logger.LogTrace("Set dnd status for extension: {Number} dnd status: {Status}", ext.Number, status);
		}

		/// <summary>
		/// Set outside phone call restrictions
		/// </summary>
		/// <param name="ext">Extension</param>
		/// <param name="stat">Restriction status</param>
		private void RestrictPhone(Extension ext, string stat)
		{
			if (ext == null || !IsHotelRoom(ext))
				return;
			// Internal becomes true only for "0", and false for any other value; the extension is
			// saved right away.
			ext.Internal = stat.Equals("0");
			ext.Save();
			logger.LogTrace("Restrict phone for extension: {Number} Extension Restricted: {Internal}", ext.Number, ext.Internal);
		}

		private void UpdateExt(Extension ext)
		{
			Extensions[ext.Number] = ext;
		}

		/// <summary>
		/// Send a maid code to PMS
		/// </summary>
		/// <param name="ext">The dialing client</param>
		private bool SendMaidCode(Extension ext)
		{
			// Only a MAID_PMS value of "0" counts as a pending maid code; "1" marks it handled.
			if (ext.GetPropertyValue("MAID_PMS") != "0")
				return false;

			var valid = true;

			string ts = ext.GetPropertyValue("MAID_TS");
			if (!string.IsNullOrEmpty(ts))
			{
				long timestamp = long.Parse(ts);
				// Codes whose MAID_TS is five or more minutes old are not sent, but they are still
				// marked handled below. A non-numeric timestamp makes long.Parse throw to the
				// caller.
				if ((DateTime.UtcNow - Utilities.FromUnixTimestamp(timestamp)).TotalMinutes >= 5)
				{
					logger.LogError("{Number} Maid status expired", ext.Number);
					valid = false;
				}
			}
			var status = ext.GetPropertyValue("MAID_STATUS");
			if (string.IsNullOrEmpty(status))
			{
				logger.LogError("{Number} Empty maid status", ext.Number);
				valid = false;
			}
			else if (!IsAnyGroupIncluded(ext.Groups))
			{
				logger.LogDebug("{Number} does not belong to Hotel!", ext.Number);
				valid = false;
			}

			if (valid)
			{
				// While the link is down the code stays pending, and false tells the caller there
				// is nothing to save; LoadMaid tries again on the next connect.
				if (!Link.IsConnected)
				{
					logger.LogError("Can't send maid code {Code} for room {Room} : no connection to PMS", status, ext.Number);
					return false;
				}
				MaidCode(status, ext.Number);
			}
			// Sent, expired, empty and non-hotel codes all end here marked handled, and true tells
			// the caller to save.
			ext.SetProperty("MAID_PMS", "1");
			return true;
		}

		/// <summary>
		/// Send a minibar code to PMS
		/// </summary>
		/// <param name="ext">The dialing client</param>
		private bool SendMinibarCode(Extension ext)
		{
			// Any non-empty MINIBAR_PMS value is forwarded and then cleared, so each code is sent
			// once, and the caller saves the change; there is no link check here.
			if (!IsAnyGroupIncluded(ext.Groups))
			{
				logger.LogDebug("{Number} does not belong to Hotel!", ext.Number);
				return false;
			}

			var status = ext.GetPropertyValue("MINIBAR_PMS");
			if (string.IsNullOrEmpty(status))
			{
				return false;
			}

			MinibarCode(status, ext.Number);
			ext.SetProperty("MINIBAR_PMS", "");

			return true;
		}

		Task IHostedService.StartAsync(CancellationToken cancellationToken)
		{
			// The stop action is passed to the worker thread, which invokes it from its finally
			// block when it exits while still running.
			var stopper = new Action(() => Stop());
			WorkerThread.Start(stopper);
			return Task.CompletedTask;
		}

		Task IHostedService.StopAsync(CancellationToken cancellationToken)
		{
			// Stop runs synchronously and can hold the host for up to its 15 second join timeout.
			Stop();
			return Task.CompletedTask;
		}

		private void InitMyPMS()
		{
			// MyPMS assigns every notification delegate except WakeupNotify, so finished wake-ups
			// are not reported over this protocol.
			MessageParser = InterpretMyPmsMess;
			VMBoxNotify = SendMPmsNewMessNotif;
			CallNotify = SendMyPMSRegMessage;
			MaidCode = SendMaidCode;
			MinibarCode = SendMiniBarCode;
		}

		/// <summary>
		/// Message delegate method to interpret PMS messages.
		/// </summary>
		/// <param name="obj">Received PMS message</param>
		private void InterpretMyPmsMess(object obj)
		{
			// Anything that is not a MyPmsObj is ignored.
			if (!(obj is MyPmsObj))
				return;

			var ePMSFunction = obj as MyPmsObj;
			try
			{
				switch (ePMSFunction.FuctionType)
				{
					case FctType.CheckIn:
					{
						// The name " 101" splits at its leading space, so the first name is empty
						// and the room number becomes the last name.
						RoomCheckin(ePMSFunction.ExtNo, " " + ePMSFunction.ExtNo); //Initial name is the room name
						break;
					}
					case FctType.CheckOut:
					{
						RoomCheckout(ePMSFunction.ExtNo);
						break;
					}

					case FctType.CallRestr:
					{
						// Variables["RESTRSTAT"] throws when the key is missing, and the catch
						// below logs it.
						RestrictPhone(FindExtension(ePMSFunction.ExtNo), ePMSFunction.Variables["RESTRSTAT"]);
						break;
					}

					case FctType.Name:
					{
						var firstName = ePMSFunction.Variables.TryGetValue("FNAME", out var fname) ? fname : string.Empty;
						var lastName = ePMSFunction.Variables.TryGetValue("LNAME", out var lname) ? lname : string.Empty;
						// Name updates pass nameOnly true and go straight to the hotel service,
						// without the IsHotelRoom check.
						RoomCheckin(ePMSFunction.ExtNo, firstName, lastName, true);
						break;
					}

					case FctType.Name4: //Move the user from one room to another
					{
						if (ePMSFunction.Variables.TryGetValue("TOEXT", out var id))
						{
							if (ePMSFunction.ExtNo.Equals(id))
							{
								logger.LogTrace("Ignore transfer messages to the same room");
								break;
							}

							RoomCheckout(ePMSFunction.ExtNo);
							// Starts as one space, so with only LNAME the name is "  L", which
							// splits into an empty first name and last name "L"; with both fields
							// it is "F L".
							var name = " ";
							if (ePMSFunction.Variables.TryGetValue("FNAME", out var firstName))
								name = firstName;
							if (ePMSFunction.Variables.TryGetValue("LNAME", out var lastName))
								name += " " + lastName;

							RoomCheckin(ePMSFunction.Variables["TOEXT"], name);

							logger.LogTrace("Room move from: {From} to {To}", ePMSFunction.ExtNo, ePMSFunction.Variables["TOEXT"]);
						}
						break;
					}

					case FctType.WakeUp:
					{
						if (ePMSFunction.Variables.ContainsKey("TIME"))
						{
							if (!IsHotelRoom(ePMSFunction.ExtNo))
								return;

							logger.LogDebug("Wakeup for extension {Number} at {Time} (local time of PMS)", ePMSFunction.ExtNo, ePMSFunction.Variables["TIME"]);

							// An empty TIME cancels any cached wake-up for the room.
							if (ePMSFunction.Variables["TIME"].Equals(string.Empty))
							{
								if (WakeUpCalls.ContainsKey(ePMSFunction.ExtNo))
									DeleteWakeup(ePMSFunction.ExtNo);
							}
							else
							{
								// some PMS systems use 24 for midnight.
								bool tomorrow = false;
								if (ePMSFunction.Variables["TIME"].StartsWith("24", StringComparison.Ordinal))
								{
									tomorrow = true;
									ePMSFunction.Variables["TIME"] = ePMSFunction.Variables["TIME"].Replace("24", "00");
								}
								// TIME is HHmm in local time. A value starting with 24 becomes 00
								// on the next day, and a time already past today moves to
								// tomorrow. Example: at 10:00, "0630" schedules 06:30 tomorrow and
								// "1130" schedules 11:30 today.
								var dtt = DateTime.ParseExact(ePMSFunction.Variables["TIME"], "HHmm", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeLocal);
								// it is tomorrow, or the time has already passed today
								if (tomorrow || dtt < Utilities.ClientNow())
									dtt = dtt.AddDays(1);
								SetWakeup(ePMSFunction.ExtNo, dtt);
							}
						}
						break;
					}

					case FctType.MessWaiting:
					{
						if (ePMSFunction.Variables.TryGetValue("MESSWAITSTAT", out var stat))
							MessWaitingStat(stat.Equals("0"), FindExtension(ePMSFunction.ExtNo));
						break;
					}

					case FctType.DND:
					{
						// A missing DNDSTATE becomes "0", which SetDNStatus treats as available.
						SetDNStatus(ePMSFunction.ExtNo, ePMSFunction.Variables.TryGetValue("DNDSTATE", out var stat) ? stat : "0");
						break;
					}
				}
			}
			catch (Exception exc)
			{
				logger.LogError(exc, "An error occurred when processing the function: {Type}", ePMSFunction.FuctionType);
			}
		}

		/// <summary>
		/// Sends New message number and restricting status to PMS connection
		/// NEW Message is used in MyPMS protocol
		/// </summary>
		/// <param name="obj">Extension</param>
		private void SendMPmsNewMessNotif(object obj)
		{
			// Sends "MW", then 1 when any new voicemail exists and 0 otherwise, then the number
			// padded left to five characters, e.g. "MW 1   101" between STX and ETX.
			try
			{
				Extension ext = obj as Extension;
				StringBuilder sb = new StringBuilder();
				sb.Append('\u0002');
				sb.Append("MW ");
				if (ext.VoiceMailBox.New > 0)
					sb.Append(1);
				else
					sb.Append(0);
				sb.Append(' ');
				sb.AppendFormat("{0}", ext.Number.PadLeft(5, ' '));//append the phone nuber
				sb.Append('\u0003');
				var txt = sb.ToString();
				logger.LogDebug("Sending message to PMS: {Data}", txt);
				Link.SendMessage(txt);
				logger.LogTrace("Send New new message notification for extension: {Number}", ext.Number);
			}
			catch (Exception e)
			{
				logger.LogError(e, "Error when sending the new message notification");
			}
		}

		/// <summary>
		/// Sends new mini bar code as per PMS protocol
		/// </summary>
		/// <param name="dialCode"></param>
		/// <param name="dnNo"></param>
		private void SendMiniBarCode(string dialCode, string dnNo)
		{
			// Example: code "12*3" for room 101 gives "MNB ", the code padded right to 30
			// characters, then "  101"; codes longer than 30 are not shortened.
			try
			{
				StringBuilder sb = new StringBuilder();
				sb.Append('\u0002');
				sb.Append("MNB");
				sb.AppendFormat(" ");
				sb.AppendFormat("{0}", dialCode.PadRight(30, ' '));//append the minibar code
				sb.AppendFormat("{0}", dnNo.PadLeft(5, ' '));//append the phone nuber
				sb.Append('\u0003');
				var txt = sb.ToString();
				logger.LogDebug("Sending message to PMS: {Data}", txt);
				Link.SendMessage(txt);
				logger.LogInformation("Sent minibar code {Code} for extension: {Number}", dialCode, dnNo);
			}
			catch (Exception e)
			{
				logger.LogError(e, "An exception occurred while sending the maid code");
			}
		}

		private void SendMaidCode(string dialCode, string dnNo)
		{
			try
			{
				// Codes for extensions missing from the cache are logged and dropped before
				// anything is sent.
				if (FindExtension(dnNo) == null)
				{
					logger.LogError("The maid code extension doesn't exist in the system");
					return;
				}

				StringBuilder sb = new StringBuilder();
				sb.Append('\u0002');
				sb.Append("STS");
				// Example: code "3" for room 101 gives "STS3   101".
				sb.AppendFormat("{0}", dialCode.PadRight(2, ' '));//append the maid code
				sb.AppendFormat("{0}", dnNo.PadLeft(5, ' '));//append the phone nuber
				sb.Append('\u0003');
				var txt = sb.ToString();
				logger.LogDebug("Sending message to PMS: {Data}", txt);
				Link.SendMessage(txt);
				logger.LogTrace("Send maid code from extension: {Number}", dnNo);
			}
			catch (Exception e)
			{
				logger.LogError(e, "An exception occurred while sending the maid code");
			}
		}

		private void SendMyPMSRegMessage(int seconds, DN dnNo, DateTime answTime)
		{
			try
			{
				// Only extension DNs are reported. Example: 75 seconds for room 101 gives "MR 0075
				// 101", and more than 9999 seconds gives more digits.
				if (!(dnNo is Extension))
					return;
				StringBuilder sb = new StringBuilder();
				sb.Append('\u0002');
				sb.Append("MR ");
				sb.Append(seconds.ToString().PadLeft(4, '0'));
				sb.Append(dnNo.Number.PadLeft(5, ' '));
				sb.Append('\u0003');
				var txt = sb.ToString();
				logger.LogDebug("Sending message to PMS: {Data}", txt);
				Link.SendMessage(txt);
				logger.LogTrace("Send New external call for extension: {Number}", dnNo.Number);
			}
			catch (Exception e)
			{
				logger.LogError(e, "Error when sending Message registration message");
			}
		}

		/// <summary>
		/// Set or reset message waiting status
		/// </summary>
		/// <param name="delNewMess">Stat of setting the waiting message</param>
		/// <param name="ext">Extension where message is waiting</param>
		private void MessWaitingStat(bool delNewMess, Extension ext)
		{
			// Only a clear request with new messages present has an effect: the mailbox keeps its
			// total but gets zero new messages, and the extension is stored in the cache and
			// saved.
			if (ext == null || !IsHotelRoom(ext))
				return;

			if (delNewMess)
				if (ext.VoiceMailBox.New > 0)
				{
					logger.LogInformation("Received message waiting for extension: {Number}", ext.Number);

					ext.VoiceMailBox = new VMBInformation(ext.VoiceMailBox.Total, 0);
					Extensions[ext.Number] = ext;
					ext.Save();
					UpdateExt(ext);
				}
		}
	}
}
