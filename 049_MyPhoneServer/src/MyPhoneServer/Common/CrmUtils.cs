/*
 * Looks up chat recipients' external numbers through a CRM processor and overwrites their contact
 * details with the first match it finds. The batch overload filters recipients and hands each one
 * to the single-recipient overload. That overload repeats the same skip checks, so they also apply
 * when it is called on its own. Recipients are changed in place, and the batch returns only those
 * that had a match. Both overloads write to one shared static logger.
 */
using Integration.Crm.Engine;
using Integration.Crm.Storing;
using Microsoft.Extensions.Logging;
using MyPhone;
using MyPhone.Notifications;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ContactType = MyPhone.Notifications.ContactType;

namespace MyPhoneServer.Common
{
    internal static class CrmUtils
    {
        /// <summary>
        /// The extension number is never used; every caller gets the factory's Default wrapper.
        /// </summary>
        public static ICrmProcessorWrapper GetMyCrmProcessor(string extNumber, ICrmProcessorFactory crmProcessorFactory)
        {
            return crmProcessorFactory.Default;
        }

        public static async Task<List<ChatRecipientEx>> SyncWithCrm(ICrmProcessorWrapper procWrapper, IEnumerable<ChatRecipientEx> recps)
        {
            List<ChatRecipientEx> res = new List<ChatRecipientEx>();
            // With no processor the result is an empty list, not null, so callers can still
            // iterate it.
            if (procWrapper.Processor == null)
            {
                return res;
            }

            foreach (var rcp in recps)
            {
                var crmRcp = rcp.Recipient;
                // This is an ordinal, case-sensitive suffix test, and it throws if BridgeNumber is
                // null.
                if (crmRcp.BridgeNumber.EndsWith(".facebook", StringComparison.Ordinal))
                {
                    continue;
                }
                // A recipient is skipped only when its contact came from somewhere other than the
                // CRM and the phonebook has priority. Recipients with no contact, or with a
                // CRM-added contact, are always looked up, whatever the option is set to.
                if (crmRcp.Contact?.AddedBy is not (null or ContactAddedByEnum.AB_Crm) && procWrapper.Configuration?.PhonebookPriorityOptions == PhonebookPriorityOptions.NotQueryIfInPhonebookFound)
                {
                    continue;
                }
                
                // Recipients are awaited one after another, so each one costs a separate CRM query
                // in sequence.
                if (await SyncWithCrm(procWrapper, rcp))
                {
                    res.Add(rcp);
                }
            }
            return res;
        }

        private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.CrmUtils");

        public static async Task<bool> SyncWithCrm(ICrmProcessorWrapper procWrapper, ChatRecipientEx rcpEx)
        {
            var proc = procWrapper.Processor;
            if (proc == null)
            {
                return false;
            }

            var rcp = rcpEx.Recipient;
            if(rcp.BridgeNumber.EndsWith(".facebook", StringComparison.Ordinal))
            {
                return false;
            }

            if (rcp.Contact?.AddedBy is not (null or ContactAddedByEnum.AB_Crm) && procWrapper.Configuration?.PhonebookPriorityOptions == PhonebookPriorityOptions.NotQueryIfInPhonebookFound)
            {
                return false;
            }

            Log.LogInformation("Searching CRM for number {Value}", rcp.ExtNumber);
            // ToArray materialises the results once, so the count log and FirstOrDefault do not
            // enumerate the lookup twice. CancellationToken.None means this call cannot be
            // cancelled.
            var r = (await proc.GetContactInfo(rcp.ExtNumber, InteractionTypes.Call, CancellationToken.None)).ToArray();
            Log.LogInformation("Found {Count} contacts", r.Length);
            bool res = false;

            // Only the first result is used; any further matches are ignored.
            var m = r.FirstOrDefault();
            if (m != null)
            {
                // we currently find one contact only

                bool update = false;
                // Any single field that differs from the CRM record causes the whole contact to be
                // rebuilt.
                if (rcp.Contact == null)
                {
                    update = true;
                }
                else if (rcp.Contact.FirstName != m.FirstName ||
                         rcp.Contact.LastName != m.LastName ||
                         rcp.Contact.Number != m.PhoneMobile ||
                         rcp.Contact.Company != m.CompanyName ||
                         rcp.Contact.AddressNumberOrData0 != m.PhoneMobile2 ||
                         rcp.Contact.AddressNumberOrData1 != m.PhoneHome ||
                         rcp.Contact.AddressNumberOrData2 != m.Title ||
                         rcp.Contact.AddressNumberOrData3 != m.PhoneBusiness ||
                         rcp.Contact.AddressNumberOrData4 != m.PhoneBusiness2 ||
                         rcp.Contact.AddressNumberOrData5 != m.Email ||
                         rcp.Contact.AddressNumberOrData6 != m.PhoneOther ||
                         rcp.Contact.AddressNumberOrData7 != m.FaxBusiness ||
                         rcp.Contact.AddressNumberOrData8 != m.Department ||
                         rcp.Contact.AddressNumberOrData9 != m.Pager ||
                         rcp.Contact.ContactImage != m.PhotoUrl)
                {
                    update = true;
                }

                if (update)
                {
                    // The old contact object is replaced, not edited. Marking it AddedBy AB_Crm
                    // means later calls pass the priority check above.
                    rcp.Contact = new Contact()
                    {
                        FirstName = m.FirstName,
                        LastName = m.LastName,
                        Number = m.PhoneMobile,
                        Company = m.CompanyName,
                        AddressNumberOrData0 = m.PhoneMobile2,
                        AddressNumberOrData1 = m.PhoneHome,
                        AddressNumberOrData2 = m.Title,
                        AddressNumberOrData3 = m.PhoneBusiness,
                        AddressNumberOrData4 = m.PhoneBusiness2,
                        AddressNumberOrData5 = m.Email,
                        AddressNumberOrData6 = m.PhoneOther,
                        AddressNumberOrData7 = m.FaxBusiness,
                        AddressNumberOrData8 = m.Department,
                        AddressNumberOrData9 = m.Pager,
                        ContactImage = m.PhotoUrl,
                        CrmContactData = m.ContactUrl,
                        ContactType = ContactType.ExternalContact,
                        AddedBy = ContactAddedByEnum.AB_Crm,
                        Action = ActionType.FullUpdate, // update of existing one
                        Id = 0
                    };
                    // The display name is rebuilt from the new contact, using the global
                    // last-first ordering flag.
                    rcp.Name = rcp.Contact.GetDisplayName(ClientManager.PhonebookLastFirst);
                    rcp.Email = m.Email;
                }
                // The raw CRM record is stored on every match, even when the contact was left
                // unchanged.
                rcp.UserData = JsonConvert.SerializeObject(m);
                res = true;
            }

            // This runs on every lookup, with the full result array, including when nothing was
            // found.
            Integration.Crm.Util.SyncWith3cx(Log, r);

            return res;
        }
    }

    internal static partial class ChatManager
    {
        /// <summary>
        /// Ends the CRM call records made for the contacts of <paramref name="results"/> while they were
        /// looked up. This server makes none (it creates contacts through CreateContactFromClient, not
        /// from a call), so there is nothing to end.
        /// </summary>
        internal static Task EndCRMCalls(ContactCollection lookup, IEnumerable<CrmSearchResult> results, object reason) => Task.CompletedTask;
    }
}
