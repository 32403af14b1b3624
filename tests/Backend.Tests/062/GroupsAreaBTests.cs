/*
 * Drives the group-related xapi endpoints on XapiHost with JSON bodies and checks both the HTTP
 * status and the stored objects through XapiHost.Ps. Extensions are made and removed with the
 * UsersAreaBTests helpers, and SystemAreaATests runs raw SQL for rows the API reads from the
 * database. Each test undoes what it made in finally. Tests that switch MULTICOMPANYMODE set it
 * again there. Many of the checks are refusals: from the licence server, for a missing licence or
 * right, or for invalid input.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ConfigurationManagementModel;
using ExtensionUtils;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>Area B: groups, peers, detected and registered phones, scheduled reports and the licence-gated contacts and API apps, through the test host.</summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class GroupsAreaBTests
{
    /// <summary>
    /// Sends the text as UTF-8 with the application/json content type that the endpoints read.
    /// </summary>
    static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// The body is read so it can be shown as the assertion message when a status check fails.
    /// </summary>
    static async Task<string> Body(HttpResponseMessage response) => await response.Content.ReadAsStringAsync();

    [Fact]
    public async Task A_group_is_created_lists_its_member_and_rights_and_is_deleted_only_once_it_has_no_members()
    {
        using var client = XapiHost.Client();
        var created = await client.PostAsync("/xapi/v1/Groups", Json("""{ "Name": "AreaB Department" }"""));
        var body = await Body(created);
        Assert.True(created.IsSuccessStatusCode, body);
        var groupId = JsonDocument.Parse(body).RootElement.GetProperty("Id").GetInt32();
        string number = null;
        try
        {
            // The $$ raw string uses {{groupId}} for interpolation, so the single braces of the
            // JSON stay literal. The user joins the new group with the role "users".
            var user = await client.PostAsync("/xapi/v1/Users", Json($$"""{ "FirstName": "Member", "Groups": [ { "GroupId": {{groupId}}, "Rights": { "RoleName": "users" } } ] }"""));
            var userBody = await Body(user);
            Assert.True(user.IsSuccessStatusCode, userBody);
            number = JsonDocument.Parse(userBody).RootElement.GetProperty("Number").GetString();

            var members = JsonDocument.Parse(await client.GetStringAsync($"/xapi/v1/Groups({groupId})/Members")).RootElement.GetProperty("value");
            Assert.Contains(members.EnumerateArray(), m => m.GetProperty("Number").GetString() == number);
            var rights = await client.GetAsync($"/xapi/v1/Groups({groupId})/Rights");
            var rightsBody = await Body(rights);
            Assert.True(rights.StatusCode == HttpStatusCode.OK, rightsBody);
            Assert.Contains(JsonDocument.Parse(rightsBody).RootElement.GetProperty("value").EnumerateArray(), r => r.GetProperty("RoleName").GetString() == "users");

            // The refusal names GROUP_WITH_MEMBERS_CANNOT_BE_DELETED. The delete succeeds only
            // after the member is removed.
            var refused = await client.DeleteAsync($"/xapi/v1/Groups({groupId})");
            var refusedBody = await Body(refused);
            Assert.True(refused.StatusCode == HttpStatusCode.BadRequest, refusedBody);
            Assert.Contains("GROUP_WITH_MEMBERS_CANNOT_BE_DELETED", refusedBody);

            UsersAreaBTests.Remove(number);
            var deleted = await client.DeleteAsync($"/xapi/v1/Groups({groupId})");
            Assert.True(deleted.IsSuccessStatusCode, await Body(deleted));
            Assert.Null(XapiHost.Ps.GetByID<Group>(groupId));
        }
        finally
        {
            // These run again only for what a failed run may have left. GetByID returns null once
            // the group is gone, and the `?.` then skips the delete.
            if (number != null) UsersAreaBTests.Remove(number);
            XapiHost.Ps.GetByID<Group>(groupId)?.Delete();
        }
    }

    [Fact]
    public async Task A_group_created_with_a_member_stores_the_membership_naming_the_new_group()
    {
        var member = UsersAreaBTests.NewExtension("62941");
        int groupId = 0;
        try
        {
            using var client = XapiHost.Client();
            // The member is given by number in the create body. The assertions expect a single
            // membership that is primary and names the new group's ID.
            var created = await client.PostAsync("/xapi/v1/Groups", Json("""{ "Name": "AreaB Members", "Members": [ { "Number": "62941" } ] }"""));
            var body = await Body(created);
            Assert.True(created.IsSuccessStatusCode, body);
            groupId = JsonDocument.Parse(body).RootElement.GetProperty("Id").GetInt32();
            var membership = Assert.Single(XapiHost.Ps.GetByID<Extension>(member.ID).GroupMembership);
            Assert.Equal(groupId, membership.Group?.ID);
            Assert.True(membership.IsPrimary);
        }
        finally
        {
            UsersAreaBTests.Remove("62941");
            XapiHost.Ps.GetByID<Group>(groupId)?.Delete();
        }
    }

    [Fact]
    public async Task A_groups_licence_key_replacement_is_refused_by_the_licence_server()
    {
        var group = GroupHelper.CreateGroup(XapiHost.Ps, "AreaB Licensed");
        group.SetProperty("SUBSCRIPTION", "AREA-BOLD-KEY0-0001");
        group.Save();
        try
        {
            using var client = XapiHost.Client();
            // The count of recorded requests is taken first. A larger count afterwards shows that
            // the licence server was asked before the 500 with license_error.OtherError came back.
            var before = XapiHost.Erp.Requests.Count;
            var refused = await client.PostAsync("/xapi/v1/Groups/Pbx.ReplaceGroupLicenseKey", Json($$"""{ "GroupId": {{group.ID}}, "licenseKey": "AREA-BNEW-KEY0-0002" }"""));
            var body = await Body(refused);
            Assert.True(refused.StatusCode == HttpStatusCode.InternalServerError, body);
            Assert.Contains("license_error.OtherError", body);
            Assert.True(XapiHost.Erp.Requests.Count > before);
            // The group keeps its key.
            Assert.Equal("AREA-BOLD-KEY0-0001", XapiHost.Ps.GetByID<Group>(group.ID).GetPropertyValue("SUBSCRIPTION"));

            // A group that is not there.
            var unknown = await client.PostAsync("/xapi/v1/Groups/Pbx.ReplaceGroupLicenseKey", Json("""{ "GroupId": 987654321, "licenseKey": "AREA-BNEW-KEY0-0002" }"""));
            var unknownBody = await Body(unknown);
            Assert.True(unknown.StatusCode == HttpStatusCode.BadRequest, unknownBody);
            Assert.Contains("groupId", unknownBody);
        }
        finally
        {
            XapiHost.Ps.GetByID<Group>(group.ID)?.Delete();
        }
    }

    [Fact]
    public async Task A_group_owner_reads_their_group_and_its_members_may_not_rename_it_and_a_key_replacement_is_refused_by_the_licence_server()
    {
        var group = GroupHelper.CreateGroup(XapiHost.Ps, "AreaB Company");
        group.SetProperty("SUBSCRIPTION", "AREA-BCMP-KEY0-0001");
        group.SetProperty("STARTUP_RESELLER_ID", "62");
        group.Save();
        var owner = UsersAreaBTests.NewExtension("62938", firstName: "Owner");
        // The owner joins with the group_owners role. Client("62938") below makes its requests as
        // that extension.
        owner.GroupMembership = [group.CreateGroupMember(owner, "<role name=\"group_owners\"/>")];
        owner.Save();
        // The own group is a company's: multi-company mode.
        XapiHost.Ps.SetParameter("MULTICOMPANYMODE", "1");
        try
        {
            using var client = XapiHost.Client("62938");
            var read = await client.GetAsync("/xapi/v1/MyGroup");
            var body = await Body(read);
            Assert.True(read.StatusCode == HttpStatusCode.OK, body);
            Assert.Equal("AreaB Company", JsonDocument.Parse(body).RootElement.GetProperty("Name").GetString());
            var members = JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/MyGroup/Members")).RootElement.GetProperty("value");
            Assert.Contains(members.EnumerateArray(), m => m.GetProperty("Number").GetString() == "62938");

            // The owner may read MyGroup but not rename it. The PATCH is forbidden and the stored
            // name is unchanged.
            var renamed = await client.PatchAsync("/xapi/v1/MyGroup", Json("""{ "Name": "Other" }"""));
            Assert.Equal(HttpStatusCode.Forbidden, renamed.StatusCode);
            Assert.Equal("AreaB Company", XapiHost.Ps.GetByID<Group>(group.ID).Name);

            var refused = await client.PostAsync("/xapi/v1/MyGroup/Pbx.ReplaceMyGroupLicenseKey", Json("""{ "licenseKey": "AREA-BCMP-KEY0-0002" }"""));
            var refusedBody = await Body(refused);
            Assert.True(refused.StatusCode == HttpStatusCode.InternalServerError, refusedBody);
            Assert.Contains("license_error.OtherError", refusedBody);

            // Unlinking the company's partner is refused by the licence server too; the link stays.
            var unlink = await client.PostAsync("/xapi/v1/Groups/Pbx.UnlinkGroupPartner", Json($$"""{ "GroupId": {{group.ID}} }"""));
            var unlinkBody = await Body(unlink);
            Assert.True(unlink.StatusCode == HttpStatusCode.InternalServerError, unlinkBody);
            Assert.Contains("license_error.ResellerOtherError", unlinkBody);
            Assert.Equal("62", XapiHost.Ps.GetByID<Group>(group.ID).GetPropertyValue("STARTUP_RESELLER_ID"));
        }
        finally
        {
            XapiHost.Ps.SetParameter("MULTICOMPANYMODE", "0");
            UsersAreaBTests.Remove("62938");
            XapiHost.Ps.GetByID<Group>(group.ID)?.Delete();
        }
    }

    [Fact]
    public async Task The_built_in_group_is_not_deleted()
    {
        // The default group every installed system has.
        var builtIn = XapiHost.Ps.GetAll<Group>().FirstOrDefault(g => g.GetIsBuiltIn());
        var made = builtIn is null;
        if (made)
        {
            builtIn = GroupHelper.CreateGroup(XapiHost.Ps, GroupExtension.DefaultGroupName);
            builtIn.Save();
        }
        try
        {
            using var client = XapiHost.Client();
            var refused = await client.DeleteAsync($"/xapi/v1/Groups({builtIn.ID})");
            var body = await Body(refused);
            Assert.True(refused.StatusCode == HttpStatusCode.BadRequest, body);
            Assert.Contains("GROUP_CANNOT_BE_DELETED", body);
            Assert.NotNull(XapiHost.Ps.GetByID<Group>(builtIn.ID));
        }
        finally
        {
            if (made) XapiHost.Ps.GetByID<Group>(builtIn.ID)?.Delete();
        }
    }

    [Fact]
    public async Task A_company_deleted_in_multi_company_mode_loses_its_members_chats_and_its_members_go_to_the_root_group()
    {
        // The mode is saved so finally can restore it, using "0" when the parameter was absent.
        var mode = XapiHost.Ps.GetParameterValue("MULTICOMPANYMODE");
        var root = XapiHost.Ps.RootGroup();
        var madeRoot = root is null;
        if (madeRoot) { root = GroupHelper.CreateGroup(XapiHost.Ps, GroupExtension.DefaultGroupName); root.Save(); }
        var company = GroupHelper.CreateGroup(XapiHost.Ps, "AreaB Company");
        company.Save();
        var member = UsersAreaBTests.NewExtension("62939");
        member.GroupMembership = [company.CreateGroupMember(member, "<role name=\"users\"/>")];
        member.Save();
        // The database lists the company and its member as the phone system keeps them (dn, grp, dngrp).
        var ids = Enumerable.Range(0, 2).Select(_ => Random.Shared.Next(620_000_000, 629_999_999)).ToArray();
        await SystemAreaATests.Sql("INSERT INTO dn (iddn, value) VALUES ($1, $2), ($3, '62939')", ids[0], company.Number, ids[1]);
        await SystemAreaATests.Sql("INSERT INTO grp (idgrp, fkiddn, name) VALUES ($1, $1, 'AreaB Company')", ids[0]);
        await SystemAreaATests.Sql("INSERT INTO dngrp (fkiddn, fkidgrp) VALUES ($1, $2)", ids[1], ids[0]);
        var chats = new List<int>();
        // 62939 is the company's member and 62940 is not. Each chat gets one conversation, one
        // participant and one message, and the conversation IDs are kept in the same order.
        foreach (var number in new[] { "62939", "62940" })
        {
            // The INSERT returns the new id, and Count hands it back to be cast to int.
            var cnv = (int)await SystemAreaATests.Count("INSERT INTO chat_conversation (party) VALUES ('areab') RETURNING id");
            await SystemAreaATests.Sql("INSERT INTO chat_conversation_member (fkid_conversation, participant_no, participant_pbx) VALUES ($1, $2, '')", cnv, number);
            await SystemAreaATests.Sql("INSERT INTO chat_message (fkid_chat_conversation, message) VALUES ($1, 'hello')", cnv);
            chats.Add(cnv);
        }
        try
        {
            using var client = XapiHost.Client();
            // Outside multi-company mode a company is not deleted.
            XapiHost.Ps.SetParameter("MULTICOMPANYMODE", "0");
            var refused = await client.PostAsync("/xapi/v1/Groups/Pbx.DeleteCompanyById", Json($$"""{ "id": {{company.ID}} }"""));
            Assert.Contains("MCM_MODE_REQUIRED", await Body(refused));
            using var mcm = new MultiCompanyMode();
            var deleted = await client.PostAsync("/xapi/v1/Groups/Pbx.DeleteCompanyById", Json($$"""{ "id": {{company.ID}} }"""));
            Assert.True(deleted.IsSuccessStatusCode, await Body(deleted));
            Assert.Null(XapiHost.Ps.GetByID<Group>(company.ID));
            // The member's only membership is now the root group's.
            Assert.Equal(root.ID, Assert.Single(XapiHost.Ps.GetByID<Extension>(member.ID).GroupMembership).Group.ID);
            // The member's chat is gone with its message; another user's chat stays.
            Assert.Equal(0, await SystemAreaATests.Count("SELECT count(*) FROM chat_conversation WHERE id = $1", chats[0]));
            Assert.Equal(0, await SystemAreaATests.Count("SELECT count(*) FROM chat_message WHERE fkid_chat_conversation = $1", chats[0]));
            Assert.Equal(1, await SystemAreaATests.Count("SELECT count(*) FROM chat_message WHERE fkid_chat_conversation = $1", chats[1]));
        }
        finally
        {
            // Rows are deleted before the rows their fk columns point at: messages and members
            // before conversations, and dngrp before grp before dn.
            await SystemAreaATests.Sql("DELETE FROM chat_message WHERE fkid_chat_conversation = ANY($1)", chats.ToArray());
            await SystemAreaATests.Sql("DELETE FROM chat_conversation_member WHERE fkid_conversation = ANY($1)", chats.ToArray());
            await SystemAreaATests.Sql("DELETE FROM chat_conversation WHERE id = ANY($1)", chats.ToArray());
            await SystemAreaATests.Sql("DELETE FROM dngrp WHERE fkidgrp = $1", ids[0]);
            await SystemAreaATests.Sql("DELETE FROM grp WHERE idgrp = $1", ids[0]);
            await SystemAreaATests.Sql("DELETE FROM dn WHERE iddn = ANY($1)", ids);
            XapiHost.Ps.SetParameter("MULTICOMPANYMODE", mode ?? "0");
            if (madeRoot) XapiHost.Ps.GetByID<Group>(root.ID)?.Delete();
            UsersAreaBTests.Remove("62939");
            XapiHost.Ps.GetByID<Group>(company.ID)?.Delete();
        }
    }

    [Fact]
    public async Task Peers_are_listed_and_found_by_number_and_a_lookup_by_an_empty_number_list_is_refused()
    {
        UsersAreaBTests.NewExtension("62932", firstName: "Peer");
        try
        {
            using var client = XapiHost.Client();
            // The OData $filter narrows the peers to the one number, so exactly one row is
            // expected.
            var all = JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/Peers?$filter=Number eq '62932'")).RootElement.GetProperty("value");
            Assert.Equal("62932", Assert.Single(all.EnumerateArray()).GetProperty("Number").GetString());

            var one = await client.GetAsync("/xapi/v1/Peers/Pbx.GetPeerByNumber(number='62932')");
            var oneBody = await Body(one);
            Assert.True(one.StatusCode == HttpStatusCode.OK, oneBody);
            Assert.Contains("Peer", JsonDocument.Parse(oneBody).RootElement.GetProperty("Name").GetString());
            // An unknown number gives 404. The list lookup below returns only the number that
            // exists.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/xapi/v1/Peers/Pbx.GetPeerByNumber(number='62933')")).StatusCode);

            var byList = await client.PostAsync("/xapi/v1/Peers/Pbx.RetreivePeersByNumbers", Json("""{ "peersRequest": { "DnNumbers": ["62932", "62933"] } }"""));
            var byListBody = await Body(byList);
            Assert.True(byList.IsSuccessStatusCode, byListBody);
            Assert.Equal(["62932"], JsonDocument.Parse(byListBody).RootElement.GetProperty("value").EnumerateArray().Select(p => p.GetProperty("Number").GetString()));

            // An empty DnNumbers list is refused with 400, and the body names the field.
            var empty = await client.PostAsync("/xapi/v1/Peers/Pbx.RetreivePeersByNumbers", Json("""{ "peersRequest": { "DnNumbers": [] } }"""));
            var emptyBody = await Body(empty);
            Assert.True(empty.StatusCode == HttpStatusCode.BadRequest, emptyBody);
            Assert.Contains("DnNumbers", emptyBody);
        }
        finally
        {
            UsersAreaBTests.Remove("62932");
        }
    }

    [Fact]
    public async Task A_detected_phone_is_listed_assigned_to_a_user_and_deleted_while_an_unknown_user_is_refused()
    {
        // Six bytes of a new GUID give 12 lowercase hex characters, a MAC that differs in every
        // run.
        var mac = Convert.ToHexString(Guid.NewGuid().ToByteArray()[..6]).ToLowerInvariant();
        var device = new DeviceInfo { MAC = mac, NetworkAddress = "192.0.2.20", UserAgent = "AreaB/1.0", Parameters = "", DetectedAt = DateTimeOffset.UtcNow };
        device.Save();
        var ext = UsersAreaBTests.NewExtension("62934");
        try
        {
            using var client = XapiHost.Client();
            var listed = JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/DeviceInfos")).RootElement.GetProperty("value");
            var mine = Assert.Single(listed.EnumerateArray(), d => d.GetProperty("Id").GetInt32() == device.ID);
            Assert.Equal("192.0.2.20", mine.GetProperty("NetworkAddress").GetString());

            // A userId that matches no user is refused with 400. The real extension's ID is then
            // accepted with 204.
            var unknownUser = await client.PostAsync($"/xapi/v1/DeviceInfos({device.ID})/Pbx.Provision", Json("""{ "userId": 987654321 }"""));
            Assert.Equal(HttpStatusCode.BadRequest, unknownUser.StatusCode);
            var provisioned = await client.PostAsync($"/xapi/v1/DeviceInfos({device.ID})/Pbx.Provision", Json($$"""{ "userId": {{ext.ID}} }"""));
            Assert.True(provisioned.StatusCode == HttpStatusCode.NoContent, await Body(provisioned));

            var deleted = await client.DeleteAsync($"/xapi/v1/DeviceInfos({device.ID})");
            Assert.Equal(HttpStatusCode.NoContent, deleted.StatusCode);
            Assert.Null(XapiHost.Ps.GetByID<DeviceInfo>(device.ID));
            // Once the device is deleted, reading it by ID gives 404.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/xapi/v1/DeviceInfos({device.ID})")).StatusCode);
        }
        finally
        {
            XapiHost.Ps.GetByID<DeviceInfo>(device.ID)?.Delete();
            UsersAreaBTests.Remove("62934");
        }
    }

    [Fact]
    public async Task A_registered_phone_is_listed_with_its_user_and_a_firmware_push_is_refused_while_multiple_firmwares_are_off()
    {
        var tag = "b" + Guid.NewGuid().ToString("N")[..10];
        using var phone = RegisteredPhone.Create("62935", tag);
        using var client = XapiHost.Client();
        var listed = await client.GetAsync("/xapi/v1/SipDevices?$expand=DN");
        var body = await Body(listed);
        Assert.True(listed.StatusCode == HttpStatusCode.OK, body);
        // With $expand=DN each device carries its DN object. Devices without one fail the
        // ValueKind check and are skipped, and the phone is picked by its number.
        var mine = Assert.Single(JsonDocument.Parse(body).RootElement.GetProperty("value").EnumerateArray(),
            d => d.TryGetProperty("DN", out var dn) && dn.ValueKind == JsonValueKind.Object && dn.GetProperty("Number").GetString() == "62935");
        var id = mine.GetProperty("Id").GetInt32();

        // The test expects 403 here while multiple firmwares are off.
        var refused = await client.PostAsync($"/xapi/v1/SipDevices({id})/Pbx.PushFirmware", Json("""{ "firmwareId": "1" }"""));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
    }

    [Fact]
    public async Task A_user_schedules_a_report_reads_patches_and_deletes_it_and_an_invalid_recipient_is_refused()
    {
        UsersAreaBTests.NewExtension("62936");
        // In multi-company mode the reports policy asks no Paid, which the unlicensed system never has.
        XapiHost.Ps.SetParameter("MULTICOMPANYMODE", "1");
        // The client acts as extension 62936 with the system_owners role.
        using var client = XapiHost.Client("62936", "system_owners");
        // id is set to null after the delete succeeds, so finally tries the delete only when the
        // test stopped earlier.
        int? id = null;
        try
        {
            var created = await client.PostAsync("/xapi/v1/ScheduledReports", Json("""
                { "Name": "AreaB report", "ReportType": "CallLogs", "ScheduleType": "Daily", "FilterDescription": "all calls",
                  "ReportLink": "/#/call_reports", "ReportParams": "{}", "EmailAddresses": "areab.report@example.com" }
                """));
            var body = await Body(created);
            Assert.True(created.StatusCode == HttpStatusCode.Created, body);
            id = JsonDocument.Parse(body).RootElement.GetProperty("Id").GetInt32();

            var mine = JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/ScheduledReports")).RootElement.GetProperty("value");
            var report = Assert.Single(mine.EnumerateArray());
            // The report lists its creator's number as DN.
            Assert.Equal(("AreaB report", "62936"), (report.GetProperty("Name").GetString(), report.GetProperty("DN").GetString()));

            var patched = await client.PatchAsync($"/xapi/v1/ScheduledReports({id})", Json("""{ "ScheduleType": "Weekly" }"""));
            Assert.True(patched.StatusCode == HttpStatusCode.NoContent, await Body(patched));
            var read = JsonDocument.Parse(await client.GetStringAsync($"/xapi/v1/ScheduledReports({id})")).RootElement;
            Assert.Equal("Weekly", read.GetProperty("ScheduleType").GetString());

            // An address that does not parse is refused with 400, and the body names
            // EmailAddresses.
            var invalid = await client.PatchAsync($"/xapi/v1/ScheduledReports({id})", Json("""{ "EmailAddresses": "not-an-address" }"""));
            var invalidBody = await Body(invalid);
            Assert.True(invalid.StatusCode == HttpStatusCode.BadRequest, invalidBody);
            Assert.Contains("EmailAddresses", invalidBody);

            // Another user does not see it.
            using var other = XapiHost.Client();
            Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync($"/xapi/v1/ScheduledReports({id})")).StatusCode);

            var deleted = await client.DeleteAsync($"/xapi/v1/ScheduledReports({id})");
            Assert.Equal(HttpStatusCode.NoContent, deleted.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/xapi/v1/ScheduledReports({id})")).StatusCode);
            id = null;
        }
        finally
        {
            if (id is not null) await client.DeleteAsync($"/xapi/v1/ScheduledReports({id})");
            XapiHost.Ps.SetParameter("MULTICOMPANYMODE", "0");
            UsersAreaBTests.Remove("62936");
        }
    }

    [Fact]
    public async Task The_contacts_search_settings_are_refused_without_a_paid_licence()
    {
        using var client = XapiHost.Client();
        // Even an empty settings object gives 403.
        var response = await client.PostAsync("/xapi/v1/Contacts/Pbx.SetDirSearchSettings", Json("""{ "dirSearchSettings": { } }"""));
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }

    [Fact]
    public async Task An_API_app_is_refused_without_an_enterprise_licence()
    {
        // The number is removed first so no leftover DN is there. Afterwards no DN is found for
        // it, so the refused request created nothing.
        UsersAreaBTests.Remove("62937");
        using var client = XapiHost.Client();
        var response = await client.PostAsync("/xapi/v1/ServicePrincipals", Json("""{ "Number": "62937", "Name": "AreaB app" }"""));
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Null(XapiHost.Ps.GetDNByNumber("62937"));
    }
}
