/*
 * Builds argument sets for the phone system's reboot-phone command and invokes it to provision,
 * re-provision or reboot phones. Desk phones get a provisioning link derived from their template,
 * their provisioning type and the extension's phone device with the matching MAC. Mobile and
 * tablet clients get an XML event pointing at a fresh one-time provisioning link. Reprovision uses
 * the template's firmware or resync parameters, while Reboot uses its reboot parameters or else a
 * per-vendor event chosen from the template name. Each path sends nothing when no arguments can be
 * built.
 */
using _BRIVOLIA.Authorization.Extensions;
using ConfigurationManagementModel;
using ConfigurationManagementModel.Phones;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;

namespace _BRIVOLIA.Authorization;

using Extension = SOLLAVEX.Configuration.Extension;

public class ProvisionService(IPhoneSystem phoneSystem, IOneTimeProvisionService oneTimeProvisionService, ILogger<ProvisionService> logger) : IProvisionService
{
	public void Provision(IProvisionDevice device, Extension extension)
	{
		Dictionary<string, string>? args = null;
		// Any other device type leaves args null, so no command is sent.
		switch (device.DeviceType)
		{
			case CfgNetworkDeviceType.JabberClient:
				args = GetHardphoneProvisioningArgs(device, extension);
				break;
			case CfgNetworkDeviceType.iPhone:
			case CfgNetworkDeviceType.AndroidPhone:
			case CfgNetworkDeviceType.AndroidPad:
			case CfgNetworkDeviceType.iPad:
				args = GetSoftPhoneProvisionArgs(device, extension.Number);
				break;
		}

		if (args != null && args.Count != 0)
		{
			phoneSystem.InvokeCommand("reboot-phone", args!);
		}
	}

	/// <summary>
	/// Maps the lower-cased first word of a template's display name to the SIP event name sent on
	/// reboot. It is used only when the template has no RebootPrms.
	/// </summary>
	private readonly static Dictionary<string, string> SIPNotPhones = new()
	{
		{ "doro", "reboot" },
		{ "snom", "reboot" },
		{ "aastra", "aastra-xml" },
		{ "linksys", "resync" },
		{ "polycom", "check-sync" },
		{ "grandstream", "check-sync" }
	};

	public bool Reprovision(SIPDevice device, bool applyFirmware)
	{
		if (device.RegistrarRecord == null)
		{
			logger.LogInformation("Reprovision: no registrar record");
			return false;
		}

		Dictionary<string, string>? args = null;
		switch (device.DeviceType)
		{
			case CfgNetworkDeviceType.JabberClient:
				{
					// A missing or empty parameter set ends the call with false before anything is
					// sent.
					var template = applyFirmware ? device.TemplateInfo?.FirmwarePrms : device.TemplateInfo?.ResyncPrms;
					if (template == null || template.Count == 0)
					{
						logger.LogInformation("Reprovision: no template parameters");
						return false;
					}

					// The template parameters are copied, so adding contact and proxy leaves the
					// template unchanged. If the template already has a contact key, the
					// initializer's Add throws.
					args = new Dictionary<string, string>(template)
					{
						{ "contact", device.RegistrarRecord.Contact },
					};

					// A proxy is added only for SBC-provisioned devices with secure provisioning
					// and a non-empty route.
					if (device.ProvMethod == "SBC" && device.PhoneDevice != null && device.PhoneDevice.ProvisionType == ProvType.Secure)
					{
						var route = device.RegistrarRecord.Route;
						if (!string.IsNullOrEmpty(route))
						{
							args["proxy"] = route;
						}
					}
					break;
				}
			case CfgNetworkDeviceType.iPhone:
			case CfgNetworkDeviceType.AndroidPhone:
			case CfgNetworkDeviceType.AndroidPad:
			case CfgNetworkDeviceType.iPad:
				args = GetSoftPhoneProvisionArgs(device, device.ExtensionNumber);
				break;
		}

		if (args == null)
		{
			logger.LogInformation("Reprovision: null args");
			return false;
		}

		phoneSystem.InvokeCommand("reboot-phone", args!);
		logger.LogInformation("Reprovision: invoked");

		return true;
	}

	private Dictionary<string, string> GetSoftPhoneProvisionArgs(IProvisionDevice device, String userName)
	{
		// Each call creates a new one-time secret, replacing any unused secret the user already
		// had.
		var secret = oneTimeProvisionService.GenerateUserSecretLink(userName, false);
		var rootUri = phoneSystem.GetRequiredParameterValue("WEB_ROOT_LOCAL_SEC") + secret;
		// When the contact is missing this throws, but the secret created above stays valid until
		// it expires.
		var contact = device.Contact ?? throw new Exception("Device contact is not found");

		var eventContent = $"<AndroidIPPhone><ExecuteItem URI = \"{rootUri}\"/></AndroidIPPhone>";

		var parameters = new Dictionary<string, string>
		{
			{ "event-name", "android-provisioning" },
			{ "event-content", eventContent },
			{ "event-content-type", "application" },
			{ "event-content-subtype", "xml" },
			{ "contact", contact }
		};

		return parameters;
	}

	private string GetProvisioningLink(PhoneTemplate phoneTemplate, ProvType provisioningMethod, string? selectedLocalIp, string? secret)
	{
		// The local IP is bound into the link only for LocalLan provisioning. A device without its
		// own secret falls back to the system's provisioning subdirectory.
		var ipBind = provisioningMethod == ProvType.LocalLan ? selectedLocalIp : null;
		var provLink = TemplatesFactory.GetProvLink(phoneSystem, provisioningMethod, phoneTemplate.AllowSslProvisioning, ipBind);

		if (string.IsNullOrEmpty(secret))
		{
			secret = TemplatesFactory.GetProvSubDir(phoneSystem);
		}

		return TemplatesFactory.UriCombine(provLink, secret);
	}

	private Dictionary<string, string> GetHardphoneProvisioningArgs(IProvisionDevice device, Extension ext)
	{
		// Any exception, such as a missing contact, yields an empty dictionary, as do a missing
		// template and the absence of a phone device whose MAC matches ignoring case.
		try
		{
			if (device.TemplateInfo == null)
			{
				return [];
			}

			var pd = ext.PhoneDevices.FirstOrDefault(x => x.MAC.Equals(device.MacAddress, StringComparison.OrdinalIgnoreCase));
			if (pd == null)
			{
				return [];
			}
			var localphonedevice = LocalPhoneDevice.GetPhoneDevice(pd);
			var provLink = GetProvisioningLink(device.TemplateInfo, localphonedevice.ProvisionType, pd.Interface, localphonedevice.Secret);
			var contact = device.Contact ?? throw new Exception("Device contact is not found");
			var isSnom = device.Vendor.Contains("snom", StringComparison.OrdinalIgnoreCase);
			var isGigaset = device.Vendor.Contains("gigaset", StringComparison.OrdinalIgnoreCase);
			// The first vendor matched above gets a per-MAC config path and a reboot flag in the
			// event name. Links for every vendor except those two get a trailing slash.
			if (isSnom)
			{
				provLink += "/cfg{mac}";
			}
			provLink = isSnom || isGigaset ? provLink : provLink + "/";

			var eventName = "ua-profile" + (isSnom ? ";reboot=true" : "");
			var eventContentSubtype = "url";

			var parameters = new Dictionary<string, string>
			{
				{ "event-name", eventName },
				{ "event-content", provLink },
				{ "event-content-type", "application" },
				{ "event-content-subtype", eventContentSubtype },
				{ "contact", contact }
			};

			var proxy = device.Proxy;
			if (!string.IsNullOrEmpty(proxy))
			{
				parameters["proxy"] = proxy;
			}

			// Only the first vendor matched above also gets sip-from and sip-to headers.
			if (!isSnom)
			{
				return parameters;
			}

			// Calculate the sip-from and sip-to parameters
			var sipPort = phoneSystem.GetSIPPort();
			var pbxInterface = pd.Interface;
			// With secure provisioning, the public FQDN replaces the device interface in the SIP
			// URI.
			if (localphonedevice.ProvisionType == ProvType.Secure) // replace if  SSL provisioning on
			{
				pbxInterface = phoneSystem.GetPBXPublicFQDN();
			}

			// With MAC M, host H and port 5060 this gives "<sip:MAC%3aM@H:5060>", where %3a is an
			// encoded colon.
			var sipFromTo = $"<sip:MAC%3a{device.MacAddress}@{pbxInterface}:{sipPort}>";
			parameters["sip-from"] = sipFromTo;
			parameters["sip-to"] = sipFromTo;

			return parameters;
		}
		catch
		{
			return [];
		}
	}

	/// <returns>True if device supports reboot SIP notify request; false - otherwise.</returns>
	public Task<bool> Reboot(SIPDevice device)
	{
		// Devices lacking the Restart capability bit are refused without sending a command.
		if ((device.Capabilities & CfgNetworkDeviceCapabilities.CanBeRebooted) == 0)
		{
			logger.LogWarning("Device {This} cannot be rebooted", device);
			return Task.FromResult(false);
		}
		logger.LogInformation("Rebooting device {This}", device);

		// The work is synchronous, and the returned task is already completed.
		return Task.FromResult(RebootBySipCommand(device));
	}

	static Dictionary<string, string>? GetRebootCommandArgs(PhoneTemplate template, LocalPhoneDevice phoneDevice, RegistrarRecordEx registrarRecord)
	{
		Dictionary<string, string> args = [];
		// Template reboot parameters take precedence, and the vendor table is consulted only when
		// they are null.
		if (template.RebootPrms != null)
		{
			template.RebootPrms.ForEach(x => args.Add(x.Key, x.Value));
		}
		else
		{
			string phone = "";
			var templateName = template.GetDisplayName();
			// A display name such as "Abc Model 2" yields "abc", and a name without a space is
			// used whole, lower-cased. An unknown first word returns null, so nothing is rebooted.
			var indx = templateName.IndexOf(' ');
			if (indx == -1)
			{
				phone = templateName.ToLowerInvariant();
			}
			else
			{
				phone = templateName[..indx].ToLowerInvariant();
			}

			if (!SIPNotPhones.TryGetValue(phone, out var eventName))
			{
				return null;
			}

			args["event-name"] = eventName;
			if (phone == "aastra")
			{
				args["event-content"] = "<AastraIPPhoneExecute><ExecuteItem URI=\"Command: Reset\"/></AastraIPPhoneExecute>";
				args["event-content-type"] = "application";
				args["event-content-subtype"] = "xml";
			}
		}
		// The indexer sets contact last, overwriting any contact taken from RebootPrms.
		args["contact"] = registrarRecord.Contact;

		if (phoneDevice != null && phoneDevice.ProvisionType == ProvType.Secure)
		{
			var proxy = registrarRecord.Route;
			if (!string.IsNullOrEmpty(proxy))
			{
				args["proxy"] = proxy;
			}
		}

		return args;
	}

	private bool RebootBySipCommand(SIPDevice device)
	{
		if (device.TemplateInfo != null && device.RegistrarRecord != null)
		{
			var args = GetRebootCommandArgs(device.TemplateInfo, device.PhoneDevice, device.RegistrarRecord);
			// An empty argument set is treated like null, so nothing is sent.
			if (args != null && args.Count != 0)
			{
				phoneSystem.InvokeCommand("reboot-phone", args);
				return true;
			}
		}

		logger.LogInformation("RebootBySipCommand: null args");
		return false;
	}
}
