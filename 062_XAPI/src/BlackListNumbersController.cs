/*
 * Exposes the phone number blacklist as an OData entity set, reading and writing it through
 * IPhoneBlackList only as a whole array. Each change loads every entry, edits or filters the list
 * in memory, then hands the complete array back with SetPhoneBlackListEntries. Entries are
 * addressed by CallerID_orig, which ToXAPI exposes as Id, while duplicate checks compare the
 * editable CallerID. Each successful change is recorded in the audit log after it is saved, and
 * file imports are serialized by a static semaphore.
 */
using ConfigurationManagementModel;
using _BRIVOLIA.AuditLog;
using ExtensionUtils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using XAPI.Models;
using XAPI.Services.ImportExport;

namespace XAPI
{
    /// <summary>
    /// Handles phone black list numbers
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public sealed class BlackListNumbersController : ODataController
    {
        private readonly IPhoneBlackList _phoneBlackList;
        private readonly IRequestAudit _auditor;

        public BlackListNumbersController(IPhoneBlackList phoneBlackList, IRequestAudit _auditor)
        {
            _phoneBlackList = phoneBlackList;
            this._auditor = _auditor;
        }

        /// <summary>
        /// EnsureStableOrdering is off, so OData applies paging and $orderby to the projected list
        /// without adding its own sort by key.
        /// </summary>
        [EnableQuery(EnsureStableOrdering = false)]
        public IActionResult Get()
        {
            var data = _phoneBlackList.GetPhoneBlackListEntries()
                .Select(ToXAPI).ToList();

            return Ok(data);
        }

        /// <summary>
        /// This is a linear search over all entries, and the key is matched against CallerID_orig
        /// rather than the current CallerID.
        /// </summary>
        public IActionResult Get(
            [Required] string key
        )
        {
            var data = _phoneBlackList.GetPhoneBlackListEntries()
                .FirstOrDefault(x => x.CallerID_orig == key);

            if (data is null)
            {
                return NotFound();
            }

            return Ok(ToXAPI(data));
        }


        [HttpPost]
        public IActionResult BulkNumbersDelete(
            [Required] [FromODataBody] IEnumerable<string> ids
        )
        {
            // The entries are copied into a List so they can be removed as ids are matched,
            // without altering the array the service returned.
            var entries = new List<PhoneBlackListEntry>(_phoneBlackList.GetPhoneBlackListEntries());

            var deletedEntries = new List<PhoneBlackListEntry>();

            foreach (var idToDelete in ids)
            {
                // A matched entry is removed from the list, so an id listed twice is not found the
                // second time and the whole request ends with NotFound.
                var entry = entries.FirstOrDefault(x => x.CallerID_orig.Equals(idToDelete));

                if (entry is not null)
                {
                    entries.Remove(entry);
                    deletedEntries.Add(entry);
                }
                else
                {
                    // Returning here skips the save below, so the stored list stays unchanged
                    // unless every requested id is found.
                    return NotFound();
                }
            }

            _phoneBlackList.SetPhoneBlackListEntries(entries.ToArray());
            // The audit text joins the current CallerID values with ", ", for example "100, 200".
            _auditor.AuditDelete(CfgItemType.IpPhoneBlackList, string.Join(", ", deletedEntries.Select(x => x.CallerID)));
            return NoContent();
        }


        public IActionResult Post(
            [FromBody]
            [Required]
            Delta<XBlackListNumber> delta
        )
        {
            var model = delta.GetInstance();

            string id;
            // The assignment inside the condition captures CallerId only after validation passes,
            // and a null CallerId is rejected the same way as an invalid model.
            if (!TryValidateModel(model) || (id = model.CallerId) is null)
            {
                return BadRequest(ModelState);
            }

            var entries = _phoneBlackList.GetPhoneBlackListEntries();
            
            // Once the list holds 9999 entries, no more are accepted, and the response carries a
            // message key instead of ModelState.
            if (entries.Length >= 9999)
            {
                return BadRequest("WARNINGS.BLACKLIST_NUMBER_LIMIT_EXCEEDED");
            }
            
            if (entries.Any(x => x.CallerID == id))
            {
                ModelState.AddModelError(nameof(XBlackListNumber.CallerId), "WARNINGS.XAPI.ALREADY_IN_USE");
                return BadRequest(ModelState);
            }


            var newEntry = new PhoneBlackListEntry
            {
                CallerID = model.CallerId,
                Description = model.Description
            };

            // A new array is built from the old entries plus the new one, and it replaces the
            // stored list.
            _phoneBlackList.SetPhoneBlackListEntries([..entries, newEntry]);

            _auditor.AuditCreate(CfgItemType.IpPhoneBlackList, id, newEntry);

            return Created(ToXAPI(newEntry));
        }


        public IActionResult Patch(
            [Required] string key,
            [FromBody]
            [Required]
            Delta<XBlackListNumber> delta)
        {
            // The instance has only the properties sent in the request applied, so the null checks
            // below leave unsent fields unchanged.
            var model = delta.GetInstance();
            if (!TryValidateModel(model))
            {
                return BadRequest(ModelState);
            }

            var existingEntries = _phoneBlackList.GetPhoneBlackListEntries();
            var entry = existingEntries.FirstOrDefault(x => x.CallerID_orig == key);

            if (entry is null)
            {
                return NotFound();
            }

            // This snapshot is taken before the edits below, so the audit entry can show the old
            // values next to the new ones.
            var oldModel = ToXAPI(entry);

            if (model.CallerId is not null)
            {
                // The duplicate check skips any entry whose CallerID_orig equals key.
                if (existingEntries.Any(x => x.CallerID == model.CallerId && x.CallerID_orig != key))
                {
                    ModelState.AddModelError(nameof(XBlackListNumber.CallerId), "WARNINGS.XAPI.ALREADY_IN_USE");
                    return BadRequest(ModelState);
                }

                // The entry object is an element of existingEntries, so changing it here and
                // passing the same array back below is what saves the edit.
                entry.CallerID = model.CallerId;
            }

            if (model.Description is not null)
            {
                entry.Description = model.Description;
            }

          
            _phoneBlackList.SetPhoneBlackListEntries(existingEntries);


            // The audit records the incoming model, in which fields that were not sent are null.
            _auditor.AuditUpdate(CfgItemType.IpPhoneBlackList, key, oldModel, model);

            return NoContent();
        }

        public IActionResult Delete(
            [Required] string key
        )
        {
            var existingEntries = _phoneBlackList.GetPhoneBlackListEntries();
            var entry = existingEntries.FirstOrDefault(x => x.CallerID_orig == key);

            if (entry is null)
            {
                return NotFound();
            }

            // The entry is removed by reference, and every other entry keeps its original order.
            _phoneBlackList.SetPhoneBlackListEntries(existingEntries.Where(x => x != entry).ToArray());


            _auditor.AuditDelete(CfgItemType.IpPhoneBlackList, key);

            return NoContent();
        }

        /// <summary>
        /// The semaphore is static with capacity 1, so only one blacklist import runs at a time
        /// across all requests and controller instances.
        /// </summary>
        readonly static SemaphoreSlim ImportSync = new SemaphoreSlim(1);

        [Microsoft.AspNetCore.Mvc.Route("xapi/v1/BlackListNumbers/Import")]
        [HttpPost]
        [ODataIgnored]
        public async Task<ImportResult> ImportBlackListNumbers(
            [Required] IFormFile file)
        {
            try
            {
                await ImportSync.WaitAsync();
                // The import is audited before it runs, so the record exists even if the import
                // throws.
                _auditor.AuditAction(AuditActionType.Import, CfgItemType.IpPhoneBlackList, file.FileName);
                return await BlackListImportExport.ImportAsync(_phoneBlackList, file.OpenReadStream());
            }
            finally
            {
                ImportSync.Release();
            }
        }


        /// <summary>
        /// Id comes from CallerID_orig, so clients address entries with the same value that Get,
        /// Patch and Delete match on.
        /// </summary>
        private XBlackListNumber ToXAPI(PhoneBlackListEntry entry) =>
            new()
            {
                Id = entry.CallerID_orig,
                CallerId = entry.CallerID,
                Description = entry.Description
            };
    }
}
