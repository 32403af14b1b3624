/*
 * Stores each website chat and call widget as one row of the S_WEBSITELINK statistics table, with
 * every setting kept as a string field, and maps those rows to and from the XWebsiteLink API
 * model. Every read path filters rows through IsStatAllowed, so rows whose owner group the current
 * tenant cannot access are never returned. New rows come from TryCreateNewStatistic, which stamps
 * the tenant's group. ToPhoneSystem then copies only non-null model values into a row, so a
 * partial model acts as a patch. ToXAPI reads the same field names back, supplying defaults for
 * missing or unparseable text.
 */
using System;
using System.Collections.Generic;
using SOLLAVEX.Configuration;
using ConfigurationManagementModel.Extensions;
using XAPI.Extensions;

namespace XAPI.Wizards
{
	public class WebsiteLinkService : IStatisticsEditorService<Models.XWebsiteLink>, IReaderService<SOLLAVEX.Configuration.Statistics, Models.XWebsiteLink>, IWriterService<SOLLAVEX.Configuration.Statistics, Models.XWebsiteLink>
	{
		/// <summary>
		/// Name of the statistics table that holds one row per widget; opening, creating and
		/// listing rows all use it.
		/// </summary>
		public const string TableName = "S_WEBSITELINK";
		/// <summary>
		/// Field holding the owner group number. IsStatAllowed and ToXAPI read it;
		/// TryCreateNewStatistic and ToPhoneSystem write it.
		/// </summary>
		public const string GroupNumber = "pv_owner_group";
		/// <summary>
		/// Tenant context used for every peer lookup and every group access check in this class.
		/// </summary>
		private readonly ExtensionUtils.Tenants.ITenant _tenant;
		private readonly SOLLAVEX.Configuration.IPhoneSystem _phoneSystem;		
		 
		public WebsiteLinkService(SOLLAVEX.Configuration.IPhoneSystem phoneSystem, ExtensionUtils.Tenants.ITenant tenant)
		{
			_phoneSystem = phoneSystem;
			_tenant = tenant;
		}

		/// <summary>
		/// Opens the row for an id. A row whose ID is not 0 already exists, and it is returned only
		/// if its owner group is accessible; otherwise it is disposed and null is returned. Rows
		/// with ID 0 skip the group check.
		/// </summary>
		public SOLLAVEX.Configuration.Statistics CreateStatistics(string id)
		{
			var stat = _phoneSystem.CreateStatistics(TableName, id);
			if (stat.ID != 0 && !IsStatAllowed(stat))
			{
				stat.Dispose();
				return null;
			}
			return stat;
		}

		/// <summary>
		/// Accepts the id only while no row exists for it (ID 0). An existing id adds an
		/// ALREADY_IN_USE error under Link and disposes the row, so the caller receives nothing to
		/// dispose.
		/// </summary>
		public SOLLAVEX.Configuration.Statistics TryCreateNewStatistic(string id, Validators.ModelStack stack)
		{
			var stat = _phoneSystem.CreateStatistics(TableName, id);
			if (stat.ID != 0)
			{
				stack.AddModelError("Link", "WARNINGS.XAPI.ALREADY_IN_USE");
				stat.Dispose();
				return null;
			}
			// The new row is owned by the tenant's own group, or gets a null owner when the tenant
			// has no group.
			stat[GroupNumber] = _tenant.MyGroup?.Number;
			return stat;
		}

		public IEnumerable<Models.XWebsiteLink> Get(Microsoft.AspNetCore.OData.Query.ODataQueryOptions<Models.XWebsiteLink> queryOptions)
		{
			var returnObject = new List<Models.XWebsiteLink>();
			// GetDisposer ties the lifetime of every enumerated row to this block. The list keeps
			// only converted models, so it stays usable after the rows are disposed.
			using (var stats = _phoneSystem.InitializeStatistics(TableName).GetDisposer())
			{
				
				foreach (var stat in stats)
				{
					// Rows owned by groups the tenant cannot access are skipped silently rather
					// than reported as errors.
					if (IsStatAllowed(stat))
					{
						returnObject.Add(ToXAPI(stat));
					}
				}
				return returnObject;
			}
		}

		/// <summary>
		/// Builds the API model from one row. The DN peer is looked up by the stored pv_dn number
		/// and disposed when the method returns. When the owner group number resolves to a Group,
		/// that group becomes the DN's only MemberOf entry; otherwise MemberOf stays null.
		/// </summary>
		public Models.XWebsiteLink ToXAPI(SOLLAVEX.Configuration.Statistics stat, Microsoft.OData.UriParser.SelectExpandClause selectExpand = null)
		{
			using var dn = _tenant.GetPeerByNumber(stat["pv_dn"]);
			Models.XPeerGroup[] groups = null;
			if (_tenant.GetPeerByNumber(stat[GroupNumber]) is SOLLAVEX.Configuration.Group group)
				groups = new[] { group.PeerGroupFactory() };
			// Booleans use two defaults. Fields written as !TryParse || value read true when the
			// text is missing or unparseable, and those written as TryParse && value read false.
			// For example, an empty pv_chat_enabled gives ChatEnabled true, while "False" gives
			// false. Parsing ignores case, so the "True"/"False" text that ToPhoneSystem writes
			// reads back unchanged. pv_cors is split on commas with empty entries dropped, so
			// "a.com,,b.com" gives two sites. pv_chat_delay becomes 1000 when it is not an
			// integer, and enum fields go through the To* helpers below.
			return new Models.XWebsiteLink
			{
				Id = stat.ID,
				Link = stat.GetName(),
				DefaultRecord = bool.TryParse(stat["pv_def_record"], out var defRecord) && defRecord,
				ChatEnabled = !bool.TryParse(stat["pv_chat_enabled"], out var chatEnabled) || chatEnabled,
				CallsEnabled = !bool.TryParse(stat["pv_calls_enabled"], out var callsEnabled) || callsEnabled,
				Website = (stat["pv_cors"] ?? "").Split(",", StringSplitOptions.RemoveEmptyEntries),
				Name = stat["pv_name"],
				Hidden = bool.TryParse(stat["pv_hidden"], out bool hidden) && hidden,
				Translations = new Models.XWebsiteLinksTranslations
				{
					AuthenticationMessage = stat["pv_authentication_message"],
					EndingMessage = stat["pv_ending_message"],
					GdprMessage = stat["pv_gdpr_message"],
					InviteMessage = stat["pv_invite_message"],
					OfflineFormInvalidEmail = stat["pv_offline_form_invalid_email"],
					OfflineEmailMessage = stat["pv_offline_email_message"],
					OfflineFinishMessage = stat["pv_offline_finish_message"],
					OfflineFormInvalidName = stat["pv_offline_form_invalid_name"],
					OfflineFormMaximumCharactersReached= stat["pv_offline_form_maximum_characters_reached"],
					OfflineNameMessage= stat["pv_offline_name_message"],
					StartChatButtonText = stat["pv_start_chat_button_text"],
					UnavailableMessage = stat["pv_unavailable_message"],
					WindowTitle = stat["pv_window_title"],
					FirstResponseMessage = stat["pv_first_response_message"],
					GreetingMessage = stat["pv_greeting_message"],
					GreetingOfflineMessage = stat["pv_greeting_offline_message"]
				},
				Advanced = new Models.XLiveChatAdvancedSettings
				{
					CommunicationOptions = ToLiveChatCommunication(stat["pv_communication_options"]),
					EnableDirectCall = !bool.TryParse(stat["pv_direct_call"], out var enableDirectCall) || enableDirectCall,
					IgnoreQueueOwnership = !bool.TryParse(stat["pv_ignore_queue_ownership"], out var ignoreQueueOwnership) || ignoreQueueOwnership,
					CallTitle = stat["pv_call_title"]
				},
				ChatBox = new Models.XLiveChatBox
				{
					ChatDelay = int.TryParse(stat["pv_chat_delay"], out var chatDelay) ? chatDelay : 1000,
					LiveChatLanguage = ToLiveChatLanguage(stat["pv_livechat_language"]),
					LiveMessageUserinfoFormat = ToLiveMessageUserinfoFormat(stat["pv_livechat_message_userinfo_format"]),
					Height = stat["pv_chat_height"],
					OperatorIcon = stat["pv_operator_icon"],
					OperatorName = stat["pv_operator_name"],
					ShowOperatorActualName = !bool.TryParse(stat["pv_show_operator_actual_name"], out var showOperatorActualName) || showOperatorActualName,
					WindowIcon = stat["pv_window_icon"],
					MessageDateformat = ToLiveChatMessageDateformat(stat["pv_message_date_format"]),
					MinimizedStyle = ToLiveChatMinimizedStyle(stat["pv_minimized_style"]),
					ButtonIconType = ToXLiveChatButtonIconType(stat["pv_chat_button_icon_type"]),
					ButtonIconUrl = stat["pv_button_icon"]
				},
				Styling = new Models.XLiveChatStyling
				{
					Style = stat["pv_chat_style"],
					Minimized = !bool.TryParse(stat["pv_minimized"], out var minimized) || minimized,
					Animation = ToAnimationStyle(stat["pv_animation"]),
					UseRubik = bool.TryParse(stat["pv_use_rubik"], out var useRubik) && useRubik
				},
				General = new Models.XGeneralLiveChatSettings
				{
					AllowSoundNotifications = !bool.TryParse(stat["pv_allow_sound_notifications"], out var allowSoundNotifications) || allowSoundNotifications,
					EnableGA = !bool.TryParse(stat["pv_enable_ga"], out var enableGa) || enableGa,
					EnableOnMobile = !bool.TryParse(stat["pv_enable_mobile"], out var enableOnMobile) || enableOnMobile,
					GdprEnabled = !bool.TryParse(stat["pv_enable_gdpr"], out var gdprEnabled) || gdprEnabled,
					Greeting = ToLiveChatGreeting(stat["pv_chat_greeting"]),
					DisableOfflineMessages = !bool.TryParse(stat["pv_enable_offline"], out var disableOfflineMessages) || disableOfflineMessages,
					Authentication = ToLiveChatAuthentication(stat["pv_authentication"])
				},
				DN = new Models.XPeer
				{
					Id = dn?.ID,
					Name = dn?.ToName(),
					Number = stat["pv_dn"],
					Type = dn.TypeOfPeer(),					
					MemberOf = groups
				},
				Group = stat[GroupNumber]
			};
		}
		/// <summary>
		/// Copies the model into the row as a patch: each setting is written only when its model
		/// value is non-null, so omitted properties keep their stored text. Booleans are stored
		/// through ToString as "True" or "False", and enums as their integer value in decimal,
		/// which are the forms ToXAPI parses back. Validation problems are added to the stack
		/// rather than thrown, and the method always returns null.
		/// </summary>
		public Action ToPhoneSystem(Validators.ModelStack stack, SOLLAVEX.Configuration.Statistics stat, Models.XWebsiteLink model)
		{
			var group = model.Group;
			// A group the tenant cannot access is reported as INVALID and the stored owner is left
			// as it was; a null group also leaves it unchanged.
			if(group != null)
			{
				if(_tenant.IsGroupOwnedObjectAccessible(group))
				{
					stat[GroupNumber] = group;
				}
				else
				{
					stack.AddModelError(nameof(model.Group), "WARNINGS.XAPI.INVALID");
				}
			}
			var number = model.DN?.Number;
			// The lookup only checks that the number resolves for this tenant and adds NOT_FOUND
			// under DN.Number when it does not. The peer is disposed at the end of this block.
			if (number != null && !string.IsNullOrEmpty(number))
			{
				using var dn = _tenant.GetPeerByNumber(number);
				if (dn == null)
				{
					var subStack = stack.Next(nameof(model.DN));
					subStack.AddModelError(nameof(model.DN.Number), "WARNINGS.XAPI.NOT_FOUND");
				}				
			}
			// Any non-null number is stored, including an empty string, which empties pv_dn
			// without going through the lookup above. A null DN or number keeps the stored value.
			if (model.DN?.Number is var dnNumber && dnNumber != null)
			{				
				stat["pv_dn"] = dnNumber;
			}
			if (model.ChatEnabled is var chatEnabled && chatEnabled.HasValue)
			{
				stat["pv_chat_enabled"] = chatEnabled.ToString();
			}
			if (model.CallsEnabled is var callsEnabled && callsEnabled.HasValue)
			{
				stat["pv_calls_enabled"] = callsEnabled.ToString();
			}
			if (model.DefaultRecord is var defaultRecord && defaultRecord.HasValue)
			{
				stat["pv_def_record"] = defaultRecord.ToString();
			}
			if (model.Website is var website && website != null)
			{
				// Sites are joined with bare commas, matching the split in ToXAPI. An empty array
				// stores an empty string, which reads back as no sites.
				stat["pv_cors"] = string.Join(',', website);
			}
			if (model.Name is var name && name != null)
			{
				stat["pv_name"] = name;
			}
			if (model.Translations?.AuthenticationMessage is var authenticationMessage && authenticationMessage != null)
			{
				stat["pv_authentication_message"] = authenticationMessage;
			}
			if (model.Translations?.EndingMessage is var endingMessage && endingMessage != null)
			{
				stat["pv_ending_message"] = endingMessage;
			}
			if (model.Translations?.GdprMessage is var gdprMessage && gdprMessage != null)
			{
				stat["pv_gdpr_message"] = gdprMessage;
			}
			if (model.Translations?.InviteMessage is var inviteMessage && inviteMessage != null)
			{
				stat["pv_invite_message"] = inviteMessage;
			}
			if (model.Translations?.OfflineFormInvalidEmail is var offlineFormInvalidEmail && offlineFormInvalidEmail != null)
			{
				stat["pv_offline_form_invalid_email"] = offlineFormInvalidEmail;
			}
			if (model.Translations?.OfflineEmailMessage is var offlineEmailMessage && offlineEmailMessage != null)
			{
				stat["pv_offline_email_message"] = offlineEmailMessage;
			}
			if (model.Translations?.OfflineFinishMessage is var offlineFinishMessage && offlineFinishMessage != null)
			{
				stat["pv_offline_finish_message"] = offlineFinishMessage;
			}
			if (model.Translations?.OfflineFormInvalidName is var offlineFormInvalidName && offlineFormInvalidName != null)
			{
				stat["pv_offline_form_invalid_name"] = offlineFormInvalidName;
			}
			if (model.Translations?.FirstResponseMessage is var firstResponseMessage && firstResponseMessage != null)
			{
				stat["pv_first_response_message"] = firstResponseMessage;
			}
			if (model.Translations?.OfflineFormMaximumCharactersReached is var offlineFormMaximumCharactersReached && offlineFormMaximumCharactersReached != null)
			{
				stat["pv_offline_form_maximum_characters_reached"] = offlineFormMaximumCharactersReached;
			}
			if (model.Translations?.OfflineNameMessage is var offlineNameMessage && offlineNameMessage != null)
			{
				stat["pv_offline_name_message"] = offlineNameMessage;
			}
			if (model.Translations?.StartChatButtonText is var startChatButtonText && startChatButtonText != null)
			{
				stat["pv_start_chat_button_text"] = startChatButtonText;
			}
			if (model.Translations?.UnavailableMessage is var unavailableMessage && unavailableMessage != null)
			{
				stat["pv_unavailable_message"] = unavailableMessage;
			}
			if (model.Translations?.WindowTitle is var windowTitle && windowTitle != null)
			{
				stat["pv_window_title"] = windowTitle;
			}
			if (model.Translations?.GreetingMessage is var greetingMessage && greetingMessage != null)
			{
				stat["pv_greeting_message"] = greetingMessage;
			}
			if (model.Translations?.GreetingOfflineMessage is var greetingOfflineMessage && greetingOfflineMessage != null)
			{
				stat["pv_greeting_offline_message"] = greetingOfflineMessage;
			}
			if (model.Advanced?.CommunicationOptions is var communicationOptions && communicationOptions != null)
			{
				// Enum settings are stored as their numeric value; for example, a value of 2
				// becomes "2", which the matching To* helper casts back.
				stat["pv_communication_options"] = ((int)communicationOptions).ToString();
			}
			if (model.Advanced?.EnableDirectCall is var enableDirectCall && enableDirectCall != null)
			{
				stat["pv_direct_call"] = enableDirectCall.ToString();
			}
			if (model.Advanced?.IgnoreQueueOwnership is var ignoreQueueOwnership && ignoreQueueOwnership != null)
			{
				stat["pv_ignore_queue_ownership"] = ignoreQueueOwnership.ToString();
			}
			if (model.Advanced?.CallTitle is var callTitle && callTitle != null)
			{
				stat["pv_call_title"] = callTitle;
			}
			if (model.ChatBox?.ChatDelay is var chatDelay && chatDelay != null)
			{
				stat["pv_chat_delay"] = chatDelay.ToString();
			}
			if (model.ChatBox?.LiveChatLanguage is var liveChatLanguage && liveChatLanguage != null)
			{
				stat["pv_livechat_language"] = ((int)liveChatLanguage).ToString();
			}
			if (model.ChatBox?.LiveMessageUserinfoFormat is var liveMessageUserinfoFormat && liveMessageUserinfoFormat != null)
			{
				stat["pv_livechat_message_userinfo_format"] = ((int)liveMessageUserinfoFormat).ToString();
			}
			if (model.ChatBox?.Height is var chatHeight && chatHeight != null)
			{
				stat["pv_chat_height"] = chatHeight;
			}
			if (model.ChatBox?.OperatorIcon is var operatorIcon && operatorIcon != null)
			{
				stat["pv_operator_icon"] = operatorIcon;
			}
			if (model.ChatBox?.ShowOperatorActualName is var showOperatorActualName && showOperatorActualName != null)
			{
				stat["pv_show_operator_actual_name"] = showOperatorActualName.ToString();
			}
			if (model.ChatBox?.OperatorName is var operatorName && operatorName != null)
			{
				stat["pv_operator_name"] = operatorName;
			}
			if (model.ChatBox?.WindowIcon is var windowIcon && windowIcon != null)
			{
				stat["pv_window_icon"] = windowIcon;
			}
			if (model.ChatBox?.MessageDateformat is var messageDateFormat && messageDateFormat != null)
			{
				stat["pv_message_date_format"] = ((int)messageDateFormat).ToString();
			}
			if (model.ChatBox?.MinimizedStyle is var minimizedStyle && minimizedStyle != null)
			{
				stat["pv_minimized_style"] = ((int)minimizedStyle).ToString();
			}
			if (model.ChatBox?.ButtonIconType is var buttonIconType && buttonIconType != null)
			{
				stat["pv_chat_button_icon_type"] = ((int)buttonIconType).ToString();
			}
			if (model.ChatBox?.ButtonIconUrl is var buttonIconUrl && buttonIconUrl != null)
			{
				stat["pv_button_icon"] = buttonIconUrl;
			}
			if (model.Styling?.Style is var style && style != null)
			{
				stat["pv_chat_style"] = style;
			}
			if (model.Styling?.Animation is var animation && animation != null)
			{
				stat["pv_animation"] = ((int)animation).ToString();
			}
			if (model.Styling?.Minimized is var minimized && minimized != null)
			{
				stat["pv_minimized"] = minimized.ToString();
			}
			if (model.Styling?.UseRubik is var useRubik && useRubik != null)
			{
				stat["pv_use_rubik"] = useRubik.ToString();
			}
			if (model.General?.AllowSoundNotifications is var allowSoundNotifications && allowSoundNotifications != null)
			{
				stat["pv_allow_sound_notifications"] = allowSoundNotifications.ToString();
			}
			if (model.General?.EnableGA is var enableGA && enableGA != null)
			{
				stat["pv_enable_ga"] = enableGA.ToString();
			}
			if (model.General?.EnableOnMobile is var enableOnMobile && enableOnMobile != null)
			{
				stat["pv_enable_mobile"] = enableOnMobile.ToString();
			}
			if (model.General?.GdprEnabled is var enableGdpr && enableGdpr != null)
			{
				stat["pv_enable_gdpr"] = enableGdpr.ToString();
			}
			if (model.General?.Greeting is var greeting && greeting != null)
			{
				stat["pv_chat_greeting"] = ((int)greeting).ToString();
			}
			// DisableOfflineMessages is kept under pv_enable_offline, the same key ToXAPI reads it
			// from, so the value round-trips unchanged.
			if (model.General?.DisableOfflineMessages is var disableOfflineMessages && disableOfflineMessages != null)
			{
				stat["pv_enable_offline"] = disableOfflineMessages.ToString();
			}
			if (model.General?.Authentication is var authentication && authentication != null)
			{
				stat["pv_authentication"] = ((int)authentication).ToString();
			}
			// No follow-up action is produced; all changes have already been applied to the row
			// passed in.
			return null;
		}

		/// <summary>
		/// Converts stored integer text to the enum by a plain cast, so any integer passes through
		/// whether or not the enum defines it. Missing or non-numeric text falls back to the value
		/// 1.
		/// </summary>
		static Models.XLiveChatButtonIconType ToXLiveChatButtonIconType(string statValue)
		{
			try
			{
				return (Models.XLiveChatButtonIconType)(int.TryParse(statValue, out var value) ? value : 1);
			}
			catch
			{
				return Models.XLiveChatButtonIconType.Default;
			}
		}

		/// <summary>
		/// Same scheme as ToXLiveChatButtonIconType, with 3 as the fallback for missing or
		/// non-numeric text.
		/// </summary>
		static Models.XLiveChatAuthentication ToLiveChatAuthentication(string statValue)
		{
			try
			{
				return (Models.XLiveChatAuthentication)(int.TryParse(statValue, out var value) ? value : 3);
			}
			catch
			{
				return Models.XLiveChatAuthentication.None;
			}
		}

		/// <summary>
		/// Same cast scheme; missing or non-numeric text falls back to the value 3.
		/// </summary>
		static Models.XLiveChatGreeting ToLiveChatGreeting(string statValue)
		{
			try
			{
				return (Models.XLiveChatGreeting)(int.TryParse(statValue, out var value) ? value : 3);
			}
			catch
			{
				return Models.XLiveChatGreeting.DesktopAndMobile;
			}
		}

		/// <summary>
		/// Same cast scheme; missing or non-numeric text falls back to the value 3.
		/// </summary>
		static Models.XAnimationStyle ToAnimationStyle(string statValue)
		{
			try
			{
				return (Models.XAnimationStyle)(int.TryParse(statValue, out var value) ? value : 3);
			}
			catch
			{
				return Models.XAnimationStyle.NoAnimation;
			}
		}

		/// <summary>
		/// Same cast scheme; missing or non-numeric text falls back to the value 3.
		/// </summary>
		static Models.XLiveChatMinimizedStyle ToLiveChatMinimizedStyle(string statValue)
		{
			try
			{
				return (Models.XLiveChatMinimizedStyle)(int.TryParse(statValue, out var value) ? value : 3);
			}
			catch
			{
				return Models.XLiveChatMinimizedStyle.BottomRight;
			}
		}
		/// <summary>
		/// Same cast scheme; missing or non-numeric text falls back to the value 2.
		/// </summary>
		static Models.XLiveChatMessageDateformat ToLiveChatMessageDateformat(string statValue)
		{
			try
			{
				return (Models.XLiveChatMessageDateformat)(int.TryParse(statValue, out var value) ? value : 2);
			}
			catch
			{
				return Models.XLiveChatMessageDateformat.Both;
			}
		}

		/// <summary>
		/// Same cast scheme; missing or non-numeric text falls back to the value 2.
		/// </summary>
		static Models.XLiveMessageUserinfoFormat ToLiveMessageUserinfoFormat(string statValue)
		{
			try
			{
				return (Models.XLiveMessageUserinfoFormat)(int.TryParse(statValue, out var value) ? value : 2);
			}
			catch
			{
				return Models.XLiveMessageUserinfoFormat.Both;
			}
		}

		/// <summary>
		/// Same cast scheme; missing or non-numeric text falls back to the value 0.
		/// </summary>
		static Models.XLiveChatLanguage ToLiveChatLanguage(string statValue)
		{
			try
			{
				return (Models.XLiveChatLanguage)(int.TryParse(statValue, out var value) ? value : 0);
			}
			catch
			{
				return Models.XLiveChatLanguage.browser;
			}
		}

		/// <summary>
		/// Same cast scheme; missing or non-numeric text falls back to the value 1.
		/// </summary>
		static Models.XLiveChatCommunication ToLiveChatCommunication(string statValue)
		{
			try
			{
				return (Models.XLiveChatCommunication)(int.TryParse(statValue, out var value) ? value : 1);
			}
			catch
			{
				return Models.XLiveChatCommunication.PhoneAndChat;
			}
		}

		/// <summary>
		/// True when the tenant may access the group number stored in the row's owner field.
		/// CreateStatistics and Get rely on this to hide rows owned by other groups.
		/// </summary>
		private bool IsStatAllowed(SOLLAVEX.Configuration.Statistics stat)
		{
			return _tenant.IsGroupOwnedObjectAccessible(stat[GroupNumber]);
		}
	}
}
