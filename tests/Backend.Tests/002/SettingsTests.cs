/*
 * Checks that typed getter and setter extensions on DNs, groups and the system store their values
 * as properties and parameters, and that unset values fall back to defaults. Most tests set
 * values, save, and then reread the object by its number, so the assertions see stored data rather
 * than the in-memory object. The last tests check how RemoveDN repoints queues, ring groups and
 * IVRs that referred to the removed DN, depending on whether OPERATOR names an existing DN.
 */
using _BRIVOLIA.SBC;
using Autofac;
using ConfigurationManagementModel;
using ConfigurationManagementModel.PhoneSystemExtensions;
using ExtensionUtils;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part002;

/// <summary>Typed settings of extensions, groups, trunks, IVRs, queues, ring groups and the system.</summary>
public sealed class SettingsTests : ConfigurationModelTestBase
{
    /// <summary>
    /// Fetches the DN afresh from Ps by its number and casts it to the caller's type, so a stored
    /// DN of another type makes the cast throw.
    /// </summary>
    T Reread<T>(T o) where T : DN => (T)Ps.GetDNByNumber(o.Number);

    [Fact]
    public void Extension_and_group_settings_are_stored_as_their_properties()
    {
        var ext = NewExtension(Number(1));
        ext.SetAllowLanOnly(true);
        ext.SetDeskphonePassword("desk1");
        ext.SetMyPhoneSipTransport((MyPhoneSipTransportType)2);
        ext.SetHideInPhonebook(true);
        ext.Save();
        var group = Save(Ps.GetTenant().CreateGroup(Tag, []));
        group.SetLanguageOverride("de");
        group.SetProperty(CustomProperties.SUBSCRIPTION_EXPIRE_DATE, "2031-02-03T00:00:00+00:00");
        group.SetProperty(GroupExtension.TrunksMaxCount, 2);
        group.Save();

        ext = Reread(ext);
        // ALLOW_LAN_ONLY is read raw and holds true as "1"; the other values come back through
        // their typed getters.
        Assert.Equal(("1", "desk1", (MyPhoneSipTransportType)2, true), (ext.GetPropertyValue("ALLOW_LAN_ONLY"), ext.GetDeskphonePassword(), ext.GetMyPhoneSipTransport(), ext.GetHideInPhonebook()));
        group = Reread(group);
        // The prompts limit was never set and yields -1, and the expire date string is parsed back
        // into a DateTimeOffset at zero offset.
        Assert.Equal(("de", new DateTimeOffset(2031, 2, 3, 0, 0, 0, TimeSpan.Zero), 2, -1),
            (group.GetLanguageOverride(), group.GetSubscriptionExpireDate(), group.GetTrunksMaxCount(), group.GetPromptsMaxCount()));
    }

    [Fact]
    public void Unset_extension_settings_fall_back_to_their_defaults_or_the_system_setting()
    {
        var ext = NewExtension(Number(1));
        SetParameter("VMPINREQUIRED", "0");
        // None of these settings are set on the extension, so web client access defaults to true,
        // admin access and external agent to false, and the voicemail PIN follows VMPINREQUIRED.
        Assert.Equal((true, false, false, false), (ext.GetAccessWebClient(), ext.GetAccessAdmin(), ext.GetVMPinEnabled(Ps), ext.IsExternalAgent()));
        SetParameter("VMPINREQUIRED", "1");
        Assert.True(ext.GetVMPinEnabled(Ps));
        // An explicit value on the extension overrides VMPINREQUIRED set to 1. No Save is needed,
        // because the getters read the same object.
        ext.SetVMPinEnabled(false);
        ext.SetAccessWebClient(false);
        Assert.Equal((false, false), (ext.GetVMPinEnabled(Ps), ext.GetAccessWebClient()));
    }

    [Fact]
    public void Trunk_ivr_queue_and_ring_group_settings_are_stored_as_their_properties()
    {
        var sip = Ps.CreateVoipProvider();
        sip.Type = GatewayType.GenericSIP;
        var trunk = Save(Ps.GetTenant().CreateExternalLine(Save(sip), Number(1)));
        trunk.SetTransportRestriction(TypeOfTransportDestriction.TLS);
        trunk.SetDIDNumbers(["100", "200"]);
        // Turning off inbound calls leaves the trunk Outbound, which the Direction assertion
        // checks after the reread.
        trunk.SetEnableInboundCalls(false);
        trunk.Save();
        var ivr = Save(Ps.GetTenant().CreateIVR(Number(2)));
        // The IVR type is stored as the legacy enum's int and read back as IVRType. GetIVRType
        // takes Ps because the hotel IVR setting can override it.
        ivr.SetIvrType((int)LegacyIVRType.ScriptBased);
        ivr.SetInvalidKeyForwardDn(trunk.Number);
        ivr.Save();
        var queue = Save(Ps.GetTenant().CreateQueue(Number(3)));
        queue.SetNotifyCodes([(QueueNotifyCode)1, (QueueNotifyCode)3]);
        queue.Save();
        var ringGroup = Save(Ps.GetTenant().CreateRingGroup(Number(4)));
        ringGroup.SetMulticastAddress("239.0.0.1");
        ringGroup.SetMulticastPort(5004);
        ringGroup.Save();

        trunk = Reread(trunk);
        // DID numbers are joined with | only for the comparison; the getter returns them in the
        // order they were set.
        Assert.Equal((TypeOfTransportDestriction.TLS, "100|200", DirectionType.Outbound),
            (trunk.GetTransportRestriction(), string.Join("|", trunk.GetDIDNumbers()), trunk.Direction));
        Assert.Equal((IVRType.ScriptBased, trunk.Number), (Reread(ivr).GetIVRType(Ps), Reread(ivr).GetInvalidKeyForwardDn()));
        Assert.Equal([(QueueNotifyCode)1, (QueueNotifyCode)3], Reread(queue).GetNotifyCodes());
        ringGroup = Reread(ringGroup);
        // Setting an address and a port is enough for GetMulticastEnabled to report true.
        Assert.Equal((true, "239.0.0.1", 5004), (ringGroup.GetMulticastEnabled(), ringGroup.GetMulticastAddress(), ringGroup.GetMulticastPort()));
        // Clearing the flag on the unsaved object takes effect at once for the getter.
        ringGroup.SetMulticastEnabled(false);
        Assert.False(ringGroup.GetMulticastEnabled());
    }

    [Fact]
    public void Provider_only_settings_are_ignored_on_other_trunks()
    {
        var gateway = Ps.CreateGateway();
        gateway.Type = GatewayType.Analog;
        var trunk = Ps.GetTenant().CreateExternalLine(gateway, Number(1));
        trunk.SetTransportRestriction(TypeOfTransportDestriction.TLS);
        trunk.SetSecondaryRegistrar("backup.example:5060");
        // On an analog gateway, the transport restriction and the secondary registrar are not
        // kept: the getters return Any and an empty string although both were set.
        Assert.Equal((TypeOfTransportDestriction.Any, ""), (trunk.GetTransportRestriction(), trunk.GetSecondaryRegistrar()));
    }

    [Fact]
    public void The_hotel_ivr_is_a_wakeup_ivr_whatever_its_stored_type()
    {
        var ivr = Save(Ps.GetTenant().CreateIVR(Number(1)));
        ivr.SetIvrType((int)LegacyIVRType.CodeBased);
        SetParameter("HOTELIVR", ivr.Number);
        // While HOTELIVR names this IVR, its type reads as Wakeup; once the parameter is cleared,
        // the stored CodeBased value shows again.
        Assert.Equal(IVRType.Wakeup, ivr.GetIVRType(Ps));
        SetParameter("HOTELIVR", null);
        Assert.Equal(IVRType.CodeBased, ivr.GetIVRType(Ps));
    }

    [Fact]
    public void The_sbc_limit_of_a_group_counts_its_sbcs_and_minus_one_is_no_limit()
    {
        var group = Save(Ps.GetTenant().CreateGroup(Tag, []));
        var sbcs = Start().Resolve<ISbcService>();
        // With no SbcMaxCount set, the new group is not at its limit.
        Assert.False(group.IsSbcLimitReached(sbcs));
        group.SetProperty(GroupExtension.SbcMaxCount, 0);
        // A limit of 0 counts as reached, although the group has no SBCs.
        Assert.True(group.IsSbcLimitReached(sbcs));
        // The extension method accepts a null group and reports it as not at its limit.
        Assert.False(((Group)null).IsSbcLimitReached(sbcs));
    }

    [Fact]
    public void System_settings_are_stored_as_parameters()
    {
        foreach (var name in new[] { "STUNSRV2PORT", "IP_WHITELIST", "IP_WHITELIST_RESTRICTED", "PBXERRORCODES", "HIDE_DN_BY_TYPE", "CDR_TCP_SOCKET", "STUNDISABLED" })
            Keep(name);
        SetParameter("STUNSRV2PORT", null);
        // With STUNSRV2PORT unset, the getter falls back to 3478.
        Assert.Equal(3478, Ps.GetSTUNSecondaryPort());
        Ps.SetSTUNSecondaryPort(3479);
        Ps.SetIpWhitelist(["10.1.0.0/16", "192.0.2.7"]);
        Ps.SetNotifyErrorCodes([NotifyCodes.TrunkFailover, NotifyCodes.StorageLimit]);
        Ps.SetHideSystemExtensions(true);
        Ps.SetCDRAddress("::1");
        Ps.SetCDRPort(5001);
        Ps.SetSTUNDisabled(true);

        // The whitelist is stored comma-joined, and the notify codes are stored as their numeric
        // values, comma-joined in the order given.
        Assert.Equal(("3479", "10.1.0.0/16,192.0.2.7", "12289,2013"),
            (Ps.GetParameterValue("STUNSRV2PORT"), Ps.GetParameterValue("IP_WHITELIST"), Ps.GetParameterValue("PBXERRORCODES")));
        Assert.Equal([NotifyCodes.TrunkFailover, NotifyCodes.StorageLimit], Ps.GetNotifyErrorCodes());
        // The IPv6 address is bracketed in CDR_TCP_SOCKET so its colons stay apart from the port,
        // and the getters split the value back into address and port.
        Assert.Equal(("[::1]:5001", "::1", 5001), (Ps.GetParameterValue("CDR_TCP_SOCKET"), Ps.GetCDRAddress(), Ps.GetCDRPort()));
        // Disabling STUN is expected to make IsStaticIP report true.
        Assert.Equal((3479, true, true), (Ps.GetSTUNSecondaryPort(), Ps.GetHideSystemExtensions(), Ps.IsStaticIP()));

        // A null result means the update went through. Enabling the restriction stores the
        // whitelist and adds a blacklist entry for the network address, marked as a console
        // restrictions entry.
        Assert.Null(Ps.UpdateConsoleRestrictions(true, ["198.51.100.0/24"]));
        Assert.Equal((true, "198.51.100.0/24"), (Ps.GetAccessRestricted(), string.Join("|", Ps.GetIpWhitelist())));
        Assert.Contains(Ps.GetBlackListEntries(), e => e.IPAddr == "198.51.100.0" && e.IsConsoleRestrictionsEntry());
        // Disabling with an empty list removes that blacklist entry again.
        Assert.Null(Ps.UpdateConsoleRestrictions(false, []));
        Assert.DoesNotContain(Ps.GetBlackListEntries(), e => e.IPAddr == "198.51.100.0");
    }

    [Fact]
    public void Shared_parking_destination_tells_where_unpicked_calls_go()
    {
        var park = Ps.GetTenant().CreateParkExtension("SP" + Number(0));
        var ext = NewExtension(Number(1));
        (string, TypeOfAutoPickupForward) Destination(string value)
        {
            // Writes the raw destination property and parses it back, returning the number
            // together with the kind of forward the getter chose.
            park.SetProperty(DNExtension.DnSPAutoPickupDestination, value);
            return (park.GetSPAutoPickupDestination(Ps, out var type), type);
        }

        // PO yields no number and a transfer back. A V prefix means the extension's voicemail, a
        // bare existing extension number is a DN, and any other number is an external one.
        Assert.Equal((null, TypeOfAutoPickupForward.TransferBack), Destination("PO"));
        Assert.Equal((ext.Number, TypeOfAutoPickupForward.ExtensionVoiceMail), Destination("V" + ext.Number));
        Assert.Equal((ext.Number, TypeOfAutoPickupForward.DN), Destination(ext.Number));
        Assert.Equal(("+15550100", TypeOfAutoPickupForward.ExternalNumber), Destination("+15550100"));
    }

    [Fact]
    public void Restore_now_hands_the_file_and_password_to_the_backup_service()
    {
        foreach (var name in new[] { "RESTORE_NOW", "BACKUP_PASSWORD", "BACKUP_PASSWORD_ENABLED" })
            Keep(name);
        // BackupRestoreNow writes the file name, the password and an enabled flag of "1" as three
        // separate parameters.
        Ps.BackupRestoreNow(Tag + ".zip", "secret");
        Assert.Equal((Tag + ".zip", "secret", "1"),
            (Ps.GetParameterValue("RESTORE_NOW"), Ps.GetParameterValue("BACKUP_PASSWORD"), Ps.GetParameterValue("BACKUP_PASSWORD_ENABLED")));
    }

    [Fact]
    public void Exchange_mailboxes_are_read_back_by_their_whole_address()
    {
        Keep(CustomProperties.PsCDMExchangeEmailAddresses.Name);
        var other = NewExtension(Number(1), $"jo.{Tag}@example.com");
        var own = NewExtension(Number(2), $"{Tag}@example.com");
        // The quoted local part contains a comma, and the other extension's address ends with the
        // own one. The round trip must still return each chosen address whole.
        var quoted = NewExtension(Number(3), $"\"a,{Tag}\"@example.com");
        // Each entry is an address followed by its extension number in parentheses, and the getter
        // must return the same strings in the same order.
        string[] chosen = [$"{own.EmailAddress} ({own.Number})", $"{quoted.EmailAddress} ({quoted.Number})"];
        Ps.SetCDMExchangeEmailAddresses(chosen);
        Assert.Equal(chosen, Ps.GetCDMExchangeEmailAddresses());
    }

    [Fact]
    public void Removing_a_dn_sends_what_pointed_at_it_to_the_operator_and_drops_it_from_members()
    {
        var tenant = Ps.GetTenant();
        var removed = NewExtension(Number(1));
        var op = NewExtension(Number(2));
        SetParameter("OPERATOR", op.Number);
        var queue = tenant.CreateQueue(Number(3));
        queue.ForwardNoAnswer.To = DestinationType.Extension;
        queue.ForwardNoAnswer.Internal = removed;
        // op is already an agent here and a member of the ring group, so after the removal each
        // keeps exactly one entry rather than a duplicate.
        queue.QueueAgents = [new QueueAgent { DN = removed }, new QueueAgent { DN = op }];
        Save(queue);
        var ringGroup = tenant.CreateRingGroup(Number(4));
        ringGroup.Members = [removed, op];
        Save(ringGroup);
        var ivr = tenant.CreateIVR(Number(5));
        ivr.TimeoutForwardDN = removed;
        ivr.SetInvalidKeyForwardDn(removed.Number);
        Save(ivr);

        Ps.RemoveDN(removed);

        Assert.Null(Ps.GetDNByNumber(removed.Number));
        queue = Reread(queue);
        // The forward keeps its Extension type but now targets the operator, and the removed agent
        // is gone from the queue.
        Assert.Equal((DestinationType.Extension, op.Number, op.Number), (queue.ForwardNoAnswer.To, queue.ForwardNoAnswer.Internal?.Number, Assert.Single(queue.QueueAgents).DN.Number));
        Assert.Equal(op.Number, Assert.Single(Reread(ringGroup).Members).Number);
        // Both the IVR's timeout DN reference and its invalid-key number string are switched to
        // the operator.
        Assert.Equal((op.Number, op.Number), (Reread(ivr).TimeoutForwardDN?.Number, Reread(ivr).GetInvalidKeyForwardDn()));
    }

    [Fact]
    public void Removing_the_operator_itself_leaves_what_pointed_at_it_pointing_at_nothing()
    {
        var removed = NewExtension(Number(1));
        SetParameter("OPERATOR", removed.Number);
        var queue = Ps.GetTenant().CreateQueue(Number(3));
        queue.ForwardNoAnswer.To = DestinationType.Extension;
        queue.ForwardNoAnswer.Internal = removed;
        Save(queue);

        // The operator cannot stand in for itself, so the forward becomes Nothing with no target.
        Ps.RemoveDN(removed);

        queue = Reread(queue);
        Assert.Equal((DestinationType.Nothing, (string)null), (queue.ForwardNoAnswer.To, queue.ForwardNoAnswer.Internal?.Number));
    }

    [Fact]
    public void Removing_a_dn_without_an_operator_still_removes_it()
    {
        var removed = NewExtension(Number(1));
        // Number(9) is never created, so OPERATOR names no existing DN.
        SetParameter("OPERATOR", Number(9));
        var ivr = Ps.GetTenant().CreateIVR(Number(5));
        ivr.SetInvalidKeyForwardDn(removed.Number);
        Save(ivr);

        Ps.RemoveDN(removed);

        Assert.Null(Ps.GetDNByNumber(removed.Number));
        // The invalid-key forward is cleared to an empty string rather than left pointing at the
        // removed number.
        Assert.Equal("", Reread(ivr).GetInvalidKeyForwardDn());
    }
}
