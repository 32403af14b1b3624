/*
 * Looks up, matches and updates phone book contacts through requests from a freshly logged-in
 * user, against entries the tests write into the configuration directly. Each entry gets a
 * letters-only last name from Name and fresh numbers from Fixtures. The tests delete their entries
 * in finally blocks, except the update test, which deletes its own through the request under test.
 * Lookups after a configuration change are repeated with Fixtures.Until until a result appears,
 * instead of trusting the first answer. MULTICOMPANYMODE is restored in a finally block, and
 * PHONEBOOK_MIN_MATCH is set only for the scope of a using declaration.
 */
using MyPhone.Notifications;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>
/// The contact lookups over the company and personal phone books of the configuration stand-in,
/// and the contact updates, asked by a user logged in with the client library.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class ContactTests
{
    /// <summary>A company phone book entry with a name and number of its own.</summary>
    static PhoneBookEntry CompanyEntry(string lastName, string number)
    {
        // A company phone book entry. The fixed first name Ada is what the multi-company test
        // expects to find unchanged afterwards.
        var e = PhoneSystem.Root.GetTenant().CreatePhoneBookEntry();
        e.FirstName = "Ada";
        e.LastName = lastName;
        e.PhoneNumber = number;
        e.Save();
        return e;
    }

    /// <summary>
    /// Keeps only the GUID's hex letters a to f, at most eight of them, so the name has no digits.
    /// For example, a GUID starting 1a2b3c4d5e6f7a8b gives Lkabcdefab.
    /// </summary>
    static string Name() => "Lk" + string.Concat(Guid.NewGuid().ToString("N").Where(char.IsLetter).Take(8));

    [Fact]
    public async Task LookupFindsContactsInBothForms()
    {
        await using var a = await Client.LogIn();
        var name = Name();
        var entry = CompanyEntry(name, Fixtures.Number());
        try
        {
            // The old form, searching only the company book with extensions left out, finds just
            // this entry by its last name.
            var old = await Fixtures.Until(() => a.Request<ResponseLookup>(new RequestLookupContact { Input = name, SearchCompany = true, SearchPersonal = false, ExtIncluded = false }), r => r.Entries.Count > 0);
            Assert.Equal(name, Assert.Single(old.Entries).LastName);

            // the newer form names its sources: here the users, searched by extension number
            var @new = await a.Request<ResponseLookup>(new RequestLookupContactNew { Input = a.Number, Sources = { ContactSource.CS_Extension }, SearchByMask = (int)ContactFields.CF_ExtensionNumber });
            // a's own number is found through the extension source, and the company entry lies
            // outside that source.
            Assert.Contains(@new.Entries, c => c.ExtensionNumber == a.Number);
            Assert.DoesNotContain(@new.Entries, c => c.LastName == name);

            // Without any Sources, the newer form is refused with RequiredFieldIsEmpty.
            var noSources = await a.Request<ResponseAcknowledge>(new RequestLookupContactNew { Input = name, SearchByMask = (int)ContactFields.CF_LastName });
            Assert.Equal(ErrorCodes.RequiredFieldIsEmpty, noSources.ErrorType);
        }
        finally
        {
            entry.Delete();
        }
    }

    [Fact]
    public async Task PersonalBookIsFilteredByThePersonalOrigins()
    {
        await using var a = await Client.LogIn();
        var name = Name();
        // An entry in the personal book of a's own extension.
        var entry = ((Extension)PhoneSystem.Root.GetDNByNumber(a.Number)).CreatePhoneBookEntry();
        entry.FirstName = "Ada";
        entry.LastName = name;
        entry.PhoneNumber = Fixtures.Number();
        entry.Tag = "[CRM]49";
        entry.Save();
        try
        {
            RequestLookupContact Ask(ContactOptionMask company, ContactOptionMask personal) =>
                new() { Input = name, SearchCompany = true, SearchPersonal = true, ExtIncluded = false, IncludeCompanyOptions = (int)company, IncludePersonalOptions = (int)personal };
            // a CRM entry of the personal book: found when the personal origins admit CRM, whatever the company ones say
            var found = await Fixtures.Until(() => a.Request<ResponseLookup>(Ask(ContactOptionMask.CO_BRIVOLIA, ContactOptionMask.CO_CRM)), r => r.Entries.Count > 0);
            Assert.Equal(name, Assert.Single(found.Entries).LastName);
            // With the masks swapped, CRM is allowed only for company entries, so the personal CRM
            // entry is not found.
            Assert.Empty((await a.Request<ResponseLookup>(Ask(ContactOptionMask.CO_CRM, ContactOptionMask.CO_BRIVOLIA))).Entries);
        }
        finally
        {
            entry.Delete();
        }
    }

    [Fact]
    public async Task LookupByNameFindsAContactWithoutAFirstName()
    {
        await using var a = await Client.LogIn();
        var name = Name();
        var entry = PhoneSystem.Root.GetTenant().CreatePhoneBookEntry();
        entry.LastName = name;
        entry.PhoneNumber = Fixtures.Number();
        entry.Save();
        try
        {
            var found = await Fixtures.Until(() => a.Request<ResponseLookup>(new RequestLookupContact { Input = name, SearchCompany = true, SearchPersonal = false, ExtIncluded = false }), r => r.Entries.Count > 0);
            Assert.Equal(name, Assert.Single(found.Entries).LastName);
        }
        finally
        {
            entry.Delete();
        }
    }

    [Fact]
    public async Task ExactAndBatchMatchByNumberAndContactsByIdAndReference()
    {
        await using var a = await Client.LogIn();
        // PHONEBOOK_MIN_MATCH is 6 for the scope of this using declaration.
        using var _ = Fixtures.Parameters(("PHONEBOOK_MIN_MATCH", "6"));
        var number = Fixtures.Number();
        // A second number with no entry behind it, used in the batch.
        var unknown = Fixtures.Number();
        var entry = CompanyEntry(Name(), number);
        try
        {
            var exact = await Fixtures.Until(() => a.Request<ResponseExactMatch>(new RequestExactMatch { Number = number, SearchCompany = true }), r => r.Contact != null);
            Assert.Equal(entry.LastName, exact.Contact.LastName);
            // the same number is not looked up where the company book is not searched
            Assert.Null((await a.Request<ResponseExactMatch>(new RequestExactMatch { Number = number, SearchCompany = false })).Contact);
            // A request with no number at all is refused with RequiredFieldIsEmpty.
            Assert.Equal(ErrorCodes.RequiredFieldIsEmpty, (await a.Request<ResponseAcknowledge>(new RequestExactMatch { SearchCompany = true })).ErrorType);

            var batch = await a.Request<ResponseBatchExactMatch>(new RequestBatchExactMatch
            {
                ToSearch = { new RequestExactMatch { Number = unknown, SearchCompany = true }, new RequestExactMatch { Number = number, SearchCompany = true } },
            });
            // Results come back in request order: the unknown number first, with no contact, then
            // the entry's number.
            Assert.Equal(2, batch.Result.Count);
            Assert.Null(batch.Result[0].Contact);
            Assert.Equal(entry.LastName, batch.Result[1].Contact.LastName);

            // The id from the exact match finds the same entry again when it is typed as a company
            // phone book contact.
            var byId = await a.Request<ResponseExactMatch>(new RequestGetContactById { Id = exact.Contact.Id, ContactType = ContactType.CompanyPhonebook });
            Assert.Equal(entry.LastName, byId.Contact.LastName);
            // -1 matches no contact, so only the entry comes back.
            var byRef = await a.Request<ResponseLookup>(new RequestContactsByRef { IntRefs = { exact.Contact.Id, -1 } });
            Assert.Equal(entry.LastName, Assert.Single(byRef.Entries).LastName);
        }
        finally
        {
            entry.Delete();
        }
    }

    [Fact]
    public async Task MatchByTheLastDigitsTriesEveryNumberOfTheContact()
    {
        await using var a = await Client.LogIn();
        using var _ = Fixtures.Parameters(("PHONEBOOK_MIN_MATCH", "6"));
        var business = Fixtures.Number();
        var entry = PhoneSystem.Root.GetTenant().CreatePhoneBookEntry();
        entry.LastName = Name();
        entry.PhoneNumber = Fixtures.Number();
        // The business number goes into AddressNumberOrData3, while PhoneNumber holds a different
        // fresh number.
        entry.AddressNumberOrData3 = business;
        entry.Save();
        try
        {
            // the caller's number has another prefix and ends in the business number's digits;
            // the mobile number, tried first, ends otherwise
            var match = await Fixtures.Until(() => a.Request<ResponseExactMatch>(new RequestExactMatch { Number = "00" + business[1..], SearchCompany = true }), r => r.Contact != null);
            Assert.Equal(entry.LastName, match.Contact?.LastName);
        }
        finally
        {
            entry.Delete();
        }
    }

    [Fact]
    public async Task PersonalContactIsUpdatedAndDeleted()
    {
        await using var a = await Client.LogIn();
        var ext = (Extension)PhoneSystem.Root.GetDNByNumber(a.Number);
        var entry = ext.CreatePhoneBookEntry();
        entry.FirstName = "Old";
        entry.LastName = "Name";
        entry.PhoneNumber = Fixtures.Number();
        entry.Save();
        // The id assigned on save is what both requests address.
        var id = entry.ID;

        // The update arrives through the client request, and its effect is checked on the
        // configuration object rather than in the answer.
        var updated = await a.Request<ResponseAcknowledge>(new RequestUpdateContact
        {
            Action = ActionType.Updated,
            NewContact = new Contact { Id = id, FirstName = "New", LastName = "Name", Number = entry.PhoneNumber, ContactType = ContactType.PersonalPhonebook },
        });
        Assert.True(updated.Success, updated.Message);
        Assert.Equal("New", PhoneSystem.Root.GetByID<PhoneBookEntry>(id).FirstName);

        // A delete needs only the id and the contact type.
        var deleted = await a.Request<ResponseAcknowledge>(new RequestUpdateContact { Action = ActionType.Deleted, NewContact = new Contact { Id = id, ContactType = ContactType.PersonalPhonebook } });
        Assert.True(deleted.Success, deleted.Message);
        Assert.Null(PhoneSystem.Root.GetByID<PhoneBookEntry>(id));
    }

    [Fact]
    public async Task CompanyContactIsReadonlyInMultiCompanyMode()
    {
        await using var a = await Client.LogIn();
        var entry = CompanyEntry(Name(), Fixtures.Number());
        // Keeps the prior value for the finally block; a missing value is restored as 0.
        var before = PhoneSystem.Root.GetParameterValue("MULTICOMPANYMODE");
        try
        {
            PhoneSystem.Root.SetParameter("MULTICOMPANYMODE", "1");
            var update = new RequestUpdateContact { Action = ActionType.Updated, NewContact = new Contact { Id = entry.ID, FirstName = "New", ContactType = ContactType.CompanyPhonebook } };
            ResponseAcknowledge refused = null;
            // Tries up to 50 times, 100 ms apart (about five seconds), until NoPermission comes
            // back. refused starts as null, so the first request always runs.
            for (var i = 0; i < 50 && refused?.ErrorType != ErrorCodes.NoPermission; i++, await Task.Delay(100))
                refused = await a.Request<ResponseAcknowledge>(update);
            Assert.Equal(ErrorCodes.NoPermission, refused.ErrorType);
            // The refused update leaves the first name Ada set by CompanyEntry.
            Assert.Equal("Ada", PhoneSystem.Root.GetByID<PhoneBookEntry>(entry.ID).FirstName);
        }
        finally
        {
            PhoneSystem.Root.SetParameter("MULTICOMPANYMODE", before ?? "0");
            entry.Delete();
        }
    }

    [Fact]
    public async Task Microsoft365ContactGoesThroughTheGraphFactory()
    {
        await using var a = await Client.LogIn();
        // A personal contact marked as added by Office 365; the same object is sent in both
        // requests.
        var contact = new Contact { FirstName = "Graph", LastName = Name(), Number = Fixtures.Number(), AddedBy = ContactAddedByEnum.AB_Office365, ContactType = ContactType.PersonalPhonebook };

        // an extension that is not synchronised with a cloud user may not add one
        var refused = await a.Request<ResponseAcknowledge>(new RequestUpdateContact { Action = ActionType.Inserted, NewContact = contact });
        Assert.Equal(ErrorCodes.NoPermission, refused.ErrorType);

        // Sets AZURE_USER_ID on the extension and saves it, then waits 500 ms before the second
        // request.
        var ext = (Extension)PhoneSystem.Root.GetDNByNumber(a.Number);
        ext.SetProperty("AZURE_USER_ID", Guid.NewGuid().ToString());
        ext.Save();
        await Task.Delay(500);
        // Counts the event log entries first, so the Skip below looks only at entries added after
        // this point, where one with EventId 30044 must appear.
        var events = PhoneSystem.Root.GetAll<EventLogEntry>().Length;
        // the Graph client asks the token manager first: with no cloud tenant configured here the
        // request stops there, before any request to the cloud, and is reported as a CRM error
        var failed = await a.Request<ResponseAcknowledge>(new RequestUpdateContact { Action = ActionType.Inserted, NewContact = contact });
        Assert.False(failed.Success);
        Assert.Equal(ErrorCodes.ExceptionOccured, failed.ErrorType);
        Assert.Contains(PhoneSystem.Root.GetAll<EventLogEntry>().Skip(events), e => e.EventId == 30044);
    }
}
