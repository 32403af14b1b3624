/*
 * Answers whether a MAC address is already used by a phone device, a multi-account device or a
 * gateway. The constructor takes a snapshot of all extensions and indexes their phone devices by
 * MAC, ignoring case, so later device changes are not seen. The extension snapshot stays held
 * until Dispose, while gateways are read afresh on every check.
 */
using System.Linq;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;

namespace XAPI.Wizards;

public sealed class MacAddressUniqueService : IMacAddressUniqueService, IDisposable
{
    private readonly IPhoneSystem _phoneSystem;
    private readonly IMultiaccountDeviceRepository _multiaccountDeviceRepository;
    private readonly IArrayDisposer<Extension> _extensions;
    /// <summary>
    /// Key is the MAC, compared without case; value lists every extension number and device pair
    /// that uses it.
    /// </summary>
    private readonly Dictionary<string, (string, PhoneDevice)[]> _pd;


    public MacAddressUniqueService(IPhoneSystem phoneSystem, IMultiaccountDeviceRepository multiaccountDeviceRepository)
    {
        _phoneSystem = phoneSystem;
        _multiaccountDeviceRepository = multiaccountDeviceRepository;
        _extensions = _phoneSystem.GetExtensions().GetDisposer();
        _pd = _extensions.SelectMany(ext => ext.PhoneDevices.Select(pd => (ext.Number, pd)))
            .GroupBy(pd => pd.pd.MAC, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, val => val.Select(item => ((string, PhoneDevice))item).ToArray(), StringComparer.OrdinalIgnoreCase);
    }

    public void Dispose()
    {
        _extensions.Dispose();
    }

    public string GetAssignedUser(string macAddress)
    {
        if (_pd.TryGetValue(macAddress, out var extMac))
        {
            // When several devices share the MAC, the first pair in enumeration order gives the
            // number; null is returned when none match.
            return extMac[0].Item1;
        }

        return null;
    }

    /// <summary>
    /// A null or empty MAC counts as unique. A device match is ignored when its ID equals exId or
    /// appears in deletedDevIds, so a device being saved again or removed does not clash with
    /// itself.
    /// </summary>
    public bool IsMACUnique(string macAddress, int? exId = null, int[] deletedDevIds = null)
    {
        if (string.IsNullOrEmpty(macAddress))
            return true;
        
        if (_multiaccountDeviceRepository.Find(macAddress) != null)
            return false;
        
        deletedDevIds ??= Array.Empty<int>();

        // All removed extensions should have their PhoneDevices removed too.
        // Searching all of the extensions is OK.
        if (_pd.TryGetValue(macAddress, out var extMac) &&
            extMac.Any(pd => pd.Item2.ID != exId && deletedDevIds.Contains(pd.Item2.ID) == false))
        {
            return false;
        }
        
        using var gateways = _phoneSystem.GetGateways().GetDisposer();
        foreach (var g in gateways)
        {
            // A gateway's MAC is read from its %%mac_address%% variable choice and compared
            // without case.
            if (g.VariableChoices.TryGetValue("%%mac_address%%", out var gateMac) &&
                macAddress.Equals(gateMac, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }
}
