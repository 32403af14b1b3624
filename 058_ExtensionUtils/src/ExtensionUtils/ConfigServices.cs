/*
 * Shared enums and string constants for configuration item types, DN types, group roles,
 * application profiles and codec names, plus a struct holding config service connection details.
 * There is no logic here. Enum members are numbered by their position, and the string constants
 * carry fixed text values.
 */
using System;

namespace ExtensionUtils
{
	/// <summary>
	/// No member has an explicit value, so Empty is 0 and each member is one above the one before.
	/// Deleting an Obsolete member instead of keeping it would shift the number of every later
	/// member.
	/// </summary>
	public enum CfgItemType
	{
		/// <summary>
		/// Obsolete with only a message produces a compiler warning at each use, not an error.
		/// </summary>
		[Obsolete("No longer produced in PBX")]
		Empty,
		[Obsolete("No longer produced in PBX")]
		Wrapper,
		[Obsolete("No longer produced in PBX")]
		Root,
		/// <summary>
		/// DNProperty is 3, coming after three obsolete members.
		/// </summary>
		DNProperty,
		CallParking,
		[Obsolete("No longer produced in PBX")]
		Connection,
		[Obsolete("No longer produced in PBX")]
		ExternalAgent,
		Extension,
		/// <summary>
		/// Hotdesking carries a different Obsolete message but is likewise only a warning.
		/// </summary>
		[Obsolete("temporary")]
		Hotdesking,
		[Obsolete("No longer produced in PBX")]
		ExtensionForwarding,
		[Obsolete("No longer produced in PBX")]
		ExtensionAwayRule,
		[Obsolete("No longer produced in PBX")]
		ExtensionAvailableRule,
		[Obsolete("No longer produced in PBX")]
		ExtensionExceptionRule,
		EmergencyNotificationsSettings,
		Group,
		[Obsolete("No longer produced in PBX")]
		GroupMember,
		Queue,
		RingGroup,
		RoutePoint,
		[Obsolete("No longer produced in PBX")]
		Codec,
		[Obsolete("No longer produced in PBX")]
		UserRights,
		[Obsolete("No longer produced in PBX")]
		Destination,
		[Obsolete("No longer produced in PBX")]
		PhoneVlan,
		[Obsolete("No longer produced in PBX")]
		PhoneLldp,
		Fax,
		IVR,
		[Obsolete("No longer produced in PBX")]
		Gateway,
		FxsDevice,
		[Obsolete("No longer produced in PBX")]
		FxsLine,
		[Obsolete("No longer produced in PBX")]
		VoipProvider,
		Trunk,
		[Obsolete("No longer produced in PBX")]
		Bridge,
		InboundRule,
		OutboundRule,
		[Obsolete("No longer produced in PBX")]
		ResetQueueStatisticsSchedule,
		[Obsolete("No longer produced in PBX")]
		PhoneDevice,
		PhoneBookEntry,
		ExtensionEditor,
		[Obsolete("No longer produced in PBX")]
		ExternalAccess,
		[Obsolete("No longer produced in PBX")]
		IVREditor,
		[Obsolete("No longer produced in PBX")]
		BulkExtensionEditor,
		[Obsolete("No longer produced in PBX")]
		BulkExtensionAwayRule,
		[Obsolete("No longer produced in PBX")]
		BulkExtensionAvailableRule,
		[Obsolete("No longer produced in PBX")]
		BulkExtensionForwarding,
		PromptSet,
		[Obsolete("No longer produced in PBX")]
		Prompt,
		BlacklistEntry,
		[Obsolete("No longer produced in PBX")]
		InboundParameter,
		[Obsolete("No longer produced in PBX")]
		OutboundParameter,
		[Obsolete("No longer produced in PBX")]
		SourceIDParameter,
		Settings,
		GCMSettings,
		NotificationSettings,
		NetworkSettings,
		CDRSettings,
		[Obsolete("No longer produced in PBX")]
		DirSearchSettings,
		[Obsolete("No longer produced in PBX")]
		LdapSettings,
		PhoneBookSettings,
		[Obsolete("No longer produced in PBX")]
		SecuritySettings,
		RecordingSettings,
		RecordingPathSettings,
		E164Settings,
		OfficeHoursSettings,
		ConferenceSettings,
		MusicOnHoldSettings,
		CallParkingSettings,
		DialSettings,
		VMailSettings,
		EmergencyNumbers,
		PhoneBlackListEntry,
		BackupSettings,
		[Obsolete("No longer produced in PBX")]
		LocationSettings,
		FailoverSettings,
		[Obsolete("No longer produced in PBX")]
		ExternalAccessSettings,
		ScheduledRestoreSettings,
		ScheduledBackupSettings,
		[Obsolete("No longer produced in PBX")]
		Blf,
		FaxSettings,
		[Obsolete("No longer produced in PBX")]
		ClickToCallSettings,
		[Obsolete("No longer produced in PBX")]
		ClickToCallDestination,
		[Obsolete("No longer produced in PBX")]
		CidFormatting,
		[Obsolete("No longer produced in PBX")]
		Holiday,
		Playlist,
		[Obsolete("No longer produced in PBX")]
		Routing,
		[Obsolete("No longer produced in PBX")]
		GroupMemberRole,
		[Obsolete("No longer produced in PBX")]
		FixedStringItem,
		AutoUpdate,
		HotelServices,
		CrmIntegration,
		[Obsolete("No longer produced in PBX")]
		HostingModeSettings,
		[Obsolete("No longer produced in PBX")]
		QueueAgent,
		[Obsolete("No longer produced in PBX")]
		IVRForward,
		GoogleIntegration,
		AntiHacking,
		[Obsolete("No longer produced in PBX")]
		AdminCredentials,
		ConsoleRestrictions,
		SecureSip,
		AllowedCountryCodes,
		[Obsolete("No longer produced in PBX")]
		Tunnel,
		[Obsolete("No longer produced in PBX")]
		ExtensionRights,
		OptionsSettings,
		CodecsSettings,
		TeamsIntegration,
		[Obsolete("No longer produced in PBX")]
		Messaging,
		[Obsolete("No longer produced in PBX")]
		MessagingTrunk,
		ExchangeIntegration,
		IpBlockList,
		PhonebookTenant,
		ServerUpdate,
		User,
		Unknown,
		IpPhoneBlackList,
		CDRRecordSettings,
		CallFlowApp,
		PhoneSystem,
		CodecSettings,
		FixedNumbersCountry,
		SystemIVR,
		E164Params,
		EmergencyNotificationSettings,
		FaxExtension,
		FaxServerSettings,
		DectDevice,
		GeneralSettingsForApps,
		GeneralSettingsForPbx,
		PmsDevice,
		ExternalLineRule,
		MUSIC_ON_HOLD,
		AppAppSetting,
		EmailServerSetting,
		OfficeHours,
		EmergencyOutboundRule,
		ParkingExtension,
		PhonebookSettings,
		OtherSetting,
		SubsystemRecordings,
		SubsystemFax,
		SubsystemMail,
		Sbc,
		SecureSipSettings,
		VoicemailSettings,
		Backup,
		BackupFailover,
		BackupScheduler,
		RestoreScheduler,
		PhonebookCrmSync,
		GoogleOAuthConfiguration,
		MICROSOFT_365_TEAMS,
		AudioFeed,
		RECORDING,
		RECORDING_PREFERENCES,
		ActiveDirectory,
	}

	/// <summary>
	/// Implicitly numbered 0 to 15, from Extension 0 to RoutePoint 15. Inserting a member anywhere
	/// but the end changes the values of all later members.
	/// </summary>
	public enum DNType
	{
		Extension,
		ExternalAgent,
		RingGroup,
		Queue,
		IVR,
		Fax,
		Gateway,
		VoipPropvider,
		ExternalLine,
		ParkExtension,
		SpecialMenu,
		ConferencePlace,
		EchoTest,
		EchoCallBackTest,
		SharedParkExtension,
		RoutePoint,
		Receptionist,
		SimpleUser,
		Line,
		Trunk
	}

	/// <summary>
	/// A mutable struct with public fields, so assigning it copies all five fields and changes made
	/// to the copy do not reach the original.
	/// </summary>
	public struct ConfigServiceInfo
	{
		public string Host;
		public int Port;
		public string ApplicationName;
		public string User;
		public string Password;
	}

	/// <summary>
	/// Const strings are compiled into the code that uses them, so changing a value needs dependent
	/// assemblies rebuilt. Abbreviated names map to full words: SysAdmins is "system_admins".
	/// </summary>
	public static class GroupRoles
	{
		public const string Observers = "observers";
		public const string Users = "users";
		public const string System = "system";
		public const string Managers = "managers";
		public const string Receptionists = "receptionists";
		public const string GroupAdmins = "group_admins";
		public const string GroupOwners = "group_owners";
		public const string SysAdmins = "system_admins";
		public const string SysOwners = "system_owners";
	}

	public static class ApplicationProfiles
    {
        public const string Updater = "Updater";
    }

    /// <summary>
    /// Values keep mixed case, such as "iLBC" and "opus" beside "GSM", so an ordinal comparison
    /// treats "OPUS" as different from Opus.
    /// </summary>
    public static class CodecNames
    {
        public const string Speex = "Speex";
        public const string Ilbc = "iLBC";
        public const string GSM = "GSM";
        public const string G722 = "G722";
        public const string G729 = "G729";
        public const string PCMU = "PCMU";
        public const string PCMA = "PCMA";
        public const string Opus = "opus";
    }
}
