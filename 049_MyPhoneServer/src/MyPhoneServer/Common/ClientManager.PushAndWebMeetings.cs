/*
 * Handles client requests to change or delete push-notification subscriptions and to list the
 * caller's web meetings, and provides helpers for meeting state, join links, participant keys,
 * PINs and the logo reference. Each public callback first passes IsRequestValid, then a permission
 * check, and turns any exception into an ExceptionOccured acknowledgement. Push subscriptions and
 * scheduled conferences both live in Statistics records, read and written by string key. The
 * meeting list reads every S_SCHEDULEDCONF record, deletes stale ones and maps the caller's
 * meetings through MeetingObjToWebMeetingState, which uses GetWebMeetingUrls to build the join
 * link.
 */
using MyPhone.Notifications;
using ProtoBuf;
using ExtensionUtils;
using SOLLAVEX.Configuration;
using Statistics = SOLLAVEX.Configuration.Statistics;
using PhoneSystem = SOLLAVEX.Configuration.PhoneSystem;
using DateTime = System.DateTime;
using LoggerNet;
using Microsoft.Extensions.Logging;

namespace MyPhoneServer.Common;

internal static partial class ClientManager
{
	internal partial class ServerMessageProcessor : MyPhone.Notifications.ServerMessageProcessor<CallbackArgs>
	{
		public Task<IExtensible> processRequestUpdatePushSubscriptionsCallback(RequestUpdatePushSubscriptions message, CallbackArgs args)
		{
			var client = args.Client;
			if (!IsRequestValid(args, message, out var errorResponse))
				return Task.FromResult(errorResponse);
			// Only an authenticated user can own subscriptions, because ownership is checked below
			// by comparing the record's extension with UserID.
			if (client.UserID == null)
				return Task.FromResult<IExtensible>(Acknowledges.NoPermission());
			try
			{
				// The whole batch is rejected unless the outer action is Updated; each item then
				// carries its own Updated or Deleted action.
				if (message.Subscriptions.Action != ActionType.Updated)
					return Task.FromResult<IExtensible>(Acknowledges.ActionIsNotAllowed(message.Subscriptions.Action));
				Log.LogInformation(
					"RequestUpdatePushSubscriptions from client: {UserId}({SessionId}).",
					client.UserID, client.Session?.SessionID4Log);
				foreach (var subscription in message.Subscriptions.Items)
				{
					// An item is found by its non-zero Id, or else by a record keyed as user ID, a
					// dot, then the destination address. With neither, stat is null. Each record
					// is disposed at the end of its own loop pass.
					using var stat = subscription.Id is { } id && id != 0
						? PushStorage.GetById(id)
						: !string.IsNullOrEmpty(subscription.Subscription.DestinationAddress)
							? PhoneSystem.Root.CreateStatistics("S_PUSH", client.UserID + "." +
								subscription.Subscription.DestinationAddress)
							: null;

					// A missing record is skipped for a delete, since there is nothing left to
					// remove, but is an error for an update.
					if (stat == null || stat.ID == 0)
					{
						if (subscription.Action == ActionType.Deleted)
							continue;
						return Task.FromResult<IExtensible>(Acknowledges.RequiredFieldIsEmpty(
							"Id of subscription must be specified", "Id"));
					}

					// Stops the batch if the record belongs to another extension. Items handled
					// earlier in the loop keep their changes, because each one is saved as it is
					// processed.
					if (stat["extension"] != client.UserID)
						return Task.FromResult<IExtensible>(Acknowledges.ExtensionNotFound(client.UserID));
					switch (subscription.Action)
					{
						case ActionType.Updated:
							// Nothing is written unless at least one of the three fields is given.
							// When any is given, clearall runs first and then only the given
							// fields are set before update saves the record.
							if (subscription.Subscription.ModelName != null || subscription.Subscription.CustomName != null || subscription.Subscription.Options != null)
							{
								stat.clearall();
								if (subscription.Subscription.ModelName != null)
									stat["model_name"] = subscription.Subscription.ModelName;
								if (subscription.Subscription.CustomName != null)
									stat["custom_name"] = subscription.Subscription.CustomName;
								if (subscription.Subscription.Options != null)
									stat["options"] = subscription.Subscription.Options;
								stat.update();
							}

							break;
						case ActionType.Deleted:
							stat.Delete();
							break;
						default:
							return Task.FromResult<IExtensible>(Acknowledges.ActionIsNotAllowed(subscription.Action));
					}
				}

				return Task.FromResult<IExtensible>(Acknowledges.Success());
			}
			catch (Exception ex)
			{
				Log.LogException(
					ex, nameof(processRequestUpdatePushSubscriptionsCallback));
				return Task.FromResult<IExtensible>(
					Acknowledges.ExceptionOccured(ex, nameof(processRequestUpdatePushSubscriptionsCallback)));
			}
		}

		private static Wm.PortalServer.MeetingObj? Deserialize(string content)
		{
			var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(
				typeof(Wm.PortalServer.MeetingObj));
			using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
			var meeting = serializer.ReadObject(stream) as Wm.PortalServer.MeetingObj;
			// Profiles stored as numbers are changed to enum names, so "0" becomes "Webmeeting"
			// and "1" becomes "Webinar". Any other value, and a null result from the cast, passes
			// through unchanged.
			if (meeting?.MeetingProfile == "0")
				meeting.MeetingProfile = WebMeetingProfile.Webmeeting.ToString();
			else if (meeting?.MeetingProfile == "1")
				meeting.MeetingProfile = WebMeetingProfile.Webinar.ToString();
			return meeting;
		}

		private static string Serialize(Wm.PortalServer.MeetingObj obj)
		{
			var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(
				typeof(Wm.PortalServer.MeetingObj));
			using var stream = new MemoryStream();
			serializer.WriteObject(stream, obj);
			// Turns the bytes written to the stream into JSON text with UTF-8, the same encoding
			// Deserialize reads.
			return System.Text.Encoding.UTF8.GetString(stream.ToArray());
		}
		#region webmeetings support

		public Task<IExtensible> processWebMeetingsCallback(WebMeetings message, CallbackArgs args)
		{
			var client = args.Client;
			var transport = args.Transport;
			// Always rejects the message after counting it as a wrong attempt for this client and
			// transport.
			ProcessWrongAttempt(client, transport);
			return Task.FromResult<IExtensible>(Acknowledges.NoPermission());
		}

		private static bool IsWebinar(Wm.PortalServer.MeetingObj obj)
		{
			return obj.MeetingProfile == WebMeetingProfile.Webinar.ToString();
		}

		private static WebMeetingState MeetingObjToWebMeetingState(Wm.PortalServer.MeetingObj obj,
			Statistics stat, WebMeetingRole role)
		{
			// If pv_calendar_type does not parse, calType keeps the enum default.
			Enum.TryParse<CalendarServiceType>(stat["pv_calendar_type"], out var calType);
			var wmStat = new WebMeetingState
			{
				Action = ActionType.FullUpdate,
				Id = stat.GetHashCode(),
				Name = obj.MeetingParams?.MeetingTitle,
				Description = obj.MeetingParams?.Note,
				Duration = obj.MeetingParams?.MeetingDuration,
				StartAtUTC = obj.MeetingParams?.MeetingStart.ToString("yyyy-MM-dd HH\\:mm\\:ss"),
				PreferredMCU = obj.MeetingParams?.Mcu,

				CanChangeMedia = obj.MeetingParams?.CanChangeMedia == 1,
				ForceModerator = obj.MeetingParams?.ForceModerator == 1,
				HideParticipants = obj.MeetingParams?.HideParticipants == 1,
				NeedOrganizer = obj.MeetingParams?.NeedOrganizer == 1,

				BitrateData = obj.MeetingParams?.BitrateData,
				BitrateVideo = obj.MeetingParams?.BitrateVideo,
				VideoFormat = obj.MeetingParams?.VideoFormat,
				ParticipantsProperties = obj.MeetingParams?.ParticipantsProperties,

				Pin = stat["pin"],
				NumberToCall = stat["numbertocall"],
				DisableUserInteractions = stat["interaction"] == "1",
				UserRole = role,
				IsPrivateRoom = obj.MeetingParams?.PrivateRooms == 1,
				CalendarType = calType
			};
			// A profile that is not a valid enum name falls back to Webmeeting.
			if (!Enum.TryParse<WebMeetingProfile>(obj.MeetingProfile, out var profile))
				profile = WebMeetingProfile.Webmeeting;
			wmStat.MeetingProfile = profile;
			// Webinars get an empty email body; other meetings get one built from the record
			// content and the organizer's extension.
			wmStat.EmailBody = IsWebinar(obj) ? "" : WmIcsStrings.GetWmIcsEmailBody(obj, stat.Content,
				obj.Organizer?.Extension ?? "");
			wmStat.Organizer = new WebMeetingParticipant
			{
				Action = ActionType.FullUpdate,
				Name = obj.Organizer?.Name,
				Email = obj.Organizer?.Email,
				ExtensionNumber = obj.Organizer?.Extension,
				Key = obj.Organizer?.Key,
			};
			wmStat.Participants = new WebMeetingParticipants
			{
				Action = ActionType.FullUpdate,
			};
			// The join link is built from the record's content with the organizer's key. Only the
			// external URL is used here.
			var urls = GetWebMeetingUrls(stat.Content, "join", wmStat.Organizer?.Key ?? "");
			wmStat.JoinLink = urls.Item1;
			// A Participant viewing a meeting with hidden participants sees only the moderators.
			// Organizers and meetings with visible participants get the full list.
			bool needModerators = role == WebMeetingRole.Participant && obj.MeetingParams?.HideParticipants == 1;
			if (obj.Participants != null)
				foreach (var p in obj.Participants)
				{
					var prt = new WebMeetingParticipant
					{
						Action = ActionType.FullUpdate,
						Name = p.Name,
						Email = p.Email,
						ExtensionNumber = p.Extension,
						Moderator = p.Moderator == 1,
						Key = p.Key,
					};
					// Moderator is always set from a bool just above, so reading Value cannot meet
					// null.
					if (needModerators && !prt.Moderator.Value)
						continue;
					wmStat.Participants.Items.Add(prt);
				}

			return wmStat;
		}

		/// <summary>
		/// Returns true with resp set to Success when access is allowed. Otherwise resp holds the
		/// reason. WmBridge sessions always pass. Extensions must exist and have both an email
		/// address and a WM_FRIENDLYNAME property. Every other client type is refused.
		/// </summary>
		private static bool WebMeetingEnabled(IClient client, out IExtensible resp)
		{
			resp = Acknowledges.Success();
			switch (client.Session?.ClientType)
			{
				case ClientTypes.WmBridge:
					return true;
				case ClientTypes.Extension:
				{
					using var dn = ObjectModel.FindExtension(client.UserID ?? "");
					if (dn == null)
					{
						resp = Acknowledges.WebMeetingNoAccess;
						return false;
					}

					if (string.IsNullOrEmpty(dn.EmailAddress))
					{
						resp = Acknowledges.WebMeetingNoEmail;
						return false;
					}

					if (string.IsNullOrEmpty(dn.GetPropertyValue("WM_FRIENDLYNAME")))
					{
						resp = Acknowledges.WebMeetingNoAccess;
						return false;
					}

					return true;
				}
				default:
					resp = Acknowledges.WebMeetingNoAccess;
					return false;
			}
		}

		public Task<IExtensible> processRequestGetWebMeetingsCallback(RequestGetWebMeetings message,
			CallbackArgs args)
		{
			var client = args.Client;
			if (!IsRequestValid(args, message, out var errorResponse) || !WebMeetingEnabled(client, out errorResponse))
				return Task.FromResult(errorResponse);
			try
			{
				var res = new WebMeetings {Action = ActionType.FullUpdate};
				using (var confStatistics = PhoneSystem.Root.InitializeStatistics("S_SCHEDULEDCONF").GetDisposer())
				{
					foreach (var stat in confStatistics)
					{
						// Only records whose pv_meeting_type is "1" or "2" hold a meeting object;
						// all others are ignored.
						if (stat["pv_meeting_type"] is "1" or "2")
						{
							var obj = Deserialize(stat["pv_meeting_objects"]);
							if (obj != null)
							{
								// Only meetings whose QuickMeeting equals 0 are checked for age. A
								// null MeetingParams gives null, which is not 0, so such meetings
								// are kept.
								if (obj.MeetingParams?.QuickMeeting == 0)
								{
									// If endat does not parse, endAt stays DateTime.MinValue, so
									// the age test below treats the record as old.
									DateTime.TryParseExact(stat["endat"], "yyyy-MM-dd HH\\:mm\\:ss",
										System.Globalization.DateTimeFormatInfo.InvariantInfo,
										System.Globalization.DateTimeStyles.AssumeUniversal |
										System.Globalization.DateTimeStyles.AdjustToUniversal, out var endAt);
									// Deletes meetings that ended at least seven days ago: one
									// that ended 8 days ago is removed and skipped, while one that
									// ended 6 days ago is kept.
									if (DateTime.UtcNow - endAt >= TimeSpan.FromDays(7))
									{
										Log.LogInformation("Old WebMeeting {MeetingId} will be deleted.", obj.MeetingId);
										stat.Delete();
										continue;
									}
								}
								// Only meetings organised by the caller are returned, and they are
								// always mapped with the Organizer role.
								if (obj.Organizer?.Extension == client.UserID)
									res.Items.Add(MeetingObjToWebMeetingState(obj, stat,
										WebMeetingRole.Organizer));
							}
						}
					}
				}

				return Task.FromResult<IExtensible>(res);
			}
			catch (Exception ex)
			{
				Log.LogException(
					ex, nameof(processRequestGetWebMeetingsCallback));
				return Task.FromResult<IExtensible>(
					Acknowledges.ExceptionOccured(ex, nameof(processRequestGetWebMeetingsCallback)));
			}
		}

		private static string PbxFqdn
		{
			get
			{
				// The value is cached once it is read as non-null. While the parameter is missing,
				// every access reads it again, logs an error and returns "".
				if (_pbxFqdn == null)
				{
					#pragma warning disable CA1416
					_pbxFqdn = PhoneSystem.Root.GetParameterValue("PBXPUBLICIP");
					if (_pbxFqdn == null)
						Log.LogError("PBXPUBLICIP parameter is not specified");
				}

				return _pbxFqdn ?? "";
			}
		}

		public static string WebMeetingFqdn
		{
			get
			{
				// Cached and logged the same way as PbxFqdn: a missing WEBMEETING_FQDN gives ""
				// and an error on each access.
				if (_wmFqdn == null)
				{
					#pragma warning disable CA1416
					_wmFqdn = PhoneSystem.Root.GetParameterValue("WEBMEETING_FQDN");
					if (_wmFqdn == null)
						Log.LogError("WEBMEETING_FQDN parameter is not specified");
				}

				return _wmFqdn ?? "";
			}
		}

		public static (string, string?) GetWebMeetingUrls(IDictionary<string, string>? stat, string method, string key)
		{
			string url;
			string? local = null;
			if (stat == null)
			{
				var wmVersion = PhoneSystem.Root.GetParameterValue("WEBMEETING_VERSION");
				if (wmVersion != null && int.TryParse(wmVersion, out var version) && version >= 12)
				{
					url = PhoneSystem.Root.GetParameterValue("WEB_ROOT_EXT_SEC") + "meet/" + key;
					local = PhoneSystem.Root.GetParameterValue("WEB_ROOT_LOCAL_SEC") + "meet/" + key;
				}
				else
				{
					url = $"https://{WebMeetingFqdn}/{method}/{key}";
				}
			}
			else
			{
				stat.TryGetValue("pv_version", out var calVersion);
				if (calVersion != null && int.TryParse(calVersion, out var version) && version >= 12)
				{
					url = PhoneSystem.Root.GetParameterValue("WEB_ROOT_EXT_SEC") + "meet/" + key;
					local = PhoneSystem.Root.GetParameterValue("WEB_ROOT_LOCAL_SEC") + "meet/" + key;
				}
				else
				{
					url = $"https://{WebMeetingFqdn}/{method}/{key}";
				}
			}

			// The local URL is dropped when it is the same as the external one, so callers get
			// null rather than a duplicate.
			if (url == local)
				local = null;
			return (url, local);
		}

		private static string GenerateWebMeetingParticipantKey(string email, string username, string startat)
		{
			// Including the current tick count means the same inputs give a different key on each
			// call.
			string inData = PbxFqdn + WebMeetingFqdn + DateTime.UtcNow.Ticks + startat + email + username;
			var md5Bytes = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(inData));
			// The key is 16 hash bytes plus 2 random bytes, 18 bytes in all. These encode to
			// exactly 24 Base64 characters with no padding, and replacing '/' and '+' keeps the
			// key usable in a URL path.
			var toEncodeAsBytes = new byte[md5Bytes.Length + 2];
			Buffer.BlockCopy(md5Bytes, 0, toEncodeAsBytes, 0, md5Bytes.Length);
			toEncodeAsBytes[md5Bytes.Length] = (byte) System.Security.Cryptography.RandomNumberGenerator.GetInt32(256);
			toEncodeAsBytes[md5Bytes.Length + 1] = (byte) System.Security.Cryptography.RandomNumberGenerator.GetInt32(256);
			return Convert.ToBase64String(toEncodeAsBytes).Replace('/', '_').Replace('+', '-');
		}

		private static (Wm.PortalServer.ParticipantDetails?, string) ParticipantToDetails(
			WebMeetingParticipant prt, string startat, HashSet<string>? allowedDns)
		{
			// Returns the details and an empty string on success, or null and an error message.
			// Name and Key start as "" so they are never null.
			var ret = new Wm.PortalServer.ParticipantDetails {Moderator = prt.Moderator == true ? 1 : 0, Name = "", Key = ""};
			// A participant without an extension must give a name of at most 255 characters and a
			// valid email. If that email matches an extension, the extension's number and name
			// take over.
			if (string.IsNullOrEmpty(prt.ExtensionNumber))
			{
				if (prt.Name is null or {Length: > 255})
					return (null, "invalid user name");
				if (!GenericUtilsNet.GenericValidators.IsValidEmail(prt.Email))
					return (null, "invalid user email");
				ret.Name = prt.Name;
				ret.Email = prt.Email;
				using var dn = ObjectModel.FindExtensionByEmail(prt.Email);
				if (dn != null)
				{
					// When allowedDns is given, a matched extension outside that set is refused. A
					// null set allows every extension.
					if (allowedDns != null && !allowedDns.Contains(dn.Number))
						return (null, "invalid group member");
					ret.Extension = dn.Number;
					ret.Name = GetExtName(dn);
				}
			}
			else
			{
				// If the extension number is not found, Name stays "" and Email stays unset, yet
				// the participant is still accepted.
				using var dn = ObjectModel.FindExtension(prt.ExtensionNumber);
				if (dn != null)
				{
					if (allowedDns != null && !allowedDns.Contains(dn.Number))
						return (null, "invalid group member");
					ret.Name = GetExtName(dn);
					ret.Email = dn.EmailAddress;
					ret.Extension = dn.Number;
				}
			}

			// An existing key is kept so links already sent out stay valid. Only a participant
			// without a key gets a new one.
			if (string.IsNullOrEmpty(prt.Key))
				ret.Key = GenerateWebMeetingParticipantKey(ret.Email ?? "", ret.Name ?? "", startat);
			else
				ret.Key = prt.Key;
			return (ret, string.Empty);
		}

		public static string LogoName
		{
			get
			{
				#pragma warning disable CA1416
				// If COMPANY_LOGO is empty, logo.png under the provisioning path is used instead.
				// If the file does not exist, the result is "".
				var fName = PhoneSystem.Root.GetParameterValue("COMPANY_LOGO");
				if (string.IsNullOrEmpty(fName))
					fName = Path.Combine(PhoneSystem.Root.GetProvisioningPath(), "logo", "logo.png");

				if (!File.Exists(fName))
					return "";
				return Wm.PortalServer.Utility.LogoHashFromLocalFile(fName) ?? "";
			}
		}

		private static bool IsPinUnique(string pin)
		{
			using var confStatistics = PhoneSystem.Root.InitializeStatistics("S_SCHEDULEDCONF").GetDisposer();
			// Scans every scheduled conference and returns true when none uses this PIN, so an
			// empty store gives true.
			return confStatistics.All(x => x["pin"] != pin);
		}

		private static string GetNewPin()
		{
			using var confStatistics = PhoneSystem.Root.InitializeStatistics("S_SCHEDULEDCONF").GetDisposer();
			// Empty PINs are left out, so records without a PIN cannot block a candidate.
			var pins = new HashSet<string>(confStatistics.Select(x => x["pin"]).Where(x => !string.IsNullOrEmpty(x)));
			for (int i = 0; i < 20; i++)
			{
				// The upper bound is exclusive, so candidates run from 100000 to 9999999, which is
				// six or seven digits.
				var newPin = System.Security.Cryptography.RandomNumberGenerator.GetInt32(100000, 10000000).ToString();
				if (!pins.Contains(newPin))
					return newPin;
			}

			// After 20 candidates that are all taken, the result is "" rather than a PIN.
			return "";
		}

		internal static string GetPersonalQuickMeetingFor(SOLLAVEX.Configuration.DN dn)
		{
			var key = dn.GetPropertyValue(QuickMeetingKeyName);
			// Passing null as stat makes the link follow the global WEBMEETING_VERSION, and "" is
			// returned when the extension has no key.
			return string.IsNullOrEmpty(key) ? "" : GetWebMeetingUrls(null, "meet", key).Item1;
		}

		internal static string GetPublicQuickMeetingFor(SOLLAVEX.Configuration.DN dn)
		{
			var key = dn.GetPropertyValue("WM_FRIENDLYNAME");
			return string.IsNullOrEmpty(key) ? "" : GetWebMeetingUrls(null, "meet", key).Item1;
		}

		public Task<IExtensible> processWebMeetingStateCallback(WebMeetingState message, CallbackArgs args)
		{
			// Direct state messages carry no internal participants or external numbers, so both
			// are passed as null.
			return Task.FromResult<IExtensible>(DoProcessWebMeetingStateCallback(message, args, null, null));
		}

		private static IExtensible DoProcessWebMeetingStateCallback(RequestUpsertScheduledConference message, CallbackArgs args)
		{
			// Fields already set in the nested schedule state win. Only its null fields are filled
			// from the outer request, and the nested object is changed in place before being
			// passed on with the participant and external-number lists.
			if (message.webMeetingScheduleState.Description == null)
				message.webMeetingScheduleState.Description = message.Description;
			if (message.webMeetingScheduleState.Name == null)
				message.webMeetingScheduleState.Name = message.Name;
			if (message.webMeetingScheduleState.Pin == null)
				message.webMeetingScheduleState.Pin = message.ConferencePIN;
			if (message.webMeetingScheduleState.DisableUserInteractions == null)
				message.webMeetingScheduleState.DisableUserInteractions = message.DisableUserInteractions;
			if (message.webMeetingScheduleState.NumberToCall == null)
				message.webMeetingScheduleState.NumberToCall = message.ExternalNumberOfConference;
			if (message.webMeetingScheduleState.StartAtUTC == null)
				message.webMeetingScheduleState.StartAtUTC = message.StartAtUTC;
			if (message.webMeetingScheduleState.CalendarType == null)
				message.webMeetingScheduleState.CalendarType = message.CalendarType;
			return DoProcessWebMeetingStateCallback(message.webMeetingScheduleState, args,
				message.InternalParticipants,
				message.CallToExternalNumbers);
		}

		#endregion
	}
}
