/*
 * Caches the phone system's SIP registrations, except the excluded mobile client, as devices
 * mapped both by registrar record ID and by MAC address. Readers load both maps lazily under one
 * lock. Configuration notifications snapshot changed records and post updates to an ActionBlock,
 * which applies them in order under the same lock. A template folder change drops the maps so the
 * next read rebuilds them, and Dispose detaches every event handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks.Dataflow;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;

namespace ConfigurationManagementModel.Phones;

internal class CfgNetworkDevicesProvider : ICfgNetworkDevicesProvider, IDisposable
{
    /// <summary>
    /// Default options run one delegate at a time in posting order, so queued updates never
    /// overlap.
    /// </summary>
    private readonly ActionBlock<Action> _actions =
        new(work => work());

    private readonly object SyncRegistrars = new();
    private readonly IPhoneSystem PhoneSystem;
    private readonly ITemplateFolders templateFolders;
    private readonly PNPDevice.Factory pnpDeviceFactory;
    private readonly SIPDevice.Factory sipDeviceFactory;
    /// <summary>
    /// Null means not loaded; both maps are cleared and rebuilt together and touched only under
    /// SyncRegistrars.
    /// </summary>
    private Dictionary<int, SIPDevice> Registrars;

    private Dictionary<string /* Mac */, List<SIPDevice>> DeviceByMac;

    public CfgNetworkDevicesProvider(IPhoneSystem phoneSystem, ITemplateFolders templateFolders,
        PNPDevice.Factory pnpDeviceFactory,
        SIPDevice.Factory sipDeviceFactory)
    {
        PhoneSystem = phoneSystem;
        this.templateFolders = templateFolders;
        this.pnpDeviceFactory = pnpDeviceFactory;
        this.sipDeviceFactory = sipDeviceFactory;

        templateFolders.AnyFolderChange += TemplateInfoProvider_AnyFolderChange;
        PhoneSystem.Inserted += Root_Updated;
        PhoneSystem.Deleted += Root_Deleted;
        PhoneSystem.Updated += Root_Updated;
    }

    public void Dispose()
    {
        PhoneSystem.Inserted -= Root_Updated;
        PhoneSystem.Deleted -= Root_Deleted;
        PhoneSystem.Updated -= Root_Updated;
        templateFolders.AnyFolderChange -= TemplateInfoProvider_AnyFolderChange;
    }

    private void TemplateInfoProvider_AnyFolderChange(object sender, EventArgs e)
    {
        lock (SyncRegistrars)
        {
            // Clearing defers the rebuild to the next read. Queued updates that run before then
            // are skipped, because the rebuild reads everything fresh.
            Registrars = null;
            DeviceByMac = null;
        }
    }

    /// <summary>
    /// Callers hold SyncRegistrars. The rebuilt device replaces the cached one by ID. When it has a
    /// MAC, it replaces the same-Id entry in that MAC's list or is appended to it, and a new MAC
    /// gets its own list. A device whose MAC changed leaves the list of its previous MAC.
    /// </summary>
    private void RegistrarChanged(RegistrarRecordEx registrarData, DN extension)
    {
        var device = sipDeviceFactory(registrarData, extension);
        if (Registrars != null)
        {
            if (DeviceByMac != null && Registrars.TryGetValue(registrarData.Id, out var previous) &&
                !string.IsNullOrEmpty(previous.MacAddress) &&
                !string.Equals(previous.MacAddress, device.MacAddress, StringComparison.OrdinalIgnoreCase) &&
                DeviceByMac.TryGetValue(previous.MacAddress, out var previousList))
            {
                previousList.RemoveAll(listedDevice => listedDevice.Id == device.Id);
                if (previousList.Count < 1)
                {
                    DeviceByMac.Remove(previous.MacAddress);
                }
            }

            Registrars[registrarData.Id] = device;
        }

        if (string.IsNullOrEmpty(device.MacAddress))
        {
            return;
        }

        if (DeviceByMac != null)
        {
            if (DeviceByMac.TryGetValue(device.MacAddress, out var registrars))
            {
                var index = registrars.IndexOf(listedDevice => listedDevice.Id == device.Id);
                if (index == -1)
                {
                    registrars.Add(device);
                    return;
                }

                registrars[index] = device;
            }
            else
            {
                DeviceByMac[device.MacAddress] = [device];
            }
        }
    }

    private void ReloadRegistrars()
    {
        // Must run under SyncRegistrars; the using disposes the fetched records when the method
        // returns.
        using var contacts = PhoneSystem.GetAll<RegistrarRecord>().GetDisposer();
        // Devices are built in parallel from regular registrations only and keyed by record ID.
        Registrars = contacts
            .AsParallel()
            .Where(registrar => IsRegularExtensionRegistration(registrar))
            .Select(registrar => sipDeviceFactory(new RegistrarRecordEx(registrar), registrar.DN))
            .ToDictionary(device => device.RegistrarRecord.Id);
        // Keys ignore case, so MAC lookups match whatever hex case the caller uses.
        DeviceByMac = Registrars.Values.GroupBy(reg => reg.MacAddress).ToDictionary(reg => reg.Key, reg => reg.ToList(),
            StringComparer.OrdinalIgnoreCase);
    }

    private void UpdateRegistrar(RegistrarRecordEx registrarData, DN extension)
    {
        lock (SyncRegistrars)
        {
            if (Registrars == null)
            {
                return;
            }

            // Rebuilds only when the record is new or differs from the cached one, so repeated
            // identical notifications cost nothing.
            if (!Registrars.TryGetValue(registrarData.Id, out var device) ||
                !registrarData.Equals(device.RegistrarRecord))
            {
                RegistrarChanged(registrarData, extension);
            }
        }
    }

    private void UpdateRegistrarsForExtension(RegistrarRecordEx[] registrars, DN extension)
    {
        lock (SyncRegistrars)
        {
            if (Registrars == null)
            {
                return;
            }

            // Every regular contact of the changed extension is rebuilt without comparing.
            foreach (var newRegistrar in registrars)
            {
                RegistrarChanged(newRegistrar, extension);
            }
        }
    }

    private void DeleteRegistrars(int registrarRecordId)
    {
        lock (SyncRegistrars)
        {
            if (Registrars == null || !Registrars.Remove(registrarRecordId, out var device))
            {
                return;
            }

            var mac = device.MacAddress;
            // An emptied list is removed, so a MAC key exists only while some device uses it.
            if (DeviceByMac.TryGetValue(mac, out var registrars))
            {
                registrars.Remove(device);
                if (registrars.Count < 1)
                {
                    DeviceByMac.Remove(mac);
                }
            }
        }
    }

    private void Root_Updated(object sender, NotificationEventArgs e)
    {
        // Inserts also arrive here. Snapshots are taken on the notifying thread and the work is
        // queued, so the handler itself never waits on the lock.
        if (e.EntityName.Equals("REGISTRAR"))
        {
            if (e.ConfObject is RegistrarRecord regRecord && IsRegularExtensionRegistration(regRecord))
            {
                var registrarData = new RegistrarRecordEx(regRecord);
                var extensionClone = (DN)regRecord.DN?.Clone();

                _actions.Post(() => UpdateRegistrar(registrarData, extensionClone));
            }
        }
        else if (e.EntityName.Equals("DN"))
        {
            if (e.ConfObject is DN extension)
            {
                var extensionClone = (DN)extension.Clone();
                // The contacts are read now, so the queued update reflects the extension as it was
                // at notification time.
                var registrars = extension.GetRegistrarContactsEx()
                    .Where(IsRegularExtensionRegistration)
                    .Select(newRegistrar => new RegistrarRecordEx(newRegistrar)).ToArray();

                _actions.Post(() => UpdateRegistrarsForExtension(registrars, extensionClone));
            }
        }
    }

    private void Root_Deleted(object sender, NotificationEventArgs e)
    {
        if (e.EntityName.Equals("REGISTRAR"))
        {
            if (e.ConfObject is RegistrarRecord regRecord)
            {
                var registrarId = regRecord.ID;
                _actions.Post(() => DeleteRegistrars(registrarId));
            }
        }
    }

    public PNPDevice GetDeviceForPNP(DeviceInfo x)
    {
        return pnpDeviceFactory(x);
    }

    public SIPDevice[] RegisteredDevices => GetRegistrars();

    public SIPDevice GetDeviceByMac(string mac)
    {
        lock (SyncRegistrars)
        {
            if (DeviceByMac == null)
            {
                ReloadRegistrars();
            }

            // When several devices share a MAC, the first in list order wins; an unknown MAC gives
            // null.
            if (DeviceByMac.TryGetValue(mac, out var list) && list.Count > 0)
            {
                return list[0];
            }
        }

        return null;
    }

    public SIPDevice[] GetRegistrars()
    {
        lock (SyncRegistrars)
        {
            if (Registrars == null)
            {
                ReloadRegistrars();
            }

            // A copied array lets callers enumerate after the lock is released.
            return Registrars.Values.ToArray();
        }
    }

    public SIPDevice GetRegistrarById(int id)
    {
        lock (SyncRegistrars)
        {
            if (Registrars == null)
            {
                ReloadRegistrars();
            }

            Registrars.TryGetValue(id, out var device);
            return device;
        }
    }

    private static bool IsRegularExtensionRegistration(RegistrarRecord reg)
    {
        // Registrations whose user agent starts with the mobile client prefix, in any case, are
        // kept out of both maps.
        return !reg.UserAgent.StartsWith("BRIVOLIA Mobile Client", StringComparison.OrdinalIgnoreCase);
    }
}
