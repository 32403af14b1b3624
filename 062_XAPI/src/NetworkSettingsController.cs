/*
 * Backs an admin-only OData endpoint that reads and partially updates the phone system's network
 * configuration, and lists local addresses. Get and Patch both build their view through
 * LoadNetworkSettings, which gathers every value from IPhoneSystem parameters and CustomProperties
 * into one XNetworkSettings. Patch snapshots the current settings, applies the request delta,
 * makes STUN servers and a static public IP exclusive, validates, and then writes only the fields
 * that remain set. It then audits the snapshot against what was sent. GetIfaces stands apart and
 * reads addresses straight from the operating system.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.NetworkInformation;
using ConfigurationManagementModel;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using XAPI.Models;
using ExtensionUtils;
using SOLLAVEX.Configuration;
using _BRIVOLIA.AuditLog;
using NetworkInterface = System.Net.NetworkInformation.NetworkInterface;

namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Admin")]
public sealed class NetworkSettingsController : ODataController
{
    public IActionResult Get([FromServices] IPhoneSystem ps)
    {
        return Ok(LoadNetworkSettings(ps));
    }

    /// <summary>
    /// Every call reads each value from ps again, with no caching. Get therefore shows the stored
    /// configuration as it is now, and Patch's snapshot holds the state from before any write.
    /// </summary>
    private static XNetworkSettings LoadNetworkSettings(IPhoneSystem ps)
    {
        return new XNetworkSettings
        {
            PublicInterface = CustomProperties.GetPublicInterface(ps),
            IpV6BindingEnabled = ps.GetParameter(ParameterDefinitions.IPv6BindingEnabled),
            StunDisabled = CustomProperties.GetSTUNDisabled(ps),
            PublicStaticIP = CustomProperties.GetPublicIP(ps),
            StunPrimaryHost = CustomProperties.GetSTUNPrimaryHost(ps),
            StunPrimaryPort = CustomProperties.GetSTUNPrimaryPort(ps),
            StunSecondaryHost = CustomProperties.GetSTUNSecondaryHost(ps),
            StunSecondaryPort = CustomProperties.GetSTUNSecondaryPort(ps),
            StunThirdHost = CustomProperties.GetSTUNThirdHost(ps),
            StunThirdPort = CustomProperties.GetSTUNThirdPort(ps),
            StunQuery = ps.GetParameter(ParameterDefinitions.StunCheck),
            PbxPublicFQDN = CustomProperties.GetPBXPublicFQDN(ps),
            DirectSIPAllowExternal = CustomProperties.GetDirectSIPAllowExternal(ps),
            DirectSIPLocalDomain = CustomProperties.GetDirectSIPLocalDomain(ps),
            SipPort = CustomProperties.GetSIPPort(ps),
            TunnelPort = CustomProperties.GetTunnelPort(ps),
            AllowSourceAsOutbound = CustomProperties.GetAllowSourceAsOutbound(ps),
            FirewallKeepAlive = ps.GetParameter(ParameterDefinitions.FirewallKeepAlive),
            FirewallKeepAliveInterval = ps.GetParameter(ParameterDefinitions.FirewallKeepAliveInterval)
        };
    }

    public IActionResult Patch([FromBody] [Required] Delta<XNetworkSettings> delta,
        [FromServices] IPhoneSystem ps, [FromServices] IRequestAudit auditor)
    {
        // This must run before any Set call. Otherwise the audit's old value would already contain
        // the new settings.
        var oldValue = LoadNetworkSettings(ps);

        // The checks below treat a null field as "not supplied", so only properties present in the
        // request body can reach a Set call.
        var entity = delta.GetInstance();

        if (entity == null) return BadRequest(ModelState);

        // The mode comes from the request's StunDisabled, or from the stored value if the request
        // omits it. For example, a body of {StunDisabled:true, StunPrimaryHost:"h"} clears the
        // host, so it is never written. With STUN stored as enabled, a body of
        // {PublicStaticIP:"x"} has its IP dropped and changes nothing.
        if (entity.StunDisabled ?? CustomProperties.GetSTUNDisabled(ps))
        {
            entity.StunPrimaryHost = null;
            entity.StunPrimaryPort = null;
            entity.StunSecondaryHost = null;
            entity.StunSecondaryPort = null;
            entity.StunThirdHost = null;
            entity.StunThirdPort = null;
            entity.StunQuery = null;
        }
        else
            entity.PublicStaticIP = null;

        // Validation runs after the clearing, so fields of the inactive mode cannot fail the
        // request. A failure returns 400 before any setting is written.
        if (!TryValidateModel(entity)) return BadRequest(ModelState);

        // Each setting below is written only when supplied, and each write goes directly to ps.
        if (entity.PublicInterface != null)
            CustomProperties.SetPublicInterface(ps, entity.PublicInterface);

        if (entity.IpV6BindingEnabled.HasValue)
            ps.SetParameter(ParameterDefinitions.IPv6BindingEnabled, entity.IpV6BindingEnabled.Value);

        if (entity.StunDisabled.HasValue)
            CustomProperties.SetSTUNDisabled(ps, entity.StunDisabled.Value);

        if (entity.StunPrimaryHost != null)
            CustomProperties.SetSTUNPrimaryHost(ps, entity.StunPrimaryHost);

        if (entity.StunPrimaryPort.HasValue)
            CustomProperties.SetSTUNPrimaryPort(ps, entity.StunPrimaryPort.Value);

        if (entity.StunSecondaryHost != null)
            CustomProperties.SetSTUNSecondaryHost(ps, entity.StunSecondaryHost);

        if (entity.StunSecondaryPort.HasValue)
            CustomProperties.SetSTUNSecondaryPort(ps, entity.StunSecondaryPort.Value);

        if (entity.StunThirdHost != null)
            CustomProperties.SetSTUNThirdHost(ps, entity.StunThirdHost);

        if (entity.StunThirdPort.HasValue)
            CustomProperties.SetSTUNThirdPort(ps, entity.StunThirdPort.Value);

        if (entity.StunQuery.HasValue)
            ps.SetParameter(ParameterDefinitions.StunCheck, entity.StunQuery.Value);

        if (entity.PbxPublicFQDN != null)
            CustomProperties.SetPBXPublicFQDN(ps, entity.PbxPublicFQDN);

        if (entity.DirectSIPAllowExternal.HasValue)
            CustomProperties.SetDirectSIPAllowExternal(ps, entity.DirectSIPAllowExternal.Value);

        if (entity.DirectSIPLocalDomain != null)
            CustomProperties.SetDirectSIPLocalDomain(ps, entity.DirectSIPLocalDomain);

        if (entity.SipPort.HasValue)
            CustomProperties.SetSIPPort(ps, entity.SipPort.Value);

        if (entity.TunnelPort.HasValue)
            CustomProperties.SetTunnelPort(ps, entity.TunnelPort.Value);

        if (entity.AllowSourceAsOutbound.HasValue)
            CustomProperties.SetAllowSourceAsOutbound(ps, entity.AllowSourceAsOutbound.Value);

        if (entity.FirewallKeepAlive.HasValue)
            ps.SetParameter(ParameterDefinitions.FirewallKeepAlive, entity.FirewallKeepAlive.Value);

        if (entity.FirewallKeepAliveInterval.HasValue)
            ps.SetParameter(ParameterDefinitions.FirewallKeepAliveInterval, entity.FirewallKeepAliveInterval.Value);

        // This value is non-null here only when STUN ends up disabled, because the branch above
        // nulls it in the other case.
        if (entity.PublicStaticIP != null)
            CustomProperties.SetPublicIP(ps, entity.PublicStaticIP);

        // The new value logged is the request entity, not a fresh reload. Omitted fields and
        // cleared STUN fields appear as null rather than as their stored values.
        auditor.AuditUpdate(CfgItemType.AppAppSetting, null, oldValue, entity);

        return NoContent();
    }

    [HttpGet]
    public IActionResult GetIfaces()
    {
        // Tunnel interfaces are skipped. Every unicast address of the remaining interfaces is kept
        // only if IsAccessibleAddress accepts it. If nothing passes, the response is an empty list
        // rather than an error.
        var ipaddrs = NetworkInterface.GetAllNetworkInterfaces()
            .Where(i => i.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
            .SelectMany(i => i.GetIPProperties().UnicastAddresses)
            .Where(GenericUtilsNet.IPExtensions.IsAccessibleAddress)
            .Select(addr => addr.Address)
            .ToArray();

        // Addresses are returned as their string forms, so IPv4 and IPv6 entries can appear side
        // by side in one list.
        return Ok(ipaddrs.Select(i => i.ToString()));
    }
}
