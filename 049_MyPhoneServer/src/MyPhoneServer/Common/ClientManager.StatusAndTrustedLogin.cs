/*
 * Applies requested status, profile and contact changes to an extension and saves it once. It also
 * checks client version strings, and signs in anonymous web-chat visitors and trusted extension
 * users by filling session values and registering the client. DoChangeStatusFor sets a changed
 * flag at each altered field, calls Save only when that flag is set, and turns any exception into
 * an error acknowledgement. Anonymous sign-in resolves an owning DN from the session's "DN" or
 * "C2CID" value, then counts that owner's anonymous sessions from the same host address and
 * refuses when the count reaches a configured limit. Both sign-in paths end by adding the client
 * and clearing the host address from loginAttempts under its lock.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Text.Json;

using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

using LoggerNet;

using ExtensionUtils;

using MyPhone.Notifications;
using Integration.Crm.Engine;
using DateTime = System.DateTime;


namespace MyPhoneServer.Common
{
	static partial class ClientManager
	{
		/// <summary>
		/// Always answers with an acknowledgement instead of throwing; a validation failure returns
		/// before Save, and userWhoChange is used only in log messages.
		/// </summary>
		private static ResponseAcknowledge DoChangeStatusFor(SOLLAVEX.Configuration.Extension ext, RequestChangeStatus r, string userWhoChange)
		{
			try
			{
				// A missing message counts as length zero; 128 characters pass and 129 fail.
				if ((r.CustomMessage?.Length??0) > 128)
					return Acknowledges.InvalidValue("CustomMessage", "CustomMessage is too long. Length of the message must not exceed 128 characters");

				// Edits are held on ext and saved once at the end; an early return further down
				// skips Save even if an override was already reset in memory.
				bool changed = false;

				// Switch current status back to regular profile if FPStatusResetOverride received
				if (r.OverrideProfileAction != null && r.OverrideProfileAction == FPStatusOverrideAction.FPOverride_ResetOverrideProfile)
				{
					// The reset counts as a change only when an override exists, so a reset
					// request with none set does not cause a save.
					if (ext.CurrentProfileOverride != null)
					{
						Log.LogDebug("{Initiator} resets OverrideProfile of {Number}", userWhoChange, ext.Number);
						ext.ResetCurrentProfileOverride();

						changed = true;
					}
				}


				// When both are given, ProfileId wins and the name is ignored.
				if (r.ProfileId != null || r.InternalProfileName != null)
				{
					SOLLAVEX.Configuration.FwdProfile profile = null;
					string profName = null;
					if (r.ProfileId != null)
					{
						// ProfileId is compared with each profile's GetHashCode value, not with a
						// stored id field.
						profile = ext.FwdProfiles.FirstOrDefault(x => x.GetHashCode().Equals(r.ProfileId.Value));
						// profName only feeds the error text when no profile matches.
						profName = "Id " + r.ProfileId.Value.ToString();
					}
					else
					{
						profile = ext.FwdProfiles.FirstOrDefault(x => x.Name == r.InternalProfileName);
						profName = "name " + r.InternalProfileName;
					}

					if (profile == null)
					{
						return Acknowledges.FwdProfileDoesNotExist(profName);
					}

					// Setting an override needs an expiry: an absolute UTC time, which takes
					// precedence, or a number of seconds from now; with neither, the request
					// fails.
					if (r.OverrideProfileAction != null && r.OverrideProfileAction == FPStatusOverrideAction.FPOverride_SetAsOverrideProfile)
					{
						if (r.OverrideExpiresAtUTCtime == null)
						{
							if (r.OverrideExpiresSeconds == null)
							{
								return Acknowledges.FwdProfileOverrideExpirationRequired;
							}
						}

						if (r.OverrideExpiresAtUTCtime != null)
						{
							if (Log.IsEnabled(LogLevel.Trace))
							{
								// SpecifyKind marks the value as UTC without shifting it, so
								// ToLocalTime converts it even if it arrived with Unspecified
								// kind; this runs only when trace logging is on.
								DateTime expiredAt = DateTime.SpecifyKind((DateTime)r.OverrideExpiresAtUTCtime, DateTimeKind.Utc).ToLocalTime();
								Log.LogTrace("Override Current Status. Action {Data} - till {ExpiresAt} Status profile {Name}",
									r.OverrideProfileAction,
									expiredAt,
									profile.Name);
							}

							// An expiry already in the past never sets the override; it only
							// clears one that IsOverrideActiveNow reports as active, and otherwise
							// nothing changes.
							if ((DateTime)r.OverrideExpiresAtUTCtime < DateTime.UtcNow)
							{
								if (ext.IsOverrideActiveNow)
								{
									ext.ResetCurrentProfileOverride();

									changed = true;
								}
							}
							else
							{
								ext.OverrideExpiresAt = (DateTime)r.OverrideExpiresAtUTCtime;

								if (r.CustomMessage != null)
								{
									// The message is written onto the profile object from
									// ext.FwdProfiles, so it becomes that profile's message, not
									// one kept only for the override.
									profile.CustomMessage = r.CustomMessage;
								}

								ext.CurrentProfileOverride = profile;

								if (r.OverrideAttachedData != null)
								{
									// Attached data is stored only when supplied; otherwise any
									// existing OVERRIDE_ATTACHED_DATA value is left as it was.
									ext.SetProperty("OVERRIDE_ATTACHED_DATA", r.OverrideAttachedData, SOLLAVEX.Configuration.PropertyType.DATA, "Override attached data");
								}

								changed = true;
							}
						}

						else if (r.OverrideExpiresSeconds != null)
						{
							// For example, 3600 gives an expiry one hour after the current UTC
							// time; zero or a negative value cancels an active override instead.
							if (r.OverrideExpiresSeconds > 0)
							{
								DateTime expiredAt = DateTime.UtcNow.AddSeconds((double)r.OverrideExpiresSeconds);

								if (Log.IsEnabled(LogLevel.Debug))
								{
									Log.LogDebug("{Initiator} sets OverrideProfile. Action: {Data} - till {ExpiresAt} Profile = {Name}",
										userWhoChange,
										r.OverrideProfileAction,
										expiredAt.ToLocalTime(),
										profile.Name);
								}

								ext.OverrideExpiresAt = expiredAt;

								if (r.CustomMessage != null)
								{
									profile.CustomMessage = r.CustomMessage;
								}

								ext.CurrentProfileOverride = profile;

								if (r.OverrideAttachedData != null)
								{
									ext.SetProperty("OVERRIDE_ATTACHED_DATA", r.OverrideAttachedData, SOLLAVEX.Configuration.PropertyType.DATA, "Override attached data");
								}

								changed = true;
							}
							else if (ext.IsOverrideActiveNow)
							{
								// Cancel current profile override if OverrideExpiresSeconds is not positive
								ext.ResetCurrentProfileOverride();

								changed = true;
							}
						}
					}
					else
					{
						// Skip CurrentProfileOverride = null on FPOverride_SetCurrentLeaveOverride:

						if (ext.CurrentProfileOverride != null)
						{
							// Any other action, including none, clears an existing override; with
							// SetCurrentLeaveOverride the override stays in force while
							// CurrentProfile changes underneath it.
							if (!(r.OverrideProfileAction != null && r.OverrideProfileAction == FPStatusOverrideAction.FPOverride_SetCurrentLeaveOverride))
							{
								ext.ResetCurrentProfileOverride();
							}
						}

						if (r.CustomMessage != null)
						{
							profile.CustomMessage = r.CustomMessage;
						}

						ext.CurrentProfile = profile;
						Log.LogDebug("{Initiator} sets Currentprofile of {Number} to {Name}",
							userWhoChange,
							ext.Number,
							profile.Name);

						// Set even when the chosen profile is already current, so this branch
						// always leads to a save.
						changed = true;
					}
				}

				if (r.FirstName != null)
				{
					ext.FirstName = r.FirstName;
					changed = true;
				}

				if (r.LastName != null)
				{
					ext.LastName = r.LastName;
					changed = true;
				}

				if (r.MobileNumber != null)
				{
					// SetMobileNumber reports whether it altered anything, and |= keeps an earlier
					// true instead of overwriting it.
					changed |= ext.SetMobileNumber(r.MobileNumber);
				}

				if (r.Email != null)
				{
					ext.EmailAddress = r.Email;
					changed = true;
				}

				if (r.DND != null)
				{
					// Only DND and Available can be reached through this flag: true gives DND,
					// false gives Available.
					ext.UserStatus = r.DND.Value ? SOLLAVEX.Configuration.UserStatusType.DND : SOLLAVEX.Configuration.UserStatusType.Available;
					changed = true;
				}

				if (r.IsInternal != null)
				{
					ext.Internal = r.IsInternal.Value;
					changed = true;
				}

				if (r.QueueStatus != null)
				{
					// true logs the extension into its queues and false logs it out.
					SOLLAVEX.Configuration.QueueStatusType value = r.QueueStatus.Value ? SOLLAVEX.Configuration.QueueStatusType.Login : SOLLAVEX.Configuration.QueueStatusType.Logout;
					ext.QueueStatus = value;
					Log.LogDebug("{Initiator} sets QueueStatus of {Number} to {Value}",
						userWhoChange,
						ext.Number,
						value);
					changed = true;
				}

				if (r.OfficeHours != null)
				{
					ext.SetProperty("OFFICEHOURSPROPERTIES", r.OfficeHours.Value.ToString(), SOLLAVEX.Configuration.PropertyType.DATA, "Represents the options for office hours on the current extension");
					changed = true;
				}

				if (r.MyGroupSettings != null)
				{
					// Items without an Id are dropped; duplicate ids make ToDictionary throw,
					// which the catch below returns as an exception acknowledgement.
					var myGroupSettingsById = r.MyGroupSettings.Items.Where(x => x.Id.HasValue).ToDictionary(x => x.Id.Value);
					bool groupChanged = false;

					foreach (SOLLAVEX.Configuration.GroupMember gm in ext.GroupMembership)
					{
						if (myGroupSettingsById.TryGetValue(gm.Group.ID, out GroupId groupId))
						{
							var rights = gm.CumulativeRights;

							// Overrides change only in groups whose cumulative rights allow
							// changing presence; other requested groups are skipped without an
							// error.
							if (rights.allowToChangePresence == true)
							{
								var myGroupRights = gm.Overrides;
								// Each flag is written only when supplied and different from the
								// current override, so a request matching the current values
								// leaves groupChanged false.
								if (groupId.ShowGroupMembers != null && groupId.ShowGroupMembers.Value != myGroupRights.canSeeGroupMembers)
								{
									myGroupRights.canSeeGroupMembers = groupId.ShowGroupMembers;
									groupChanged = true;
								}
								if (groupId.ShowGroupCalls != null && groupId.ShowGroupCalls.Value != myGroupRights.canSeeGroupCalls)
								{
									myGroupRights.canSeeGroupCalls = groupId.ShowGroupCalls;
									groupChanged = true;
								}
								if (groupId.ShowMyPresence != null && groupId.ShowMyPresence.Value != myGroupRights.showMyPresence)
								{
									myGroupRights.showMyPresence = groupId.ShowMyPresence;
									groupChanged = true;
								}
								if (groupId.ShowMyCalls != null && groupId.ShowMyCalls.Value != myGroupRights.showMyCalls)
								{
									myGroupRights.showMyCalls = groupId.ShowMyCalls;
									groupChanged = true;
								}

								if (groupChanged)
								{
									gm.RoleTag = myGroupRights.ToString();
								}
							}
						}

						if (groupChanged)
						{
							changed = true;

							// call setter
							ext.GroupMembership = ext.GroupMembership;
						}
					}
				}

				if (changed)
				{
					// Save runs once for all edits, and a request that changes nothing never
					// saves.
					ext.Save();
				}
			}
			catch (Exception e)
			{
				// Edits already applied to ext are not rolled back in this handler; the caller
				// only receives the error acknowledgement.
				Log.LogException(e, nameof(DoChangeStatusFor));
				return Acknowledges.ExceptionOccured(e, nameof(DoChangeStatusFor));
			}

			return Acknowledges.Success();
		}

		/// <summary>
		/// Accepts when the first two dot-separated numbers are at least 1.5, and clientInfo is not
		/// read: "1.4.9" gives false, while "1.5" and "2.0" give true; null or empty gives false.
		/// </summary>
		private static bool IsClientVersionSupported(string clientInfo, string vi)
		{
			if (string.IsNullOrEmpty(vi))
				return false;

			string[] version = vi.Split('.');

			if (version.Length < 2 || !int.TryParse(version[0], out int v1) || !int.TryParse(version[1], out int v2))
				return false;

			if (v1 < 1)
				return false;

			if (v1 == 1 && v2 < 5)
				return false;

			return true;
		}

		/// <summary>
		/// Read from the system parameter on every access, so changes apply to the next login; a
		/// missing or non-numeric value gives 40.
		/// </summary>
		static int MAX_C2CID_SESSIONS_FROM_IP
		{
			get
			{
				int n;
				return int.TryParse(phonesystem.GetParameterValue("MAX_C2CID_SESSIONS_FROM_IP"), out n) ? n : 40;
			}
		}

		/// <summary>
		/// Returns false without registering the client when there is no session, when the
		/// per-address limit is reached, or when no owner is found and no DN number was given.
		/// </summary>
		public static bool TrustedLoginLiveChatUser(AbstractClient client, MyPhoneServer.Http.RequestContext transport, string clientInfo)
		{
			var session = client.Session;
			if (session == null)
				return false;

			string dnNumber = session["DN"] as string;
			// A DN number that does not resolve falls back to the click-to-call id; with no id
			// either, the session is prepared as anonymous with the DN number as its default
			// destination and no owner.
			var dnOwner = dnNumber != null ? phonesystem.GetDNByNumber(dnNumber) : null;
			if (dnOwner == null)
			{
				string c2cId = session["C2CID"] as string;
				if (!string.IsNullOrEmpty(c2cId))
					dnOwner = GetClicktoCallDN(c2cId).FirstOrDefault();
				else
				{
					session.ClientType = ClientTypes.Anonymous;
					session["WRTC_MAX_CALLS"] = 1;
					session["WRTC_DISPLAYNAME_PREFIX"] = phonesystem.GetParameterValue("C2C_DISPLAYNAME_PREFIX");
					session["WRTC_DEFAULT_DESTINATION"] = dnNumber ?? "";
					session["NumberOfChats"] = 0;
				}
			}

			if (dnOwner != null)
			{
				// How many anonymous sessions are from same host address?
				int n = 0;
				// Clients whose Session is null give a null owner, so the && stops before reading
				// their host address.
				lock (clients)
				{
					n = clients
						.Where(x => dnOwner.Number == x.Value.Session?["AnonymousOwner"] as string
							&& session.UserHostAddress == x.Value.Session.UserHostAddress)
						.Count();
				}
				// n counts existing sessions, so with the default 40 a new session is refused once
				// 40 from this owner and address exist.
				if (n >= MAX_C2CID_SESSIONS_FROM_IP)   // To limit ddos attacks
				{
					Log.LogError("SessionId {SessionId}: anonymous reaches maximum number of incoming anonymous connections from one IP", session.SessionID4Log);
					return false;
				}

				Log.LogInformation("DN owner is {Number} of anonymous user {SessionId}", dnOwner.Number, session.SessionID4Log);
				session.ClientType = ClientTypes.Anonymous;
				session["AnonymousOwner"] = dnOwner.Number;
				session["NumberOfChats"] = 0;
				session["WRTC_MAX_CALLS"] = 1;
				session["WRTC_DISPLAYNAME_PREFIX"] = SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("C2C_DISPLAYNAME_PREFIX");
				string email = session["CLIENT_EMAIL"] as string;

				if (!string.IsNullOrWhiteSpace(email))
				{
					// When the visitor gave an email, a contact is looked up for the owner, and a
					// match replaces CLIENT_NAME with the contact's display name.
					var args = new ChatRecipient() { Email = email, RecipientType = ChatRecipientType.CRT_Anonymous, UserData = session["CRM_CONTACT"]?.ToString() };
					if (ChatManager.ContactByRecipient(args, dnOwner.ID) is Contact synchronous)
					{
						session["Contact"] = synchronous;
						session["CLIENT_NAME"] = synchronous.GetDisplayName(PhonebookLastFirst);
					}
				}

				string client_name = (session["CLIENT_NAME"] as string) ?? "";
				// Double quotes, angle brackets and control characters are stripped before
				// trimming: `  "Ann" <x>` becomes `Ann x`.
				client_name = new string(client_name
					.Where(c => c != '"' && c != '<' && c != '>' && !char.IsControl(c))
					.ToArray()).Trim();

				// An empty result falls back to the C2C_DEFAULT_DISPLAYNAME parameter, then to
				// "WebVisitor".
				if (string.IsNullOrWhiteSpace(client_name))
				{
					string clientName = phonesystem.GetParameterValue("C2C_DEFAULT_DISPLAYNAME");
					if (string.IsNullOrEmpty(clientName))
						clientName = "WebVisitor";
					client_name = clientName;
				}
				session["CLIENT_NAME"] = client_name;
				session["WRTC_DEFAULT_DISPLAY_NAME"] = client_name;
				// Only the exact parameter text "1" turns this on.
				session["WRTC_FORCE_SESSIONID_AS_CALLERID"] = phonesystem.GetParameterValue("C2C_USE_SESSIONID_AS_CALLERID") == "1";
			}
			else if (string.IsNullOrEmpty(dnNumber))
			{
				// Reached when no owner was found and no DN number was set, either because the
				// click-to-call id matched nothing or because neither value was present; the
				// attempt is recorded against the caller's address.
				Log.LogError("Cannot find any routing for anonymous: DN={Number}, C2CID={Value}", session["DN"], session["C2CID"]);
				ProcessWrongAttempt(transport.Ip, transport.UserAgent, SOLLAVEXEventSource.LoginFailed);
				return false;
			}

			// A DN number that resolves to nothing still signs in here, with no owner.
			session.ClientInfo = clientInfo;
			session.ClientProtocolVersion = "1.9";
			session.AsyncNonce = Guid.NewGuid().ToString("N");
			// The owner's number takes precedence; without an owner, the raw DN number becomes the
			// default destination.
			session["WRTC_DEFAULT_DESTINATION"] = (session["AnonymousOwner"] ?? dnNumber);

			// UserID is null when the session has no CLIENT_TOKEN string.
			client.UserID = client.Session?["CLIENT_TOKEN"] as string;
			session.AuthPhase = LoginPhase.PwdValidated;

			AddClient(client);
			lock (loginAttempts)
				loginAttempts.Remove(session.UserHostAddress);

			return true;
		}

		/// <summary>
		/// Shows a welcome dialog at most once per extension: after any dialog WC_WELCOME becomes
		/// 3, and any value outside 0 to 2 gives NoDialog; only human clients whose fingerprint
		/// name is one of the two checked apps qualify.
		/// </summary>
		private static LoginWelcome GetLoginWelcome(SOLLAVEX.Configuration.Extension dn, LoginFingerprint fingerprint)
		{
			LoginWelcome res = LoginWelcome.NoDialog;

			bool isWebClient = fingerprint.Name == "Webclient";
			bool isDesktopApp = fingerprint.Name == "BRIVOLIADesktopApp";
			if (!fingerprint.IsHuman || !(isWebClient || isDesktopApp))
			{
				return res;
			}

			if (!Version.TryParse(fingerprint.Version, out var clientVersion))
			{
				clientVersion = new Version("18.0.0.0");
			}

			if (!int.TryParse(dn.GetPropertyValue("WC_WELCOME"), out int flags))
			{
				flags = 0;
			}

			if (flags == 0)
			{
				res = LoginWelcome.ProvisionSmartphone;
				dn.SetProperty("WC_WELCOME", "3");
				dn.Save();
			}
			else if ((flags == 1 || flags == 2) && isWebClient && clientVersion >= new Version("18.0.3.428"))
			{
				res = LoginWelcome.BrowserExtensionDeprecated;
				dn.SetProperty("WC_WELCOME", "3");
				dn.Save();
			}

			return res;
		}

		/// <summary>
		/// Does no credential check here; the client is registered with the extension number as
		/// UserID and its hash code as DNHash.
		/// </summary>
		public static LoginData TrustedLoginExtension(SOLLAVEX.Configuration.Extension ext, LoginFingerprint fingerprint, IMyPhoneSession session)
		{
			var client = MyPhoneServer.Http.HttpClientFactory.CreateClient(session);
			client.DNHash = ext.GetHashCode();
			client.UserID = ext.Number;
			client.ChatId = ext.GetPropertyValue("EXTGUID");
			session.ClientInfo = fingerprint.Name + " " + fingerprint.Version;
			session.ClientType = ClientTypes.Extension;
			session["WRTC_ALLOW_ANY_DESTINATION"] = true;
			session.AuthPhase = LoginPhase.PwdValidated;
			session.AsyncNonce = Guid.NewGuid().ToString("N");

			// The login is reported only when a LastLoginService is present.
			InjectionVariables.LastLoginService?.ReportLogin(client.UserID);

			AddClient(client);

			lock (loginAttempts)
				loginAttempts.Remove(session.UserHostAddress);

			// GetLoginWelcome runs while the result is built, after the client is registered, and
			// may save the extension.
			return new LoginData
			{
				SessionKey = session.SessionID,
				Pass = session.AsyncNonce,
				AddpTimeout = AddpTimeout,
				LicenseType = GetLicenseCode(),
				LicenseProduct = GetLicenseProduct(),
				LicenseExpiredAt = License.ExpiryDate?.UtcDateTime,
				Version = PbxVersion,
				Welcome = GetLoginWelcome(ext, fingerprint)
			};
		}
	}
}
