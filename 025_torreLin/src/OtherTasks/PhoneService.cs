/*
 * Keeps an in-memory cache of each extension's phone devices, keyed by extension ID and matched by
 * MAC without regard to case, and reacts to configuration notifications. At start it builds the
 * cache, deletes SBC entries whose MAC belongs to no router phone, and then subscribes to insert,
 * update and delete events. Extension changes are compared with the cache: new or RPS-relevant
 * changed phones are queued for registration, removed phones are unregistered and their router SBC
 * entries deleted, and settings changes trigger reprovisioning. A new registrar record from a
 * phone triggers a one-time RPS unregistration. RPS calls for one extension run one at a time
 * through that extension's queue.
 */
using _BRIVOLIA.SBC;
using Autofac;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;

namespace _torreLin.OtherTasks
{
    class PhoneService : IHostedService, IDisposable
    {
        private IPhoneSystem phoneSystem;
       private IRpsService rpsService;
        private readonly IntParameter AutoUnregisterOff;
        private readonly ILogger Logger;
        private readonly IntParameter Use3cxRps;

        private ISbcService sbcService;
        private IPhoneTemplates templates;
        private ITemplatesFactory templatesFactory;
        /// <summary>
        /// Cached phone data per extension ID, which CheckForPhoneChanges compares against. Entries
        /// are replaced rather than changed in place, because PhoneInfo values are rebuilt with
        /// `with`.
        /// </summary>
        private readonly Dictionary<int, List<PhoneInfo>> ExtensionPhones;
        /// <summary>
        /// One serial queue per extension, created lazily by GetRpsQueue, so register and
        /// unregister jobs for the same extension run in the order they were posted.
        /// </summary>
        private readonly Dictionary<int, ActionBlock<Func<Task>>> RegistrationQueues;

        public PhoneService(IPhoneSystem PhoneSystem, IRpsService RpsService, ISbcService SbcService, IPhoneTemplates Templates, ITemplatesFactory TemplatesFactory, ILoggerFactory LoggerFactory)
        {
            phoneSystem = PhoneSystem;
            rpsService = RpsService;
            sbcService = SbcService;
            templates = Templates;
            templatesFactory = TemplatesFactory;
            Logger = LoggerFactory.CreateLogger("BRIVOLIA.PS");
            ExtensionPhones = new Dictionary<int, List<PhoneInfo>>();
            RegistrationQueues = new Dictionary<int, ActionBlock<Func<Task>>>();

            // Both parameters are disposed in Dispose.
            AutoUnregisterOff = new IntParameter("RPS_AUTO_UNREG_DISABLE", phoneSystem, 0);
            Use3cxRps = new IntParameter(ParameterDefinitions.UseRpcForLocalPhones.Name, phoneSystem, 1);
        }

        public Task StartAsync(System.Threading.CancellationToken cancellationToken)
        {
            Logger.LogInformation("Starting");
            // The cache is built before the handlers are attached, so the first event is compared
            // against a filled cache.
            Initialize();
            phoneSystem.Deleted += PhoneSystem_Deleted;
            // Inserts and updates share one handler; a newly inserted extension simply has no
            // cache entry yet.
            phoneSystem.Inserted += PhoneSystem_Updated;
            phoneSystem.Updated += PhoneSystem_Updated;
            Logger.LogInformation("Started");
            return Task.CompletedTask;
        }

        void Initialize()
        {
            using (var exts = phoneSystem.GetAll<Extension>().GetDisposer())
            {
                // Upper-cased MACs of every phone that has a router SBC name, used below to find
                // orphaned SBC entries.
                HashSet<string> sbcmacs = new HashSet<string>();
                
                foreach (var item in exts)
                {
                    var devices = new List<PhoneInfo>();
                    foreach (var x in item.PhoneDevices)
                    {
                        // A device that fails to build a PhoneInfo is logged and left out of the
                        // cache, so it will look new on the next update of its extension.
                        try
                        {
                            var pi = new PhoneInfo(x, templates);
                            devices.Add(pi);
                            if (pi.RouterSbcName != null)
                                sbcmacs.Add(x.MAC.ToUpperInvariant());
                        }
                        catch (Exception ex)
                        {
                            Logger.LogWarning(ex, "PS");
                        }
                    }
                    // TryAdd keeps the first list if the same ID appears twice.
                    ExtensionPhones.TryAdd(item.ID, devices);
                }

                Logger.LogInformation("Found {Count} router phones", sbcmacs.Count);

                // ToArray takes a snapshot because entries are deleted inside the loop. Entries
                // without a MAC are never removed, and an entry with PhoneMAC "aa11" is kept only
                // if some router phone has MAC "AA11" in any case.
                foreach (var sbcEntry in sbcService.Entries.ToArray())
                {
                    if (!string.IsNullOrEmpty(sbcEntry.PhoneMAC) && !sbcmacs.Contains(sbcEntry.PhoneMAC.ToUpperInvariant()))
                    {
                        Logger.LogInformation("Removing orphan SBC '{DisplayName}' for MAC {Mac}", sbcEntry.DisplayName, sbcEntry.PhoneMAC);
                        sbcService.Delete(sbcEntry.Name);
                    }
                }
            }
        }

        public Task StopAsync(System.Threading.CancellationToken cancellationToken)
        {
            phoneSystem.Deleted -= PhoneSystem_Deleted;
            phoneSystem.Inserted -= PhoneSystem_Updated;
            phoneSystem.Updated -= PhoneSystem_Updated;

            // Completing each queue stops new posts; the returned task finishes once the RPS jobs
            // already queued have run.
            RegistrationQueues.Values.ForEach(x => x.Complete());
            Logger.LogInformation("Stopped");
            return Task.WhenAll(RegistrationQueues.Values.Select(x => x.Completion).ToArray());
        }

        public void Dispose()
        {
            AutoUnregisterOff.Dispose();
            Use3cxRps.Dispose();
        }

        void PhoneSystem_Updated(object sender, NotificationEventArgs e)
        {
            if (e.EntityName == "DN")
            {
                if (e.ConfObject is Extension ext)
                    CheckForPhoneChanges(ext);
            }
            else if (e.EntityName == "REGISTRAR" && e.Operation == UpdateOperation.Inserted)
            {
                // Only registrar inserts whose user agent does not start with the checked prefix
                // (ordinal, case-sensitive) are treated as a phone registration.
                if (e.ConfObject is RegistrarRecord reg && !reg.UserAgent.StartsWith("BRIVOLIA", StringComparison.Ordinal))
                {
                    RemoveFromRPS(reg);
                }
            }
        }

        /// <summary>
        /// Works out removed, new and changed phones by MAC, updating the cached list as it goes,
        /// then acts on them. Removed phones are cleaned up, changed settings are reprovisioned,
        /// and new or RPS-relevant changes are posted for registration only when RPS use is on.
        /// </summary>
        void CheckForPhoneChanges(Extension ext)
        {
            var changed = new List<PhoneInfo>();
            var reprovision = new List<PhoneDevice>();
            var current = ext.PhoneDevices;
            // An extension seen for the first time gets an empty list, so all of its phones count
            // as new.
            if (!ExtensionPhones.TryGetValue(ext.ID, out var arr))
            {
                arr = new List<PhoneInfo>();
                ExtensionPhones.Add(ext.ID, arr);
            }

            var removed = arr.Where(x => current.FirstOrDefault(y => EqualNoCase(x.MAC, y.MAC)) == null).ToList();
            foreach (var item in removed)
            {
                Logger.LogInformation("Removed {Data}", item);
                arr.Remove(item);
            }

            foreach (var cur in current)
            {
                var old = arr.FirstOrDefault(x => EqualNoCase(x.MAC, cur.MAC));

                if (old == null)
                {
                    var newdata = new PhoneInfo(cur, templates);
                    arr.Add(newdata);
                    Logger.LogInformation("Added new {Data}", newdata);
                    if (newdata.RpsCapable)
                    {
                        changed.Add(newdata);
                    }
                    else
                    {
                        Logger.LogInformation("{Mac} No RPS support", cur.MAC);
                    }
                }
                else
                {
                    var upd = false;
                    bool rpsChanged = false;
                    // Item3 of the SBC name tuple is the value compared as the phone's secret.
                    var sec = LocalPhoneDevice.GetSbcName(cur).Item3;
                    if (!EqualNoCase(old.NetworkInterface, cur.Interface))
                    {
                        rpsChanged = upd = true;
                        Logger.LogInformation("{Mac} Changed interface", cur.MAC);
                    }
                    if (!EqualNoCase(old.Secret, sec))
                    {
                        rpsChanged = upd = true;
                        Logger.LogInformation("{Mac} Changed secret", cur.MAC);
                    }
                    var rpsSupport = PhoneInfo.IsRpsCapable(cur, templates);
                    if (rpsSupport != old.RpsCapable)
                    {
                        rpsChanged = upd = true;
                        Logger.LogInformation("{Mac} Changed template", cur.MAC);
                    }
                    // A settings change alone reprovisions but does not re-register. For example,
                    // if only Settings differ, upd is true and rpsChanged is false, so the phone
                    // goes into reprovision but not into changed.
                    if (old.Settings != cur.Settings)
                    {
                        upd = true;
                        Logger.LogInformation("{Mac} Changed settings, will reprovision", cur.MAC);
                        reprovision.Add(cur);
                    }
                    
                    if (upd)
                    {
                        arr.Remove(old);
                        // The refreshed record replaces the old one, carrying every compared field
                        // so the next comparison starts from the current values.
                        old = old with { NetworkInterface = cur.Interface, Secret = sec, RpsCapable = rpsSupport, Settings = cur.Settings };
                        arr.Add(old);
                        Logger.LogInformation("Updated {Value}", old);
                    }

                    if (rpsChanged)
                    {
                        // This checks the refreshed record, so a phone that has just lost RPS
                        // capability is logged rather than registered.
                        if (old.RpsCapable)
                        {
                            changed.Add(old);
                        }
                        else
                        {
                            Logger.LogInformation("{Mac} No RPS support", cur.MAC);
                        }
                    }
                }
            }

            var useRps = Use3cxRps.Enabled;
            // With RPS off, no queue is created and queue may be null, which PhoneCleanup handles.
            var queue = GetRpsQueue(ext.ID, useRps);

            foreach (var phone in removed)
            {
                PhoneCleanup(phone, ext.Number, useRps, queue);
            }

            if (reprovision.Count > 0)
                Reprovision(ext, reprovision);

            if (useRps && changed.Count > 0)
            {
                var extId = ext.ID;
                // Only the ID is captured; the job reloads the extension when it runs and returns
                // if the extension no longer exists.
                queue.Post(() => RegisterInRPS(changed, extId));
            }
        }

        async Task RegisterInRPS(List<PhoneInfo> changed, int extId)
        {
            using var ext = phoneSystem.GetByID<Extension>(extId);
            if (ext == null)
                return;
            var phones = ext.PhoneDevices.ToList();
            bool save = false;

            foreach (var pi in changed)
            {
                Logger.LogInformation("RPS Updating {Data} of extension {Number}", pi, ext.Number);
                // The Register result is compared with "OK" ignoring case. Once any phone
                // succeeds, save stays true for the rest of the loop.
                var ok = (await rpsService.Register((pi.MAC, pi.Vendor, pi.Secret, pi.NetworkInterface), ext)).Equals("OK", StringComparison.OrdinalIgnoreCase);
                if (ok)
                    save = true;

                // Clearing RpsRemoved lets RemoveFromRPS unregister the phone again after its next
                // first registration.
                if (ok && !AutoUnregisterOff.Enabled)
                {
                    var pd = phones.FirstOrDefault(x => EqualNoCase(x.MAC, pi.MAC));
                    if (pd != null)
                    {
                        var iface = LocalPhoneDevice.GetPhoneDevice(pd);
                        if (iface.RpsRemoved)
                        {
                            iface.RpsRemoved = false;
                            iface.Save(pd);
                            // Attached devices are written by the single ext.Save below; a save
                            // failure is only logged.
                            ext.AttachOnSave(pd);
                        }
                    }
                }
            }
            try
            {
                if (save)
                    ext.Save();
            }
            catch (Exception ex)
            {
                Logger.LogError("{ErrorMessage}", ex.Message);
            }
        }

        void Reprovision(Extension ext, List<PhoneDevice> phones)
        {
            // Reprovisioning is limited to the devices whose MAC is in the given list.
            templatesFactory.Reprovision(ext, mac => phones.Any(x => EqualNoCase(x.MAC, mac)));
        }

        /// <summary>
        /// Runs on a phone's registrar insert. It queues one RPS unregistration, then sets
        /// RpsRemoved on the device so later registrations stop at that check.
        /// </summary>
        void RemoveFromRPS(RegistrarRecord reg)
        {
            if (AutoUnregisterOff.Enabled || !Use3cxRps.Enabled)
            {
                Logger.LogDebug("RPS Auto unregistration or BRIVOLIA RPS is disabled");
                return;
            }

            // A registrar record without a DN yields null and is skipped with the same log
            // message.
            using var ext = reg.DN == null ? null : phoneSystem.GetByID<Extension>(reg.DN.ID);
            if (ext == null)
            {
                Logger.LogDebug("RPS Extension.{Id} not found", reg.DN?.ID);
                return;
            }

            var template = templates.GetTemplateFor(reg, ext, out var pd);
            if (template == null || pd == null)
            {
                Logger.LogWarning("RPS Phone template not found! Wrong model selected/hot desking device?");
                return;
            }

            if (!template.RpsEnabled)
            {
                Logger.LogDebug("RPS not supported by the phone");
                return;
            }

            var pdi = LocalPhoneDevice.GetPhoneDevice(pd);

            if (pdi.RpsRemoved)
            {
                Logger.LogInformation("RPS {Mac} already removed from RPS", pd.MAC);
                return;
            }

            PhoneInfo phone;
            List<PhoneInfo> arr;
            if (ExtensionPhones.TryGetValue(ext.ID, out arr))
            {
                phone = arr.FirstOrDefault(x => EqualNoCase(x.MAC, pd.MAC));
            }
            else
            {
                phone = null;
            }
            // Phones missing from the cache, for example because they failed to build at start,
            // are skipped.
            if (phone == null || arr == null)
            {
                Logger.LogDebug("RPS Phone {Mac} not found in cache", pd.MAC);
                return;
            }

            Logger.LogInformation("RPS First registration of {Data} detected, removing RPS entry", phone);

            var (vendor, _) = pd.GetVendorModel();
            var mac = pd.MAC;
            // The unregistration is queued, creating the queue if needed, so it runs after any
            // registration still pending for this extension.
            GetRpsQueue(ext.ID, true).Post(()=> rpsService.Unregister(vendor, mac));
            try
            {
                    pdi.RpsRemoved = true;
                    pdi.Save(pd);
                    ext.AttachOnSave(pd);
                    ext.Save();
                    arr.Remove(phone);
                // The cached entry takes the device's settings after the save, so the cache
                // reflects what was just written.
                phone = phone with { Settings = pd.Settings };
                arr.Add(phone);
                Logger.LogInformation("Updated {Data}", phone);
            }
            catch (Exception ex)
            {
                Logger.LogError("Error: {ErrorMessage}", ex.Message);
            }
        }

        void PhoneSystem_Deleted(object sender, NotificationEventArgs e)
        {
            if (e.EntityName == "DN")
            {
                if (e.ConfObject is Extension ext)
                    Remove(ext);
            }
        }

        void Remove(Extension ext)
        {
            // Extensions that were never cached are ignored. Removing the entry first means a
            // repeated delete event finds nothing to clean.
            if (!ExtensionPhones.Remove(ext.ID, out var devices))
            {
                return;
            }
            // The queue is taken out of the map so no new jobs reach it once it is completed
            // below.
            RegistrationQueues.Remove(ext.ID, out var queue);
            var useRps = Use3cxRps.Enabled;

            foreach (var phone in devices)
            {
                PhoneCleanup(phone, ext.Number, useRps, queue);
            }
            if (queue != null)
            {
                queue.Complete();
                // The wait for the queued unregister jobs runs in the background, so the event
                // handler is not blocked.
                Task.Run(async () => await queue.Completion);
            }
        }

        void PhoneCleanup(PhoneInfo phone, string extNumber, bool useRps, ActionBlock<Func<Task>> queue)
        {
            Logger.LogInformation("Cleaning {Phone} of extension {Number}", phone, extNumber);
            // When there is no queue, the unregistration runs directly on the thread pool. The
            // router SBC entry is deleted whatever the RPS setting.
            if (useRps && phone.RpsCapable)
            {
                if (queue == null)
                    Task.Run(() => rpsService.Unregister(phone.Vendor, phone.MAC));
                else
                    queue.Post(() => rpsService.Unregister(phone.Vendor, phone.MAC));
            }
            if (!string.IsNullOrEmpty(phone.RouterSbcName))
                sbcService.Delete(phone.RouterSbcName);
        }

        static bool EqualNoCase(string mac1, string mac2)
        {
            return string.Equals(mac1, mac2, StringComparison.OrdinalIgnoreCase);
        }

        ActionBlock<Func<Task>> GetRpsQueue(int extensionId, bool create)
        {
            // The single & makes TryGetValue run even when create is false, so queue is always
            // assigned. A missing queue with create false returns null, and an existing queue is
            // returned whatever create is.
            if (!RegistrationQueues.TryGetValue(extensionId, out var queue) & create)
            {
                // MaxDegreeOfParallelism 1 runs one job at a time for each extension.
                queue = new ActionBlock<Func<Task>>(SendRps, new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 1 });
                RegistrationQueues.Add(extensionId, queue);
            }
            return queue;
        }

        /// <summary>
        /// Every exception is caught, so a failing RPS call is only logged and the block does not
        /// fault, which would drop later jobs for that extension.
        /// </summary>
        async Task SendRps(Func<Task> func)
        {
            try
            {
                await func();
            }
            catch (Exception e)
            {
                Logger.LogError(e, "RPS Exception");
            }
        }
    }

}
