/*
 * Reads and writes per-group settings stored as named properties on a Group, each defined by a
 * parameter object that carries a key, a description and a default. The limit getters return the
 * stored count, where -1 means no limit. IsSbcLimitReached combines that limit with a count taken
 * from the SBC service's entries. Other helpers derive the group's custom prompts folder, its
 * built-in status, its subscription expiry and its language override.
 */
using System.IO;
using System.Linq;

using ExtensionUtils;
using GenericUtilsNet;

using _BRIVOLIA.SBC;

using SOLLAVEX.Configuration;

namespace ConfigurationManagementModel
{
    public static class GroupExtension
    {
        public static readonly BoolParameterObj GroupGloballyVisible = new BoolParameterObj("GLOBALLY_VISIBLE", "Specifies global visibility for the group presence", false);
        public static readonly IntParameterObj TrunksMaxCount = new IntParameterObj("TRUNKS_MAX_COUNT", "Specifies maximum number of trunsk for the group", 6);
        /// <summary>
        /// A default of -1 leaves the limit unset, and the getters return it unchanged, so callers
        /// must treat -1 as unlimited, as IsSbcLimitReached does.
        /// </summary>
        public static readonly IntParameterObj PromptsMaxCount = new IntParameterObj("PROMPTS_MAX_COUNT", "Specifies maximum number of prompts for the group", -1);
        public static readonly IntParameterObj LiveChatMaxCount = new IntParameterObj("LIVE_CHAT_MAX_COUNT", "Specifies maximum number of live chats for the group", -1);
        public static readonly IntParameterObj DectMaxCount = new IntParameterObj("DECT_MAX_COUNT", "Specifies maximum number of dects for the group", -1);
        public static readonly IntParameterObj PersonalContactsMaxCount = new IntParameterObj("PERSONAL_CONTACTS_MAX_COUNT", "Specifies maximum number of personal contacts for the group", -1);
        public static readonly IntParameterObj SbcMaxCount = new IntParameterObj("SBC_MAX_COUNT", "Specifies maximum number of sbcs for the group", -1);
        public static readonly IntParameterObj OutboundRuleMaxCount = new IntParameterObj("OUTBOUND_RULE_MAX_COUNT", "Specifies maximum number of outbound rules for the group, when IsHosted3CX + IsMultiCompanyMode.", 20);

        public const int LiveChatNoLimit = -1;
        public const string FavoritesGroupName = "___FAVORITES___";
        public const string DefaultGroupName = "__DEFAULT__";

        /// <summary>
        /// Nests a per-group folder under the shared prompts path: for group number 1000 the result
        /// is the prompts path, then Custom, then 1000.
        /// </summary>
        public static string GetCustomPromptsPath(this Group gr, IPhoneSystem phoneSystem) => Path.Combine(CustomProperties.GetPromptsPath(phoneSystem), "Custom", gr.Number);
        public static bool GetGloballyVisible(this Group gr) => gr.GetProperty(GroupGloballyVisible);
        public static void SetGloballyVisible(this Group gr, bool visible) => gr.SetProperty(GroupGloballyVisible, visible);
        /// <summary>
        /// Only a group named exactly __DEFAULT__ counts as built in, because string equality here
        /// is ordinal and case-sensitive.
        /// </summary>
        public static bool GetIsBuiltIn(this Group gr) => gr.Name == DefaultGroupName;
        public static int GetPromptsMaxCount(this Group gr) => gr.GetProperty(PromptsMaxCount);
        public static int GetTrunksMaxCount(this Group gr) => gr.GetProperty(TrunksMaxCount);

        public static DateTimeOffset GetSubscriptionExpireDate(this Group gr)
        {
            // An absent or unparseable value leaves result at default(DateTimeOffset), so callers
            // get the minimum value rather than an error.
            DateTimeOffset.TryParse(gr.GetPropertyValue(CustomProperties.SUBSCRIPTION_EXPIRE_DATE), out var result);
            return result;
        }

        public static int GetLiveChatMaxCount(this Group gr) => gr.GetProperty(LiveChatMaxCount);
        public static int GetDectMaxCount(this Group gr) => gr.GetProperty(DectMaxCount);
        public static int GetPersonalContactsMaxCount(this Group gr) => gr.GetProperty(PersonalContactsMaxCount);

        public static int GetSbcMaxCount(this Group gr) => gr.GetProperty(SbcMaxCount);

        /// <summary>
        /// Entries with no group are never counted, because the null-conditional yields null, which
        /// never equals the group's ID.
        /// </summary>
        public static int GetSbcCount(this Group gr, ISbcService sbcService) => sbcService.Entries.Count(x => x.Group?.ID == gr.ID);

        public static bool IsSbcLimitReached(this Group gr, ISbcService sbcService)
        {
            // A null group gives a null limit, so the method returns false instead of throwing.
            var sbcMaxCount = gr?.GetSbcMaxCount();

            if (sbcMaxCount.HasValue && sbcMaxCount != -1)
            {
                // The limit counts as reached once the count meets it: with a limit of 2 and two
                // matching SBCs this returns true, and a limit of 0 is always reached.
                return gr.GetSbcCount(sbcService) >= sbcMaxCount;
            }

            return false;
        }

        public static string? GetLanguageOverride(this Group group) => group.GetPropertyValue(CustomProperties.LANGUAGE_OVERRIDE);
        public static void SetLanguageOverride(this Group group, string? language)
        {
            group.SetProperty(CustomProperties.LANGUAGE_OVERRIDE, language);
        }
    }
}
