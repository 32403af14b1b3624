/*
 * Looks up one external number in the configured CRM for a queued processing task, then spreads
 * the result to the call's live connections and call history. DoSynchronize skips the lookup when
 * the task is already handled, when no processor is set, when the phonebook-priority option finds
 * a non-CRM local entry, or when the number is the WebRTC extension. The first search result
 * supplies the caller name and a JSON copy of the contact. When the CRM_PHONEBOOK_SYNC parameter
 * is "1", all results are also merged into phonebook entries through UpdatePbe and CreatePbe.
 * Whatever happens, the finally block calls the next function in the chain exactly once.
 */
using System.Collections.Concurrent;
using ExtensionUtils;
using Integration.Crm.Engine;
using Integration.Crm.Storing;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using SOLLAVEX.Configuration;

namespace Integration.Crm.NumberProcessors;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

internal class CrmNumberProcessor
{
    private readonly ILogger<CrmNumberProcessor> logger;
    private readonly ICrmProcessorWrapper _processorWrapper;
    private readonly ProcessingTask _processingTask;

    internal CrmNumberProcessor(
        ILogger<CrmNumberProcessor> logger,
        ICrmProcessorWrapper processorWrapper, 
        ProcessingTask processingTask)
    {
        _processingTask = processingTask;
        this.logger = logger;
        _processorWrapper = processorWrapper;
    }

    public async Task DoSynchronize(bool processed, IEnumerable<PhoneBookEntry> localMatches, NumberProcessorFunc next)
    {
        // These stay empty when no lookup result is used, so next receives an empty name and empty
        // data on every skip or failure path.
        var contactName = "";
        string contactData = "";
        // Stays null unless phonebook sync runs. In that case next gets this merged list instead
        // of localMatches.
        List<PhoneBookEntry> newMatch = null;
        try
        {
            if (processed)
                return;
            if (_processorWrapper?.Processor == null)
                return;
            
            if (_processorWrapper.Configuration != null)
            {
                if (_processorWrapper.Configuration.PhonebookPriorityOptions == PhonebookPriorityOptions.NotQueryIfInPhonebookFound && localMatches.Any(x => !x.IsCrmEntry()))
                {
                    logger.LogInformation("CRM: PhonebookPriorityOptions=NotQueryIfInPhonebookFound, at least 1 phonebook entry already found. Skipping CRM sync...");
                    // Marking the task processed tells the next step that the local phonebook
                    // already serves this call.
                    processed = true;
                    return;
                }
            }
                
            logger.LogInformation("CRM: making request to CRM. Number={Number}", _processingTask.Number);
            // no CRM lookups for the extenion webrtc as only the extension is allowed
            if(_processingTask.Number == WebRTCEndpointExtension.Instance.ExtensionNumber)
                return;
            // CancellationToken.None means this lookup is never cancelled from here, even if the
            // call ends while it is running.
            var searchResults = (await _processorWrapper.Processor.GetContactInfo(_processingTask.Number, _processingTask.InteractionType, System.Threading.CancellationToken.None)).ToList();
            if (searchResults.Count == 0)
                return;
            
            // Only the first result names the caller. The other results matter only for phonebook
            // sync.
            var searchResult = searchResults.First();
            contactName = GetCallerName(searchResult);
            contactData = JObject.FromObject(searchResult).ToString();

            // These keys are attached unchanged to every connection below. public_company_pb_refs
            // is added only when sync changes the phonebook.
            Dictionary<string, string> propertiesToAttach = new()
            {
                ["public_lookup_displayname_override"] = contactName,
                ["public_crm_contact"] =
                    contactData
            };
            
            logger.LogInformation("CRM: providing found CRM contact to subscribers. call: {CallHistId}, number: {Number}",
                _processingTask.CallHistId, _processingTask.Number);
            if (PhoneSystem.Root.GetParameterValue("CRM_PHONEBOOK_SYNC") == "1")
            {
                var newMatches = false;
                newMatch = new List<PhoneBookEntry>(localMatches);
                // Existing CRM entries are matched to results where ContactUrl equals
                // CrmContactData. Each matched result is removed from searchResults so the loop
                // below does not create it again.
                var prevMatches = new List<PhoneBookEntry>(newMatch.Where(x => x.IsCrmEntry()));
                foreach (var pbe in prevMatches)
                {
                    var crm =
                        searchResults.FirstOrDefault(x => x.ContactUrl == pbe.CrmContactData);
                    if (null != crm)
                    {
                        // UpdatePbe saves the entry in every case. newMatches becomes true only
                        // when a mapped field actually changed.
                        if (UpdatePbe(pbe, crm))
                        {
                            newMatches = true;
                        }

                        searchResults.Remove(crm);
                        // processed becomes true only in this sync path. Without sync, the caller
                        // gets the flag back unchanged even when a contact was found.
                        processed = true;
                    }
                }

                foreach (var searchResult2 in searchResults)
                {
                    // The remaining results have no CRM entry among the local matches. CreatePbe
                    // can still find and update a matching entry elsewhere in the tenant
                    // phonebook.
                    var newpbe = CreatePbe(searchResult2);
                    newMatch.Add(newpbe);
                    processed = true;
                    newMatches = true;
                }

                if (newMatches)
                {
                    // Example: two entries with hash codes 11 and 42 give the value "11,42".
                    var id = string.Join(",",
                        newMatch.Select(x => ((IOMSnapshot)x).GetHashCode().ToString()));
                    logger.LogInformation("CRM: New lookup data '{ToAttach}' will be attached to all connections related to number {Number}", id,
                        _processingTask.Number);
                    propertiesToAttach.Add("public_company_pb_refs", id);
                }
            }

            foreach (var connection in _processingTask.Connections)
            {
                try
                {
                    await connection.AttachConnectionData(propertiesToAttach);
                    // Runs once per connection, and only after that connection's attach has
                    // succeeded.
                    _BRIVOLIA.CallHistory.CrmContactForCall.Add(_processingTask.CallHistId,
                        _processingTask.Number, contactData);
                }
                catch (Exception ex)
                {
                    // A failing connection is logged and skipped, so the other connections still
                    // receive the data.
                    logger.LogInformation(ex,
                        "CRM: PhoneSystem.Root.AttachConnectionData(...) for CallConnectionID={CallConnectionID} throws exception", connection.CallConnectionID);
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, nameof(DoSynchronize));
        }
        finally
        {
            // Runs on every path, including early returns and exceptions. This keeps the chain
            // going and lets ProcessorChainFactory's clean-up step release the number.
            next(processed, newMatch ?? localMatches, contactName, contactData);    
        }
    }

    /// <summary>
    /// Builds "Last, First" when PHONEBOOK_LAST_FIRST is "1" and "First Last" otherwise. It then
    /// appends the company in parentheses, or uses the company alone if no name remains, and falls
    /// back to the number. Example, in last-first order: if sanitizing leaves "Lee", "Ann" and
    /// "Acme", the result is "Lee, Ann (Acme)". With an empty last name, ", Ann" is trimmed to
    /// "Ann".
    /// </summary>
    private string GetCallerName(CrmSearchResult searchResult)
    {
        var name =
            (PhoneSystem.Root.GetParameterValue("PHONEBOOK_LAST_FIRST") == "1"
                ? Util.SanitizeName(searchResult.LastName) + ", " +
                  Util.SanitizeName(searchResult.FirstName)
                : Util.SanitizeName(searchResult.FirstName) + " " + Util.SanitizeName(searchResult.LastName))
            .Trim(',').Trim();
        if (!string.IsNullOrEmpty(searchResult.CompanyName))
            name = string.IsNullOrEmpty(name)
                ? Util.SanitizeName(searchResult.CompanyName)
                : name + " (" + Util.SanitizeName(searchResult.CompanyName) + ")";
        return string.IsNullOrEmpty(name) ? _processingTask.Number : name;
    }


    /// <summary>
    /// Copies each mapped CRM field onto the entry, treating null CRM values as empty, and reports
    /// whether any field changed. PhoneMobile goes to PhoneNumber, and the other phones, title,
    /// email, department and pager fill AddressNumberOrData0 to 9. This mapping must match
    /// CreatePbe, or a later update would see changes that are not real.
    /// </summary>
    private bool UpdatePbe(PhoneBookEntry entry, CrmSearchResult contact)
    {
        var modified = false;
        var val = Util.SanitizeName(contact.FirstName ?? "");
        if (entry.FirstName != val)
        {
            entry.FirstName = val;
            modified = true;
        }

        val = Util.SanitizeName(contact.LastName ?? "");
        if (entry.LastName != val)
        {
            entry.LastName = val;
            modified = true;
        }

        if (entry.ContactImage != (contact.PhotoUrl ?? ""))
        {
            entry.ContactImage = contact.PhotoUrl ?? "";
            modified = true;
        }

        val = Util.SanitizeName(contact.CompanyName ?? "");
        if (entry.CompanyName != val)
        {
            entry.CompanyName = val;
            modified = true;
        }

        if (entry.CrmContactData != (contact.ContactUrl ?? ""))
        {
            entry.CrmContactData = contact.ContactUrl ?? "";
            modified = true;
        }

        if (entry.PhoneNumber != (contact.PhoneMobile ?? ""))
        {
            entry.PhoneNumber = contact.PhoneMobile ?? "";
            modified = true;
        }

        if (entry.AddressNumberOrData0 != (contact.PhoneMobile2 ?? ""))
        {
            entry.AddressNumberOrData0 = contact.PhoneMobile2 ?? "";
            modified = true;
        }

        if (entry.AddressNumberOrData1 != (contact.PhoneHome ?? ""))
        {
            entry.AddressNumberOrData1 = contact.PhoneHome ?? "";
            modified = true;
        }

        if (entry.AddressNumberOrData2 != (contact.Title ?? ""))
        {
            entry.AddressNumberOrData2 = contact.Title ?? "";
            modified = true;
        }

        if (entry.AddressNumberOrData3 != (contact.PhoneBusiness ?? ""))
        {
            entry.AddressNumberOrData3 = contact.PhoneBusiness ?? "";
            modified = true;
        }

        if (entry.AddressNumberOrData4 != (contact.PhoneBusiness2 ?? ""))
        {
            entry.AddressNumberOrData4 = contact.PhoneBusiness2 ?? "";
            modified = true;
        }

        if (entry.AddressNumberOrData5 != (contact.Email ?? ""))
        {
            entry.AddressNumberOrData5 = contact.Email ?? "";
            modified = true;
        }

        if (entry.AddressNumberOrData6 != (contact.PhoneOther ?? ""))
        {
            entry.AddressNumberOrData6 = contact.PhoneOther ?? "";
            modified = true;
        }

        if (entry.AddressNumberOrData7 != (contact.FaxBusiness ?? ""))
        {
            entry.AddressNumberOrData7 = contact.FaxBusiness ?? "";
            modified = true;
        }

        if (entry.AddressNumberOrData8 != (contact.Department ?? ""))
        {
            entry.AddressNumberOrData8 = contact.Department ?? "";
            modified = true;
        }

        if (entry.AddressNumberOrData9 != (contact.Pager ?? ""))
        {
            entry.AddressNumberOrData9 = contact.Pager ?? "";
            modified = true;
        }

        // Tag and Save run even when nothing changed, so the timestamp and raw data are refreshed
        // on every lookup.
        entry.Tag = $"[CRM][{DateTime.UtcNow:yyyyMMddHHmmss}][{contact.ContactRawData}]";
        entry.Save();
        logger.LogInformation("CRM: Contact {Entry} was updated from CRM", entry);
        return modified;
    }

    /// <summary>
    /// Reuses, and updates, a tenant phonebook entry already linked to the same ContactUrl, so
    /// repeated lookups do not create duplicates. Otherwise it creates an entry with the same field
    /// mapping as UpdatePbe, except that null CRM values are assigned as they are.
    /// </summary>
    private PhoneBookEntry CreatePbe(CrmSearchResult contact)
    {
        using var t = PhoneSystem.Root.GetTenant();
        var existing = t.GetPhoneBookEntries().ExtractFirstOrDefault(x => x.CrmContactData == contact.ContactUrl);
        if (null != existing)
        {
            UpdatePbe(existing, contact);
            return existing;
        }
        var pbe = t.CreatePhoneBookEntry();
        pbe.PhoneNumber = contact.PhoneMobile;
        pbe.FirstName = Util.SanitizeName(contact.FirstName);
        pbe.LastName = Util.SanitizeName(contact.LastName);
        pbe.ContactImage = contact.PhotoUrl;
        pbe.CrmContactData = contact.ContactUrl;
        pbe.CompanyName = Util.SanitizeName(contact.CompanyName);
        pbe.AddressNumberOrData0 = contact.PhoneMobile2;
        pbe.AddressNumberOrData1 = contact.PhoneHome;
        pbe.AddressNumberOrData2 = contact.Title;
        pbe.AddressNumberOrData3 = contact.PhoneBusiness;
        pbe.AddressNumberOrData4 = contact.PhoneBusiness2;
        pbe.AddressNumberOrData5 = contact.Email;
        pbe.AddressNumberOrData6 = contact.PhoneOther;
        pbe.AddressNumberOrData7 = contact.FaxBusiness;
        pbe.AddressNumberOrData8 = contact.Department;
        pbe.AddressNumberOrData9 = contact.Pager;
        pbe.Tag = $"[CRM][{DateTime.UtcNow:yyyyMMddHHmmss}][{contact.ContactRawData}]";
        pbe.Save();
        logger.LogInformation("CRM: New contact created from CRM: {Entry}", pbe);
        return pbe;
    }
}
