/*
 * Applies a department model from the web API onto a phone-system Group, writing only the fields
 * the model supplies and recording problems as errors in the ModelStack instead of throwing.
 * ToPhoneSystem is the entry point: it hands routes to RouteService, holidays to
 * HolidaysToPhoneSystem and members to GroupMembersToPhoneSystem, which in turn uses AddMember and
 * UpdateMember. Changes are queued on the group with AttachOnSave and DeleteOnSave, so nothing is
 * stored until the group itself is saved. For a new group in multi-company mode, system prompts
 * are copied up front, and the returned action deletes that copy if the group still has no ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConfigurationManagementModel;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Services;
using XAPI.Validators;

namespace XAPI.Wizards
{
    /// <summary>
    /// Writer for Group from XGroup; every collaborator is injected and read-only, and no other
    /// state is kept between calls.
    /// </summary>
    internal class GroupsWriterService : IWriterService<Group, XGroup>
    {
        private readonly IPhoneSystem m_phoneSystem;
        private readonly RightsCache m_rightsCache;
        private readonly IDestinationWriter m_destWriter;
        private readonly ITenant m_tenant;
        private readonly IModelConverter<OfficeHoliday, XHoliday> m_holidayConv;
        private readonly RouteService m_routeService;
        private readonly IUserGroupRolesService m_userGroupRolesService;

        public GroupsWriterService(IPhoneSystem phoneSystem, RightsCache rightsCache, IDestinationWriter destWriter, ITenant tenant,
            IModelConverter<OfficeHoliday, XHoliday> holidayConv, RouteService routeService, IUserGroupRolesService userGroupRolesService)
        {
            m_phoneSystem = phoneSystem;
            m_rightsCache = rightsCache;
            m_destWriter = destWriter;
            m_tenant = tenant;
            m_holidayConv = holidayConv;
            m_routeService = routeService;
            m_userGroupRolesService = userGroupRolesService;
        }

        /// <summary>
        /// Copies every top-level .wav in the system prompts folder into the group's custom prompts
        /// folder, creating the folder if needed and overwriting files of the same name. Each
        /// target path is made by replacing the source folder text in the file path with the
        /// destination folder.
        /// </summary>
        private void CopyPrompts(Group group)
        {
            string srcPath = m_phoneSystem.GetPromptsPath();
            string destPath = group.GetCustomPromptsPath(m_phoneSystem);
            System.IO.Directory.CreateDirectory(destPath);
            foreach (var srcFilePath in System.IO.Directory.GetFiles(srcPath, "*.wav", System.IO.SearchOption.TopDirectoryOnly))
                System.IO.File.Copy(srcFilePath, srcFilePath.Replace(srcPath, destPath), true);
        }

        /// <summary>
        /// Removes the group's custom prompts folder with all its contents, and does nothing when
        /// the folder is absent.
        /// </summary>
        private void DeletePrompts(Group group)
        {
            string customPath = group.GetCustomPromptsPath(m_phoneSystem);
            if (System.IO.Directory.Exists(customPath))
                System.IO.Directory.Delete(customPath, true);
        }

        public Action ToPhoneSystem(ModelStack state, Group group, XGroup model)
        {
            // Tenant levels are ordered, so any level at or above SysAdminsIndex counts as system
            // admin; only such callers may write the Props limits below, and
            // GroupMembersToPhoneSystem applies the same test.
            bool isSysAdmin = m_tenant.TenantLevel >= GroupHelper.SysAdminsIndex;
            // ID 0 marks a group not yet saved. A missing name is an error only at creation; on
            // update a null name leaves the current name unchanged.
            if (group.ID == 0)
            {
                if (String.IsNullOrEmpty(model.Name))
                    state.AddModelError("Name", "WARNINGS.XAPI.REQUIRED");
                // In multi-company mode a new group starts with its own copy of the system
                // prompts.
                if (m_phoneSystem.IsMultiCompanyMode())
                    CopyPrompts(group);
            }
            
            // RouteService writes into the same ModelStack, so its errors collect alongside those
            // recorded below.
            m_routeService.ToPhoneSystem(state, group, model);

            model.SetCallUsProperties(group);

            // Every property from here on follows the same rule: a null model value leaves the
            // group untouched, so a partial update changes only what was sent.
            if (model.CurrentGroupHours is {} currentGroupHours)
                group.CurrentGroupHours = currentGroupHours;

            if (isSysAdmin)
            {
                if (model.Props is {} props)
                {
                    if (props.StartupOwnerEmail is {} startupOwnerEmail)
                        group.SetProperty("STARTUP_OWNER_EMAIL", startupOwnerEmail);

                    // The expiry date is stored as text in the round-trip "o" format; the count
                    // limits are stored as their ToString text.
                    if (props.SubcriptionExpireDate is {} subcriptionExpireDate)
                        group.SetProperty("SUBSCRIPTION_EXPIRE_DATE", subcriptionExpireDate.ToString("o"));

                    if (props.PromptsMaxCount is {} promptsMaxCount)
                        group.SetProperty("PROMPTS_MAX_COUNT", promptsMaxCount.ToString());

                    if (props.SbcMaxCount is {} sbcMaxCount)
                        group.SetProperty("SBC_MAX_COUNT", sbcMaxCount.ToString());

                    if (props.PersonalContactsMaxCount is {} personalContactsMaxCount)
                        group.SetProperty("PERSONAL_CONTACTS_MAX_COUNT", personalContactsMaxCount.ToString());

                    // OutboundRulesMaxCount and TrunksMaxCount use key constants from
                    // GroupExtension and are passed to SetProperty without conversion, as are the
                    // string values that follow.
                    if (props.OutboundRulesMaxCount is {} outboundRulesMaxCount)
                        group.SetProperty(ConfigurationManagementModel.GroupExtension.OutboundRuleMaxCount, outboundRulesMaxCount);

                    if (props.LiveChatMaxCount is {} liveChatMaxCount)
                        group.SetProperty("LIVE_CHAT_MAX_COUNT", liveChatMaxCount.ToString());

                    if (props.DectMaxCount is {} dectMaxCount)
                        group.SetProperty("DECT_MAX_COUNT", dectMaxCount.ToString());

                    if (props.Subscription is {} subscription)
                        group.SetProperty("SUBSCRIPTION", subscription);

                    if (props.SubscriptionType is {} subscriptionType)
                        group.SetProperty("SUBSCRIPTION_TYPE", subscriptionType);

                    if (props.ResellerId is {} resellerId)
                        group.SetProperty("STARTUP_RESELLER_ID", resellerId);

                    if (props.ResellerName is {} resellerName)
                        group.SetProperty("STARTUP_RESELLER_NAME", resellerName);

                    if (props.Fqdn is {} fqdn)
                        group.SetProperty("FQDN", fqdn);

                    if (props.UserNumberFrom is {} userNumberFrom)
                        group.SetProperty("USER_NUMBER_FROM", userNumberFrom);

                    if (props.TrunksMaxCount is {} trunksMaxCount)
                        group.SetProperty(ConfigurationManagementModel.GroupExtension.TrunksMaxCount, trunksMaxCount);

                    if (props.TrunkNumberFrom is {} trunkNumberFrom)
                        group.SetProperty("TRUNK_NUMBER_FROM", trunkNumberFrom);

                    if (props.SystemNumberFrom is {} systemNumberFrom)
                        group.SetProperty("SYSTEM_NUMBER_FROM", systemNumberFrom);
                        
                    if (props.UserNumberTo is {} userNumberTo)
                        group.SetProperty("USER_NUMBER_TO", userNumberTo);
                        
                    if (props.TrunkNumberTo is {} trunkNumberTo)
                        group.SetProperty("TRUNK_NUMBER_TO", trunkNumberTo);
                        
                    if (props.SystemNumberTo is {} systemNumberTo)
                        group.SetProperty("SYSTEM_NUMBER_TO", systemNumberTo);
                }
            }
            
            if (model.OverrideExpiresAt is {} overrideExpiresAt)
                group.OverrideExpiresAt = overrideExpiresAt;

            if (model.TimeZoneId is {} timeZoneId)
                group.SetTimezone(timeZoneId);

            if (model.PromptSet is {} promptSet)
                group.SetPromptSet(promptSet);

            // Holiday errors go under an OfficeHolidays child state, so each one points at its
            // list entry.
            if (model.OfficeHolidays is {} officeHolidays)
                HolidaysToPhoneSystem(state.Next("OfficeHolidays"), group, officeHolidays);

            if (model.OverrideHolidays is {} overrideHolidays)
                group.OverridesHolidays = overrideHolidays;

            if (model.DisableCustomPrompt is {} disableCustomPrompt)
                group.DisableCustomPrompt = disableCustomPrompt;
            
            // The prompt path from the model is converted through the tenant's RelPromptPath
            // before storing; holiday prompts get the same conversion.
            if (model.CustomPrompt is {} customPrompt)
                group.CustomPrompt = m_tenant.RelPromptPath(m_phoneSystem, customPrompt);

            if (model.GloballyVisible is {} globallyVisible)
                group.SetGloballyVisible(globallyVisible);

            // The destination writer builds the operator target and reports its errors under a
            // CustomOperator child state.
            if (model.CustomOperator is {} customOperator)
                group.CustomOperator = m_destWriter.ToPhoneSystem(state.Next("CustomOperator"), group, customOperator);

            if (model.AllowCallService is {} allowCallService)
                group.AllowCallService = allowCallService;

            if (model.AnswerAfter is {} answerAfter)
                group.AnswerAfter = answerAfter;

            // The mode arrives as an array of flags that are ORed together, so [A, B] becomes A |
            // B. An empty array clears all flags; Aggregate without a seed would throw on an empty
            // sequence.
            if (model.CallHandlingMode is {} callHandlingMode)
                group.CallHandlingMode = callHandlingMode.Length == 0
                    ? default(CallHandlingFlags)
                    : callHandlingMode.Aggregate((acc, item) => acc | item);

            if (model.Hours is {} hours)
                group.Hours = hours.ToPhoneSystem();

            if (model.BreakTime is {} breakTime)
                group.BreakTime = breakTime.ToPhoneSystem();

            // Rights replace the group's whole role list; each role keeps its name and the
            // RightsCache serialisation of the full rights object.
            if (model.Rights is {} rights)
                group.Roles = rights.Select(right => new RoleDescription
                {
                    Name = right.RoleName,
                    RightsData = m_rightsCache.Serialize(right)
                }).ToArray();

            if (model.Name is {} name)
            {
                // Names with the reserved ___FAVORITES___ prefix are rejected; the comparison is
                // ordinal and case-sensitive.
                if (name.StartsWith("___FAVORITES___", StringComparison.Ordinal))
                {
                    state.AddModelError("Name", "WARNINGS.XAPI.INVALID");
                }
                else
                {
                    // A name clashes if any other group has it as its stored name or its display
                    // name; the ID test lets a group keep its own name. A valid name is then set
                    // as the display name.
                    if (m_phoneSystem.GetAll<Group>().Any(existingGroup => (existingGroup.Name == name || existingGroup.GetDisplayName(m_phoneSystem) == name) && !(existingGroup.ID == group.ID)))
                    {
                        state.AddModelError("Name", "WARNINGS.XAPI.DUPLICATE");
                    }
                    else
                    {
                        group.SetDisplayName(m_phoneSystem, name);
                    }
                }
            }

            if (model.Language is {} language)
                group.SetLanguageOverride(language);

            // Members are handled with a Members child state so errors point at list entries.
            if (model.Members is {} members)
                GroupMembersToPhoneSystem(state.Next("Members"), group, members);

            if (model.TranscriptionMode is {} transcriptionMode)
            {
                // Inherit is not accepted as a group's transcription mode.
                if (transcriptionMode == XTranscriptionType.Inherit)
                {
                    state.AddModelError("TranscriptionMode", "WARNINGS.XAPI.INVALID");
                }
                else
                {
                    group.SetTranscriptionMode((GenericUtilsNet.TranscribeLevel)transcriptionMode);
                }
            }
                

            // The returned action deletes the prompts copied for a new group in multi-company
            // mode, and does nothing once the group has a non-zero ID.
            return () =>
            {
                if (group.ID == 0 && m_phoneSystem.IsMultiCompanyMode())
                    DeletePrompts(group);
            };
        }

        /// <summary>
        /// Replaces the group's holidays with the given list. Names must be unique: the first
        /// repeat is flagged at its index and the whole list is skipped, so no holiday change is
        /// queued. Existing holidays whose ID is not in the list are queued for deletion, entries
        /// whose ID matches an existing holiday update it, and all others create new holidays.
        /// </summary>
        private void HolidaysToPhoneSystem(ModelStack state, Group group, XHoliday[] newHolidays)
        {
            var newNames = new HashSet<string>();
            for (int index = 0; index < newHolidays.Length; index++)
            {
                if (!newNames.Add(newHolidays[index].Name))
                {
                    state.Next(index).AddModelError("Name", "WARNINGS.XAPI.DUPLICATE");
                    return;
                }
            }
            
            // Entries without an ID put null into this set, which matches no existing holiday.
            var savedIds = newHolidays.Select(h => h.Id).ToHashSet();

            var oldHolidays = group.OfficeHolidays.ToDictionary(h => h.ID, h => h);
            group.DeleteOnSave(group.OfficeHolidays.Where(h => !savedIds.Contains(h.ID)));
            
            foreach (var newHoliday in newHolidays)
            {
                // Remove takes each old holiday out of the dictionary, so if two entries carry the
                // same ID only the first reuses it and the second gets a new holiday. Example:
                // existing 5 and 7, list with IDs 5 and none: 7 is deleted, 5 is updated, and one
                // holiday is created.
                var holiday = newHoliday.Id.HasValue && oldHolidays.Remove(newHoliday.Id.Value, out var oldHoliday) ? oldHoliday : group.CreateOfficeHoliday();
                
                m_holidayConv.ToPhoneSystem(holiday, newHoliday);

                if (newHoliday.HolidayPrompt is {} holidayPrompt)
                    holiday.HolidayPrompt = m_tenant.RelPromptPath(m_phoneSystem, holidayPrompt);

                group.AttachOnSave(holiday);
            }
        }

        /// <summary>
        /// Changes an existing member's rights only when the serialised tag differs from the stored
        /// one, so resending unchanged rights queues nothing; a member sent without Rights is left
        /// as it is. The tenant must allow the new role for that member's DN, or an error is
        /// recorded on Rights.RoleName and nothing changes.
        /// </summary>
        private void UpdateMember(ModelStack state, Group group, XUserGroup member, GroupMember oldMember)
        {
            if (member.Rights is not {} rights)
                return;

            var tag = m_rightsCache.Serialize(rights);
            if (tag != oldMember.RoleTag)
            {
                if (!m_tenant.IsSetRoleAllowed(oldMember.DN, rights.RoleName))
                {
                    state.Next("Rights").Next("RoleName").AddModelError("WARNINGS.XAPI.INVALID");
                    return;
                }

                oldMember.RoleTag = tag;
                group.AttachOnSave(oldMember);   
            }
        }

        /// <summary>
        /// Sets the role tag of a member being added and queues it. Extensions get the given rights
        /// if the tenant allows the role, or, without rights, the role reported by
        /// IUserGroupRolesService; any other DN type gets the default system tag. A refused role
        /// disposes the member object and queues nothing.
        /// </summary>
        private void AddMember(ModelStack state, Group group, XUserGroup member, DN dn, GroupMember groupMember)
        {
            if (dn is Extension extension)
            {
                if (member.Rights is { } rights)
                {
                    if (!m_tenant.IsSetRoleAllowed(dn, rights.RoleName))
                    {
                        state.Next("Rights").Next("RoleName").AddModelError("WARNINGS.XAPI.INVALID");
                        groupMember.Dispose();
                        return;
                    }

                    groupMember.RoleTag = m_rightsCache.Serialize(rights);
                }
                else
                {
                    var hideInPhonebook = extension.GetHideInPhonebook();
                    var roleName = m_userGroupRolesService.GetExtensionRole(extension).Item2;
                    // ShowMyPresence is forced to false for an extension hidden from the phonebook
                    // and left null otherwise.
                    groupMember.RoleTag = m_rightsCache.Serialize(new XRights { RoleName = roleName, ShowMyPresence = hideInPhonebook ? false : null });
                }
            }
            else
            {
                groupMember.RoleTag = m_rightsCache.DefaultSystemTag; 
            }

            // When the DN has no primary group and this membership qualifies, it goes first in the
            // DN's membership list and this group becomes the primary, so the DN itself is queued;
            // otherwise only the membership is queued.
            if (dn.GetPrimaryGroup() == null && groupMember.IsPrimaryCandidate())
            {
                dn.GroupMembership = [groupMember, .. dn.GroupMembership];
                dn.ResetPrimaryGroup(group);
                group.AttachOnSave(dn);
            }
            else
            {
                group.AttachOnSave(groupMember);
            }
        }

        /// <summary>
        /// Syncs membership to the given list, keyed by DN number. Callers below system admin level
        /// get one error and nothing is changed.
        /// </summary>
        private void GroupMembersToPhoneSystem(ModelStack state, Group group, XUserGroup[] newGroupMembers)
        {
            if (m_tenant.TenantLevel < GroupHelper.SysAdminsIndex)
            {
                state.AddModelError("WARNINGS.XAPI.INVALID");
                return;
            }
            
            // Each existing membership found in the new list is removed from this dictionary, so
            // whatever remains afterwards is removed from the group.
            var oldGroupMemberships = group.GroupMembers.ToDictionary(item => item.DN.Number);
            var savedMembers = new HashSet<string>();
            int index = 0;
            foreach (var member in newGroupMembers)
            {
                var memberState = state.Next(index);
                // An entry without a number is flagged and never reaches savedMembers, so it
                // cannot cause duplicate errors later.
                if (member.Number == null || String.IsNullOrEmpty(member.Number))
                {
                    memberState.AddModelError("Number", "WARNINGS.XAPI.REQUIRED");
                }
                else
                {
                    // An entry updates in place only if its number is an existing member and it
                    // carries an Id. Example: existing 100 and 101, list [100 with Id, 102]: 100
                    // is updated, 102 is added if that number exists, and 101 is left for
                    // deletion. A repeated number fails Remove the second time and is caught as a
                    // duplicate.
                    if (oldGroupMemberships.Remove(member.Number, out var oldMember) && member.Id.HasValue)
                    {
                        UpdateMember(memberState, group, member, oldMember);
                    }
                    else if (savedMembers.Contains(member.Number))
                    {
                        memberState.AddModelError("Number", "WARNINGS.XAPI.DUPLICATE");
                    }
                    else if (m_phoneSystem.GetDNByNumber(member.Number) is {} dn)
                    {
                        // oldMember is non-null here only when the number was an existing member
                        // but the entry had no Id, so that membership object is reused and gets a
                        // new role tag.
                        AddMember(memberState, group, member, dn, oldMember ?? group.CreateGroupMember(dn));
                    }
                    else
                    {
                        memberState.AddModelError("Number", "WARNINGS.XAPI.NOT_FOUND");
                    }
                    
                    // The number is recorded even when its entry failed, so later repeats are
                    // still reported as duplicates.
                    savedMembers.Add(member.Number);
                }
                index++;
            }

            // RoleMatrix is indexed by tenant level; its row and the caller's own identity feed
            // CanDelete for every member about to be removed.
            var higherTenantRoles = GroupHelper.RoleMatrix[m_tenant.TenantLevel];
            var self = m_tenant.GetSelf();
            foreach (var oldMember in oldGroupMemberships.Values)
            {
                // check that the user is assigned right rights, prevent downgrade from higher role if the user will be removed from the group 
                if (!oldMember.CanDelete(m_userGroupRolesService, higherTenantRoles, self, m_rightsCache))
                {
                    // The first refused removal records one error and ends this loop, so later
                    // members get no CanDelete check and no DN update.
                    state.AddModelError("WARNINGS.XAPI.USER_ROLE_DOWNGRADE");
                    break;
                }
                
                // When TryGetUpdatedDNWithPrimary yields an updated DN for a removed member, that
                // DN is queued with the group save.
                if (oldMember.TryGetUpdatedDNWithPrimary(m_rightsCache, out var updatedDN))
                {
                    group.AttachOnSave(updatedDN);   
                }
            }
            
            group.DeleteOnSave(oldGroupMemberships.Values);
        }
    }
}
