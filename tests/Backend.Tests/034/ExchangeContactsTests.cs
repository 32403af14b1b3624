/*
 * Plays a mail server's SOAP replies through EwsServer to check two things. The first is how the
 * contact readers walk folders and pages and normalize phone numbers. The second is how the
 * PhonebookRepository sync methods replace, update or keep phonebook entries by their bracketed
 * source tag. Each test builds its server from a handler that maps an operation element to a reply
 * or to null. Entries and objects created in the shared phone system are removed in Dispose, so
 * tests leave nothing behind.
 */
using System.Xml.Linq;
using Backend.Tests.Part037;
using Integration.Exchange.Contacts;
using Microsoft.Exchange.WebServices.Data;
using SOLLAVEX.Configuration;
using Xunit;
using static Backend.Tests.Part037.EwsServer;

namespace Backend.Tests.Part034;

/// <summary>The contact readers against a played mail server, and the phonebook sync rules.</summary>
public sealed class ExchangeContactsTests : IDisposable
{
    private readonly IPhoneSystem _ps = PhoneSystem.Root;
    private readonly List<OMObject> _objects = [];

    public void Dispose()
    {
        using var tenant = _ps.GetTenant();
        // Entries whose tag holds one of the three source markers are removed by tag, so an entry
        // with any other tag must be added to _objects.
        foreach (var e in tenant.GetPhoneBookEntries().Where(e => e.Tag?.Contains("[Company/Contacts]") == true || e.Tag?.Contains("[Other]") == true || e.Tag?.Contains("[GAL]") == true))
            e.Delete();
        // This holds what the tag filter misses, such as the [Company/Contacts/Old] entry and the
        // created extension.
        foreach (var o in _objects)
            o.Delete();
    }

    private static ExchangeService Service(EwsServer server) =>
        new(ExchangeVersion.Exchange2013_SP1) { Credentials = new WebCredentials("svc", "secret"), Url = new Uri(server.EwsUrl) };

    private static XElement Folder(string id, string name) =>
        new(T + "ContactsFolder", new XElement(T + "FolderId", new XAttribute("Id", id)), new XElement(T + "DisplayName", name));

    /// <summary>
    /// The reader is expected to ask for the next page at IndexedPagingOffset and to stop once
    /// IncludesLastItemInRange is true; the first reply gives 2 and false, the second 3 and true.
    /// </summary>
    private static XElement Items(int offset, bool last, params XElement[] items) =>
        new(M + "RootFolder", new XAttribute("IndexedPagingOffset", offset), new XAttribute("IncludesLastItemInRange", last ? "true" : "false"),
            new XElement(T + "Items", items));

    [Fact]
    public async Task PublicFolderContactsAreReadPageByPageAndSyncedIntoTheTenantPhonebook()
    {
        using var server = new EwsServer(op =>
        {
            // The parent id is null for operations without ParentFolderIds, and the offset is null
            // without a paged view; such requests fall through to the null arm.
            var parent = op.Element(M + "ParentFolderIds")?.Elements().First();
            var id = (string)parent?.Attribute("Id");
            // The root lists company in lower case, yet the path Company/Contacts resolves through
            // it, so folder names are expected to match without regard to case. The nameless
            // contact has no name, company or phone and is expected to be left out.
            return (op.Name.LocalName, id, (string)op.Element(M + "IndexedPageItemView")?.Attribute("Offset")) switch
            {
                ("FindFolder", "publicfoldersroot", _) => Success("FindFolder", new XElement(M + "RootFolder",
                    new XElement(T + "Folders", Folder("f-other", "Other"), Folder("f-company", "company")))),
                ("FindFolder", "f-company", _) => Success("FindFolder", new XElement(M + "RootFolder",
                    new XElement(T + "Folders", Folder("f-contacts", "Contacts")))),
                ("FindItem", "f-contacts", "0") => Success("FindItem", Items(2, false,
                    Contact("c1", "Ann", "Lee", "Acme", ("MobilePhone", "+44 (20) 1234-5678"), ("BusinessPhone", "+1 555/0100")),
                    Contact("nameless", null, null))),
                ("FindItem", "f-contacts", "2") => Success("FindItem", Items(3, true,
                    Contact("c2", null, null, "Globex", ("HomePhone", "0301 2345")))),
                _ => null
            };
        });

        // The second argument replaces a leading plus: "+44 (20) 1234-5678" becomes
        // "00442012345678" once spaces, parentheses and dashes are dropped, and "+1 555/0100"
        // becomes "0015550100".
        var contacts = await Service(server).GetContactsFromPublicFolder("Company/Contacts", "00");

        // Each tag is the item id followed by the folder path in brackets, which the sync later
        // uses to match entries.
        Assert.Equal(["c1[Company/Contacts]", "c2[Company/Contacts]"], contacts.Select(c => c.Tag));
        var ann = contacts[0];
        Assert.Equal(("Ann", "Lee", "Acme"), (ann.Firstname, ann.Lastname, ann.CompanyName));
        Assert.Equal("00442012345678", ann.Phonenumber);
        Assert.Equal("0015550100", ann.BusinessPhone);
        // A phone number the contact lacks comes back as an empty string, not null.
        Assert.Equal("", ann.HomePhone);
        Assert.Equal("03012345", contacts[1].HomePhone);
        // The second page is asked from the offset the first one gave, with the contact fields.
        var finds = server.Operations("FindItem");
        Assert.Equal(["0", "2"], finds.Select(f => (string)f.Element(M + "IndexedPageItemView").Attribute("Offset")));
        // The request names indexed phone fields such as MobilePhone.
        Assert.Contains(finds[0].Descendants(T + "IndexedFieldURI"), f => (string)f.Attribute("FieldIndex") == "MobilePhone");

        // Sync: the folder's stale entry goes, the matched one is updated, the new one is added,
        // other sources are left alone.
        using var tenant = _ps.GetTenant();
        PhoneBookEntry Entry(string tag, string first)
        {
            var e = tenant.CreatePhoneBookEntry();
            e.FirstName = first;
            e.Tag = tag;
            e.Save();
            return e;
        }
        var matched = Entry("c1[Company/Contacts]", "Old");
        var stale = Entry("gone[Company/Contacts]", "Gone");
        var other = Entry("x[Other]", "Other");
        // The folder path is matched exactly, so this entry's longer path keeps it out of the
        // Company/Contacts sync; it also escapes the Dispose filter, hence _objects.
        var longer = Entry("y[Company/Contacts/Old]", "Longer");
        _objects.Add(longer);

        // Entries tagged with this folder are matched by full tag: c1 is updated in place, gone is
        // deleted and c2 is added.
        PhonebookRepository.SynchronizePublicFolderContacts(server.Url, contacts, "Company/Contacts");

        var book = tenant.GetPhoneBookEntries();
        Assert.Equal("Ann", book.Single(e => e.ID == matched.ID).FirstName);
        // The contact's business phone is stored in AddressNumberOrData3.
        Assert.Equal("0015550100", book.Single(e => e.ID == matched.ID).AddressNumberOrData3);
        Assert.DoesNotContain(book, e => e.ID == stale.ID);
        Assert.Contains(book, e => e.ID == other.ID);
        Assert.Contains(book, e => e.ID == longer.ID);
        Assert.Equal("Globex", book.Single(e => e.Tag == "c2[Company/Contacts]").CompanyName);

        // The GAL sync replaces every GAL entry.
        Entry("old[GAL]", "Old");
        // Unlike the folder sync, this replaces every entry carrying the GAL marker with the given
        // list, so old[GAL] disappears.
        PhonebookRepository.SynchronizeGALContacts(server.Url, [new PhoneEntry { Firstname = "Gal", Tag = "g1[GAL]" }]);
        Assert.Equal(["g1[GAL]"], tenant.GetPhoneBookEntries().Where(e => e.Tag?.Contains("GAL") == true).Select(e => e.Tag));
    }

    [Fact]
    public async Task MailboxContactsAreSyncedIntoTheExtensionPhonebook()
    {
        // Only a FindItem on the distinguished contacts folder is answered, and its reply also
        // holds a Message that the reader is expected to skip.
        using var server = new EwsServer(op => op.Name.LocalName == "FindItem" && (string)op.Descendants(T + "DistinguishedFolderId").Single().Attribute("Id") == "contacts"
            ? Success("FindItem", Items(1, true, Contact("p1", "Bo", "Ek", null, ("MobilePhone", "+46 70 123")), new XElement(T + "Message", new XElement(T + "ItemId", new XAttribute("Id", "m1")))))
            : null);
        using var tenant = _ps.GetTenant();
        var ext = tenant.CreateExtension(tenant.GetNextAvailableDN("34"));
        ext.Save();
        _objects.Add(ext);
        // This entry is tagged with the mailbox address in brackets, so the personal sync treats
        // it as its own and removes it; the untagged entry is kept.
        var stale = ext.CreatePhoneBookEntry();
        stale.Tag = "old[bo@example.test]";
        stale.Save();
        var own = ext.CreatePhoneBookEntry();
        own.FirstName = "Mine";
        own.Save();

        var contacts = await Service(server).GetContactsFromUserEmail("+", "bo@example.test");
        // With + as the prefix, the leading plus stays and only the spaces go: "+46 70 123" gives
        // "+4670123".
        Assert.Equal("+4670123", Assert.Single(contacts).Phonenumber);
        PhonebookRepository.SynchronizePersonalContacts(server.Url, ext.Number, contacts);

        var book = ext.GetPhoneBookEntries();
        Assert.DoesNotContain(book, e => e.ID == stale.ID);
        Assert.Contains(book, e => e.ID == own.ID);
        Assert.Equal("Bo", book.Single(e => e.Tag == "p1[bo@example.test]").FirstName);
    }

    [Fact]
    public async Task AMissingFolderAndASoapFaultAreErrors()
    {
        // Only FindFolder is answered, and the root holds just a Sales folder.
        using var server = new EwsServer(op => op.Name.LocalName == "FindFolder"
            ? Success("FindFolder", new XElement(M + "RootFolder", new XElement(T + "Folders", Folder("f1", "Sales"))))
            : null);
        var service = Service(server);
        // A folder path that is not found under the root throws a plain Exception that names the
        // path.
        var missing = await Assert.ThrowsAsync<Exception>(() => service.GetContactsFromPublicFolder("Company", ""));
        Assert.Contains("Company", missing.Message);
        // The handler gives no reply to FindItem, which is expected to surface as a SOAP fault
        // raised as ServiceResponseException.
        var fault = await Assert.ThrowsAsync<ServiceResponseException>(() => service.GetContactsFromUserEmail("", "a@example.test"));
        Assert.Equal("The request is not supported.", fault.Message);
    }
}
