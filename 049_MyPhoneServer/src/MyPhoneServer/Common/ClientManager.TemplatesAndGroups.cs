/*
 * Handles chat, template, group-settings, interaction-history, address-block and meeting requests
 * for the server message processor. Nearly every handler follows the same gate: check the
 * session's client type (and sometimes the user ID), run IsRequestValid, then hand off to a helper
 * such as ChatManager, ChatTemplates or DBUtils, or edit configuration objects directly. Most
 * handlers finish synchronously and wrap their acknowledgement in a completed Task; only the
 * interaction-history handler awaits. The shared _meetingStates dictionary holds the last state
 * forwarded for each meeting id, so repeated meeting-state reports are not sent to clients again.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Push;
using _BRIVOLIA.Recordings;
using _BRIVOLIA.UserData;
using ExtensionUtils;
using Integration.Crm.Engine;
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone;
using MyPhone.Notifications;
using MyPhoneServer.Bridges;
using MyPhoneServer.Common;
using GenNotify = MyPhone.Notifications;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Xml.Linq;
using SOLLAVEX.Configuration;
using DateTime = System.DateTime;

namespace MyPhoneServer.Common;

internal static partial class ClientManager
{
	internal partial class ServerMessageProcessor : MyPhone.Notifications.ServerMessageProcessor<CallbackArgs>
	{
		/// <summary>
		/// Maps a CRM search result into a non-editable external contact with Id 0 and a
		/// full-update action. Email goes into slot 5 and the other numbers, title and department
		/// fill the remaining numbered AddressNumberOrData slots.
		/// </summary>
		private static MyPhone.Notifications.Contact ContactFromCrmSearchResult(CrmSearchResult cc)
		{
			return new MyPhone.Notifications.Contact
			{
				FirstName = cc.FirstName,
				LastName = cc.LastName,
				AddressNumberOrData5 = cc.Email,
				Company = cc.CompanyName,
				Number = cc.PhoneMobile,
				AddedBy = ContactAddedByEnum.AB_Crm,
				ContactType = MyPhone.Notifications.ContactType.ExternalContact,
				Action = MyPhone.Notifications.ActionType.FullUpdate,
				Id = 0,
				CrmContactData = cc.ContactUrl,
				ContactImage = cc.PhotoUrl,
				AddressNumberOrData0 = cc.PhoneMobile2,
				AddressNumberOrData1 = cc.PhoneHome,
				AddressNumberOrData2 = cc.Title,
				AddressNumberOrData3 = cc.PhoneBusiness,
				AddressNumberOrData4 = cc.PhoneBusiness2,
				AddressNumberOrData6 = cc.PhoneOther,
				AddressNumberOrData7 = cc.FaxBusiness,
				AddressNumberOrData8 = cc.Department,
				AddressNumberOrData9 = cc.Pager,
				DnType = DnType.None,
				IsEditable = false,
				AvailableForTransfer = false
			};
		}

		/// <summary>
		/// Requires a known user and an extension session before fetching messages by id for that
		/// user through ChatManager.GetMessagesByIds.
		/// </summary>
		public Task<ProtoBuf.IExtensible> processRequestGetMessagesCallback(RequestGetMessages message, CallbackArgs args)
		{
			var client = args.Client;
			// A missing user ID returns OperationFailed here, while most other handlers in this
			// class return NoPermission in that case.
			if (client.UserID == null)
			{
				return Task.FromResult((ProtoBuf.IExtensible)Acknowledges.OperationFailed());
			}

			if (client.Session?.ClientType != ClientTypes.Extension)
			{
				return Task.FromResult((ProtoBuf.IExtensible)Acknowledges.NoPermission());
			}

			if (!IsRequestValid(args, message, out var error))
			{
				return Task.FromResult(error);
			}

			return ChatManager.GetMessagesByIds(client.UserID, message, args.CancellationToken);
		}

		/// <summary>
		/// No client-type or user check is made here; after validation the request goes straight to
		/// ChatMessageNotifications.EditMessage with the calling client.
		/// </summary>
		public Task<ProtoBuf.IExtensible> processRequestEditChatMessageCallback(RequestEditChatMessage message, CallbackArgs args)
		{
			var client = args.Client;
			if (!IsRequestValid(args, message, out var error))
			{
				return Task.FromResult(error);
			}

			return ChatMessageNotifications.EditMessage(client, message, args.CancellationToken);
		}

		/// <summary>
		/// Like message editing, this handler only validates the request before delegating the
		/// emoji change with the calling client.
		/// </summary>
		public Task<ProtoBuf.IExtensible> processRequestSetMessageEmojiCallback(RequestSetMessageEmoji message, CallbackArgs args)
		{
			var client = args.Client;
			if (!IsRequestValid(args, message, out var error))
			{
				return Task.FromResult(error);
			}

			return ChatMessageNotifications.SetMessageEmoji(client, message, args.CancellationToken);
		}

		/// <summary>
		/// Only extension sessions may update a category. This is the one template handler that
		/// runs through DBUtils.ExecuteActionAsync, which supplies the connection passed to
		/// ChatTemplates.UpdateCategory.
		/// </summary>
		public Task<ProtoBuf.IExtensible> processRequestUpdateCategoryCallback(RequestUpdateCategory message, CallbackArgs args)
		{
			var client = args.Client;
			if (client.Session?.ClientType != ClientTypes.Extension)
			{
				return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.NoPermission());
			}

			if (!IsRequestValid(args, message, out var error))
			{
				return Task.FromResult(error);
			}

			return DBUtils.ExecuteActionAsync((conn, token) => ChatTemplates.UpdateCategory(message, client, conn, args.CancellationToken), args.CancellationToken);
		}

		/// <summary>
		/// Bulk category updates use the same extension-only gate and then delegate to
		/// ChatTemplates.BulkUpdateCategory without a connection wrapper.
		/// </summary>
		public Task<ProtoBuf.IExtensible> processRequestBulkUpdateCategoryCallback(RequestBulkUpdateCategory message, CallbackArgs args)
		{
			var client = args.Client;
			if (client.Session?.ClientType != ClientTypes.Extension)
			{
				return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.NoPermission());
			}

			if (!IsRequestValid(args, message, out var error))
			{
				return Task.FromResult(error);
			}

			return ChatTemplates.BulkUpdateCategory(message, client, args.CancellationToken);
		}

		/// <summary>
		/// Extension sessions only; the template change and its result come from
		/// ChatTemplates.UpdateTemplate.
		/// </summary>
		public Task<ProtoBuf.IExtensible> processRequestUpdateChatTemplateCallback(RequestUpdateChatTemplate message, CallbackArgs args)
		{
			var client = args.Client;
			if (client.Session?.ClientType != ClientTypes.Extension)
			{
				return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.NoPermission());
			}

			if (!IsRequestValid(args, message, out var error))
			{
				return Task.FromResult(error);
			}

			return ChatTemplates.UpdateTemplate(message, client, args.CancellationToken);
		}

		/// <summary>
		/// Category listing is scoped by both the message and the calling client.
		/// </summary>
		public Task<ProtoBuf.IExtensible> processRequestGetChatTemplateCategoriesCallback(RequestGetChatTemplateCategories message, CallbackArgs args)
		{
			var client = args.Client;
			if (client.Session?.ClientType != ClientTypes.Extension)
			{
				return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.NoPermission());
			}

			if (!IsRequestValid(args, message, out var error))
			{
				return Task.FromResult(error);
			}

			return ChatTemplates.GetCategories(message, client, args.CancellationToken);
		}

		/// <summary>
		/// The language list depends on neither the message nor the client, so only the
		/// cancellation token is passed on.
		/// </summary>
		public Task<ProtoBuf.IExtensible> processRequestGetChatTemplateLanguagesCallback(RequestGetChatTemplateLanguages message, CallbackArgs args)
		{
			if (args.Client.Session?.ClientType != ClientTypes.Extension)
			{
				return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.NoPermission());
			}

			if (!IsRequestValid(args, message, out var error))
			{
				return Task.FromResult(error);
			}

			return ChatTemplates.GetLanguages(args.CancellationToken);
		}

		/// <summary>
		/// Extension sessions only; ChatTemplates.GetTemplates builds the template list from the
		/// message and the calling client.
		/// </summary>
		public Task<ProtoBuf.IExtensible> processRequestGetChatTemplatesCallback(RequestGetChatTemplates message, CallbackArgs args)
		{
			var client = args.Client;
			if (client.Session?.ClientType != ClientTypes.Extension)
			{
				return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.NoPermission());
			}

			if (!IsRequestValid(args, message, out var error))
			{
				return Task.FromResult(error);
			}

			return ChatTemplates.GetTemplates(message, client, args.CancellationToken);
		}

		/// <summary>
		/// Lets UpdateGroup skip its per-group role check for callers whose role reaches
		/// "system_admins".
		/// </summary>
		private static bool IsUserSysAdmin(int dnId)
		{
			return RoleAtLeast(dnId, "system_admins");
		}

		/// <summary>
		/// Compares each optional field in the message with the group's current value and assigns
		/// it only when it differs. One changed flag decides whether the group is saved and
		/// audited. groupOverride gathers the mode, expiry, custom destination and custom prompt
		/// for the audit entry, and these are recorded even when they match the current values.
		/// </summary>
		public Task<ProtoBuf.IExtensible> processRequestUpdateGroupCallback(RequestUpdateGroup message, CallbackArgs args, IRequestAudit requestAudit)
		{
			var client = args.Client;
			if (client.Session?.ClientType != ClientTypes.Extension || client.UserID == null)
			{
				return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.NoPermission());
			}

			if (!IsRequestValid(args, message, out var error))
			{
				return Task.FromResult(error);
			}

			// The group id is required because both the group lookup and the prompt-file lookup
			// depend on it.
			if (!message.IdGroup.HasValue)
			{
				return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.InvalidValue("IdGroup", "required parameter is not specified"));
			}

			// The group object is disposed when the method returns, after any save and audit.
			using var group = SOLLAVEX.Configuration.PhoneSystem.Root.GetByID<SOLLAVEX.Configuration.Group>(message.IdGroup.Value);

			if (!IsUserSysAdmin(client.DNHash))
			{
				// A caller who is not a member of the group gets a null role name and is refused
				// below.
				var roleName = group.GroupMembers.FirstOrDefault(x => x.DN.ID == client.DNHash)?.CumulativeRights.rolename;
				if (roleName != "managers" && roleName != "receptionists" && roleName != "group_admins" && roleName != "group_owners" && roleName != "system_owners" && roleName != "system_admins")
				{
					return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.NoPermission());
				}
			}

			var groupOverride = new GroupOverride();
			var changed = false;
			// The group named "__DEFAULT__" is never renamed, even when a new name is sent.
			if (message.Name != null && group.Name != "__DEFAULT__" && group.Name != message.Name)
			{
				group.Name = message.Name;
				changed = true;
			}

			if (message.Language != null && group.GetPropertyValue("LANGUAGE_OVERRIDE") != message.Language)
			{
				group.SetProperty("LANGUAGE_OVERRIDE", message.Language);
				changed = true;
			}

			if (message.CurrentGroupHours != null)
			{
				groupOverride.Mode = (SOLLAVEX.Configuration.GroupHoursMode)message.CurrentGroupHours.Value;
				if (group.CurrentGroupHours != groupOverride.Mode)
				{
					group.CurrentGroupHours = groupOverride.Mode;
					changed = true;
				}
			}

			// The incoming time is relabelled as UTC whatever its Kind is, then converted to the
			// group's time zone before comparison and storage. For example, 12:00 UTC for a group
			// at UTC+2 is stored as 14:00.
			if (message.OverrideExpiresAt != null)
			{
				groupOverride.OverrideExpiresAt =
					TimeZoneInfo.ConvertTime(DateTime.SpecifyKind((DateTime)message.OverrideExpiresAt, DateTimeKind.Utc), TimeZoneInfo.Utc, group.GetTimeZoneInfo());
				if (groupOverride.OverrideExpiresAt != group.OverrideExpiresAt)
				{
					group.OverrideExpiresAt = groupOverride.OverrideExpiresAt;
					changed = true;
				}
			}

			// The group's current destination is wrapped in a ForwardDestination so it can be
			// compared with Equals. GetDestination converts the message value back into the
			// configuration form.
			if (message.OpenedHoursOperator != null && !message.OpenedHoursOperator.Equals(new ForwardDestination(group.OpenedHoursOperator)))
			{
				group.OpenedHoursOperator = message.OpenedHoursOperator.GetDestination();
				changed = true;
			}

			if (message.ClosedHoursOperator != null && !message.ClosedHoursOperator.Equals(new ForwardDestination(group.ClosedHoursOperator)))
			{
				group.ClosedHoursOperator = message.ClosedHoursOperator.GetDestination();
				changed = true;
			}

			if (message.BreakTimeOperator != null && !message.BreakTimeOperator.Equals(new ForwardDestination(group.BreakTimeOperator)))
			{
				group.BreakTimeOperator = message.BreakTimeOperator.GetDestination();
				changed = true;
			}

			if (message.CustomOperator != null)
			{
				// The custom destination goes into the audit payload before the equality check, so
				// an unchanged value is still recorded.
				groupOverride.Destination = message.CustomOperator;
				if (!message.CustomOperator.Equals(new ForwardDestination(group.CustomOperator)))
				{
					group.CustomOperator = message.CustomOperator.GetDestination();
					changed = true;
				}
			}

			// The prompt-file list is fetched at most once, and only when a prompt field first
			// needs checking.
			var promptFiles = new Lazy<IEnumerable<string>>(() => GetPromptFiles(message.IdGroup.Value));

			// A prompt name that is not in the group's prompt files is skipped without any error,
			// and the request still ends in Success.
			if (message.OpenedHoursPrompt != null && message.OpenedHoursPrompt != group.OpenedHoursPrompt && promptFiles.Value.Contains(message.OpenedHoursPrompt))
			{
				group.OpenedHoursPrompt = message.OpenedHoursPrompt;
				changed = true;
			}

			if (message.ClosedHoursPrompt != null && message.ClosedHoursPrompt != group.ClosedHoursPrompt && promptFiles.Value.Contains(message.ClosedHoursPrompt))
			{
				group.ClosedHoursPrompt = message.ClosedHoursPrompt;
				changed = true;
			}

			if (message.BreakTimePrompt != null && message.BreakTimePrompt != group.BreakTimePrompt && promptFiles.Value.Contains(message.BreakTimePrompt))
			{
				group.BreakTimePrompt = message.BreakTimePrompt;
				changed = true;
			}

			// The file check comes before the comparison with the current value, so
			// groupOverride.Prompt is set only for a known file, even if it already matches the
			// group.
			if (message.CustomPrompt != null && promptFiles.Value.Contains(message.CustomPrompt))
			{
				groupOverride.Prompt = message.CustomPrompt;
				if (message.CustomPrompt != group.CustomPrompt)
				{
					group.CustomPrompt = message.CustomPrompt;
					changed = true;
				}
			}

			// Each disable flag is a nullable bool, and null leaves the current setting unchanged.
			if (message.DisableOpenedHoursPrompt != null && message.DisableOpenedHoursPrompt != group.DisableOpenedHoursPrompt)
			{
				group.DisableOpenedHoursPrompt = message.DisableOpenedHoursPrompt.Value;
				changed = true;
			}

			if (message.DisableClosedHoursPrompt != null && message.DisableClosedHoursPrompt != group.DisableClosedHoursPrompt)
			{
				group.DisableClosedHoursPrompt = message.DisableClosedHoursPrompt.Value;
				changed = true;
			}

			if (message.DisableBreakTimePrompt != null && message.DisableBreakTimePrompt != group.DisableBreakTimePrompt)
			{
				group.DisableBreakTimePrompt = message.DisableBreakTimePrompt.Value;
				changed = true;
			}

			if (message.DisableCustomPrompt != null && message.DisableCustomPrompt != group.DisableCustomPrompt)
			{
				group.DisableCustomPrompt = message.DisableCustomPrompt.Value;
				changed = true;
			}

			if (changed)
			{
				// The group is saved once, after all fields are applied. Audit failures below are
				// logged only, so the caller still receives Success after a change has been saved.
				group.Save();
				try
				{
					// The caller's extension is loaded by DNHash to name the actor in the audit
					// entry.
					using var extension = SOLLAVEX.Configuration.PhoneSystem.Root.GetByID<SOLLAVEX.Configuration.Extension>(client.DNHash);
					requestAudit.AuditMyUpdate(extension.Stringify(), CfgItemType.Group, group.GetDisplayName(), null, groupOverride);
				}
				catch (Exception e)
				{
					Log.LogException(e);
				}
			}

			// Success is returned both when changes were saved and when nothing differed.
			return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.Success());
		}

		public async Task<ProtoBuf.IExtensible> processRequestPreviousInteractionsCallback(RequestPreviousInteractions message, CallbackArgs args)
		{
			// The system-wide switch is checked before the client type, so every caller sees this
			// failure while history is hidden.
			if (HideInteractionHistory)
			{
				return Acknowledges.OperationFailed("Interaction History is disabled in the system");
			}
			var client = args.Client;
			if (client.Session?.ClientType != ClientTypes.Extension)
			{
				return Acknowledges.NoPermission();
			}

			if (!IsRequestValid(args, message, out var error))
			{
				return error;
			}
			// This is the only awaited handler. A failure in DBUtils.GetInteractions is logged and
			// returned as an ExceptionOccured acknowledgement, so the task does not fault.
			try
			{
				return await DBUtils.GetInteractions(phonesystem, client.DNHash, message.Contact, args.CancellationToken);
			}
			catch (Exception ex)
			{
				Log.LogException(ex);
				return Acknowledges.ExceptionOccured(ex);
			}
		}

		public Task<ProtoBuf.IExtensible> processRequestSetLanguageCallback(RequestSetLanguage message, CallbackArgs args)
		{
			var client = args.Client;
			if (client.UserID == null || client.Session?.ClientType != ClientTypes.Extension)
			{
				return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.NoPermission());
			}

			if (!IsRequestValid(args, message, out var error))
			{
				return Task.FromResult(error);
			}

			// The change is applied inside the callback. If no DN is found nothing is saved, but
			// Success is still returned.
			ObjectModel.InvokeOnDNType<SOLLAVEX.Configuration.DN>(client.UserID, dn =>
			{
				if (dn != null)
				{
					// A null or empty language removes the override property instead of storing an
					// empty value.
					if (string.IsNullOrEmpty(message.Language))
					{
						dn.DeleteProperty("LANGUAGE_OVERRIDE");
					}
					else
					{
						dn.SetProperty("LANGUAGE_OVERRIDE", message.Language);
					}
					dn.Save();
				}
			});
			return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.Success());
		}

		public Task<ProtoBuf.IExtensible> processRequestCheckIpBlockedCallback(RequestCheckIpBlocked message, IBlackListManager blackListManager, CallbackArgs args)
		{
			// The chat-disabled check runs before the client-type check, so it wins for every
			// caller.
			if (!ChatAllowed)
			{
				return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.ChatIsDisabled);
			}

			// Only gateway-service sessions may ask whether an address is blocked.
			if (args.Client.Session?.ClientType != ClientTypes.GatewayService)
			{
				return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.NoPermission());
			}

			if (!IsRequestValid(args, message, out var error))
			{
				return Task.FromResult(error);
			}

			return Task.FromResult((ProtoBuf.IExtensible)new ResponseCheckIpBlocked
			{
				IpAddress = message.IpAddress,
				IsBlocked = string.IsNullOrEmpty(message.IpAddress) ? null : blackListManager.IsIpBlocked(message.IpAddress)
			});
		}

		public Task<ProtoBuf.IExtensible> processRequestSetOfficeHoursModeCallback(RequestSetOfficeHoursMode message, CallbackArgs args)
		{
			var client = args.Client;
			if (client.UserID == null || client.Session?.ClientType != ClientTypes.Extension)
			{
				return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.NoPermission());
			}

			if (!IsRequestValid(args, message, out var error))
			{
				return Task.FromResult(error);
			}

			// Only 0, 1 or 2 is accepted; null or any other number returns InvalidValue before the
			// role check.
			if (message.CurrentInOutOfficeMode == null || message.CurrentInOutOfficeMode < 0 || message.CurrentInOutOfficeMode > 2)
			{
				return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.InvalidValue("CurrentInOutOfficeMode", "possible values: 0,1,2"));
			}

			// The mode is stored tenant-wide as a string property, so 2 becomes "2". Callers whose
			// role does not reach "managers" get NoPermission.
			if (RoleAtLeast(client.DNHash, "managers"))
			{
				Log.LogInformation("{UserId} has changed OVERRIDEOFFICETIME to {Value}", client.UserID, message.CurrentInOutOfficeMode.Value);
				using (var tenant = phonesystem.GetTenant())
				{
					tenant.SetProperty("OVERRIDEOFFICETIME", message.CurrentInOutOfficeMode.Value.ToString());
					tenant.Save();
				}

				return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.Success());
			}

			return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.NoPermission());
		}

		/// <summary>
		/// Only web-meeting bridge sessions may report meeting states. A state is forwarded only
		/// when it carries an id and a value and its meeting is in ScheduledConfStorage; unknown
		/// meetings are skipped, and the reply is Success either way.
		/// </summary>
		public Task<ProtoBuf.IExtensible> processMeetingStateNotificationsCallback(
			GenNotify.MeetingStateNotifications message,
			CallbackArgs args)
		{
			if (args.Client.Session?.ClientType != ClientTypes.WmBridge)
			{
				return Task.FromResult((ProtoBuf.IExtensible)Acknowledges.NoPermission());
			}

			if (!IsRequestValid(args, message, out var error))
			{
				return Task.FromResult(error);
			}

			foreach (var state in message.States)
			{
				if (state.Id.HasValue && state.State.HasValue && ObjectModelCache.ScheduledConfStorage.TryGetValue(state.Id.Value, out var meeting) && meeting != null)
				{
					// A state is forwarded when the action is a full update, when nothing is
					// cached for the meeting, or when the cached value differs. For example,
					// reporting 1 twice sends only the first, unless the second is a full update.
					if (state.Action == MyPhone.Notifications.ActionType.FullUpdate || !_meetingStates.TryGetValue(state.Id.Value, out var cachedState) || cachedState != state.State)
					{
						_meetingStates[state.Id.Value] = state.State.Value;
						var clients = FindLoggedInClient(meeting.Target);
						if (clients.Length != 0)
						{
							// IsQuickMeeting is copied onto the state before serializing, and
							// serialization happens only when the meeting's target has logged-in
							// clients.
							state.IsQuickMeeting = meeting.IsQuickMeeting;
							var stateBytes = serializer.Serialize(state);
							clients.NotifyClientsAsync(state, stateBytes);
						}

						// State 0 clears the cache entry after notifying, so a later report for
						// the same id counts as new.
						if (state.State.Value == 0)
						{
							_meetingStates.Remove(state.Id.Value);
						}
					}
				}
			}

			return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.Success());
		}

		public Task<ProtoBuf.IExtensible> processRequestCloseMeetingCallback(RequestCloseMeeting message, CallbackArgs args)
		{
			var client = args.Client;

			if (client.UserID == null || client.Session?.ClientType != ClientTypes.Extension)
			{
				return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.NoPermission());
			}

			if (!IsRequestValid(args, message, out var error))
			{
				return Task.FromResult(error);
			}

			// The meeting is looked up from the caller's extension. Any id sent by the client is
			// overwritten with that meeting's id before the request is broadcast to all
			// web-meeting bridges.
			var meeting = ObjectModelCache.ScheduledConfStorage.MeetingByExtension(client.UserID);
			if (meeting != null)
			{
				message.Id = meeting.Id!;
				WmBridge.NotifyAll(message);
			}

			// Success is returned even when the caller has no meeting and nothing is sent.
			return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.Success());
		}

		public Task<ProtoBuf.IExtensible> processRequestGetConversationsCallback(RequestGetConversations message, CallbackArgs args)
		{
			var client = args.Client;
			// Only bridge sessions may list conversations; the listing is scoped by the bridge's
			// DNHash.
			if (client.Session?.ClientType != ClientTypes.Bridge)
			{
				return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.NoPermission());
			}

			if (!IsRequestValid(args, message, out var error))
			{
				return Task.FromResult(error);
			}

			return ChatManager.ProcessRequestGetConversations(message, client.DNHash, args.CancellationToken);
		}

		public Task<ProtoBuf.IExtensible> processRequestForwardChatMessageCallback(RequestForwardChatMessage message, CallbackArgs args)
		{
			// The required ids are checked before IsRequestValid, and no client-type check is
			// made. Each missing field is reported by name through RequiredFieldIsEmpty.
			if (!message.SrcIdMessage.HasValue)
			{
				return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.RequiredFieldIsEmpty("SrcIdMessage must be specified", nameof(message.SrcIdMessage)));
			}

			if (!message.DstIdConversation.HasValue)
			{
				return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.RequiredFieldIsEmpty("DstIdConversation must be specified", nameof(message.DstIdConversation)));
			}

			if (!IsRequestValid(args, message, out var error))
			{
				return Task.FromResult(error);
			}

			return ChatManager.ForwardMessage(message, args.Client, args.CancellationToken);
		}

	}
}
