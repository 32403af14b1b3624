/*
 * Moves provisioning of gateway devices, user templates and template-provisioned phones from the
 * local IP, or the DNS name in SIPDOMAIN2, to the public IP. Once each moved phone is seen
 * registered, it reboots it. A conversion runs on a background task. The task starts at host start
 * when SPLITDNSMODESTATE already holds 1 or 2, or later when that parameter is changed to 1.
 * StartConversion rewrites and saves the stored settings, then hands the changed phones to
 * Reprovision. Reprovision retries for up to twenty minutes while writing progress, then points
 * the domain and link parameters at the public IP and sets the state to 3.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using GenericUtilsNet;
using Microsoft.Extensions.Hosting;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using LoggerNet;
using _torreLin.ObjectModelManager;

namespace _torreLin
{
    internal class SplitDnsModeService : IHostedService
    {
        private readonly ITemplatesFactory _templateFactory;
        private readonly IPhoneSystem _phoneSystem;
        private readonly IObjectModelManager _objectModelManager;
        /// <summary>
        /// Drives the conversion: 1 asks for a run, and this class writes 2 when a run begins and 3
        /// when it finishes or fails.
        /// </summary>
        private const string SplitDnsModeParam = "SPLITDNSMODESTATE";
        /// <summary>
        /// Holds a percentage as text with two decimals, reset to 0.00 at the start and set to
        /// 100.00 at the end.
        /// </summary>
        private const string SplitDnsProgressParam = "SPLITDNSMODEPROGRESS";
        /// <summary>
        /// Deadline for the reprovision rounds, and the full span that UpdateProgress measures
        /// against.
        /// </summary>
        private const int WaitForRegistrationsMins = 20;

        /// <summary>
        /// The conversion task, checked to refuse a second concurrent run and awaited by StopAsync.
        /// </summary>
        private Task _processing;
        /// <summary>
        /// Read by Reprovision only after each round's sleep, so a stop is seen once the current
        /// round and its ten-second pause are over.
        /// </summary>
        private bool _stopSignal;

        public SplitDnsModeService(ITemplatesFactory templatesFactory, IPhoneSystem phoneSystem,
            IObjectModelManager objectModelManager)
        {
            _templateFactory = templatesFactory;
            _phoneSystem = phoneSystem;
            _objectModelManager = objectModelManager;
        }

        /// <summary>
        /// A run found in state 1 or 2 begins again from scratch, so a conversion cut off by a
        /// restart is repeated. The token only keeps the task from starting if it is already
        /// cancelled.
        /// </summary>
        public Task StartAsync(CancellationToken token)
        {
            string value = _phoneSystem.GetParameterValue(SplitDnsModeParam);
            if (value == "1" || value == "2")
            {
                _processing = Task.Run(StartConversion, token);
            }

            _objectModelManager.ParameterChanged += Instance_ParameterChanged;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only a change to 1 starts a run. The 2 and 3 the conversion writes itself also arrive
        /// here and are ignored.
        /// </summary>
        private void Instance_ParameterChanged(NotificationEventArgs args, UpdateOperation op)
        {
            if (args.ConfObject is Parameter prm)
            {
                if (!prm.Name.Equals(SplitDnsModeParam))
                    return;

                if (prm.Value == "1")
                {
                    if (_processing != null &&
                        !_processing.IsCompleted)
                    {
                        Log.Error("SplitDNS conversion is started already");
                        return;
                    }
                    _processing = Task.Run(StartConversion);
                }
            }
        }

        private void StartConversion()
        {
            // Writing 2 before any work means a restart during the run resumes it through
            // StartAsync.
            var resumed = _phoneSystem.GetParameterValue(SplitDnsModeParam) == "2";
            _phoneSystem.SetParameter(SplitDnsModeParam, "2");
            _phoneSystem.SetParameter(SplitDnsProgressParam, "0.00");
            Log.Info("Split DNS conversion has been started");

            var publicIp = _phoneSystem.GetRequiredParameterValue(ParameterDefinitions.PbxPublicIp.Name);
            var localIp = _phoneSystem.GetRequiredParameterValue(ParameterDefinitions.DefLocalPbxIp.Name);
            // A stored value equal to either the local IP or this DNS name counts as pointing at
            // the local side; comparisons ignore case.
            var dnsName = _phoneSystem.GetRequiredParameterValue("SIPDOMAIN2");
            // Each MLTACC_ parameter holds an XML document whose Provisioning element carries a
            // LocalInterface attribute. Only matching values are rewritten, and each parameter is
            // saved on its own.
            using (var disposer = _phoneSystem.GetParameters().GetDisposer(x => x.Name.StartsWith("MLTACC_", StringComparison.Ordinal)))
            {
                foreach (var prm in disposer)
                {
                    try
                    {
                        var doc = SafeXDocument.Parse(prm.Value);
                        var provisioning = doc.Root?.Element("Provisioning");
                        var currentValue = provisioning?.Attribute("LocalInterface")?.Value;
                        if (string.Equals(currentValue, localIp, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(currentValue, dnsName, StringComparison.OrdinalIgnoreCase))
                        {
                            Log.Debug("Changing local IP for FXS device {0}", prm.Name);
                            provisioning?.SetAttributeValue("LocalInterface", publicIp);
                            prm.Value = doc.ToString(SaveOptions.DisableFormatting);
                            prm.Save();
                        }
                    }
                    catch (Exception e)
                    {
                        // A document that fails to parse or save skips only that parameter; the
                        // others still convert.
                        Log.Exception(e);
                    }
                }

                try
                {
                    using (var extensions = _phoneSystem.GetExtensions().GetDisposer())
                    {
                        var anyChanged = false;
                        // Phones whose interface was changed, paired with their extension, for
                        // Reprovision to reboot later.
                        var toReprovision = new List<(Extension, PhoneDevice)>();
                        foreach (var extension in extensions)
                        {
                            bool extChanged = false;
                            var template = extension.GetPropertyValue("MYPHONETEMPLATEINFO");
                            if (!string.IsNullOrEmpty(template))
                            {
                                var doc = SafeXDocument.Parse(template);
                                var currentValue = doc.Root?.Element("LocalInterface")?.Value;
                                if (string.Equals(currentValue, localIp, StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(currentValue, dnsName, StringComparison.OrdinalIgnoreCase))
                                {
                                    Log.Debug("Changing local IP for brivolia provisioning for extension {0}",
                                        extension.Number);
                                    doc.Root?.SetElementValue("LocalInterface", publicIp);
                                    extension.SetProperty("MYPHONETEMPLATEINFO", doc.ToString(SaveOptions.DisableFormatting));
                                    anyChanged = true;
                                }
                            }

                            foreach (var dev in extension.PhoneDevices)
                            {
                                var localDevice = LocalPhoneDevice.GetPhoneDevice(dev);
                                // Only phones provisioned by templates are moved; other
                                // provisioning types keep their interface and get no reboot.
                                if (localDevice.ProvisionType == ProvType.LocalLan)
                                {
                                    if (string.Equals(dev.Interface, localIp, StringComparison.OrdinalIgnoreCase) 
                                        || string.Equals(dev.Interface, dnsName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        dev.Interface = publicIp;
                                        extChanged = true;
                                        anyChanged = true;
                                        toReprovision.Add((extension, dev));
                                        Log.Debug($"Ext.{extension.Number} PhoneDevice {dev.GetModel()} {dev.MAC} interface is changed");
                                    }
                                    else if (resumed && string.Equals(dev.Interface, publicIp, StringComparison.OrdinalIgnoreCase))
                                    {
                                        toReprovision.Add((extension, dev));
                                    }
                                }
                            }

                            if (extChanged)
                            {
                                extension.PhoneDevices = extension.PhoneDevices; //needed to register changes
                            }
                        }

                        // One save covers every changed extension, and it is skipped when nothing
                        // matched.
                        if (anyChanged)
                        {
                            CollectionTransactionsHelper.OMSave(extensions, null);
                        }

                        // Runs inside the using block, so the extensions and devices it works on
                        // stay open while it waits for registrations.
                        Reprovision(toReprovision);
                    }
                }
                catch (Exception e)
                {
                    // A failure here ends the run at once by writing state 3 and full progress,
                    // and no further phone is rebooted. Parameters already saved above stay
                    // converted.
                    Log.Exception(e);
                    _phoneSystem.SetParameter(SplitDnsModeParam, "3");
                    _phoneSystem.SetParameter(SplitDnsProgressParam, "100.00");
                }
            }
        }

        /// <summary>
        /// Each round tries every pending phone, drops those that got a reboot, writes progress and
        /// sleeps ten seconds. It repeats until the list is empty or twenty minutes pass. After
        /// that it always marks the run finished and switches domain and links to the public IP,
        /// even when phones remain; those are only logged. A stop request returns before any of
        /// this.
        /// </summary>
        internal void Reprovision(List<(Extension, PhoneDevice)> toReprovision)
        {
            var whenStop = DateTime.Now.AddMinutes(WaitForRegistrationsMins);
            while (DateTime.Now < whenStop)
            {
                if (toReprovision.Count == 0)
                    break;

                // Iterates a copy because phones that succeed are removed from toReprovision
                // inside the loop.
                var curList = new List<(Extension, PhoneDevice)>(toReprovision);

                Log.Debug($"Waiting for registrations for {curList.Count} devices");

                foreach (var rr in curList)
                {
                    var ext = rr.Item1;
                    var dev = rr.Item2;
                    var template = _templateFactory.GetPhoneTemplateOfDevice(dev);
                    // A phone with no template stays pending and is retried every round until the
                    // deadline.
                    if (template == null)
                    {
                        Log.Error("cannot find template for " + dev.GetModel() + " " + dev.MAC);
                        continue;
                    }

                    var ok = SendReprovision(ext, template, dev);
                    if (ok)
                    {
                        toReprovision.Remove((ext, dev));
                    }

                    // With a hot-desking user logged in, the phone may be registered under that
                    // user's extension, so those registrations are tried too. A success there
                    // still removes the original pair.
                    var loggedInUser = ext.GetPropertyValue("HOTDESKING_ASSIGNMENT");
                    if (loggedInUser != null)
                    {
                        Log.Debug(ext.Number + " has logged in user " + loggedInUser);
                        if (_phoneSystem.GetDNByNumber(loggedInUser) is Extension loggedInExtension)
                        {
                            ok = SendReprovision(loggedInExtension, template, dev);
                            if (ok)
                            {
                                toReprovision.Remove((ext, dev));
                            }
                        }
                    }
                }

                UpdateProgress(whenStop);
                Thread.Sleep(10_000);
                if (_stopSignal)
                    return;
            }

            _phoneSystem.SetParameter(SplitDnsModeParam, "3");
            _phoneSystem.SetParameter(SplitDnsProgressParam, "100.00");

            // This reads the public IP, which becomes the SIP domain values and the host of each
            // link below.
            var localValue = _phoneSystem.GetRequiredParameterValue(ParameterDefinitions.PbxPublicIp.Name);
            _phoneSystem.SetParameter("SIPDOMAIN", localValue);
            _phoneSystem.SetParameter("SIPDOMAIN2", localValue);
            _phoneSystem.SetParameter("INST_ERPINTERNALFQDN", localValue);

            UpdateParam("WEB_ROOT_LOCAL", localValue);
            UpdateParam("WEB_ROOT_LOCAL_SEC", localValue);
            UpdateParam("MYPHONE_LINK_LOCAL", localValue);
            UpdateParam("MYPHONE_LINK_LOCAL_SEC", localValue);
            UpdateParam("REPORTER_LINK_LOCAL", localValue);
            UpdateParam("REPORTER_LINK_LOCAL_SEC", localValue);
            UpdateParam("PROVISIONING_LINK_LOCAL", localValue);
            UpdateParam("PROVISIONING_LINK_LOCAL_SEC", localValue);
            UpdateParam("MANAGEMENT_LINK_LOCAL", localValue);
            UpdateParam("MANAGEMENT_LINK_LOCAL_SEC", localValue);
            
            if (toReprovision.Count > 0)
            {
                LoggerNet.Log.Warn("Following devices are not registered therefore not reprovisioned:");
                foreach (var rr in toReprovision)
                {
                    var ext = rr.Item1;
                    var dev = rr.Item2;
                    LoggerNet.Log.Warn($"Extension {ext.Number}, device {dev.GetModel()} MAC={dev.MAC}");
                }
            }
            else
            {
                LoggerNet.Log.Info("All devices have been reprovisioned.");
            }
        }

        /// <summary>
        /// Rewrites only the host part of the URL stored in the named parameter; an empty one is
        /// written back as it was.
        /// </summary>
        private void UpdateParam(string name, string fqdn)
        {
            _phoneSystem.SetParameter(name, ChangeFqdnInUrl(_phoneSystem.GetParameterValue(name), fqdn));
        }

        private static string ChangeFqdnInUrl(string url, string newHost)
        {
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }

            return new UriBuilder(url) { Host = newHost }.Uri.ToString();
        }

        /// <summary>
        /// Scans the extension's current registrations, skipping user agents that start with the
        /// excluded prefix. It reboots through the first one whose user agent contains a template
        /// model key mapped to this device's provisioning file name. Returns false when none match,
        /// which leaves the phone pending.
        /// </summary>
        private bool SendReprovision(Extension ext, PhoneTemplate pt, PhoneDevice pd)
        {
            // check all user agents of this extension       
            var agents = ext.GetRegistrarContactsEx().Where(x => !x.UserAgent.StartsWith("BRIVOLIA", StringComparison.Ordinal));
            foreach (var agent in agents)
            {
                foreach (var x in pt.ModelMapping)
                {
                    if (agent.UserAgent.Contains(x.Key) && x.Value.Equals(pd.ProvisioningFilename2))
                    {
                        var tmpDev = LocalPhoneDevice.GetPhoneDevice(pd);
                        Log.Debug("Send reprovision to {0}", agent.Contact);
                        _templateFactory.SendReboot(pt, agent, tmpDev, _phoneSystem);
                        Log.Debug($"Ext.{ext.Number} PhoneDevice {pd.MAC} reprovision has been sent");
                        return true;
                    }
                }
            }

            Log.Debug("No registration found for " + ext.Number + " device " + pd.MAC);
            return false;
        }

        /// <summary>
        /// Progress is the elapsed share of the twenty minutes. With 15 minutes left, 100 * 900 /
        /// 1200 = 75 remains, so 25.00 is written; past the deadline it is 100.
        /// </summary>
        private void UpdateProgress(DateTime whenStop)
        {
            double conv = 100.0 * (whenStop - DateTime.Now).TotalSeconds / TimeSpan.FromMinutes(WaitForRegistrationsMins).TotalSeconds;
            if (conv < 0.0)
            {
                conv = 100.0;
            }
            else
            {
                conv = 100.0 - conv;
            }
            _phoneSystem.SetParameter(SplitDnsProgressParam, conv.ToString("N", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Unsubscribes first so no new run starts, then waits for the current one. The first phase
        /// of a conversion never checks the stop flag and runs to its end.
        /// </summary>
        public async Task StopAsync(CancellationToken token)
        {
            _objectModelManager.ParameterChanged -= Instance_ParameterChanged;
            _stopSignal = true;
            if (_processing != null)
                await _processing;
        }
    }
}
