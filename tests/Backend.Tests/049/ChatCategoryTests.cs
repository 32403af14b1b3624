/*
 * Checks that a group manager's bulk category change is applied as a whole. Two inserts succeed
 * together. A request whose second insert lacks an order index fails with OperationFailed, and the
 * first of its inserts is not kept either.
 */
using MyPhone.Notifications;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>Chat template categories changed in bulk by a manager of their group: all or none.</summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class ChatCategoryTests
{
    [Fact]
    public async Task CategoriesAreChangedInBulkAllOrNone()
    {
        var group = PhoneSystem.Root.GetTenant().CreateGroup("Chat categories 49", []);
        group.Save();
        // A prefix holding a Guid's 32 hex digits has no LIKE wildcards, keeps these categories
        // apart from any others, and lets the cleanup delete them by prefix.
        var name = "Bulk " + Guid.NewGuid().ToString("N");
        try
        {
            // a joins the group with the managers role, and the test's categories are owned by the
            // group's number.
            await using var a = await ChatClient.New(e => e.GroupMembership = [group.CreateGroupMember(e, "<role name=\"managers\"/>")]);
            await ChatSwitch.On(a);
            RequestUpdateCategory Insert(string n, int? order) => new() { Action = ActionType.Inserted, Category = new ChatTemplateCategory { Name = n, OwnerDn = group.Number, OrderIndex = order } };
            // Only this run's names, sorted, so the comparisons depend neither on other categories
            // nor on the order they come back in.
            async Task<string[]> Names() => (await a.Request<ResponseGetChatTemplateCategories>(new RequestGetChatTemplateCategories())).Categories
                .Where(c => c.Name.StartsWith(name)).Select(c => c.Name).Order().ToArray();

            Assert.True((await a.Request<ResponseAcknowledge>(new RequestBulkUpdateCategory { Categories = { Insert(name + " 1", 1), Insert(name + " 2", 2) } })).Success);
            Assert.Equal([name + " 1", name + " 2"], await Names());

            // the second change lacks its order: the first is not kept either
            var failed = await a.Request<ResponseAcknowledge>(new RequestBulkUpdateCategory { Categories = { Insert(name + " 3", 3), Insert(name + " 4", null) } });
            Assert.Equal(ErrorCodes.OperationFailed, failed.ErrorType);
            Assert.Equal([name + " 1", name + " 2"], await Names());
        }
        finally
        {
            group.Delete();
            await Fixtures.Sql("delete from chattemplate_category where name like $1", name + "%");
        }
    }
}
