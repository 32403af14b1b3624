/*
 * Builds the permission claims for a directory number when a token is issued. It starts from the
 * number's highest stored role and caps it to users for desktop-app or mobile-scope requests.
 * Otherwise it may lower the role when the caller's IP is not whitelisted, then expands it into
 * role names that depend on company mode, hosting and licensed modules. The final role is also
 * emitted as a MaxRole claim next to the converted role names.
 */
using ExtensionUtils;
using SOLLAVEX.Configuration;
using System.Net;
using System.Security.Claims;
using _BRIVOLIA.Authorization.Extensions;
using QuareZa;

namespace _BRIVOLIA.Authorization;

using Extension = SOLLAVEX.Configuration.Extension;

internal class ClaimsService(IUserGroupRolesService userLevelCache, IPhoneSystem phoneSystem, IWhitelistService whitelistService, ILicenseService licenseService) : IClaimsService
{
    public Claim[] GetClaims(DN dn, TokenRequestContext tokenRequestContext)
    {
        // Item2 of the cached tuple is the role name; it may be replaced below, and whatever is
        // left ends up in the MaxRole claim.
        string maxRole = userLevelCache.GetExtensionRole(dn).Item2;

        var claims = new List<Claim>();

        List<string> roles = new();

        if (dn is Extension)
        {
            roles.Add("MyUser");
        }

        // Desktop-app and mobile requests keep only MyUser, if it was added: maxRole is forced to
        // users and none of the whitelist, license or group-based roles below are added.
        if (tokenRequestContext.IsDesktopApp() || tokenRequestContext.Scope == "mobile")
        {
            maxRole = "users";
        }
        else
        {
            bool hosted3CX = phoneSystem.IsHosted3CX();
            var isMultiCompany = phoneSystem.IsMultiCompanyMode();
            // IPAddress.Parse throws FormatException for a string that is not an IP address, so
            // the context must carry a valid caller address on this path.
            var isWhiteListed = whitelistService.IsWhitelisted(IPAddress.Parse(tokenRequestContext.Ip));

            var paidApps = licenseService.GetModuleInfo(ModuleId.X_PaidApps)?.Expired == false;
            var newAppsEnabled = licenseService.GetModuleInfo(ModuleId.X_NewApps) is { Expired: false };
            // Both module checks are false when the module is absent (null) or expired, so the
            // write scope for apps needs a live new-apps module.
            var appsScope = newAppsEnabled ? "Apps.ReadWrite" : "Apps.Read";

            if (isMultiCompany)
            {
                // In multi-company mode only the two system roles are demoted off the whitelist: a
                // system_owners caller from a non-whitelisted IP becomes users, while group_owners
                // stays.
                maxRole = isWhiteListed ? maxRole : maxRole is "system_admins" or "system_owners" ? "users" : maxRole;
            }
            else
            {
                // In single-company mode every role except receptionists drops to users off the
                // whitelist.
                maxRole = isWhiteListed ? maxRole : maxRole is "receptionists" ? maxRole : "users";
            }

            // Reports needs a role other than users, receptionists and system_admins, plus at
            // least one non-hidden group membership whose rights allow seeing group recordings.
            if (maxRole is not "users" and not "receptionists" and not "system_admins" && dn.GroupMembership.Any(member => !member.IsHidden() && member.CumulativeRights is { canSeeGroupRecordings: true }))
            {
                roles.Add("Reports");
            }

            switch (maxRole)
            {
                case "system_owners":
                    roles.AddRange(["PhoneSystemAdmin", "Groups.Create", "Users", "Trunks", "GlobalAdmin", "Admin", appsScope]);

                    if (paidApps)
                    {
                        roles.Add("Branding");
                    }
                    if (!hosted3CX)
                    {
                        roles.Add("MachineAdmin");
                    }
                    break;
                case "system_admins":
                    roles.AddRange(["PhoneSystemAdmin", "Groups.Create", "Users", "Trunks", "Admin", appsScope]);

                    if (paidApps)
                    {
                        roles.Add("Branding");
                    }
                    if (!hosted3CX)
                    {
                        roles.Add("MachineAdmin");
                    }
                    break;
                case "group_owners":
                    roles.AddRange(["PhoneSystemAdmin", "Groups.ReadWrite", "Users", "Trunks", "GroupOwner"]);
                    if (isMultiCompany)
                    {
                        roles.Add("MyGroup");
                    }
                    break;
                case "group_admins":
                    roles.AddRange(["PhoneSystemAdmin", "Groups.ReadWrite", "Users", "Trunks", "GroupOwner"]);
                    if (isMultiCompany)
                    {
                        roles.Add("MyGroup");
                    }
                    break;
                case "managers":
                    roles.AddRange(["Groups.ReadWrite", "Users"]);
                    if (isMultiCompany)
                    {
                        roles.Add("MyGroup");
                    }
                    break;
                case "receptionists":
                    roles.Add("Groups.Read");
                    break;
                case "users":
                    break;
            }

            if (!isMultiCompany)
            {
                roles.Add("SingleCompany");
            }

            if (licenseService.IsProfessional)
            {
                roles.Add("Paid");
            }

            if (licenseService.IsEnterprise)
            {
                roles.Add("Enterprise");
            }
        }

        claims.Add(new Claim("MaxRole", maxRole));

        return [.. roles.RolesToClaims().Union(claims)];
    }
}
