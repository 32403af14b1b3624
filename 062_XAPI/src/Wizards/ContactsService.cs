/*
 * Converts phone-book entries to and from the API contact model through the injected converter,
 * labels each contact with its source, and validates incoming contacts. Reading lists every entry
 * of the tenant. Writing applies the converter first and then records an error when no name or
 * company was given, or when no phone number was given.
 */
using ExtensionUtils;
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.OData.Query;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Validators;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Linq;

namespace XAPI.Wizards;

internal class
    ContactsService : IReaderService<PhoneBookEntry, XContact>, IWriterService<PhoneBookEntry, XContact>
{
    private readonly IModelConverter<PhoneBookEntry, XContact> _conv;
    private readonly ITenant _tenant;

    public ContactsService(ITenant tenant, IModelConverter<PhoneBookEntry, XContact> conv)
    {
        _conv = conv;
        _tenant = tenant;
    }

    /// <summary>
    /// The source label is chosen in order: CRM, then Google Workspace, then any non-blank Tag as
    /// Microsoft 365, otherwise the default label; so a CRM entry that also has a Tag is still
    /// labelled CRM.
    /// </summary>
    public XContact ToXAPI(PhoneBookEntry contact, SelectExpandClause selectExpand = null)
    {
        var toXAPI = _conv.ToXAPI(contact);
        toXAPI.ContactType = "BRIVOLIA";
        if (contact.IsCrmEntry())
        {
            toXAPI.ContactType = "CRM";
        }
        else if (contact.IsGoogleWorkspaceEntry())
        {
            toXAPI.ContactType = "Google Workspace";
        }
        else if (contact.Tag.Trim().Length > 0)
        {
            toXAPI.ContactType = "Microsoft 365";
        }
        return toXAPI;
    }

    public IEnumerable<XContact> Get(ODataQueryOptions<XContact> queryOptions)
    {
        return _tenant.GetPhoneBookEntries()
            .Select(pbe => ToXAPI(pbe, queryOptions.SelectExpand?.SelectExpandClause));
    }

    /// <summary>
    /// Validation runs after the entry has already been filled from the model, and both checks can
    /// fire together; the method always returns null.
    /// </summary>
    public Action ToPhoneSystem(ModelStack state, PhoneBookEntry phoneBookEntry, XContact contact)
    {
        _conv.ToPhoneSystem(phoneBookEntry, contact);
        // At least one of first name, last name or company must be non-empty; the error is
        // attached to FirstName.
        if (string.IsNullOrEmpty(contact.FirstName) &&
            string.IsNullOrEmpty(contact.LastName) &&
            string.IsNullOrEmpty(contact.CompanyName))
        {
            state.AddModelError(nameof(XContact.FirstName), "WARNINGS.CONTACTS_SPECIFY_NAME_SURNAME_COMPANY");
        }

        // A value in any one of PhoneNumber, Home or Business satisfies this check.
        if (string.IsNullOrEmpty(contact.PhoneNumber) &&
            string.IsNullOrEmpty(contact.Home) &&
            string.IsNullOrEmpty(contact.Business))
        {
            state.AddModelError(nameof(XContact.PhoneNumber), "WARNINGS.CONTACTS_SPECIFY_PHONE_NUMBER");
        }

        return null;
    }
}
