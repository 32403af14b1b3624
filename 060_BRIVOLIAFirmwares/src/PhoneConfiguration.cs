/*
 * Lists the phone models configured on extensions and removes firmware references from device
 * settings once a firmware file is listed as unused. Both methods fetch the extensions on each
 * call and dispose of them at the end, so the only state kept is the two injected services.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;

namespace _BRIVOLIA.Firmwares;

class PhoneConfiguration : IPhoneConfiguration
{
    private readonly IPhoneTemplates _templatesFactory;
    private readonly SOLLAVEX.Configuration.IPhoneSystem _phoneSystemAccessor;

    public PhoneConfiguration(IPhoneTemplates templatesFactory, SOLLAVEX.Configuration.IPhoneSystem phoneSystemAccessor)
    {
        _templatesFactory = templatesFactory;
        _phoneSystemAccessor = phoneSystemAccessor;
    }

    public System.Collections.Immutable.ImmutableHashSet<string> GetConfiguredPhoneModels()
    {
        using SOLLAVEX.Configuration.IArrayDisposer<SOLLAVEX.Configuration.Extension> extensions = _phoneSystemAccessor.GetExtensions().GetDisposer();
        // The model name is the user agent of each device's template, upper-cased so case variants
        // merge: "Model-A" and "model-a" both give "MODEL-A". A device with no template or user
        // agent yields null, and OfType<string> drops it.
        return extensions.SelectMany(e => e.PhoneDevices).Select(p => _templatesFactory.GetPhoneTemplateOfDevice(p)?.UserAgent?.ToUpperInvariant()).OfType<string>().ToImmutableHashSet();
    }

    public void CleanupFirmwares(string[] unusedFiles)
    {
        // Matching uses the default string comparer, which is case-sensitive, so "FW.bin" does not
        // match "fw.bin".
        HashSet<string> unusedFilesSet = new(unusedFiles);
        using SOLLAVEX.Configuration.IArrayDisposer<SOLLAVEX.Configuration.Extension> extensions = _phoneSystemAccessor.GetExtensions().GetDisposer();
        foreach (SOLLAVEX.Configuration.Extension extension in extensions)
        {
            // Set when any device of this extension changed, so each extension is saved at most
            // once and unchanged extensions are not saved.
            bool deviceFound = false;
            foreach (SOLLAVEX.Configuration.PhoneDevice device in extension.PhoneDevices)
            {
                try
                {
                    var xdoc = GenericUtilsNet.SafeXDocument.Parse(device.Settings);
                    var node = xdoc.Root;
                    if (node == null)
                        continue;
                    var fileName = node.GetAttribute("Firmware");
                    if (!string.IsNullOrEmpty(fileName) && unusedFilesSet.Contains(fileName))
                    {
                        // Setting null removes the attribute, so a device using "a.rom" loses both
                        // its Firmware and FirmwareLang. Settings that fail to parse fall into the
                        // empty catch, and the loop moves on to the next device.
                        node.SetAttributeValue("Firmware", null);
                        node.SetAttributeValue("FirmwareLang", null);
                        device.Settings = xdoc.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
                        deviceFound = true;
                    }
                }
                catch
                {
                }
            }
            if (deviceFound)
            {
                extension.PhoneDevices = extension.PhoneDevices;
                extension.Save();
            }
        }
    }
}
