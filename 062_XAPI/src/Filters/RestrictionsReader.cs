/*
 * Reads a group's licence restrictions: for each kind of entity, the number allowed (a group
 * property; a negative value means no limit) and the number the group uses now (its members of that
 * kind, the SBCs, its live-chat links as LiveChatCounter counts them, its DECT base-station devices),
 * plus the prompt limit.
 */
using ConfigurationManagementModel;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Wizards;

namespace XAPI.Filters;

public sealed class RestrictionsReader(IPhoneSystem phoneSystem, LiveChatCounter liveChatCounter)
{
    public XRestrictions ToXAPI(Group group)
    {
        var members = group.GroupMembers.Select(m => m.DN).Where(dn => dn != null).ToArray();
        return new XRestrictions
        {
            MaxPrompts = group.GetPromptsMaxCount(),
            Users = Restriction(RangeSize(group, "USER_NUMBER_FROM", "USER_NUMBER_TO"), members.Count(dn => dn is Extension)),
            System = Restriction(RangeSize(group, "SYSTEM_NUMBER_FROM", "SYSTEM_NUMBER_TO"), members.Count(dn => dn is not Extension and not ExternalLine and not Group)),
            Trunks = Restriction(group.GetTrunksMaxCount(), members.Count(dn => dn is ExternalLine)),
            Sbcs = Restriction(group.GetSbcMaxCount(), phoneSystem.GetAll<SbcRuntimeData>().Length),
            LiveChats = Restriction(group.GetLiveChatMaxCount(), liveChatCounter.GetChatCount(group.Number)),
            Dects = Restriction(group.GetDectMaxCount(), members.OfType<Extension>().SelectMany(e => e.PhoneDevices).Count(d => d.TemplateFilename?.Contains("dect", StringComparison.OrdinalIgnoreCase) == true)),
        };
    }

    private static int RangeSize(Group group, string from, string to) =>
        int.TryParse(group.GetPropertyValue(from), out var first) && int.TryParse(group.GetPropertyValue(to), out var last) && last >= first
            ? last - first + 1
            : -1;

    private static XEntityRestrictions Restriction(int allowed, int used) =>
        new() { Unlimited = allowed < 0, Allowed = Math.Max(allowed, 0), Used = used };
}
