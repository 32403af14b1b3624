using _BRIVOLIA.Recordings;
using Npgsql;
using SOLLAVEX.Configuration;
using Xunit;
using static Backend.Tests.Part003.RecordingsEnv;

namespace Backend.Tests.Part003;

/// <summary>
/// Lookup(visibleToDn): who may see recordings (a group role with canSeeGroupRecordings, groups
/// named FGRP… not counting, or the SEERECORDING property) and which ones (own, or those of the
/// group's members as the dn / dngrp tables list them).
/// </summary>
public sealed class VisibilityTests : IDisposable
{
    private const string Manager = "<role name=\"managers\" canSeeGroupRecordings=\"true\"/>";
    private const string User = "<role name=\"users\" canSeeGroupRecordings=\"false\"/>";

    private readonly RecordingsEnv _env = new();
    private readonly List<OMObject> _objects = [];

    public void Dispose()
    {
        using (var cmd = _env.Db.CreateCommand("delete from dngrp where fkidgrp = any(:ids); delete from dn where iddn = any(:ids)"))
        {
            cmd.Parameters.AddWithValue("ids", _objects.Select(o => o.ID).ToArray());
            cmd.ExecuteNonQuery();
        }
        foreach (var o in Enumerable.Reverse(_objects))
            o.Delete();
        _env.Dispose();
    }

    private Group NewGroup(string number = null)
    {
        var group = _env.Ps.GetTenant().CreateGroup("Rec " + Guid.NewGuid().ToString("N"),
            [new RoleDescription { Name = "managers", RightsData = Manager }, new RoleDescription { Name = "users", RightsData = User }]);
        if (number != null) group.Number = number;
        group.Save();
        _objects.Add(group);
        return group;
    }

    /// <summary>An extension holding <paramref name="role"/> in <paramref name="group"/>, listed in dn and dngrp.</summary>
    private Extension NewExtension(Group group, string role)
    {
        var tenant = _env.Ps.GetTenant();
        var extension = tenant.CreateExtension(tenant.GetNextAvailableDN("7000"));
        if (group != null)
            extension.GroupMembership = [group.CreateGroupMember(extension, $"<role name=\"{role}\"/>")];
        extension.Save();
        _objects.Add(extension);
        Row(extension.ID, extension.Number, group?.ID);
        return extension;
    }

    private void Row(int id, string number, int? group)
    {
        using var cmd = _env.Db.CreateCommand("delete from dngrp where fkiddn=:id; delete from dn where iddn=:id; insert into dn (iddn, value) values (:id, :number);"
            + (group == null ? "" : "insert into dngrp (fkiddn, fkidgrp) values (:id, :group);"));
        cmd.Parameters.AddWithValue("id", id);
        cmd.Parameters.AddWithValue("number", number);
        cmd.Parameters.AddWithValue("group", group ?? 0);
        cmd.ExecuteNonQuery();
    }

    [Fact]
    public async Task Group_rights_or_SEERECORDING_decide_which_recordings_a_dn_sees()
    {
        var group = NewGroup();
        var manager = NewExtension(group, "managers");
        var member = NewExtension(group, "users");
        var fgrpManager = NewExtension(NewGroup("FGRP" + Random.Shared.Next(100000, 999999)), "managers");
        var outsider = NewExtension(null, null);
        outsider.SetProperty("SEERECORDING", "1");
        outsider.Save();

        var ofMember = await _env.AddRecording($"{Guid.NewGuid():N}.wav", 10, 2, null, Party(true, member.Number), Party(false, "10000", type: 1));
        var ofManager = await _env.AddRecording($"{Guid.NewGuid():N}.wav", 20, 0, null, Party(true, outsider.Number), Party(false, manager.Number));
        var ofOthers = await _env.AddRecording($"{Guid.NewGuid():N}.wav", 30, 0, null, Party(true, fgrpManager.Number), Party(false, "10000", type: 1));

        var recordings = _env.CreateRecordings();
        async Task<int[]> Seen(string dn, bool? personalOnly = null, bool? checkRights = null) =>
            (await _env.LookupDay(recordings, visibleToDn: dn, personalOnly: personalOnly, checkRights: checkRights)).Select(r => r.Id).ToArray();

        // the group right shows the recordings of every member of the group
        Assert.Equal([ofManager, ofMember], await Seen(manager.Number));
        Assert.Equal([ofManager], await Seen(manager.Number, personalOnly: true));
        // a plain member, a manager of an FGRP group and an unknown number see nothing
        Assert.Empty(await Seen(member.Number));
        Assert.Empty(await Seen(fgrpManager.Number));
        Assert.Empty(await Seen("no-such-dn"));
        // SEERECORDING shows the dn's own recordings; without the rights check everyone sees their own
        Assert.Equal([ofManager], await Seen(outsider.Number));
        Assert.Equal([ofMember], await Seen(member.Number, checkRights: false));
        Assert.Equal([ofOthers], await Seen(fgrpManager.Number, checkRights: false));
    }
}
