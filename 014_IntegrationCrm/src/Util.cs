/*
 * Limits how many asynchronous jobs run at once and copies contacts from the customer system into
 * the phone system's phonebook. The batch sync checks a phone-system switch once. It then hands
 * each contact to the per-contact overload and disposes each entry that comes back. The
 * per-contact overload finds an existing entry by the contact's URL and cleans the name fields. It
 * compares every mapped field and saves only when the entry is new or something differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Integration.Crm.Engine;
using Integration.Crm.Storing;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace Integration.Crm
{
    public static class Util
    {
        /// <summary>
        /// Starts one task per factory, in order. Once the list holds maxDegreeOfConcurrency tasks,
        /// it waits for any of them to finish and drops every completed one before starting the
        /// next. Example with a limit of 2 and five factories: tasks 1 and 2 start, the loop waits,
        /// finished tasks leave, and so on, so at most two remain for the final wait.
        /// </summary>
        public static async Task RunWithMaxDegreeOfConcurrency(int maxDegreeOfConcurrency,
            IEnumerable<Func<Task>> taskFactoryCollection)
        {
            var activeTasks = new List<Task>(maxDegreeOfConcurrency);
            foreach (var taskFactory in taskFactoryCollection)
            {
                activeTasks.Add(taskFactory());
                if (activeTasks.Count != maxDegreeOfConcurrency) continue;
                // WhenAny returns the finished task without rethrowing its fault, so a failing job
                // does not stop the loop.
                await Task.WhenAny(activeTasks.ToArray());
                activeTasks.RemoveAll(t => t.IsCompleted);
            }

            // The empty continuation completes once all remaining tasks end, whether they succeed
            // or fail, so their errors are not rethrown to the caller.
            await Task.WhenAll(activeTasks.ToArray()).ContinueWith(t => { });
        }

        /// <summary>
        /// Removes carriage returns, line feeds, semicolons and angle brackets; for example
        /// Smith;&lt;Jr&gt; becomes SmithJr. A null name stays null through the null-conditional
        /// chain, and callers turn it into an empty string.
        /// </summary>
        public static string SanitizeName(string name) => name
            ?.Replace("\r", "")
            .Replace("\n", "")
            .Replace(";", "")
            .Replace("<", "")
            .Replace(">", "");


        public static void SyncWith3cx(ILogger logger, CrmSearchResult[] contacts)
        {
            var ps = PhoneSystem.Root;

            // Any value other than exactly "1", including a missing parameter, turns the whole
            // sync off.
            if (ps.GetParameterValue("CRM_PHONEBOOK_SYNC") != "1") return;

            foreach (var crm in contacts)
            {
                // The batch keeps no entries, so each returned entry is disposed as soon as it has
                // been synced.
                using var _ = SyncWith3cx(logger, crm, ps);
            }
        }

        /// <summary>
        /// The caller must dispose the returned entry. If saving fails, the entry is disposed here
        /// before the exception propagates.
        /// </summary>
        public static PhoneBookEntry SyncWith3cx(ILogger logger, CrmSearchResult crm, IPhoneSystem ps)
        {
            PhoneBookEntry pb = null;
            // A contact without a URL, or one whose URL matches no entry, yields 0, which leads to
            // creating a new entry.
            var pbId = crm.ContactUrl != null
                ? ExtensionUtils.PhonebookEntrySearch.SearchByCrmData(crm.ContactUrl).FirstOrDefault()
                : 0;

            var fname = SanitizeName(crm.FirstName) ?? "";
            var lname = SanitizeName(crm.LastName) ?? "";
            var cname = SanitizeName(crm.CompanyName) ?? "";

            // If the lookup by id returns null, pb stays null and the else branch creates a new
            // entry.
            if (pbId != 0)
                pb = ps.GetByID<PhoneBookEntry>(pbId);

            // The tenant is used only to create new entries and is disposed when the method
            // returns.
            using var tenant = ps.GetTenant();

            var shouldModify = false;
            if (pb != null)
            {
                logger.LogInformation(
                    "Found contact in BRIVOLIA (id={PbId}) for {ContactUrl}", pbId, crm.ContactUrl);

                // Missing CRM values are compared as empty strings, so a null CRM field matches an
                // empty field in the entry. An empty CrmContactData or Tag also forces a rewrite,
                // which fills both.
                shouldModify = string.IsNullOrEmpty(pb.CrmContactData) ||
                               string.IsNullOrEmpty(pb.Tag) ||
                               pb.FirstName != fname ||
                               pb.LastName != lname ||
                               pb.PhoneNumber != (crm.PhoneMobile ?? "") ||
                               pb.CompanyName != cname ||
                               pb.AddressNumberOrData0 != (crm.PhoneMobile2 ?? "") ||
                               pb.AddressNumberOrData1 != (crm.PhoneHome ?? "") ||
                               pb.AddressNumberOrData2 != (crm.Title ?? "") ||
                               pb.AddressNumberOrData3 != (crm.PhoneBusiness ?? "") ||
                               pb.AddressNumberOrData4 != (crm.PhoneBusiness2 ?? "") ||
                               pb.AddressNumberOrData5 != (crm.Email ?? "") ||
                               pb.AddressNumberOrData6 != (crm.PhoneOther ?? "") ||
                               pb.AddressNumberOrData7 != (crm.FaxBusiness ?? "") ||
                               pb.AddressNumberOrData8 != (crm.Department ?? "") ||
                               pb.AddressNumberOrData9 != (crm.Pager ?? "") ||
                               pb.ContactImage != (crm.PhotoUrl ?? "");
            }
            else
            {
                pb = tenant.CreatePhoneBookEntry();
                shouldModify = true;
            }

            if (shouldModify)
            {
                pb.FirstName = fname;
                pb.LastName = lname;
                pb.PhoneNumber = crm.PhoneMobile;
                pb.CompanyName = cname;
                pb.AddressNumberOrData0 = crm.PhoneMobile2;
                pb.AddressNumberOrData1 = crm.PhoneHome;
                pb.AddressNumberOrData2 = crm.Title;
                pb.AddressNumberOrData3 = crm.PhoneBusiness;
                pb.AddressNumberOrData4 = crm.PhoneBusiness2;
                pb.AddressNumberOrData5 = crm.Email;
                pb.AddressNumberOrData6 = crm.PhoneOther;
                pb.AddressNumberOrData7 = crm.FaxBusiness;
                pb.AddressNumberOrData8 = crm.Department;
                pb.AddressNumberOrData9 = crm.Pager;
                pb.ContactImage = crm.PhotoUrl;
                pb.CrmContactData = crm.ContactUrl;

                // The tag holds the UTC time of the write as a 14-digit stamp plus the contact's
                // raw data, so it changes on every rewrite.
                var tagTimestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                pb.Tag = $"[CRM][{tagTimestamp}][{crm.ContactRawData}]";

                try
                {
                    pb.Save();
                }
                catch
                {
                    pb.Dispose();
                    throw;
                }
            }

            return pb;
        }
    }
}
