/*
 * Reads every department (Group) of the current tenant and converts each into an XGroup API model.
 * Get walks the tenant's groups and hands each one, together with the query's select/expand
 * clause, to the public ToXAPI. ToXAPI fills scalar fields straight from the group. It delegates
 * routes to RouteService, holidays to the holiday converter, the custom operator to the
 * destination reader, and members to the member reader. Members and Rights are built only when the
 * clause expands them; otherwise they stay null.
 */
using ConfigurationManagementModel;
using GenericUtilsNet;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVEX.Configuration;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Services;

namespace XAPI.Wizards
{
    internal class GroupsReaderService : IReaderService<Group, XGroup>
    {
        private readonly IPhoneSystem _phoneSystem;
        private readonly IReaderService<GroupMember, XUserGroup> _memberReader;
        /// <summary>
        /// Used twice per group: to decide HasMembers and, when Rights is expanded, to deserialize
        /// each role's stored rights data.
        /// </summary>
        private readonly RightsCache _rightsCache;
        private readonly IReaderService<Destination, XDestination> _destReader;
        private readonly IModelConverter<OfficeHoliday, XHoliday> _holidayConv;
        private readonly ILastLoginService _lastLoginService;
        private readonly ITenant _tenant;
        /// <summary>
        /// Builds all four routes (office, out of office, break, holidays) from the same group.
        /// </summary>
        private readonly RouteService routeService;

        public GroupsReaderService(IPhoneSystem phoneSystem, IReaderService<GroupMember, XUserGroup> memberReader, RightsCache rightsCache, IReaderService<Destination, XDestination> destReader, IModelConverter<OfficeHoliday, XHoliday> holidayConv, ILastLoginService lastLoginService, ITenant tenant, RouteService routeService)
        {
            _phoneSystem = phoneSystem;
            _memberReader = memberReader;
            _rightsCache = rightsCache;
            _destReader = destReader;
            _holidayConv = holidayConv;
            _lastLoginService = lastLoginService;
            _tenant = tenant;
            this.routeService = routeService;
        }

        /// <summary>
        /// The Select is lazy, so groups are converted only as the caller enumerates, and again on
        /// each enumeration. When the query has no select or expand, a null clause is passed on.
        /// </summary>
        public IEnumerable<XGroup> Get(ODataQueryOptions<XGroup> queryOptions)
        {
            return _tenant.GetAll<Group>().Select(group => ToXAPI(group, queryOptions.SelectExpand?.SelectExpandClause));
        }

        /// <summary>
        /// Prompts starting with the pipe prefix are kept whole; any other path is cut to its file
        /// name, so "C:\prompts\xmas.wav" becomes "xmas.wav". A null prompt fails the StartsWith
        /// test and GetFileName returns null. The holiday converter then fills the rest of the
        /// model from officeHoliday.
        /// </summary>
        private XHoliday ToXAPI(OfficeHoliday officeHoliday)
        {
            return _holidayConv.ToXAPI(new XHoliday
            {
                HolidayPrompt = officeHoliday.HolidayPrompt?.StartsWith(@"\\.\pipe\", StringComparison.Ordinal) == true
                    ? officeHoliday.HolidayPrompt
                    : System.IO.Path.GetFileName(officeHoliday.HolidayPrompt),
            }, officeHoliday);
        }

        /// <summary>
        /// Callers that omit selectExpand get Members and Rights as null. CustomPrompt is always
        /// cut to its file name, with no pipe check unlike holiday prompts.
        /// </summary>
        public XGroup ToXAPI(Group group, SelectExpandClause selectExpand = null)
        {
            // OverrideExpiresAt is taken as wall-clock time in the group's own time zone and
            // converted to UTC; for example, 14:00 in a UTC+2 zone gives 12:00 UTC. Forcing the
            // Kind to Unspecified lets ConvertTime accept any source zone, since it throws when a
            // Utc or Local kind disagrees with the given zone. CallHandlingMode is split into the
            // array of enum flags set in the stored mode; for example, a mode of A|B yields [A,
            // B], and a zero-valued member is never listed. A missing transcription setting falls
            // back to the default value 0 before the cast to XTranscriptionType.
            return new XGroup()
            {
                Id = group.ID,
                Number = group.Number,
                Name = group.GetDisplayName(_phoneSystem),
                GloballyVisible = group.GetGloballyVisible(),
                OverrideHolidays = group.OverridesHolidays,
                DisableCustomPrompt = group.DisableCustomPrompt,
                OfficeRoute = routeService.OfficeHoursToXAPI(group),
                OutOfOfficeRoute = routeService.OutOfOfficeHoursToXAPI(group),
                BreakRoute = routeService.BreakTimeToXAPI(group),
                HolidaysRoute = routeService.HolidaysToXAPI(group),
                CallUsRequirement = group.GetLiveChatAuthenthication(),
                CallUsEnablePhone = group.GetProperty(DNExtension.DnCallUsEnablePhone),
                CallUsEnableChat = group.GetProperty(DNExtension.DnCallUsEnableChat),
                CallUsEnableVideo = group.GetProperty(DNExtension.DnCallUsEnableVideo),
                ClickToCallId = group.GetProperty(DNExtension.DnCallUsFriendlyName),
                IsDefault = group.GetIsBuiltIn(),
                HasMembers = group.HasNonObserverMembers(_rightsCache),
                Rights = selectExpand.IsNavigationPropExpanded(nameof(XGroup.Rights))
                    ? group.Roles.Select(role => _rightsCache.Deserialize(role.Name, role.RightsData)).ToArray()
                    : null,
                Hours = group.Hours.ToXAPI(),
                PromptSet = group.GetProperty(DNExtension.DnPromptSetFolder),
                CurrentGroupHours = group.CurrentGroupHours,
                OfficeHolidays = group.GetOfficeHolidays().Select(ToXAPI).ToArray(),
                CustomPrompt = System.IO.Path.GetFileName(group.CustomPrompt),
                TimeZoneId = group.GetTimezone(),
                LastLoginTime = _lastLoginService.GetGroupLastLogin(group.Number),
                Language = group.GetLanguageOverride(),
                Props = new XGroupProps
                {
                    SbcMaxCount = group.GetSbcMaxCount(),
                    PersonalContactsMaxCount = group.GetPersonalContactsMaxCount(),
                    StartupLicense = group.GetLicense(),
                    OutboundRulesMaxCount = group.GetProperty(GroupExtension.OutboundRuleMaxCount),
                    LiveChatMaxCount = group.GetLiveChatMaxCount(),
                    DectMaxCount = group.GetDectMaxCount(),
                    PromptsMaxCount = group.GetPromptsMaxCount(),
                    SubcriptionExpireDate = group.GetSubscriptionExpireDate(),
                    UserNumberFrom = group.GetPropertyValue("USER_NUMBER_FROM"),
                    UserNumberTo = group.GetPropertyValue("USER_NUMBER_TO"),
                    TrunksMaxCount = group.GetTrunksMaxCount(),
                    TrunkNumberFrom = group.GetPropertyValue("TRUNK_NUMBER_FROM"),
                    TrunkNumberTo = group.GetPropertyValue("TRUNK_NUMBER_TO"),
                    SystemNumberFrom = group.GetPropertyValue("SYSTEM_NUMBER_FROM"),
                    SystemNumberTo = group.GetPropertyValue("SYSTEM_NUMBER_TO"),

                    Fqdn = group.GetPropertyValue("FQDN"),
                    Subscription = group.GetPropertyValue("SUBSCRIPTION"),
                    SubscriptionType = group.GetPropertyValue("SUBSCRIPTION_TYPE"),
                    ResellerId = group.GetPropertyValue("STARTUP_RESELLER_ID"),
                    ResellerName = group.GetPropertyValue("STARTUP_RESELLER_NAME"),
                    StartupOwnerEmail = group.GetPropertyValue("STARTUP_OWNER_EMAIL"),
                },
                OverrideExpiresAt = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(group.OverrideExpiresAt, DateTimeKind.Unspecified), group.GetTimeZoneInfo(), TimeZoneInfo.Utc),
                CustomOperator = _destReader.ToXAPI(group.CustomOperator),
                AllowCallService = group.AllowCallService,
                CallHandlingMode = Enum.GetValues<CallHandlingFlags>().Where(flag => (flag & group.CallHandlingMode) != 0).ToArray(),
                AnswerAfter = group.AnswerAfter,
                BreakTime = group.BreakTime.ToXAPI(),
                Members = selectExpand.IsNavigationPropExpanded(nameof(XGroup.Members))
                    ? group.GroupMembers.Select(member => _memberReader.ToXAPI(member)).ToArray()
                    : null,
                TranscriptionMode = (XTranscriptionType)group.GetPropertyWithoutDefault(ParameterDefinitions.DNTranscriptionMode).GetValueOrDefault(),
            };
        }
    }
}
