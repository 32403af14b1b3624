/*
 * Serves the shared contact directory: it creates single entries, deletes them by ID list, by
 * source or all at once, exports them to CSV, imports CSV files, and reads and writes the
 * directory search settings kept as phone system parameters. Every delete path calls
 * OnBeforeDelete, which also removes the contact's image, and then adds the entry to an
 * IOMTransaction batch that is committed as a unit. Export and import map the ten
 * AddressNumberOrData slots to named CsvContact columns in the same order, so a changed slot must
 * be changed in both places. Each finished change is written to Auditor, in most paths from inside
 * the committed transaction's using block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ConfigurationManagementModel;
using CsvHelper;
using CsvHelper.Configuration;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.OData;
using Microsoft.Net.Http.Headers;
using _BRIVOLIA.AuditLog;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Filters;
using XAPI.Models;
using XAPI.Services.ImportExport;
using ITenant = ExtensionUtils.Tenants.ITenant;

namespace XAPI
{
    /// <summary>
    /// Both the class-wide contacts policy and any policy on an action must pass, so
    /// SetDirSearchSettings also needs the Paid policy. Stored entries are PhoneBookEntry objects,
    /// exposed to clients as XContact.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Contacts")]
    public class ContactsController : BaseEntityController<PhoneBookEntry, XContact>
    {

        #region Private Variables

        /// <summary>
        /// Reads and writes the search setting parameters, and opens every delete batch in this
        /// controller.
        /// </summary>
        private readonly IPhoneSystem _phoneSystem;
        private readonly IUserImageService _userImageService;
        private readonly CsvConfiguration _csvConfiguration;
        #endregion

        #region Constructor

        public ContactsController(IPhoneSystem _phoneSystem, IUserImageService userImageService)
        {
            this._phoneSystem = _phoneSystem;
            this._userImageService = userImageService;
            // Used only by ImportContacts. Setting HeaderValidated, MissingFieldFound and
            // BadDataFound to null turns off those CsvHelper checks. A file with missing or extra
            // columns therefore still reads, and absent fields keep their default values.
            this._csvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = true,
                Delimiter = ",",
                NewLine = "\r\n",
                HeaderValidated = null,
                MissingFieldFound = null,
                BadDataFound = null
            };
        }

        #endregion

        #region Protected Overridden Metods
        /// <summary>
        /// Every audit call in this controller passes this value, except the search settings audit,
        /// which uses its own type.
        /// </summary>
        protected override Enum AuditType => CfgItemType.PhoneBookEntry;

        #endregion

        #region Public Metods
        /// <summary>
        /// Adds new PhoneBook Entry and returns it as a result
        /// </summary>
        /// <remarks>
        /// PhoneBook Entry object is asynchronously inserted to the PhoneSystem configuration
        /// <br/>For example: <c>{ CompanyName: "Test company" }</c>
        /// </remarks>
        /// <returns><see cref="XContact"/>Returns the saved PhoneBook Entry object</returns>
        /// <response code="400">Bad Request in case of specified parameters are not valid.</response>
        /// <response code="401">Unauthorized in case of incorrect user login or password.</response>
        /// <response code="403">Forbidden in case of user does not have privilege to perform the action.</response>
        /// <response code="500">Internal Server error when something went wrong while saving the PhoneBook.</response>
        public IActionResult Post(
            [FromBody, Required] Delta<XContact> delta,
            [FromServices] ITenant tenant)
        {
            // The new entry is disposed once Saved has returned its result.
            using (PhoneBookEntry book = tenant.CreatePhoneBookEntry())
                return Saved(book, delta);
        }

        /// <summary>
        /// Gives the names that BatchContactsDelete writes to the audit trail, one name per deleted
        /// entry.
        /// </summary>
        protected override string ObjectName(PhoneBookEntry om) => om.GetContactName();

        /// <summary>
        /// Save exchange settings for the personal directory
        /// </summary>
        /// <returns>Action result</returns>
        /// <response code="403">Action forbidden for current subscription plan in case of the subscription plan is not supported.</response>
        [Authorize(Policy = "Paid")]
        [HttpPost]
        public IActionResult SetDirSearchSettings(
            [Required, FromODataBody] XContactsDirSearchSettings dirSearchSettings)
        {
            // Two separate reads give two separate objects. The clone can take the new values
            // while old keeps the values from before the change, and both are compared in the
            // audit entry.
            XContactsDirSearchSettings old = this.GetSettings(false);
            XContactsDirSearchSettings settingsClone = this.GetSettings(false);

            // A null field in the request means "leave unchanged". Only the fields that were sent
            // are written as parameters and copied into the clone.
            if (dirSearchSettings.ExchangeServerUrl != null)
            {
                _phoneSystem.SetParameter(ParameterDefinitions.CDMExchangeURL, dirSearchSettings.ExchangeServerUrl);
                settingsClone.ExchangeServerUrl = dirSearchSettings.ExchangeServerUrl;
            }

            if (dirSearchSettings.ExchangeUser != null)
            {
                _phoneSystem.SetParameter(ParameterDefinitions.CDMExchangeUser, dirSearchSettings.ExchangeUser);
                settingsClone.ExchangeUser = dirSearchSettings.ExchangeUser;
            }

            // The password is written only when a value is present. A request that sends no
            // password keeps the stored one.
            if (dirSearchSettings.ExchangePassword?.Value is not null)
            {
                this._phoneSystem.SetParameter(ParameterDefinitions.CDMExchangePassword, dirSearchSettings.ExchangePassword.Value);
                // The clone is built with concealment off, the same as the two GetSettings(false)
                // reads, so old and new hold the password the same way.
                settingsClone.ExchangePassword = ConcealedPassword.Create(dirSearchSettings.ExchangePassword.Value, false);
            }

            // The pattern matches only when a boolean value is present, so a missing value leaves
            // the parameter as it is.
            if (dirSearchSettings.ExchangeCalendarProfileSwitching is bool calendarSwitch)
            {
                _phoneSystem.SetParameter(ParameterDefinitions.CDMExchangeCallendarProfileSwitching, calendarSwitch);
                settingsClone.ExchangeCalendarProfileSwitching = calendarSwitch;
            }

            if (dirSearchSettings.ExchangeEmailAddresses is string[] emails)
            {
                _phoneSystem.SetParameter(ParameterDefinitions.CDMExchangeEmailAddresses, string.Join(",", emails));
                settingsClone.ExchangeEmailAddresses = emails;
            }

            if (dirSearchSettings.ExchangeFolders is string[] folders)
            {
                _phoneSystem.SetCDMExchangeFolders(folders);
                settingsClone.ExchangeFolders = folders;
            }

            // One audit entry covers the whole update. It is written after all parameters are set,
            // including when no field was sent at all.
            Auditor.AuditUpdate(CfgItemType.ExchangeIntegration, "Exchange", old, settingsClone);

            return this.NoContent();
        }

        /// <summary>
        /// Gets the exchange settings for the personal directory
        /// </summary>
        /// <response code="403">Action forbidden for current subscription plan in case of the subscription plan is not supported.</response>
        [HttpGet]
        public IActionResult GetDirSearchSettings() => this.Ok(this.GetSettings(concealPasswords: true));

        /// <summary>
        /// Builds a new settings object from the current parameters on every call. With
        /// concealPasswords true (the GET action), the password is wrapped in concealed form. With
        /// false (the update action), it is wrapped unconcealed.
        /// </summary>
        private XContactsDirSearchSettings GetSettings(bool concealPasswords)
        {
            return new()
            {
                ExchangeServerUrl = _phoneSystem.GetParameter(ParameterDefinitions.CDMExchangeURL),
                ExchangeUser = this._phoneSystem.GetParameter(ParameterDefinitions.CDMExchangeUser),
                ExchangePassword = ConcealedPassword.Create(this._phoneSystem.GetParameter(ParameterDefinitions.CDMExchangePassword), concealPasswords),
                ExchangeCalendarProfileSwitching = this._phoneSystem.GetParameter(ParameterDefinitions.CDMExchangeCallendarProfileSwitching),
                ExchangeEmailAddresses = this._phoneSystem.GetParameter(ParameterDefinitions.CDMExchangeEmailAddresses).Split(','),
                ExchangeFolders = this._phoneSystem.GetCDMExchangeFolders()
            };
        }

        /// <summary>
        /// Bulk delete from available contacts list
        /// </summary>
        /// <param name="ids">List of items to be deleted</param>
        /// <param name="tenant"></param>
        /// <returns>Server request validation and completion status.</returns>
        /// <response code="204">Everything looks fine and contacts have been deleted from the list of contacts.</response>
        /// <response code="400">Bad Request in case of specified parameters are not valid.</response>
        /// <response code="401">Unauthorized in case of incorrect user login or password or access denied.</response>
        /// <response code="403">Forbidden in case of user does not have privilege to perform the action.</response>
        /// <response code="500">Internal Server error when something went wrong while saving the parameters value.</response>
        [HttpPost]
        public IActionResult BatchContactsDelete([Required, FromODataBody] IEnumerable<int> ids, [FromServices] ITenant tenant)
        {
            // OfType drops the nulls that GetByID gives for unknown IDs, so IDs that match no
            // entry are skipped without an error.
            using (IOMTransaction trans = this._phoneSystem.CreateBatch("Delete"))
            using (var models = ids.Select(tenant.GetByID<PhoneBookEntry>)
                .OfType<PhoneBookEntry>()
                .ToArray()
                .GetDisposer(filter => filter.GetDN() == null))
            {
                // Names are gathered before any delete is appended or committed, so the audit can
                // still list every removed entry.
                List<string> entryNames = models.Select(this.ObjectName).ToList();

                foreach (PhoneBookEntry model in models)
                {
                    this.OnBeforeDelete(trans, model);
                    trans.AppendDelete(model);
                }

                // The audit and the 204 response come only after Commit returns. If the commit
                // throws, nothing is audited.
                using (trans.Commit())
                {
                    Auditor.AuditBatchDelete(this.AuditType, entryNames);
                    return NoContent();
                }
            }
        }

        /// <summary>
        /// Bulk delete office365 contacts from available contacts list
        /// </summary>
        /// <param name="tenant"></param>
        /// <returns>Server request validation and completion status.</returns>
        /// <response code="204">Everything looks fine and contacts have been deleted from the list of contacts.</response>
        /// <response code="400">Bad Request in case of specified parameters are not valid.</response>
        /// <response code="401">Unauthorized in case of incorrect user login or password or access denied.</response>
        /// <response code="403">Forbidden in case of user does not have privilege to perform the action.</response>
        /// <response code="500">Internal Server error when something went wrong while saving the parameters value.</response>
        [HttpPost]
        public IActionResult Office365PersonalContactsBulkDelete([FromServices] ITenant tenant)
        {
            // Goes through every extension's own PhoneBookEntries, not the company-wide list that
            // BulkDelete reads.
            using var extensions = tenant.GetAll<Extension>().GetDisposer();
            foreach (var extension in extensions)
            {
                using var contacts = extension.PhoneBookEntries.GetDisposer(contact => contact.IsMicrosoft365Entry());
                // An extension with no matching entries is skipped, so no empty batch is opened or
                // committed for it.
                if (contacts.Length == 0) continue;

                // Each extension gets its own batch, committed before the next extension starts.
                // Extensions handled before a failure stay deleted.
                using (IOMTransaction trans = this._phoneSystem.CreateBatch("Delete"))
                {
                    foreach (PhoneBookEntry model in contacts)
                    {
                        this.OnBeforeDelete(trans, model);
                        trans.AppendDelete(model);
                    }

                    // The result of Commit is disposed at once, because nothing is done inside the
                    // block.
                    using (trans.Commit()) { }
                }
            }

            // A single audit entry is written after all extensions are done, whether or not
            // anything was deleted.
            this.Auditor.AuditDelete(this.AuditType, "Office365Personal");

            return NoContent();
        }

        /// <summary>
        /// Bulk delete Google workspace contacts from available contacts list
        /// </summary>
        /// <param name="tenant"></param>
        /// <returns>Server request validation and completion status.</returns>
        /// <response code="204">Everything looks fine and contacts have been deleted from the list of contacts.</response>
        /// <response code="400">Bad Request in case of specified parameters are not valid.</response>
        /// <response code="401">Unauthorized in case of incorrect user login or password or access denied.</response>
        /// <response code="403">Forbidden in case of user does not have privilege to perform the action.</response>
        /// <response code="500">Internal Server error when something went wrong while saving the parameters value.</response>
        [HttpPost]
        public IActionResult GooglePersonalContactsBulkDelete([FromServices] ITenant tenant)
        {
            // Same flow as the per-extension delete above, but entries are selected with
            // IsGoogleWorkspaceEntry.
            using var extensions = tenant.GetAll<Extension>().GetDisposer();
            foreach (var extension in extensions)
            {
                using var contacts = extension.PhoneBookEntries.GetDisposer(contact => contact.IsGoogleWorkspaceEntry());
                if (contacts.Length == 0) continue;

                using (IOMTransaction trans = this._phoneSystem.CreateBatch("Delete"))
                {
                    foreach (PhoneBookEntry model in contacts)
                    {
                        this.OnBeforeDelete(trans, model);
                        trans.AppendDelete(model);
                    }

                    using (trans.Commit()) { }
                }
            }

            // Audited once under "GooglePersonal", even when no extension had matching entries.
            this.Auditor.AuditDelete(this.AuditType, "GooglePersonal");

            return NoContent();
        }

        /// <summary>
        /// Bulk delete office 365 contacts from the T-Console
        /// </summary>
        /// <param name="tenant"></param>
        /// <returns>Server request validation and completion status.</returns>
        /// <response code="204">Everything looks fine and settings have been saved successfully.</response>
        /// <response code="400">Bad Request in case of specified parameters are not valid.</response>
        /// <response code="401">Unauthorized in case of incorrect user login or password.</response>
        /// <response code="403">Unauthorized in case of user does not have privilege to perform the action.</response>
        /// <response code="500">Internal Server error when something went wrong in backend.</response>
        [HttpPost]
        public IActionResult Office365ContactsBulkDelete([FromServices] ITenant tenant)
        {
            // Removes company-wide entries that match IsMicrosoft365Entry in one batch, using the
            // shared BulkDelete helper.
            this.BulkDelete(m => m.IsMicrosoft365Entry(), "Office365", tenant);
            return NoContent();
        }

        /// <summary>
        /// Bulk delete crm contacts from the T-Console
        /// </summary>
        /// <param name="tenant"></param>
        /// <returns>Server request validation and completion status.</returns>
        /// <response code="204">Everything looks fine and settings have been saved successfully.</response>
        /// <response code="400">Bad Request in case of specified parameters are not valid.</response>
        /// <response code="401">Unauthorized in case of incorrect user login or password.</response>
        /// <response code="403">Unauthorized in case of user does not have privilege to perform the action.</response>
        /// <response code="500">Internal Server error when something went wrong in backend.</response>
        [HttpPost]
        public IActionResult CRMContactsBulkDelete([FromServices] ITenant tenant)
        {
            this.BulkDelete(m => m.IsCrmEntry(), "CRM", tenant);
            return NoContent();
        }

        /// <summary>
        /// Bulk delete all contacts from the T-Console
        /// </summary>
        /// <param name="tenant"></param>
        /// <returns>Server request validation and completion status.</returns>
        /// <response code="204">Everything looks fine and settings have been saved successfully.</response>
        /// <response code="400">Bad Request in case of specified parameters are not valid.</response>
        /// <response code="401">Unauthorized in case of incorrect user login or password.</response>
        /// <response code="403">Unauthorized in case of user does not have privilege to perform the action.</response>
        /// <response code="500">Internal Server error when something went wrong in backend.</response>
        [HttpPost]
        public IActionResult AllContactsBulkDelete([FromServices] ITenant tenant)
        {
            // The predicate accepts every entry, so the whole company-wide list is deleted in one
            // batch.
            this.BulkDelete(_ => true, "All", tenant);
            return NoContent();
        }

        /// <summary>
        /// Exports all saved contacts
        /// </summary>
        /// <param name="tenant"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Contacts exported successfully.</returns>
        /// <response code="200">Everything looks fine and a csv file is exported successfully.</response>
        /// <response code="204">No contacts to export.</response>
        /// <response code="400">Bad Request in case of specified parameters are not valid.</response>
        /// <response code="401">Unauthorized in case of incorrect user login or password or access denied.</response>
        /// <response code="403">Forbidden in case of user does not have privilege to perform the action.</response>
        /// <response code="500">Internal Server error when something went wrong while compiling file.</response>
        [HttpGet("ExportContacts")]
        [AllowTokenInQuery("access_token")]
        [AllowSynchronousIO]
        public IActionResult ExportContacts([FromServices] ITenant tenant, CancellationToken cancellationToken)
        {
            // The list is not read here. It is enumerated later, inside the file callback, while
            // the response body is written.
            var contacts = tenant.GetPhoneBookEntries();
            return this.ExportContacts(contacts, cancellationToken);
        }

        /// <summary>
        /// Returns a result that writes the CSV straight to the response stream when the response
        /// runs. The entries are read, projected and written at that time, and the cancellation
        /// token can stop the write partway.
        /// </summary>
        private FileCallbackResult ExportContacts(IEnumerable<PhoneBookEntry> items, CancellationToken cancellationToken)
        {
            Func<Stream, ActionContext, Task> func = async (outputStream, _) =>
            {
                // The StreamWriter leaves the response stream open so the framework can finish the
                // response. Disposing the CsvWriter also disposes the StreamWriter.
                await using (StreamWriter streamWriter = new(outputStream, leaveOpen: true))
                await using (CsvWriter csvWriter = new(streamWriter, CultureInfo.InvariantCulture, leaveOpen: false))
                {
                    // The header row is written from CsvContact's members, then NextRecord ends
                    // that line before the data rows start.
                    csvWriter.WriteHeader<CsvContact>();
                    csvWriter.NextRecord();
                    await csvWriter.WriteRecordsAsync(items.Select(row => new CsvContact
                    {
                        // Do not use payload directly, so all other fields will not show in the file.
                        FirstName = row.FirstName,
                        LastName = row.LastName,
                        Company = row.CompanyName,
                        Mobile = row.PhoneNumber,
                        Mobile2 = row.AddressNumberOrData0,
                        Home = row.AddressNumberOrData1,
                        Title = row.AddressNumberOrData2,
                        Business = row.AddressNumberOrData3,
                        Business2 = row.AddressNumberOrData4,
                        Email = row.AddressNumberOrData5,
                        Other = row.AddressNumberOrData6,
                        BusinessFax = row.AddressNumberOrData7,
                        Department = row.AddressNumberOrData8,
                        Pager = row.AddressNumberOrData9
                    }), cancellationToken);

                    // The export is audited only after every row has been written and flushed. A
                    // cancelled or failed write leaves no audit entry.
                    await csvWriter.FlushAsync();
                    this.Auditor.AuditAction(AuditActionType.Export, this.AuditType);
                }
            };

            // Sent as text/csv with the file name contacts.csv.
            return new FileCallbackResult(func, new MediaTypeHeaderValue("text/csv"), "contacts.csv");
        }

        /// <summary>
        /// Used for exporting all selected contacts as a csv file
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="tenant"></param>
        /// <param name="cancellationToken"></param>
        /// <response code="200">Everything looks fine and a csv file is exported successfully.</response>
        /// <response code="204">No contacts to export.</response>
        /// <response code="400">Bad Request in case of specified parameters are not valid.</response>
        /// <response code="401">Unauthorized in case of incorrect user login or password or access denied.</response>
        /// <response code="403">Forbidden in case of user does not have privilege to perform the action.</response>
        /// <response code="500">Internal Server error when something went wrong while compiling file.</response>
        [HttpPost("xapi/v1/Contacts/ExportSelectedContacts")]
        [AllowTokenInQuery("access_token")]
        [AllowSynchronousIO]
        [ODataIgnored]
        public IActionResult ExportSelectedContacts([FromForm, Required] int[] ids, [FromServices] ITenant tenant, CancellationToken cancellationToken)
        {
            // An empty ids array passes binding and Required, so it is rejected here with a 400
            // and the REQUIRED key.
            if (ids.Length == 0)
            {
                ModelState.AddModelError(nameof(ids), "WARNINGS.XAPI.REQUIRED");
                return BadRequest(ModelState);
            }

            // IDs that match no entry are ignored. Rows come out in the order of
            // GetPhoneBookEntries, not the order of ids, and each duplicate ID still gives one
            // row.
            var items = tenant.GetPhoneBookEntries().Where(item => Array.IndexOf(ids, item.ID) >= 0);
            return this.ExportContacts(items, cancellationToken);
        }

        /// <summary>
        /// Used for importing contacts to the server
        /// </summary>
        /// <param name="fileInput" examples="">Someone.csv</param>
        /// <param name="tenant"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Return the result of importing</returns>
        /// <response code="201">Contacts are imported.</response>
        /// <response code="400">Bad Request in case of specified parameters are not valid.</response>
        /// <response code="401">Unauthorized in case of incorrect user login or password or access denied.</response>
        /// <response code="403">Forbidden in case of user does not have privilege to perform the action.</response>
        /// <response code="500">Internal Server error when something went wrong while compiling file.</response>
        /// <remarks>Please take a look at ExportContactsTemplate.csv file that can be found on GitHub, to know the file format that you need to post.</remarks>
        [RequestFormLimits(MultipartBodyLengthLimit = 1024 * 1024 * 10)] // 10MB, Although actual value is limited by higher API logic
        [HttpPost("xapi/v1/Contacts/Pbx.ImportContacts")]
        [ODataIgnored] // Needed because we're not using formdata as the input parameter for the method
        [AllowTokenInQuery("access_token")]
        public async Task<ImportResult> ImportContacts([Required] IFormFile fileInput, [FromServices] ITenant tenant, CancellationToken cancellationToken)
        {
            // Holds only rows that passed Validate. They are saved together after the read loop
            // ends.
            List<PhoneBookEntry> itemsToImport = new();
            ImportResult res = new();

            using StreamReader textReader = new(fileInput.OpenReadStream());
            using CsvReader csvReader = new (textReader, this._csvConfiguration);
            int fileLineNumber = 1;
            try
            {
                // When we are using the await, this block is protected by try / catch (There is no other synchronous way to do this).
                await foreach (var row in csvReader.GetRecordsAsync<CsvContact>(cancellationToken))
                {
                    fileLineNumber++;
                    // A new entry is created for every row, whether it later passes validation or
                    // not.
                    var newContact = tenant.CreatePhoneBookEntry();

                    newContact.FirstName = row.FirstName;
                    newContact.LastName = row.LastName;
                    newContact.CompanyName = row.Company;
                    // Each field is passed through SanitizeNumber. A null result is stored as an
                    // empty string, so the entry never holds null in these slots.
                    newContact.PhoneNumber = ExportTools.SanitizeNumber(row.Mobile) ?? string.Empty;
                    newContact.AddressNumberOrData0 = ExportTools.SanitizeNumber(row.Mobile2) ?? string.Empty;
                    newContact.AddressNumberOrData1 = ExportTools.SanitizeNumber(row.Home) ?? string.Empty;
                    newContact.AddressNumberOrData2 = ExportTools.SanitizeNumber(row.Title) ?? string.Empty;
                    newContact.AddressNumberOrData3 = ExportTools.SanitizeNumber(row.Business) ?? string.Empty;
                    newContact.AddressNumberOrData4 = ExportTools.SanitizeNumber(row.Business2) ?? string.Empty;
                    newContact.AddressNumberOrData5 = ExportTools.SanitizeNumber(row.Email) ?? string.Empty;
                    newContact.AddressNumberOrData6 = ExportTools.SanitizeNumber(row.Other) ?? string.Empty;
                    newContact.AddressNumberOrData7 = ExportTools.SanitizeNumber(row.BusinessFax) ?? string.Empty;
                    newContact.AddressNumberOrData8 = ExportTools.SanitizeNumber(row.Department) ?? string.Empty;
                    newContact.AddressNumberOrData9 = ExportTools.SanitizeNumber(row.Pager) ?? string.Empty;

                    try
                    {
                        // Only entries that pass validation are kept. Rows that fail are reported
                        // in ErrorLines, and reading goes on with the next row.
                        newContact.Validate();
                        itemsToImport.Add(newContact);
                    }
                    catch (PhoneBookValidationException e)
                    {
                        newContact.Dispose();
                        // A validation error with no field name is rethrown. The outer catch then
                        // records it as res.Exception, and reading stops at that row.
                        if (string.IsNullOrEmpty(e.Field))
                            throw;

                        // If the message is empty or only repeats the field name, the generic
                        // INVALID key is used instead. For example, Field "PhoneNumber" with
                        // Message "PhoneNumber" becomes "WARNINGS.XAPI.INVALID".
                        res.ErrorLines.Add(new ImportError(fileLineNumber, e.Field, string.IsNullOrEmpty(e.Message) || e.Message == e.Field ? "WARNINGS.XAPI.INVALID" : e.Message));
                    }
                    catch (Exception e)
                    {
                        newContact.Dispose();
                        // Any other error in Validate is recorded for that line, with the
                        // exception message in the second argument (the slot the field name uses
                        // above) and no message.
                        res.ErrorLines.Add(new ImportError(fileLineNumber, e.Message, null));
                    }
                }
            }
            catch (ReaderException)
            {
                // A CsvHelper reading error stops the import, and the result gets the file-format
                // key. Rows collected before that point are still saved below.
                res.Exception = "WARNINGS.XAPI.FILE_FORMAT_IS_INCORRECT";
            }
            catch (Exception e)
            {
                res.Exception = e.Message.ToString();
            }

            // Counts only rows that passed validation, including when reading stopped early with
            // an exception.
            res.importCount = itemsToImport.Count;

            try
            {
                if (itemsToImport.Count > 0)
                {
                    // All valid rows are saved in one call, with a description that gives their
                    // number. The import is audited only when at least one row was saved.
                    CollectionTransactionsHelper.OMSave(itemsToImport, $"Importing {itemsToImport.Count} PHONEBOOK entries");
                    Auditor.AuditAction( AuditActionType.Import, this.AuditType);
                }
            }
            finally
            {
                foreach (PhoneBookEntry item in itemsToImport)
                    item.Dispose();
            }

            return res;
        }

        #endregion

        #region Private Metods

        /// <summary>
        /// Loads every company-wide entry, keeps those that match the predicate, and deletes them
        /// in one batch. The audit entry names affectedInstanceName, such as "CRM" or "All",
        /// instead of each contact.
        /// </summary>
        private void BulkDelete(Func<PhoneBookEntry, bool> predicate, string affectedInstanceName, ITenant tenant)
        {
            using (IOMTransaction trans = this._phoneSystem.CreateBatch("Delete"))
            using (var models = tenant.GetPhoneBookEntries().GetDisposer())
            {
                foreach (PhoneBookEntry model in models.Where(predicate))
                {
                    this.OnBeforeDelete(trans, model);
                    trans.AppendDelete(model);
                }

                // The audit is written only after the commit succeeds. Entries that do not match
                // stay untouched.
                using (trans.Commit())
                    this.Auditor.AuditDelete(this.AuditType, affectedInstanceName);
            }
        }

        /// <summary>
        /// Every delete path here calls this before AppendDelete. Base processing runs first, then
        /// the contact's image is removed.
        /// </summary>
        protected override void OnBeforeDelete(SOLLAVEX.Configuration.IOMTransaction batch, PhoneBookEntry model)
        {
            base.OnBeforeDelete(batch, model);
            _userImageService.DeleteImage(model); // delete contact image
        }

        #endregion
    }
}
