/*
 * Builds a description of one registered SIP device, entirely in the constructor, from its
 * registrar record and the DN it registered for. It first takes the IP and SIP port from the route
 * or the contact. It then follows one of three paths: an FXS template matched by user agent
 * (FillFxs), a client recognized by CfgNetworkDeviceUtils, or vendor detection, ParseUserAgent and
 * a template-based search for the matching phone device. A matched device sets the MAC, the
 * provisioning link, the capabilities and, for SBC provisioning, a text form of Ip. Equality
 * prefers the MAC and otherwise compares Ip and Model.
 */
using System;
using System.Linq;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using GenericUtilsNet;
using ConfigurationManagementModel.Extensions;
using _BRIVOLIA.SBC;

namespace ConfigurationManagementModel.Phones
{
	public class SIPDevice : IProvisionDevice
	{
		/// <summary>
		/// Stored in ExtensionId when no DN is given.
		/// </summary>
		private const int NoExtension = -1;

		/// <summary>
		/// Null when no template was found. That is always so on the FXS path, and whenever the DN
		/// is not an Extension.
		/// </summary>
		public string TemplateName => TemplateInfo?.ActualFileName;

		public string BrandName => TemplateInfo?.GetBrandName();

		public RegistrarRecordEx RegistrarRecord { get; }

		public LocalPhoneDevice PhoneDevice { get; }

		public PhoneTemplate TemplateInfo { get; }

		public int Id { get; }

		public string ExtensionNumber { get; } = string.Empty;

		public int ExtensionId { get; } = NoExtension;

		public CfgNetworkDeviceType DeviceType { get; private set; }

		/// <summary>
		/// After parsing, this holds the model token cut from the agent, not the raw agent string;
		/// the raw string stays in RegistrarRecord.UserAgent.
		/// </summary>
		public string UserAgent { get; set; } = string.Empty;

		public string Model { get; private set; } = string.Empty;

		public string Vendor { get; private set; } = string.Empty;

		public string InterfaceLink { get; private set; }

		public string ProvMethod { get; private set; } = string.Empty;

		public string SbcIp { get; private set; } = string.Empty;

		public string SbcName { get; private set; } = string.Empty;

		public string FirmwareVersion { get; private set; } = string.Empty;

		public int SipPort { get; }

		public string ProvLink { get; }

		public CfgNetworkDeviceCapabilities Capabilities { get; private set; }

		public string FirstName { get; } = string.Empty;

		public string LastName { get; } = string.Empty;

		public string AuthID { get; } = string.Empty;

		public string AuthPassword { get; } = string.Empty;

		public string VMPIN { get; } = string.Empty;

		/// <summary>
		/// Holds a bare address, an empty string when none parsed, or for SBC-provisioned devices
		/// the text built by ExtractIP.
		/// </summary>
		public string Ip { get; private set; } = string.Empty;

		public string Contact => RegistrarRecord.Contact;

		public string Proxy => RegistrarRecord.Route;

		public string MacAddress { get; private set; } = string.Empty;

		public string PhoneWebPassword { get; } = string.Empty;

		public bool IsCustomProvisionTemplate => TemplateInfo?.IsCustom ?? false;

		/// <summary>
		/// Takes only the registrar record and the DN; the other constructor arguments must come
		/// from whoever supplies the delegate.
		/// </summary>
		public delegate SIPDevice Factory(RegistrarRecordEx reg, DN dn);

		public SIPDevice(IPhoneSystem phoneSystem, ICfgTemplateInfoProvider provider, IMultiaccountDeviceRepository multiaccountDeviceRepository, IVersionService versionService, RegistrarRecordEx reg, DN dn, ISbcService resolver)
		{
			Id = reg.Id;
			RegistrarRecord = reg;

			// The DN may be null. The number is then empty and ExtensionId is -1.
			ExtensionNumber = dn?.Number ?? string.Empty;
			ExtensionId = dn?.ID ?? NoExtension;

			if (dn is Extension e)
			{
				FirstName = e.FirstName;
				LastName = e.LastName;
				AuthID = e.AuthID;
				AuthPassword = e.AuthPassword;
				VMPIN = e.VMPIN;

				PhoneWebPassword = e.GetDeskphonePassword();
			}

			LoggerNet.Log.Trace("CfgNetworkDevice " + reg.UserAgent + " | " + reg.Contact + " | " + (dn?.Number ?? "No DN"));

			// Must run before FillFxs, which builds the FXS web link from Ip.
			GetIPandSipPort(reg, out var ip, out var port);

			Ip = ip;
			SipPort = port;

			var fxs = provider.SearchFxsByUserAgent(reg.UserAgent, out var model);
			// An FXS match ends construction here. There is no template lookup and no
			// ParseUserAgent, and MacAddress stays empty unless the FXS regex yields one.
			if (fxs is not null)
			{
				FillFxs(multiaccountDeviceRepository, fxs, model, RegistrarRecord.UserAgent, RegistrarRecord.Contact, resolver);
				return;
			}

			// A placeholder that ParseUserAgent replaces when it finds a MAC. Because it is
			// non-empty, the MAC search below still runs with it.
			MacAddress = $"UNPROVISIONED";
			Extension multiAccountTemplateInfo = null;
			// Looks up a template only for Extension DNs. The lookup may also return a
			// multi-account extension, whose phone devices are searched below as well.
			TemplateInfo = dn is Extension extension ? provider.GetTemplateInfoByRegistrar(RegistrarRecord, extension, out multiAccountTemplateInfo) : null;
			InterfaceLink = TemplateInfo?.GetInterfaceLink(Utilities.SquareBracketsOverIpV6(ip), PhoneWebPassword);
			var currentUserAgent = reg.UserAgent;
			Model = currentUserAgent;

			var clientInfo = CfgNetworkDeviceUtils.GetClientInfo(currentUserAgent, versionService);
			// A recognized client overrides all UA-based values and clears MacAddress, so Equals
			// compares it by Ip and Model.
			if(clientInfo is not null)
			{
				DeviceType = clientInfo.Value.deviceType;
				Vendor = clientInfo.Value.vendor;
				Model = clientInfo.Value.model;
				FirmwareVersion = clientInfo.Value.firmware;
				MacAddress = string.Empty;
				Capabilities = clientInfo.Value.capabilities;
				ProvLink = string.Empty;
				return;
			}

			// The prefix makes vendor detection yield "CyberData", which lowercases to the
			// cyberdata branch of ParseUserAgent.
			if (currentUserAgent.StartsWith("Paging Server", StringComparison.Ordinal))
				currentUserAgent = "CyberData " + currentUserAgent;

			// The template's vendor wins. Otherwise the vendor is "snom" or the letters the agent
			// starts with, so "Acme5000 1.2" gives "Acme".
			var nameFromTemplate = TemplateInfo?.Vendor;
			if (string.IsNullOrEmpty(nameFromTemplate))
			{
				if (currentUserAgent.StartsWith("snom", StringComparison.Ordinal))
				{
					Vendor = "snom";
				}
				else
				{
					// For such agents the second space-separated token is used, so the letters are
					// read from it.
					if (currentUserAgent.StartsWith("Polycom/", StringComparison.Ordinal))
						currentUserAgent = currentUserAgent.Split(' ')[1];

					var len = currentUserAgent.IndexOf(x => !char.IsLetter(x), currentUserAgent.Length); // first index of non-letter or <Length>

					Vendor = currentUserAgent.Substring(0, len); // everything before first non-letter char in UA is vendor name
				}
			}
			else
			{
				Vendor = nameFromTemplate; // template contains proper name
			}

			// ExternalLine agents are not parsed, so UserAgent and FirmwareVersion keep their
			// earlier values.
			if (dn is not ExternalLine)
			{
				ParseUserAgent(Vendor, currentUserAgent);
			}

			// Strips V, v and spaces from both ends, so "V1.2.3 " becomes "1.2.3".
			FirmwareVersion = FirmwareVersion.Trim('V', 'v', ' ');
			Model = UserAgent;

			// With Vendor "snom" and UserAgent "snomX", Model becomes "X".
			if (Model.StartsWith(Vendor, StringComparison.Ordinal))
				Model = Model[Vendor.Length..].Trim(); // remove vendor from model

			if (TemplateInfo is not null)
			{
				DeviceType = CfgNetworkDeviceType.HardwarePhone;

				PhoneDevice mapping = null;

				// Union merges the devices of the extension and of the multi-account extension,
				// dropping duplicates.
				var allDevices = (dn is Extension ext ? ext.PhoneDevices : Array.Empty<PhoneDevice>()).Union(multiAccountTemplateInfo?.PhoneDevices ?? Array.Empty<PhoneDevice>());

				// MacAddress here is either the parsed MAC or the "UNPROVISIONED" placeholder. The
				// comparison ignores case.
				if (!string.IsNullOrEmpty(MacAddress))
					mapping = allDevices.
				 FirstOrDefault(x => x.MAC.Equals(MacAddress, StringComparison.OrdinalIgnoreCase));

				if (mapping is null) // if it was not found by mac, search by model
				{
					// Takes the first device whose model the template lists.
					mapping = allDevices.FirstOrDefault(x => TemplateInfo.Models.Contains(x.GetModel()));
				}

				if (mapping is not null) // UA is recognized by template
				{
					// The device's stored MAC replaces any parsed value.
					MacAddress = NormalizeMAC(mapping.MAC);
					var localDevice = LocalPhoneDevice.GetPhoneDevice(mapping);
					var secret = phoneSystem.GetParameterValue("PROVISIONING_FOLDER");
					// A device-level secret takes precedence over the system-wide
					// PROVISIONING_FOLDER value as the path segment.
					var rightSecret = string.IsNullOrEmpty(localDevice.Secret) ? secret : localDevice.Secret;
					// For example, secret "abc" and file "cfg001122AABBCC.xml" give
					// "/provisioning/abc/cfg001122AABBCC.xml". A null file name leaves the link
					// ending in "/".
					ProvLink = $"/provisioning/{rightSecret}/{GetProvFile(MacAddress, TemplateInfo)}";

					// Capabilities accumulate by OR; only provisioning-server devices get
					// HasWebInterface.
					if (localDevice.ProvisionType == ProvType.LocalLan)
					{
						Capabilities |= CfgNetworkDeviceCapabilities.CanBeProvisioned;
						Capabilities |= CfgNetworkDeviceCapabilities.CanBeRebooted;
						Capabilities |= CfgNetworkDeviceCapabilities.CanBeUpgraded;
						Capabilities |= CfgNetworkDeviceCapabilities.HasWebInterface;
					}
					else if (localDevice.ProvisionType == ProvType.SBC)
					{
						Capabilities |= CfgNetworkDeviceCapabilities.CanBeProvisioned;
						Capabilities |= CfgNetworkDeviceCapabilities.CanBeRebooted;
						Capabilities |= CfgNetworkDeviceCapabilities.CanBeUpgraded;
						// Replaces the plain address with the "via SBC" text, which also changes
						// what Equals, GetHashCode and ToString see.
						Ip = ExtractIP(reg.Contact, localDevice.SbcName, localDevice.RemoteSpmHost, resolver);
						ProvMethod = "SBC";
						SbcIp = localDevice.RemoteSpmHost;
						SbcName = localDevice.SbcName;
					}
					else if (localDevice.ProvisionType == ProvType.RemoteExt)
					{
						Capabilities |= CfgNetworkDeviceCapabilities.CanBeProvisioned;
						Capabilities |= CfgNetworkDeviceCapabilities.CanBeRebooted;
						Capabilities |= CfgNetworkDeviceCapabilities.CanBeUpgraded;
					}
					PhoneDevice = localDevice;
					return;
				}

				// Reached when the template matched but no device did. DeviceType stays
				// HardwarePhone and ProvLink stays null.
				LoggerNet.Log.Info($"Phone device not found for MAC={MacAddress} {this}");
			}
			else
			{
				DeviceType = CfgNetworkDeviceType.Unknown;
			}
		}

		/// <summary>
		/// Finds the first filename group with any value containing "%%", then puts the MAC in
		/// place of "%%mac_address%%" in that group's first value. For example,
		/// "cfg%%mac_address%%.xml" with "001122AABBCC" gives "cfg001122AABBCC.xml". Returns null
		/// when no value holds "%%".
		/// </summary>
		public static string GetProvFile(string mac, PhoneTemplate phoneTemplate)
		{
			var provisionFilenameDict = phoneTemplate.DeviceConfigFilenameTemplate.FirstOrDefault(x => x.Any(x => x.Value.Contains("%%"))); // find first with mac

			if (provisionFilenameDict is null)
				return null;

			return provisionFilenameDict.FirstOrDefault().Value.Replace("%%mac_address%%", mac);
		}

		/// <summary>
		/// Fills UserAgent (the model token), FirmwareVersion and, where present, MacAddress,
		/// choosing the rule by the lowercased vendor. Any exception is logged, and the raw agent
		/// is then left in UserAgent.
		/// </summary>
		private void ParseUserAgent(string vendor, string ua)
		{
			try
			{
				vendor = vendor.ToLowerInvariant();

				// For example, "snomX/1.2.3 00:11:22:aa:bb:cc" gives model "snomX", firmware
				// "1.2.3" and MAC "001122AABBCC". When no space follows the firmware, no MAC is
				// taken.
				if (vendor == "aastra" || vendor == "snom")
				{
					var splits = ua.Split('/');
					UserAgent = splits[0];

					if (splits.Length > 1)
					{
						FirmwareVersion = splits[1];

						splits = FirmwareVersion.Split(' ');

						if (splits.Length > 1)
						{
							FirmwareVersion = splits[0];
							MacAddress = NormalizeMAC(splits[1]);
						}
					}
					return;
				}
				else if (vendor == "fanvil")
				{
					// Slashes become spaces. Exactly four tokens give model, firmware and MAC at
					// positions 1 to 3; any other count takes the last token as the firmware.
					ua = ua.Replace('/', ' ');
					var splits = ua.Split(' ');
					if (splits.Length >= 2)
					{
						UserAgent = splits[1];
					}
					else
					{
						UserAgent = ua;
					}

					if (splits.Length == 4)
					{
						FirmwareVersion = splits[2];
						MacAddress = NormalizeMAC(splits[3]);
					}
					else
					{
						FirmwareVersion = splits[^1];
					}
					return;
				}
				else if (vendor == "cyberdata")
				{
					// For example, "CyberData Paging Server/1.2" gives firmware "1.2" and model
					// "CyberData Paging Server", since every token but the last is joined.
					ua = ua.Replace('/', ' ');
					var splits = ua.Split(' ');
					FirmwareVersion = splits[^1];

					for (var i = 0; i < splits.Length - 1; i++)
						UserAgent += " " + splits[i];

					UserAgent = UserAgent.TrimStart();
					return;
				}
				else if (vendor.StartsWith("polycom", StringComparison.Ordinal))
				{
					// The model starts one character after the vendor text: "PolycomVVX-Model/6.0"
					// gives "Model" and firmware "6.0". Vendor is reset to "Polycom".
					if (vendor == "polycomsoundpointip" || vendor == "polycomvvx")
					{
						var index = vendor.Length + 1;

						Vendor = "Polycom";
						var splits = ua.Split('/');
						if (splits.Length > 1)
						{
							FirmwareVersion = splits[1];
						}
						var res = splits[0];
						UserAgent = res.Substring(index, res.Length - index);
					}
					else
					{
						// For example, "Polycom-Model/6.0" gives model "Model" and firmware "6.0".
						// Without a '-', the template name or the whole agent is used.
						var splits = ua.Split('/');

						FirmwareVersion = splits.LastOrDefault();

						var firmwareSplit = splits[0].Split('-');

						if (firmwareSplit.Length > 1) // vendor-model
						{
							UserAgent = firmwareSplit[1];
						}
						else // model
						{
							UserAgent = TemplateInfo?.Name ?? ua; // fallback
						}
					}
					return;
				}
				else if (vendor == "yealink" || vendor == "htek") // examples: Yealink SIP-T21P 51.80.0.100, Yealink VP530 60.305.0.12, Yealink MeetingBar A30 34.92.0.0 00:15:65:20:BB:EF, Yealink SIP-T57W 51.80.0.120 00:15:65:96:4b:76
				{
					// Here the first token is the model and the second is the firmware.
					if (ua.StartsWith("VP530", StringComparison.Ordinal))
					{
						var splits = ua.Split(' ');
						Model = UserAgent = splits[0];
						FirmwareVersion = splits[1];
					}
					else
					{
						var splits = ua.Split(' ');
						if (splits.Length >= 3)
						{
							UserAgent = splits[1];
							FirmwareVersion = splits[2];
							// A fourth token is taken as the MAC, so "Yealink T1 1.2.3
							// 00:11:22:aa:bb:cc" gives "T1", "1.2.3" and "001122AABBCC".
							if (splits.Length == 4)
							{
								MacAddress = NormalizeMAC(splits[3]);
							}
						}
						else
						{
							UserAgent = ua;
							FirmwareVersion = splits[^1];
						}
					}
					return;
				}
				else if (vendor == "cisco")
				{
					//Cisco/SPA509G-7-5-12
					//Cisco SPA525G2 7.5.6a
					ua = ua.Replace('/', ' ').Replace('-', ' ');
				}
				else if (vendor == "grandstream")
				{
					// Uses the same token rule as the fanvil branch, but slashes are not turned
					// into spaces.
					var splits = ua.Split(' ');
					if (splits.Length >= 2)
					{
						UserAgent = splits[1];
					}
					else
					{
						UserAgent = ua;
					}

					if (splits.Length == 4)
					{
						FirmwareVersion = splits[2];
						MacAddress = NormalizeMAC(splits[3]);
					}
					else
					{
						FirmwareVersion = splits[^1];
					}
					return;
				}
				else if (vendor == "intelbras")
				{
					var splits = ua.Split(' '); // Ex. IB216 56.86.10.23 80:5E:C0:60:AE:21
					// Agents without exactly four tokens fall through to the generic rule below.
					if (splits.Length == 4)
					{
						UserAgent = splits[1];
						FirmwareVersion = splits[2];
						MacAddress = NormalizeMAC(splits[3]);
						return;
					}
				}

				// Vendors without a branch come here, and so do cisco agents after slashes and
				// dashes became spaces: "Cisco/SPA509G-7-5-12" gives model "SPA509G" and firmware
				// "12".
				var splits2 = ua.Split(' ');
				if (splits2.Length >= 2)
				{
					UserAgent = splits2[1];
				}
				else
				{
					UserAgent = ua;
				}
				FirmwareVersion = splits2[^1];
			}
			catch (Exception ex)
			{
				// Values set before the failure remain.
				LoggerNet.Log.Error("Parsing failed of UserAgent for vendor={0}, ua={1}", vendor, ua);
				LoggerNet.Log.Exception(ex);
				UserAgent = ua;
			}
			finally
			{
				// Warns when no MAC replaced the constructor's placeholder.
				if (MacAddress == "UNPROVISIONED")
				{
					LoggerNet.Log.Warn($"Failed to extract MAC address from REGISTER for vendor={vendor}, ua={ua}");
				}
			}
		}

		/// <summary>
		/// For example, "00:11:22:aa:bb:cc" gives "001122AABBCC". Null gives an empty string, and
		/// only colons are removed.
		/// </summary>
		public static string NormalizeMAC(string mac)
		{
			return mac?.Replace(":", "")?.Trim()?.ToUpperInvariant() ?? string.Empty;
		}

		private static string ExtractIP(String contact, string sbcName, string remoteFQDN, ISbcService resolver)
		{
			var sbc = resolver.ResolveSbcGeneric(sbcName);

			if (sbc is null)
				sbc = resolver.ResolveSbcGeneric(remoteFQDN);

			var name = sbc?.DisplayName ?? remoteFQDN;

			string result;

			var split = contact.Split('@');
			if (split.Length == 2)
			{
				var pos = split[1].IndexOf(';');
				result = (pos == -1 ? split[1] : split[1][..pos]) + " via SBC " + name;
			}
			else
			{
				result = contact + " via SBC " + name;
			}

			return result;
		}

		/// <summary>
		/// Fills the device from the FXS template. The model must be a key of ModelLinks. The regex
		/// is the RegexToUa key whose value is the model, and its named groups "fwver" and "mac"
		/// are optional. A failed match only logs, and the multi-account lookup then runs with
		/// MacAddress, which may be empty. Provisioning-server devices get Capabilities set to
		/// HasWebInterface alone.
		/// </summary>
		private void FillFxs(IMultiaccountDeviceRepository _multiaccountDeviceRepository, FxsTemplate fxs, string model, string userAgent, string contact, ISbcService resolver)
		{
			DeviceType = CfgNetworkDeviceType.Unknown; // Workaround for FXS
			InterfaceLink = fxs.ModelLinks[model].Replace("%%PHONE_IP%%", Utilities.SquareBracketsOverIpV6(Ip));
			Vendor = fxs.GetBrandName();
			UserAgent = model;
			Model = UserAgent;

			var regex = fxs.RegexToUa?.FirstOrDefault(x => x.Value == model).Key; // get regex for device

			if (regex is not null) // if found - extract firmware and MAC
			{
				var m = regex.Match(userAgent);
				if (!m.Success)
					LoggerNet.Log.Warn($"Regex match failure for {model}: {userAgent}");

				var groups = m.Groups;
				var group = groups["fwver"];
				if (group.Success)
					FirmwareVersion = group.Value;
				group = groups["mac"];
				if (group.Success)
					MacAddress = NormalizeMAC(group.Value);
			}

			var dev = _multiaccountDeviceRepository.Find(MacAddress); // try to find by mac in MA extensions

			if (dev is not null)
			{
				var prov = dev.Provisioning;
				if (prov.Method == ProvType.SBC)
				{
					Ip = ExtractIP(contact, prov.SbcName, prov.RemoteFQDN, resolver);
					ProvMethod = "SBC";
					SbcIp = prov.RemoteFQDN;
					SbcName = prov.SbcName;
				}
				else if (prov.Method == ProvType.LocalLan)
					Capabilities = CfgNetworkDeviceCapabilities.HasWebInterface;
			}
			else
			{
				LoggerNet.Log.Info($"Phone device not found by MAC '{MacAddress}' for {model}");
			}
		}

		private static void GetIPandSipPort(RegistrarRecordEx reg, out string ip, out int port)
		{
			ip = "";
			port = 0;
			const string tunnelIp = "tunnelip=";
			var tunnel = reg.Route.IndexOf(tunnelIp, StringComparison.Ordinal);  // proxy=XXX;tunnelip=YYYY;...
			if (tunnel != -1)
			{
				var end = reg.Route.IndexOf(';', tunnel + tunnelIp.Length + 1);
				if (end != -1)
				{
					ip = reg.Route.Substring(tunnel + tunnelIp.Length, end - tunnel - tunnelIp.Length);
					return;
				}
			}

			var contact = reg.Contact.Split(';'); // <sip:200@203.0.113.2:42074;line=34bec2ff544a666>;reg-id=1;+sip.instance="<urn:uuid:60888fb9-a8e7-0010-ac39-000f1fe3689c>"
			if (contact.Length == 0)
				return;

			var atSplit = contact[0].Split('@'); // <sip:200@203.0.113.2:42074
			if (atSplit.Length <= 1)
				return;

			var ipSplit = NetworkUtils.ParseIpAddressWithPort(atSplit[1]);
			if (ipSplit == null)
				return;

			ip = ipSplit.Address.ToString();
			port = ipSplit.Port;
		}

		public override int GetHashCode()
		{
			// Equals may match by MAC or by Ip and Model, so no field is shared by all equal
			// devices; a constant keeps the hash consistent with Equals.
			return 0;
		}

		private static bool HasMac(string mac)
		{
			return !string.IsNullOrEmpty(mac) && mac != "UNPROVISIONED";
		}

		/// <summary>
		/// When both MACs are non-empty and not the placeholder, only they are compared, ignoring
		/// case; otherwise Ip and Model must both match.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is SIPDevice dev))
				return false;

			if (HasMac(MacAddress) && HasMac(dev.MacAddress))
				return MacAddress.Equals(dev.MacAddress, StringComparison.OrdinalIgnoreCase);

			return Ip == dev.Ip && Model == dev.Model;
		}

		public override string ToString()
		{
			return $"{Ip} ({Vendor} {Model})";
		}
	}
}
