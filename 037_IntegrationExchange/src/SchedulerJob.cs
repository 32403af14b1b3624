/*
 * Quartz job that copies Exchange contacts into the phone system's phonebooks. Each run reads the
 * server URL and stops if none is set. A professional license runs three syncs in order: GAL,
 * public folders, then personal contacts. Otherwise, every tagged phonebook entry is removed.
 * Account settings live in fields that each licensed run refreshes and that GetContacts reads to
 * build a new Exchange service per request. Before fresh contacts are written through
 * PhonebookRepository, stale entries are deleted by matching their Tag against the configured
 * folder names or mailbox addresses.
 */
using Autofac;
using ExtensionUtils;
using GenericUtilsNet;
using Integration.Exchange.Calendar;
using Integration.Exchange.Clients;
using Integration.Exchange.Contacts;
using Integration.Exchange.Validation;
using Microsoft.Exchange.WebServices.Data;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using QuareZa;
using Microsoft.Extensions.Logging;
#pragma warning disable CA1416

namespace Integration.Exchange
{
    /// <summary>
    /// Quartz will not start a second run of this job while one is in progress, so two runs never
    /// write the fields below at the same time.
    /// </summary>
    [DisallowConcurrentExecution]
    internal class SchedulerJob : IJob
    {
        // General stuff
        private string ExchangeServiceAccountUsername = string.Empty;
        /// <summary>
        /// These settings are refreshed from parameters by Execute and ExecuteLicensed, then read
        /// by GetContacts and the repository calls.
        /// </summary>
        private string ExchangeServiceAccountPassword = string.Empty;
        private string ExchangeServerURL = string.Empty;
        private string _owaUrl = string.Empty;
        private string ConvertPlusTo = string.Empty;
        private const string ContactsFilter = "(&amp; (mailnickname=*)(objectClass=user))";
        private readonly ILicenseService licenseService;

        private readonly ILogger<SchedulerJob> logger;

        public SchedulerJob(ILicenseService licenseService, ILogger<SchedulerJob> logger) {
            this.licenseService = licenseService;
            this.logger = logger;
        }
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {

                var professional = licenseService.IsProfessional;

                // An empty URL ends the run without touching any phonebook, whether licensed or
                // not.
                ExchangeServerURL = Util.GetExchangeUrl();

                if (string.IsNullOrEmpty(ExchangeServerURL))
                {
                    return;
                }

                _owaUrl = Util.GetOwaExchangeUrl();

                if (professional)
                {
                    try
                    {
                        // The certificate callback is process-wide in ServicePointManager, so it
                        // is installed only around the licensed run and cleared in finally, even
                        // if a sync throws.
                        ServicePointManager.ServerCertificateValidationCallback = CertificateValidation.CertificateValidationCallBack;
                        await ExecuteLicensed().ConfigureAwait(false);
                    }
                    finally
                    {
                        ServicePointManager.ServerCertificateValidationCallback = null;
                    }
                }
                else
                {
                    // Unlicensed runs delete every tagged entry through CleanUp.
                    ExecuteNotLicensed(string.Empty);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so Quartz sees the run as completed.
                logger.LogError(ex, "Error while executing.");
            }
        }

        private async Task ExecuteLicensed()
        {
            // Wall-clock times around the whole run feed the closing log line.
            var SyncTimeStart = DateTime.Now;

            logger.LogInformation("Sync-Job execution started");

            ExchangeServiceAccountUsername = Util.GetStringParameter("CDM_EX_USER", "");
            ExchangeServiceAccountPassword = Util.GetStringParameter("CDM_EX_PASS", "");
            ConvertPlusTo = Util.GetStringParameter("CDM_EX_CONVERT", "");

            logger.LogInformation("ConvertPlusTo: {ConvertPlusTo}", ConvertPlusTo);
           
            // The three syncs run one after another, and each catches errors from its Exchange
            // download; a failed GAL download therefore still lets folders and personal contacts
            // run.
            await SynchronizeGALContacts().ConfigureAwait(false);
            
            await SynchronizePublicFolderContacts().ConfigureAwait(false);

            await SynchronizePersonalContacts().ConfigureAwait(false);

            var SyncTimeEnd = DateTime.Now;
            var elapsed = (SyncTimeEnd - SyncTimeStart).TotalSeconds;
            logger.LogInformation("Sync-Job execution finished on: {SyncTimeEnd} taking {Seconds} seconds", SyncTimeEnd, elapsed);
        }

        private void ExecuteNotLicensed(string product)
        {
            logger.LogInformation("Exchange Connector not licensed({Product})...", product);
            CleanUp();
        }

        private async Task SynchronizePersonalContacts()
        {
            logger.LogInformation("Synchronization of personal contacts started...");
            var emails = new List<string>();
            string UserEmail = PhoneSystem.Root.GetParameterValue("CDM_EX_MAIL");
            if (UserEmail != null)
            {
                emails = UserEmail.Replace(" ", string.Empty).Split(',').Where(x => !string.IsNullOrEmpty(x)).ToList();
            }

            using (var dns = PhoneSystem.Root.GetDN().GetDisposer())
            {
                foreach (var dn in dns)
                {
                    using (var phoneBookEntriesDN = dn.GetPhoneBookEntries().GetDisposer())
                    {
                        foreach (var phone in phoneBookEntriesDN)
                        {
                            // Each extension's entry whose tag contains none of the configured
                            // addresses is deleted, so removing an address from the list purges
                            // its contacts; untagged entries are kept.
                            if (!string.IsNullOrEmpty(phone.Tag) && (!emails.Any(mail => { return phone.Tag.Contains(mail); })))
                            {
                                phone.Delete();
                            }
                        }
                    }
                }
            }

            // With no addresses, the loop above has already deleted every tagged personal entry.
            if (emails.Count != 0)
            {
                using (var exts = PhoneSystem.Root.GetExtensions().GetDisposer())
                {
                    foreach (var usermail in emails)
                    {
                        try
                        {
                            // Each address is matched to extensions by email, and one address can
                            // sync into several extensions.
                            var dns = exts.Where(d => d.EmailAddress.EmailEquals(usermail));
                            foreach (var dn in dns)
                            {
                                // Awaited per extension, so downloads run one at a time, and a
                                // failure for one address is logged without stopping the others.
                                await SynchronizePersonalContacts(dn.Number, usermail).ConfigureAwait(false);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "Error while downloading contacts from Personal Addressbook({Usermail}).", usermail);
                        }
                    }
                }
            }
            else
            {
                logger.LogInformation("No E-Mail-Adresses configured for sync");
            }
        }

        private async Task SynchronizePersonalContacts(string UserExtension, string usermail)
        {
            logger.LogInformation("Synchronization from personal addressbook({Usermail}) for extension {UserExtension} started...", usermail, UserExtension);

            try
            {
                // The address is passed both to the fetch and to GetContacts, where it becomes the
                // impersonated user when an account name is configured.
                var contacts = await GetContacts((service) => service.GetContactsFromUserEmail(ConvertPlusTo, usermail), usermail).ConfigureAwait(false);
                // An empty result leaves the extension's existing entries untouched instead of
                // writing an empty set.
                if (contacts.Count > 0)
                {
                    PhonebookRepository.SynchronizePersonalContacts(_owaUrl, UserExtension, contacts);
                }
                logger.LogInformation("Synchronization from personal addressbook({Usermail} for extension {UserExtension} finished({Count} contacts)...", usermail, UserExtension, contacts.Count);
            }
            catch (ServiceResponseException ex)
            {
                logger.LogError("ServiceResponseException: {Message}", ex.Message);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error while checking contacts from personal addressbook {Usermail} for extension {UserExtension}", usermail, UserExtension);
            }
        }



        private async Task SynchronizePublicFolderContacts()
        {
            logger.LogInformation("Synchronization of public folders started...");
            var foldernames = new List<string>();
            string UserPublicFolder = PhoneSystem.Root.GetParameterValue("CDM_EX_PUB");
            if (UserPublicFolder != null)
            {
                // CDM_EX_PUB is split on commas after quotes are stripped; spaces are kept, so
                // folder names may contain them.
                foldernames = UserPublicFolder.Replace("\"", string.Empty).Split(',').Where(x => !string.IsNullOrEmpty(x)).ToList();
            }

            using (var tenant = PhoneSystem.Root.GetTenant())
            {
                using (var phoneBookEntries = tenant.GetPhoneBookEntries().GetDisposer())
                {
                    foreach (var phone in phoneBookEntries)
                    {
                        // Tenant entries from CRM are kept; other tagged entries whose tag
                        // contains no configured folder name are deleted, e.g. all of them when
                        // CDM_EX_PUB is missing.
                        if (!string.IsNullOrEmpty(phone.Tag) && !phone.IsCrmEntry() && (!foldernames.Any(mail => { return phone.Tag.Contains(mail); })))
                        {
                            phone.Delete();
                        }
                    }
                }
            }

            if (foldernames.Any())
            {
                foreach (var foldername in foldernames)
                {
                    await SynchronizePublicFolderContacts(foldername).ConfigureAwait(false);
                }
            }
            else
            {
                logger.LogInformation("No Public Folders configured for sync");
            }
        }

        private async Task SynchronizePublicFolderContacts(string FolderName)
        {
            logger.LogInformation("Synchronization of Public Folder {FolderName} started...", FolderName);

            try
            {
                var contacts = await GetContacts((service) => service.GetContactsFromPublicFolder(FolderName, ConvertPlusTo)).ConfigureAwait(false);

                // Unlike the personal sync, an empty folder result is still passed to the
                // repository.
                PhonebookRepository.SynchronizePublicFolderContacts(_owaUrl, contacts, FolderName);

                logger.LogInformation("Synchronization of Public Folder {FolderName} finished({Count} contacts)...", FolderName, contacts.Count);

            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error while checking contacts from Public Folder {FolderName}", FolderName);
            }
        }

        /// <summary>
        /// Synchronize the contacts from the GAL
        /// </summary>
        private async Task SynchronizeGALContacts()
        {
            logger.LogInformation("Synchronization of GAL started...");

            string gal_enabled = PhoneSystem.Root.GetParameterValue("CDM_EX_GAL");
            // A missing parameter disables the GAL sync without logging.
            if (gal_enabled == null)
            {
                return;
            }

            try
            {
                // CDM_EX_GAL must parse as a boolean such as "true" or "False"; any other text is
                // logged as an error and skips the GAL sync.
                if (!Convert.ToBoolean(gal_enabled.Replace(" ", string.Empty)))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error while getting GAL Settings.");
                return;
            }

            try
            {
                var galContacts = await GetContacts((service) => service.GetContactsFromGAL(ConvertPlusTo)).ConfigureAwait(false);

                PhonebookRepository.SynchronizeGALContacts(_owaUrl, galContacts);

                logger.LogInformation("Synchronization of GAL finished({Count} contacts)...", galContacts.Count);

            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error while synchronizing GAL");
            }
        }


        private Task<List<PhoneEntry>> GetContacts(Func<ExchangeService, Task<List<PhoneEntry>>> func, string? usermail = null)
        {
            // Each fetch gets its own service with the fixed version, so the impersonation setting
            // of one request never carries over to the next.
            var version = ExchangeVersion.Exchange2013_SP1;
            var service = EWSClient.CreateService(ExchangeServerURL, ExchangeServiceAccountUsername, ExchangeServiceAccountPassword, version, usermail);
            return func(service);
        }

        /// <summary>
        /// This will remove all SOLLAVEX Exchange Connector Items
        /// </summary>
        private static void CleanUp()
        {
            // Tagged tenant entries and tagged personal entries of every extension are deleted,
            // and unlike the public-folder sync, CRM entries are not spared; untagged entries are
            // left alone.
            using (var tenant = PhoneSystem.Root.GetTenant())
            {
                using (var phoneBookEntries = tenant.GetPhoneBookEntries().GetDisposer())
                {
                    foreach (var phone in phoneBookEntries.Where(x => !string.IsNullOrEmpty(x.Tag)))
                    {
                        phone.Delete();
                    }
                }
            }

            using (var dns = PhoneSystem.Root.GetDN().GetDisposer())
            {
                foreach (var dn in dns)
                {
                    using (var phoneBookEntriesDN = dn.GetPhoneBookEntries().GetDisposer())
                    {
                        foreach (var phone in phoneBookEntriesDN.Where(x => !string.IsNullOrEmpty(x.Tag)))
                        {
                            phone.Delete();
                        }
                    }
                }
            }
        }
    }
}
