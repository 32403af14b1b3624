/*
 * Looks up a chat visitor's e-mail in the default CRM processor and copies the first match into
 * the client's session, then notifies the client. When the phonebook sync parameter is on, it also
 * mirrors every match into the phonebook. FillContact stops before any CRM call if the e-mail is
 * blank, no processor is set, or the session is missing. It also stops if a non-CRM phonebook
 * entry holds the address while local contacts take priority. The CRM work runs on a background
 * task. Phonebook rows are matched to CRM contacts by contact URL: changed rows are rewritten and
 * missing ones created.
 */
using ExtensionUtils;
using Integration.Crm.Engine;
using Integration.Crm.Storing;
using MyPhoneServer.Http;
using Newtonsoft.Json;
using SOLLAVEX.Configuration;
using HttpClient = MyPhoneServer.Http.HttpClient;
using PhonebookEntrySearch = ExtensionUtils.PhonebookEntrySearch;

namespace ManagementConsoleJS.MyPhone.Click2Talk;

internal class Click2TalkContactHandler : IClick2TalkContactHandler
{
    /// <summary>
    /// Taken from the factory's Default once; every use goes through ?., so a null wrapper or
    /// processor makes FillContact do nothing.
    /// </summary>
    private readonly ICrmProcessorWrapper _processorWrapper;
    private readonly IPhoneSystem _phoneSystem;
    /// <summary>
    /// Supplies the UTC time written into each saved entry's Tag, and lets the clock be replaced.
    /// </summary>
    private readonly TimeProvider timeProvider;
    private readonly ILogger<Click2TalkContactHandler> logger;

    public Click2TalkContactHandler(ICrmProcessorFactory processorFactory,
        IPhoneSystem phoneSystem,
        TimeProvider timeProvider,
        ILogger<Click2TalkContactHandler> logger)
    {
        this.logger = logger;
        // PhonebookEntrySearch is static; Init runs here, before FillContact makes its
        // SearchByEmail and SearchByCrmData calls.
        PhonebookEntrySearch.Init();
        _phoneSystem = phoneSystem;
        this.timeProvider = timeProvider;
        _processorWrapper = processorFactory.Default;
    }

    /// <summary>
    /// Returns before the lookup finishes; the CRM query, session update and phonebook sync run on
    /// the thread pool, and their failures are only logged, never thrown to the caller.
    /// </summary>
    public void FillContact(HttpClient client, string email)
    {
        var processor = _processorWrapper?.Processor;
        if (string.IsNullOrWhiteSpace(email) || processor is null)
            return;

        logger.LogInformation("Searching CRM for email {Email}", email);
        // Only the first phonebook id found for the address is inspected.
        var ids = PhonebookEntrySearch.SearchByEmail(email);
        if (ids.Length > 0)
        {
            using var existingEntry = _phoneSystem.GetByID<PhoneBookEntry>(ids.First());
            // For example, a hand-made local contact with this e-mail stops the lookup under
            // LocalContactsFirst, while a CRM-created entry lets it go on.
            if ((existingEntry == null || !existingEntry.IsCrmEntry()) && _processorWrapper?.Configuration?.PhonebookPriorityOptions == PhonebookPriorityOptions.NotQueryIfInPhonebookFound)
                return;
        }

        // Checked before the task starts, so the background work always has a session to write
        // into.
        var session = client.Session;
        if (session is null)
            return;

        // The task is discarded, so every exception has to be caught inside it.
        _ = Task.Run(async () =>
        {
            try
            {
                using var cts = new CancellationTokenSource();
                var contacts = await processor.GetContactInfoByEmail(email, cts.Token);
                logger.LogInformation("Found {Count} contacts", contacts.Count());
                // Only the first CRM match fills the session; all matches are still synced below.
                var contact = contacts.FirstOrDefault();

                if (contact is not null)
                {
                    session["CRM_CONTACT"] = JsonConvert.SerializeObject(contact);
                    // Trim removes the gap left by a missing name part, e.g. a null first name and
                    // "Smith" give "Smith" instead of " Smith".
                    session["CLIENT_NAME"] = $"{contact.FirstName} {contact.LastName}".Trim();
                    session["CLIENT_EMAIL"] = contact.Email;
                    session["CLIENT_PHONE"] = contact.PhoneMobile;

                    // Runs only after all four session keys are set, and only when a contact was
                    // found.
                    await client.UserInfoUpdated();
                }

                // Sync is opt-in: only the exact value "1" enables it.
                if (_phoneSystem.GetParameterValue("CRM_PHONEBOOK_SYNC") == "1")
                {
                    foreach (var contact0 in contacts)
                    {
                        // The CRM contact URL is the join key; a default id means no phonebook
                        // entry carries this URL.
                        var id = PhonebookEntrySearch.SearchByCrmData(contact0.ContactUrl).FirstOrDefault();
                        if (id != default)
                        {
                            using var entry = _phoneSystem.GetByID<PhoneBookEntry>(id);
                            // An id whose entry cannot be loaded is logged, and that contact is
                            // skipped, not recreated.
                            if (entry == null)
                            {
                                logger.LogWarning("PhoneBookEntry not found");
                                continue;
                            }

                            logger.LogInformation("Found contact in BRIVOLIA (id={PbId}) for {ContactUrl}", id, contact0.ContactUrl);

                            // Null CRM values compare as empty strings, so null against an empty
                            // stored field is not a change; any difference in the fifteen mapped
                            // fields rewrites all of them. Create below uses the same field
                            // mapping.
                            if (entry.FirstName != (contact0.FirstName ?? "") ||
                                entry.LastName != (contact0.LastName ?? "") ||
                                entry.PhoneNumber != (contact0.PhoneMobile ?? "") ||
                                entry.CompanyName != (contact0.CompanyName ?? "") ||
                                entry.AddressNumberOrData0 != (contact0.PhoneMobile2 ?? "") ||
                                entry.AddressNumberOrData1 != (contact0.PhoneHome ?? "") ||
                                entry.AddressNumberOrData2 != (contact0.Title ?? "") ||
                                entry.AddressNumberOrData3 != (contact0.PhoneBusiness ?? "") ||
                                entry.AddressNumberOrData4 != (contact0.PhoneBusiness2 ?? "") ||
                                entry.AddressNumberOrData5 != (contact0.Email ?? "") ||
                                entry.AddressNumberOrData6 != (contact0.PhoneOther ?? "") ||
                                entry.AddressNumberOrData7 != (contact0.FaxBusiness ?? "") ||
                                entry.AddressNumberOrData8 != (contact0.Department ?? "") ||
                                entry.AddressNumberOrData9 != (contact0.Pager ?? "") ||
                                entry.ContactImage != (contact0.PhotoUrl ?? ""))
                            {
                                logger.LogInformation("Update is required");
                                // Raw CRM values, nulls included, are written back; CrmContactData
                                // is left alone because it already matched.
                                entry.FirstName = contact0.FirstName;
                                entry.LastName = contact0.LastName;
                                entry.PhoneNumber = contact0.PhoneMobile;
                                entry.CompanyName = contact0.CompanyName;
                                entry.AddressNumberOrData0 = contact0.PhoneMobile2;
                                entry.AddressNumberOrData1 = contact0.PhoneHome;
                                entry.AddressNumberOrData2 = contact0.Title;
                                entry.AddressNumberOrData3 = contact0.PhoneBusiness;
                                entry.AddressNumberOrData4 = contact0.PhoneBusiness2;
                                entry.AddressNumberOrData5 = contact0.Email;
                                entry.AddressNumberOrData6 = contact0.PhoneOther;
                                entry.AddressNumberOrData7 = contact0.FaxBusiness;
                                entry.AddressNumberOrData8 = contact0.Department;
                                entry.AddressNumberOrData9 = contact0.Pager;
                                entry.ContactImage = contact0.PhotoUrl;

                                // The Tag takes the form [CRM][14-digit UTC time
                                // yyyyMMddHHmmss][raw CRM data], so it changes only when an entry
                                // is saved.
                                var now = timeProvider.GetUtcNow().ToString("yyyyMMddHHmmss");
                                entry.Tag = $"[CRM][{now}][{contact0.ContactRawData}]";
                                entry.Save();
                                // Skips the "not required" log for an entry that was just saved.
                                continue;
                            }

                            logger.LogInformation("Update is not required");
                        }
                        else
                        {
                            logger.LogInformation("Contact is not found in BRIVOLIA for {ContactUrl}", contact0.ContactUrl);
                            // New entries are created under the tenant and get the contact URL as
                            // CrmContactData, so the next sync finds them by SearchByCrmData.
                            using var tenant = _phoneSystem.GetTenant();
                            using var entry = tenant.CreatePhoneBookEntry();

                            entry.FirstName = contact0.FirstName;
                            entry.LastName = contact0.LastName;
                            entry.PhoneNumber = contact0.PhoneMobile;
                            entry.CompanyName = contact0.CompanyName;
                            entry.AddressNumberOrData0 = contact0.PhoneMobile2;
                            entry.AddressNumberOrData1 = contact0.PhoneHome;
                            entry.AddressNumberOrData2 = contact0.Title;
                            entry.AddressNumberOrData3 = contact0.PhoneBusiness;
                            entry.AddressNumberOrData4 = contact0.PhoneBusiness2;
                            entry.AddressNumberOrData5 = contact0.Email;
                            entry.AddressNumberOrData6 = contact0.PhoneOther;
                            entry.AddressNumberOrData7 = contact0.FaxBusiness;
                            entry.AddressNumberOrData8 = contact0.Department;
                            entry.AddressNumberOrData9 = contact0.Pager;
                            entry.CrmContactData = contact0.ContactUrl;
                            entry.ContactImage = contact0.PhotoUrl;

                            var now = timeProvider.GetUtcNow().ToString("yyyyMMddHHmmss");
                            entry.Tag = $"[CRM][{now}][{contact0.ContactRawData}]";

                            entry.Save();
                            logger.LogInformation("New contact has been created");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is logged, without the stack; a failure ends the sync for every
                // contact not yet processed in this call.
                logger.LogError("Found contacts failed: {ExceptionMessage}", e.Message);
            }
        });
    }
}
