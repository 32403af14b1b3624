/*
 * Lists and edits entries kept as "S_SBC" Statistics records, with access controlled by the owner
 * group number held in the record's "pv_owner_group" field. CreateStatistics opens a record by id
 * and hides existing records the tenant may not access. TryCreateNewStatistic accepts only a
 * record that does not exist yet (ID 0) and stamps it with the tenant's group. ToPhoneSystem
 * either creates the entry through ISbcService or updates fields on an existing record. Get
 * filters Service.Entries by group access and maps each entry through ToXAPI, which attaches
 * matching runtime data.
 */
using _BRIVOLIA.SBC;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Validators;

namespace XAPI.Wizards
{
    public class SBCService : IStatisticsEditorService<XSBC>
    {
        /// <summary>
        /// Holds the logger, which is passed into each SBC built in ToXAPI(Statistics).
        /// </summary>
        ILogger<SBCService> bla;
        private readonly IPhoneSystem PhoneSystem;
        private readonly ISbcService Service;
        private readonly ITenant Tenant;
        public SBCService(ILogger<SBCService> logger,
            IPhoneSystem phoneSystem, ISbcService sbcService, ITenant tenant)
        {
            bla = logger;
            PhoneSystem = phoneSystem;
            Service = sbcService;
            Tenant = tenant;
        }

        public Statistics CreateStatistics(string id)
        {
            // A record with ID 0 does not exist yet and skips the owner check. An existing record
            // whose owner group is not accessible is disposed, and the method returns null.
            Statistics stat = PhoneSystem.CreateStatistics("S_SBC", id);
            if (stat.ID != 0 && !IsAllowed(stat))
            {
                stat.Dispose();
                return null;
            }
            return stat;
        }

        public Statistics TryCreateNewStatistic(string id, ModelStack stack)
        {
            Statistics stat = CreateStatistics(id);
            // A hidden record and one that already exists produce the same ALREADY_IN_USE error on
            // Name.
            if (stat == null || stat.ID != 0)
            {
                stack.AddModelError("Name", "WARNINGS.XAPI.ALREADY_IN_USE");
                stat?.Dispose();
                return null;
            }
            // A tenant without its own group leaves the new record with a null owner.
            stat["pv_owner_group"] = Tenant.MyGroup?.Number;
            return stat;
        }

        private bool IsAllowed(Statistics stat)
        {
            var owner = stat["pv_owner_group"];
            return Tenant.IsGroupOwnedObjectAccessible(owner);
        }
        private XSBC ToXAPI(SBC sbc)
        {
            // Runtime data is matched by ID through a scan of all runtime records, so each entry
            // mapped costs one full pass.
            var rtd = PhoneSystem.GetAll<SbcRuntimeData>().FirstOrDefault(c => c.ID == sbc.ID);
            if (rtd != null)
                sbc.RunTimeData = new SBCConnection(rtd, sbc);
            return new XSBC
            {
                ProvisionLink = sbc.ProvisionLink,
                LocalIPv4 = sbc.LocalIPv4,
                PublicIP = sbc.PublicIP?.ToString(),
                HasConnection = sbc.HasConnection,
                Name = sbc.Name,
                DisplayName = sbc.DisplayName,
                Password = sbc.Password,
                Group = sbc.Group?.Number,
                PhoneMAC = sbc.PhoneMAC,
                PhoneUserId = GetUserId(sbc.PhoneUser),
                Version = sbc.RunTimeData?.GetVersion()
            };
        }

        /// <summary>
        /// Returns an ID only when the number resolves to an Extension. The looked-up DN is
        /// disposed before returning.
        /// </summary>
        private int? GetUserId(string number)
        {
            if (string.IsNullOrEmpty(number)) return null;
            using var dn = PhoneSystem.GetDNByNumber(number);
            return dn is Extension x ? x.ID : null;
        }

        public IEnumerable<XSBC> Get(ODataQueryOptions<XSBC> queryOptions)
        {
            return Service.Entries
                .Where(x => Tenant.IsGroupOwnedObjectAccessible(x.Group?.Number))
                .Select(ToXAPI);
        }

        public XSBC ToXAPI(Statistics stat, SelectExpandClause selectExpand = null)
        {
            return ToXAPI(new SBC(bla, stat, null));
        }

        public Action ToPhoneSystem(ModelStack stack, Statistics stat, XSBC model)
        {
            // A new record is created only when the tenant can access the requested group. A null
            // result from CreateXAPI is reported as DUPLICATE. The method then returns without
            // writing the other fields below.
            if (stat.ID == 0)
            {
                if (Tenant.IsGroupOwnedObjectAccessible(model.Group))
                {
                    if (Service.CreateXAPI(stat, model.Name, model.DisplayName, model.Password, model.Group) == null)
                        stack.AddModelError("Group", "WARNINGS.XAPI.DUPLICATE");
                }
                else
                {
                    stack.AddModelError("Group", "WARNINGS.XAPI.INVALID");
                }
                return null;
            }

            // On an existing record, the owner changes only when the requested group is null,
            // equals the current owner, or no Extension is yet linked through pv_phone_user. For
            // example, a record owned by G1 whose phone user resolves to an Extension rejects a
            // move to G2 and keeps G1.
            if (Tenant.IsGroupOwnedObjectAccessible(model.Group))
            {
                if (model.Group == null || model.Group == stat["pv_owner_group"]
                    || GetUserId(stat["pv_phone_user"]) == null) // Can only change owner until a DN is assigned
                    stat["pv_owner_group"] = model.Group;
                else
                    stack.AddModelError("Group", "WARNINGS.XAPI.INVALID");
            }
            else
            {
                stack.AddModelError("Group", "WARNINGS.XAPI.INVALID");
            }
            // These fields are written even when a Group error was recorded above.
            stat["link"] = model.DisplayName;
            stat["password"] = model.Password;

            stat["pv_phone_mac"] = model.PhoneMAC;
            return null;
        }
    }
}
