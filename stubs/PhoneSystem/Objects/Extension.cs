// Stand-in for the configuration object model: a user extension with its forwarding profiles
// (embedded; the current one kept by name).
namespace SOLLAVEX.Configuration;

public class Extension : DN, ICalendarHolder
{
    public string FirstName { get => Get<string>(); set => Set(value); }

    public string LastName { get => Get<string>(); set => Set(value); }

    /// <summary>Empty when unset, as the configuration server reads it.</summary>
    public string EmailAddress { get => Get<string>() ?? ""; set => Set(value); }

    /// <summary>Internal extension (not used by a person).</summary>
    public bool Internal { get => Get<bool>(); set => Set(value); }

    public string SIPID { get => Get<string>(); set => Set(value); }

    public string AuthID { get => Get<string>(); set => Set(value); }

    /// <summary>Empty when unset, as the configuration server reads it.</summary>
    public string AuthPassword { get => Get<string>() ?? ""; set => Set(value); }

    public string OutboundCallerID { get => Get<string>(); set => Set(value); }

    public PhoneDevice[] PhoneDevices { get => GetChildren<PhoneDevice>(); set => SetChildren(value); }

    public bool Enabled { get => Get<bool>(); set => Set(value); }

    public bool VMEnabled { get => Get<bool>(); set => Set(value); }

    public VMEmailOptionsType VMEmailOptions { get => Get<VMEmailOptionsType>(); set => Set(value); }

    public bool SupportReinvite { get => Get<bool>(); set => Set(value); }

    public bool SupportReplaces { get => Get<bool>(); set => Set(value); }

    public FwdProfile[] FwdProfiles { get => GetChildren<FwdProfile>(); set => SetChildren(value); }

    /// <summary>Forwarding exceptions (kept in the extension).</summary>
    public ExtensionRule[] ForwardingRules { get => GetChildren<ExtensionRule>(); set => SetChildren(value); }

    public FwdProfile CurrentProfile
    {
        get => FwdProfiles.FirstOrDefault(p => p.Name == Get<string>());
        set => Set(value?.Name);
    }

    /// <summary>Profile that temporarily replaces the current one until OverrideExpiresAt.</summary>
    public FwdProfile CurrentProfileOverride
    {
        get => FwdProfiles.FirstOrDefault(p => p.Name == Get<string>());
        set => Set(value?.Name);
    }

    public DateTime OverrideExpiresAt { get => Get<DateTime>(); set => Set(value); }

    /// <summary>A profile override is set and OverrideExpiresAt (UTC) has not passed.</summary>
    public bool IsOverrideActiveNow => CurrentProfileOverride != null && OverrideExpiresAt > DateTime.UtcNow;

    /// <summary>The voicemail menu reads out the caller's number of a message.</summary>
    public bool VMPlayCallerID { get => Get<bool>(); set => Set(value); }

    public VMPlayMsgDateTimeType VMPlayMsgDateTime { get => Get<VMPlayMsgDateTimeType>(); set => Set(value); }

    /// <summary>
    /// Where the active profile forwards a call of the condition now (null: ring the extension).
    /// An available profile rings the extension first (no forwarding for a new or connecting
    /// call) and forwards on no answer, busy or not registered; an away profile forwards every
    /// call. Calls from an external line (or without a caller DN) are external calls.
    /// </summary>
    public Destination CheckForwarding(DateTime now, RuleConditionType condition, string callerID, DN callerDN)
    {
        var profile = IsOverrideActiveNow ? CurrentProfileOverride : CurrentProfile;
        if (profile == null)
            return null;
        if (profile.TypeOfRouting == RoutingType.AvailableRouting
            && condition is RuleConditionType.NoAnswerRouting or RuleConditionType.ConnectingCall)
            return null;
        var callType = callerDN is null or ExternalLine ? RuleCallTypeType.ctExternal : RuleCallTypeType.ctInternal;
        return profile.GetCurrentDestination(now, callType, Hours,
            condition is RuleConditionType.NoAnswerRouting or RuleConditionType.ConnectingCall ? RuleConditionType.NoAnswer : condition);
    }

    /// <summary>The forwarding exception for the caller's number, if the extension has one.</summary>
    public Destination CheckExceptions(DateTime now, string callerID, DN callerDN) =>
        string.IsNullOrEmpty(callerID) ? null : ForwardingRules.FirstOrDefault(r => r.CallerID == callerID)?.Forward;

    /// <summary>Drops the temporary profile override.</summary>
    public void ResetCurrentProfileOverride()
    {
        CurrentProfileOverride = null;
        OverrideExpiresAt = default;
    }

    /// <summary>The agent's log-in state in all its queues.</summary>
    public QueueStatusType QueueStatus { get => Get<QueueStatusType>(); set => Set(value); }

    /// <summary>The extension's agent records in the queues (a changed one is saved with the extension).</summary>
    public QueueAgent[] QueueMembership => ID == 0 ? [] : Root.GetAll<Queue>().Select(q => Track(q)).SelectMany(q => q.QueueAgents).Where(a => a.DN?.ID == ID).ToArray();

    /// <summary>The queues the extension is an agent of.</summary>
    public Queue[] GetQueues() => QueueMembership.Select(a => a.Queue).ToArray();

    public UserStatusType UserStatus { get => Get<UserStatusType>(); set => Set(value); }

    /// <summary>Voicemail PIN.</summary>
    public string VMPIN { get => Get<string>(); set => Set(value); }

    /// <summary>The hours (none set: the office hours).</summary>
    public Schedule Hours { get => GetSchedule() ?? new Schedule(RuleHoursType.OfficeHours); set => SetSchedule(value); }

    /// <summary>The break times (none set: those of the office).</summary>
    public Schedule BreakTime { get => GetSchedule() ?? new Schedule(RuleHoursType.OfficeHours); set => SetSchedule(value); }

    public bool RecordCalls { get => Get<bool>(); set => Set(value); }

    /// <summary>The phone system carries the extension's audio (no direct media).</summary>
    public bool DeliverAudio { get => Get<bool>(); set => Set(value); }

    /// <summary>A new phone of the extension, added to its PhoneDevices.</summary>
    public PhoneDevice CreatePhoneDevice()
    {
        PhoneDevices = PhoneDevices.Append(new PhoneDevice { Root = Root }).ToArray();
        return PhoneDevices[^1];
    }
    /// <summary>The extension's own contacts with a number matching <paramref name="number"/> (as the tenant's FindContacts matches).</summary>
    public IEnumerable<PhoneBookEntry> FindContacts(string number, uint max) =>
        Tenant.Match(Root, Root.GetAll<PhoneBookEntry>().Where(e => e.OwnerDN == ID), number, max);

    public SRTPModeType SRTPMode { get => Get<SRTPModeType>(); set => Set(value); }

    /// <summary>A new forwarding exception of the extension, kept in it at its Save.</summary>
    public ExtensionRule CreateForwardingRule()
    {
        var rule = new ExtensionRule { Owner = this };
        ForwardingRules = [.. ForwardingRules, rule];
        return ForwardingRules[^1];
    }

    /// <summary>The key a phone of this extension shows the remote provisioning service; made once and kept as a property.</summary>
    public string GetRpsAccessKey()
    {
        var key = GetPropertyValue("RPS_ACCESS_KEY");
        if (string.IsNullOrEmpty(key))
        {
            key = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            SetProperty("RPS_ACCESS_KEY", key);
            Save();
        }
        return key;
    }

    /// <summary>Contacts of the extension's personal phone book.</summary>
    public PhoneBookEntry[] PhoneBookEntries => GetPhoneBookEntries();
}
