/*
 * Drives CRM contact search and paging through a logged-in client. With no DEFAULT integration the
 * search is refused. Then a local CRM service with two contacts, a fresh template and a DEFAULT
 * integration pointing at that service are set up and queried. The finally block removes the
 * integration and the template, so later tests again find no CRM configured.
 */
using Backend.Tests.Part066;
using GenericUtilsNet;
using Integration.Crm.Storing;
using MyPhone.Notifications;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>
/// CRM contacts searched and paged by a logged-in user through the default integration (014's
/// processor factory, 066's engine) against the test CRM service on 127.0.0.1.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class CrmTests
{
    [Fact]
    public async Task CrmContactsAreSearchedAndPaged()
    {
        await using var a = await Client.LogIn();
        // no integration: the CRM is not configured
        MyPhoneHost.Get<ICrmIntegrationRepository>().Remove("DEFAULT");
        Assert.Equal(ErrorCodes.InvalidOperation, (await a.Request<ResponseAcknowledge>(new RequestSearchCrmContacts { InputString = "ann", MaxContactCount = 5 })).ErrorType);

        await using var crm = new CrmService();
        await crm.StartAsync();
        crm.AddContact("Ann", "Lee", "+44 20 7946 0001", "ann@example.com");
        crm.AddContact("Anna", "Bell", "+44 20 7946 0002", "anna@example.com");
        // Eight hex digits of a new GUID keep the template name from colliding with one left by an
        // earlier run.
        var template = "Crm" + Guid.NewGuid().ToString("N")[..8];
        Directory.CreateDirectory(Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Templates", "crm"));
        var templates = MyPhoneHost.Get<ICrmTemplateProvider>();
        templates.Save(CrmTemplates.Read(CrmTemplates.Xml(template)));
        MyPhoneHost.Get<ICrmIntegrationRepository>().Save(new CrmIntegrationConfiguration("DEFAULT")
        {
            TemplateName = template,
            TemplateCountry = "GB",
            VariableChoices = { ["ServiceUrl"] = crm.Url, ["Password"] = "secret" },
        });
        try
        {
            var found = await a.Request<ResponseSearchCrmContacts>(new RequestSearchCrmContacts { InputString = "ann", MaxContactCount = 5 });
            // "ann" matches both first names, and they come back in this order.
            Assert.Equal(["Ann", "Anna"], found.Entries.Select(c => c.FirstName));
            // The search also matches last names: "bell" finds only Anna Bell, and MaxContactCount
            // 1 caps the list at one entry.
            var one = await a.Request<ResponseSearchCrmContacts>(new RequestSearchCrmContacts { InputString = "bell", MaxContactCount = 1 });
            Assert.Equal("Anna", Assert.Single(one.Entries).FirstName);

            // With one contact per page, page 1 holds Anna, the second of the two contacts as the
            // search lists them, so page numbers count from zero here.
            var page = await a.Request<ResponseCrmContacts>(new RequestGetCrmContacts { PageNumber = 1, PageSize = 1 });
            Assert.Equal("Anna", Assert.Single(page.Entries).FirstName);
        }
        finally
        {
            MyPhoneHost.Get<ICrmIntegrationRepository>().Remove("DEFAULT");
            templates.Delete(template);
        }
    }
}
