/*
 * Manages allowed and denied IP address entries on top of BaseEntityController, which supplies
 * Saved, Patch and Auditor. This class adds duplicate checks before create and update, a bulk
 * delete, a serialized file import and the audit name of an entry. Duplicate checking parses the
 * address part of IPAddrMask and compares it, with the same block type, against every stored entry
 * except the one being edited. Validation problems go into ModelState through a ModelStack instead
 * of ending the request here.
 */
using _BRIVOLIA.AuditLog;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Services.ImportExport;
using XAPI.Services.ImportExport.BlockListIp;
using XAPI.Validators;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public class BlocklistController : BaseEntityController<BlackListEntry, XBlocklistAddr>
    {
        /// <summary>
        /// This semaphore is separate from the one in BlackListNumbersController, so a blocklist
        /// import can run alongside a blacklist import but never alongside another blocklist
        /// import.
        /// </summary>
        readonly static SemaphoreSlim ImportSync = new SemaphoreSlim(1);

        private readonly IPhoneSystem _phoneSystem;

        public BlocklistController(IPhoneSystem _phoneSystem)
        {
            this._phoneSystem = _phoneSystem;
        }

        /// <summary>
        /// BulkIpsDelete below uses this audit type, and it is also available to the base class.
        /// </summary>
        protected override Enum AuditType => CfgItemType.IpBlockList;

        public IActionResult Post(
            [FromBody]
            [Required]
            Delta<XBlocklistAddr> delta,
            [FromServices] IPhoneSystem phoneSystem
        )
        {
            var stack = new ModelStack(ModelState, "");
            var blockList = delta.GetInstance();
            ValidateUniqueIp(blockList, stack);

            // The tenant scope stays open while the new entry is created and saved, and both are
            // disposed when Saved returns.
            using (phoneSystem.GetTenant())
            using (var oEntry = phoneSystem.CreateBlackListEntry())
            {
                return Saved(oEntry, delta);
            }
        }

        public override IActionResult Patch(
            [Required] int key,
            [FromBody]
            [Required]
            Delta<XBlocklistAddr> delta,
            [FromServices] ITenant tenant)
        {
            var stack = new ModelStack(ModelState, "");
            var blockList = delta.GetInstance();

            // Passing key excludes the entry being edited, so saving it with its own address does
            // not count as a duplicate.
            ValidateUniqueIp(blockList, stack, key);
            return base.Patch(key, delta, tenant);
        }

        /// <summary>
        /// Adds at most one error, under IPAddrMask, and does nothing when the model or its
        /// IPAddrMask is null.
        /// </summary>
        private void ValidateUniqueIp(XBlocklistAddr blocklist, ModelStack stack, int? key = null)
        {
            if (blocklist is null)
                return;

            if (blocklist.IPAddrMask is not null)
            {
                if (!IPAddress.TryParse(blocklist.IPAddrMask.Split('/')[0], out var addr))
                {
                    stack.AddModelError(nameof(XBlocklistAddr.IPAddrMask), "WARNINGS.XAPI.INVALID");
                    return;
                }

                using (var blackListEntries = _phoneSystem.GetBlackListEntries().GetDisposer())
                {
                    // The comparison uses the text of the parsed address and ignores case. A deny
                    // entry and an allow entry for the same address do not clash, because
                    // BlockType must also match. When key is null, key != e.ID is true for every
                    // entry.
                    if (blackListEntries.Any(e =>
                        key != e.ID
                        && e.IPAddr.Equals(addr.ToString(), StringComparison.OrdinalIgnoreCase)
                        && e.BlockType == (int?)blocklist.BlockType))
                    {
                        stack.AddModelError(nameof(XBlocklistAddr.IPAddrMask), "WARNINGS.XAPI.DUPLICATE");
                    }
                }
            }
        }

        [HttpPost]
        public IActionResult BulkIpsDelete(
            [Required] [FromODataBody] IEnumerable<int> ids,
            [FromServices] IPhoneSystem phoneSystem
        )
        {
            // Every id must match an existing entry, and a single miss returns NotFound before
            // anything is deleted.
            using var bles = phoneSystem.GetBlackListEntries().GetDisposer();


            var deletedEntries = new List<BlackListEntry>();

            foreach (var idToDelete in ids)
            {
                var entry = bles.FirstOrDefault(x => x.ID.Equals(idToDelete));
                if (entry is not null)
                {
                    deletedEntries.Add(entry);
                }
                else
                {
                    return NotFound();
                }
            }


            // All matched entries are deleted in one call, then audited as a single
            // comma-separated list of ObjectName texts.
            phoneSystem.DeleteBlackListEntries(deletedEntries);
            Auditor.AuditDelete(AuditType, string.Join(',', deletedEntries.Select(ObjectName)));
            return NoContent();
        }

        [HttpPost("xapi/v1/Blocklist/Import")]
        [ODataIgnored]
        public async Task<ImportResult> Import(
          [Required] IFormFile file,
          [FromServices] IBlockListIpImportExport blockListIpImportExport
        )
        {
            // The wait sits outside the try block, so the Release in finally runs only once the
            // semaphore has actually been taken.
            await ImportSync.WaitAsync();
            try
            {
                using var reader = new StreamReader(file.OpenReadStream());
                return blockListIpImportExport.ImportFile(reader);
            }
            finally
            {
                ImportSync.Release();
            }
        }

        protected override string ObjectName(BlackListEntry ble)
        {
            var fixedIpMask = IpAddressFuncs.GetFixedIpMask(ble);
            string maskStr = "";
#pragma warning disable CS0618
            if (IPAddress.TryParse(fixedIpMask, out var address))
            {
                maskStr = $"/{IpAddressFuncs.GetBitsInMask(address)}";
            }
#pragma warning restore CS0618
            return (ble.BlockType == 0 ? "Denied" : "Allowed") + ": " + ble.IPAddr + maskStr;
        }
    }
}
