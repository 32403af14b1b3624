/*
 * Builds provisioning payloads for desk phones and for the softphone client.
 * GetProvisioningContent starts from one template file. It resolves hot-desk reassignment and SBC
 * addressing and fills a few early macros. It then splits the text into IF/ELSE/ENDIF segments
 * through IfElseParser and ParseIf, evaluates them, and runs a fixed chain of substitutions before
 * expanding %%param::%% and %%dnproperty::%% macros through ReplaceMethod. The result is returned
 * as UTF-8 bytes or packed by GrandStreamParser. Generate3cxProvContent first has PrepareExtension
 * persist a GUID and, in legacy mode, a provisioning file, and then assembles an XML document from
 * system parameters and extension properties. Calls share only the injected services and static
 * compiled regexes, and each call works on its own StringBuilder.
 */
using Microsoft.Extensions.Logging;
using GenericUtilsNet.Directories;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using static GenericUtilsNet.Utilities;
using _BRIVOLIA.SBC;
using QuareZa;
using System.Threading;
using GenericUtilsNet;

namespace SOLLAVEX.Configuration.Templates
{
	using ExtensionUtils;

	/// <summary>
	/// Stateless apart from the four injected services, so one instance can serve many devices; all
	/// per-request data travels through method arguments and the EvaluationContext.
	/// </summary>
	public class ProvisioningWriter : IProvisioningWriter
	{
		/// <summary>
		/// The logger is kept in the field dr. The phone system supplies parameters, DN lookups and
		/// event reporting, the SBC service resolves SBC addresses, and the license service gates
		/// enterprise-only features such as custom logos.
		/// </summary>
		public ProvisioningWriter(ILogger<ProvisioningWriter> logger, IPhoneSystem phoneSystem, ISbcService sbcService, ILicenseService licenseService)
		{
			dr = logger;
			_psRoot = phoneSystem;
			_sbcService = sbcService;
			_licenseService = licenseService;
		}

		/// <summary>
		/// Returns null, without throwing, when the phone sits behind an SBC whose local IP is
		/// unknown and the device is not itself flagged IsSBC; callers must handle that null. In
		/// every other case it returns the rendered file bytes.
		/// </summary>
		public byte[] GetProvisioningContent(Extension ext, PhoneDevice pd, PhoneTemplate pt, int fileIndex, FileFormat fileFormat, string ip)
		{
			/* Hot Desking check */
			bool IsHotDeskSession = false;
			// A non-empty HOTDESKING_ASSIGNMENT holds the number of another extension. When that
			// number resolves to an Extension, every later value (credentials, names, BLFs,
			// properties) is taken from the assigned extension, while pd still describes the
			// physical phone.
			var hdAssignedExt = ext.GetPropertyValue("HOTDESKING_ASSIGNMENT");
			if (!string.IsNullOrEmpty(hdAssignedExt))
			{
				var haeExt = _psRoot.GetDNByNumber(hdAssignedExt) as Extension;
				if (haeExt != null)
				{
					ext = haeExt;
					IsHotDeskSession = true;
				}
			}
			// BLFs are loaded for the possibly swapped ext, so a hot-desked phone shows the
			// signed-in user's keys, with the logout key pushed in front of them.
			var phDev = LocalPhoneDevice.GetPhoneDevice(pd);
			phDev.BLFS = LocalPhoneDevice.LoadCommonBlfs(ext);
			if (IsHotDeskSession)
			{
				// If this extension has been hot-desked, insert logout BLF
				PrependLogoutBLF(phDev);
			}
			/* End of Hot Desking check */

			// If the phone is registered to SmartBox, take local IP as configured for that SmartBox
			if (phDev.ProvisionType == ProvType.SBC)
			{
				// Phones behind an SBC always target port 5060 on the SBC's local address instead
				// of the PBX's configured SIP port.
				phDev.RemoteSpmPort = 5060;
				var sbc = _sbcService.Get(phDev.SbcName); // it may return null
				// When an SBC device itself has no local IP, neither branch runs and RemoteSpmHost
				// keeps whatever value the device already had.
				if (sbc?.LocalIP != null)
				{
					phDev.RemoteSpmHost = sbc.LocalIPv4;
				}
				else if (!phDev.IsSBC)
				{
					// Falls back to the stored SBC name when the SBC object is missing, so the
					// warning still identifies it.
					string sbcName = sbc?.DisplayName ?? phDev.SbcName;
					dr.LogWarning("PRV: phone {MAC} of extension {Number} is behind SBC {SbcName} which has no known local IP yet!", pd.MAC, ext.Number, sbcName);
					_psRoot.ReportLogEvent(PhoneSystem.LogEventEntryType.Warning, "Web Manager", 30041, ext.GetPrimaryGroup()?.Number, new[] { pd.MAC, ext.Number, sbcName });
					return null;
				}
			}

			// These four macros are substituted before conditional sections are evaluated, so IF
			// conditions and their bodies already see the final values for them; every other macro
			// is still raw at that point.
			var sb = new StringBuilder(pt.GetDeviceConfig(fileIndex));
			sb = sb.Replace("%%VMPIN%%", ext.VMPIN);
			sb = sb.Replace("%%mac_address%%", pd.MAC);
			sb = sb.Replace("%%vm_number%%", VoiceMailNumber);
			sb = sb.Replace("%%pbx_sip_port%%", _psRoot.GetParameterValue("SIPPORT") ?? string.Empty);

			// The context carries the template, both device views, the network type string and
			// number, the output format and the license tier into each condition's Evaluate.
			var ctx = new EvaluationContext() {
				Template = pt,
				LocalPhDev = phDev,
				sNetType = GetNetworkType(phDev.ProvisionType),
				Ext = ext,
				PhDev = pd,
				iNetType = (int)phDev.ProvisionType,
				FileFormat = fileFormat,
				IsEnterprise = _licenseService.IsEnterprise,
			};

			var res = sb.ToString();
			// conds is a flat, ordered list of top-level segments that alternates plain text and
			// IF blocks. Appending each evaluated segment in order rebuilds the document with only
			// the chosen branches kept.
			var conds = IfElseParser(res, 0);
			sb.Clear();
			foreach (var cond in conds)
			{
				var localSb = cond.Evaluate(res, ctx);
				if (localSb.Length > 0)
				{
					sb.Append(localSb);
				}
			}

			// The order matters. Language and DST run first, and the time zone is set before the
			// generic %%param::%% expansion further down, so the template's time zone parameter
			// macro is consumed here rather than looked up as a plain system parameter.
			sb = ParsePhLanguagesAndDst(sb, pt, phDev);
			sb = SetTimeZone(sb, pt, pd, phDev, ext);
			sb = ParseCodecs(sb, pt, phDev);
			if (phDev.ProvisionType == ProvType.SBC)
			{
				// In case of IDS under SBC, the name of SBC is used that represents PBX (called provisioning ID in here)
				// Provisioning ID is also contained in the link for profile delivery (prov.sdp)
				sb = TemplatesFactory.SetProvLinks(_psRoot, sb, phDev.ProvisionType, pt.AllowSslProvisioning, null, phDev.Secret);
				sb = sb.Replace("%%pbx_ip%%", phDev.RemoteSpmHost);
				if (phDev.IsSBC) { sb = sb.Replace("%%sbcprovid%%", phDev.SbcName); }
			}
			else
			{
				// Only LAN-provisioned phones pass their interface as the local URI for the
				// provisioning links; remote types pass null.
				string localAddrMaybe = phDev.ProvisionType == ProvType.Local ? pd.Interface : null;
				sb = TemplatesFactory.SetProvLinks(_psRoot, sb, phDev.ProvisionType, pt.AllowSslProvisioning, localAddrMaybe, phDev.Secret);
				// For RemoteExt this yields the PBX public IP parameter, for other types the
				// device's interface, with IPv6 addresses bracketed.
				sb = sb.Replace("%%pbx_ip%%", GetPBXIP(pd, phDev.ProvisionType, true));
			}

			// Each option group is applied only if the template defines it. An empty or unknown
			// device choice falls back to the named default or to the template's first entry (see
			// ApplySelectedOption). Only queue ring tones have an explicit default.
			if (pt.RingTones.Count > 0) { sb = ApplySelectedOption(sb, pt.RingTones, phDev.RingTone, string.Empty); }
			if (pt.QueueRingTones.Count > 0) { sb = ApplySelectedOption(sb, pt.QueueRingTones, phDev.QueueRingTone, pt.DefaultQueueRingTone); }
			if (pt.DateFormats.Count > 0) { sb = ApplySelectedOption(sb, pt.DateFormats, phDev.DateFormat, string.Empty); }
			if (pt.TimeFormats.Count > 0) { sb = ApplySelectedOption(sb, pt.TimeFormats, phDev.TimeFormat, string.Empty); }
			if (pt.PowerLed.Count > 0) { sb = ApplySelectedOption(sb, pt.PowerLed, phDev.PowerLed, string.Empty); }
			if (pt.Backlight.Count > 0) { sb = ApplySelectedOption(sb, pt.Backlight, phDev.Backlight, string.Empty); }
			if (pt.ScreenSaver.Count > 0) { sb = ApplySelectedOption(sb, pt.ScreenSaver, phDev.ScreenSaver, string.Empty); }
			if (pt.Srtp.Count > 0) { sb = ApplySelectedOption(sb, pt.Srtp, phDev.Srtp, string.Empty); }
			// A custom logo needs both a stored custom file and an enterprise license; otherwise
			// the model's default logo is used. Both macros get a path under logo/ and a bare file
			// name.
			if (pt.ModelInformation.IsLogoCustomizable)
			{
				if (phDev.IsCustomLogoSet && _licenseService.IsEnterprise)
				{
					sb = sb.Replace("%%logo%%", $"logo/customlogo/{phDev.CustomLogoFile}");
					sb = sb.Replace("%%logo_filename%%", phDev.CustomLogoFile);
				}
				else
				{
					sb = sb.Replace("%%logo%%", $"logo/{pt.ModelInformation.DefaultLogo}");
					sb = sb.Replace("%%logo_filename%%", pt.ModelInformation.DefaultLogo);
				}
			}
			// Dynamic and LLDP options fill their own macros from the device's stored values, in
			// template order.
			foreach (var dynOption in pt.DynamicOptions)
			{
				sb = dynOption.FillParamValues(sb, phDev.DynamicOptions);
			}
			foreach (var lldpOption in pt.LldpOptions)
			{
				sb = lldpOption.FillParamValues(sb, phDev.LldpOptions);
			}

			sb = phDev.MulticastGroups.FillContent(sb, pt.MulticastGroups);

			sb = sb.Replace("%%extension_auth_id%%", ext.AuthID);
			sb = sb.Replace("%%extension_auth_pw%%", ext.AuthPassword);
			sb = sb.Replace("%%extension_number%%", ext.Number);
			sb = sb.Replace("%%extension_first_name%%", ext.FirstName);
			sb = sb.Replace("%%extension_last_name%%", ext.LastName);
			sb = sb.Replace("%%ua%%", pt.UserAgent);

			// %%external%% becomes an empty suffix for LAN phones and "_external" for every remote
			// or SBC type.
			sb = sb.Replace("%%external%%", (phDev.ProvisionType == ProvType.Local) ? "" : "_external");
			sb = sb.Replace("%%DESKPHONE_PASSWORD%%", ext.GetPropertyValue("DESKPHONE_PASSWORD"));

			// The BXfer transfer type selects the template's BXfer pair; every other type selects
			// the AttXfer pair.
			sb = sb.Replace("%%XFERmethod_DkType%%", (phDev.XferType == XferTypeEnum.BXfer) ? pt.XferType.BXferDkType : pt.XferType.AttXferDkType);
			sb = sb.Replace("%%XFERmethod_Value%%", (phDev.XferType == XferTypeEnum.BXfer) ? pt.XferType.BXferValue : pt.XferType.AttXferValue);

			res = sb.ToString();

			// The variable regex is a cheap probe. The custom-parameter and DN-property passes run
			// only while some %%...%% token remains, and the probe is re-run only when a pass
			// changed the text.
			Match varRegexMatch = variable.Match(res);
			if (varRegexMatch.Success)
			{
				bool replacementHappened = false;
				// Custom parameters are expanded before DN properties. A token with no value
				// becomes PARAM_not_found instead of staying a macro, so it is not reported below
				// as unknown.
				res = ReplaceCustomParameters(_psRoot, res, ref replacementHappened);
				if (replacementHappened)
				{
					varRegexMatch = variable.Match(res);
				}
				if (varRegexMatch.Success)
				{
					res = ReplaceDnProperties(ext, res, ref replacementHappened);
					if (replacementHappened)
					{
						varRegexMatch = variable.Match(res);
					}
				}
			}
			
			// After all the substitutions, check for unknown variables
			if (varRegexMatch.Success)
			{
				dr.LogWarning("PRV: Unknown variable '{Value}' in template {ActualFileName} at position {Index}", varRegexMatch.Groups[0].Value, pt.ActualFileName, varRegexMatch.Index);
				
				_psRoot.ReportLogEvent(PhoneSystem.LogEventEntryType.Warning, "Web Manager", 30025, 
					new[] { varRegexMatch.Groups[0].Value, pt.ActualFileName, varRegexMatch.Index.ToString() });
			}

			// A success event is reported for every render that gets this far, including renders
			// that still contain unknown variables.
			_psRoot.ReportLogEvent(PhoneSystem.LogEventEntryType.Information, "Web Manager", 10029, ext.GetPrimaryGroup()?.Number, new[] { ip, pd.MAC, ext.Number });

			// Clean regex
			foreach (var regex in cleanupRegex)
			{
				regex.Match("");
			}

			// A template whose Parsers list contains "grandstream", in any case, gets the binary
			// packing. All others are returned as plain UTF-8 bytes with no byte-order mark.
			return pt.Parsers?.Contains("grandstream", StringComparer.OrdinalIgnoreCase) == true
				   ? ProvisioningWriter.GrandStreamParser(res, pd.MAC)
				   : UTF8Encoding.UTF8.GetBytes(res);
		}

		/// <summary>
		/// Rebuilds the BLF map so that key "1" is a custom speed dial. Its value is the
		/// hot-desking dial code followed by "5*", then a newline and the label "Logout". The
		/// existing BLFs move to keys 2, 3, … in the old map's enumeration order, and their Number
		/// is updated in place to match. Example: old keys "1","2" become "2","3".
		/// </summary>
		private void PrependLogoutBLF(LocalPhoneDevice phDev)
		{
			var newBlfs = new Dictionary<string, BLF>();
			// A missing dial code concatenates as empty, leaving just "5*" as the number to dial.
			var dialCode = _psRoot.GetParameterValue("HOTDESKING_DIALCODE");
			newBlfs.Add("1", new BLF() { Number = "1", Type = BLFType.CustomSpeedDial, BLFID = "-1", BLFValue = dialCode + "5*\nLogout" });
			var index = 2;
			foreach (var kvPair in phDev.BLFS)
			{
				kvPair.Value.Number = index.ToString();
				newBlfs.Add(index.ToString(), kvPair.Value);
				++index;
			}
			phDev.BLFS = newBlfs;
		}

		/// <summary>
		/// An empty contact address always yields SIPDOMAIN, or "" when that is missing. With a
		/// non-empty address, the result is the address itself unless the installation type is
		/// NONAT, in which case it is "".
		/// </summary>
		private string GetPbxLocalAddr(string localAddr)
		{
			if (string.IsNullOrEmpty(localAddr))
			{
				return _psRoot.GetParameterValue("SIPDOMAIN") ?? "";
			}
			if (!NetworkInstallation.Equals("NONAT", StringComparison.OrdinalIgnoreCase))
			{
				if (!string.IsNullOrEmpty(localAddr))
				{
					return localAddr;
				}
				return _psRoot.GetParameterValue("DEFAULTLOCALIP") ?? "";
			}
			return "";
		}

		private static string UpdateHostInUri(string link, string host)
		{
			return new UriBuilder(link) { Host = host }.Uri.ToString();
		}

		/// <summary>
		/// Output is always a UTF-8 XML tconfig document. Versions at or above Authenticated skip
		/// the legacy provisioning file and the VMAILPIN, CryptoVersion and integration elements.
		/// PrepareExtension may save the extension and throws InvalidOperationException after three
		/// failed saves.
		/// </summary>
		public byte[] Generate3cxProvContent(IPluginManager _pluginManager, Extension ext, ProvisionVersion provisionVersion, string refreshToken = null)
		{
			bool authenticatedProvision = provisionVersion >= ProvisionVersion.Authenticated;
			PrepareExtension(ext, authenticatedProvision);

			string GetExtGuid()
			{
				return ext.GetPropertyValue("EXTGUID");
			}

			// With authenticated provisioning the link is the web root plus "/prov". Otherwise it
			// is web root/provisioning/<sub dir>/SollavexProvFiles/<extension file>. Backslashes are
			// turned into forward slashes so that Path.Combine on Windows still produces a URL. A
			// missing parameter yields "".
			string ProvLink(string paramName)
			{
				string webRoot = _psRoot.GetParameterValue(paramName);
				if (webRoot != null)
				{
					if (authenticatedProvision)
					{
						// the new way with only a provisioning ID. The configuration will be authenticated later
						return Path.Combine(webRoot, "prov").Replace('\\', '/');
					}
					// the old way with provisioning file name
					string extProvFilename = ext.GetProvFile();
					return Path.Combine(webRoot, "provisioning", TemplatesFactory.GetProvSubDir(_psRoot), "SollavexProvFiles", extProvFilename).Replace('\\', '/');
				}
				return string.Empty;
			}

			string extGUID = GetExtGuid();
			XDocument doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
			XElement rootElement = new XElement("tconfig");
			doc.Add(rootElement);

			rootElement.Add(new XElement("ConfigVersion", (int)provisionVersion));
			rootElement.Add(new XElement("Extension", ext.Number));
			rootElement.Add(new XElement("EXTGUID", extGUID));
			// Null means push is not enabled and the element is omitted entirely; an empty string
			// still emits an empty GCMSENDERID element.
			string gcmSenderId = GetGcmSenderId(ext);
			if (gcmSenderId != null)
			{
				rootElement.Add(new XElement("GCMSENDERID", gcmSenderId));
			}

			rootElement.Add(new XElement("AccountName", ext.GetName()));
			rootElement.Add(new XElement("outboundCID", ext.OutboundCallerID));
			rootElement.Add(new XElement("AuthID", ext.AuthID));
			rootElement.Add(new XElement("AuthPass", ext.AuthPassword));
			if (!string.IsNullOrEmpty(refreshToken))
			{
				rootElement.Add(new XElement("RefreshToken", refreshToken));
			}

			String contactIp = "";

			XElement node = new XElement("Codecs");
			// MYPHONETEMPLATEINFO is stored XML whose LocalInterface element, when present,
			// becomes the contact IP used for PBXLocalAddr and for rewriting the local SSL link
			// hosts.
			string additionalValues = ext.GetPropertyValue("MYPHONETEMPLATEINFO");
			if (!string.IsNullOrEmpty(additionalValues))
			{
				contactIp = GenericUtilsNet.SafeXDocument.Parse(additionalValues).Root.Element("LocalInterface")?.Value;
			}
			// Both codec parameters are space-separated lists and are required. Local names get
			// fixed casing for Opus, Speex and iLBC, while the external list only normalises Opus;
			// all other names pass through unchanged.
			string localCodecs = _psRoot.GetRequiredParameterValue("MS_LOCAL_CODEC_LIST");
			string extCodecs = _psRoot.GetRequiredParameterValue("MS_EXTERNAL_CODEC_LIST");
			foreach (string codec in localCodecs.Split(' '))
			{
				if (string.Equals(codec, "opus", StringComparison.OrdinalIgnoreCase))
				{
					node.Add(new XElement("Codec", "Opus"));
				}
				else if (string.Equals(codec, "SPEEX", StringComparison.OrdinalIgnoreCase))
				{
					node.Add(new XElement("Codec", "Speex"));
				}
				else if (string.Equals(codec, "ILBC", StringComparison.OrdinalIgnoreCase))
				{
					node.Add(new XElement("Codec", "iLBC"));
				}
				else
				{
					node.Add(new XElement("Codec", codec));
				}
			}
			XElement extCodecNode = new XElement("ExtCodecs");
			foreach (string codec in extCodecs.Split(' '))
			{
				if (string.Equals(codec, "opus", StringComparison.OrdinalIgnoreCase))
				{
					extCodecNode.Add(new XElement("Codec", "Opus"));
				}
				else
				{
					extCodecNode.Add(new XElement("Codec", codec));
				}
			}

			rootElement.Add(new XElement("PBXLocalAddr", GetPbxLocalAddr(contactIp)));

			var pbxPublicIp = _psRoot.GetParameterValue(ParameterDefinitions.PbxPublicIp.Name) ?? "";
			var externalServerPort = _psRoot.GetParameterValue("SIPPORT") ?? "";

			// The SIP port is the configured SIPPORT, or that port plus one when the extension's
			// transport is TLS ("2") and the port parses. Example: 5060 becomes 5061.
			string finalSipPort = "";
			if (!string.IsNullOrEmpty(externalServerPort))
			{
				finalSipPort = externalServerPort;
				int intSipPort;
				if (ext.GetPropertyValue("MYPHONE_SIPTRANSPORT") == "2"  /* TLS */ && int.TryParse(externalServerPort, out intSipPort))
				{
					finalSipPort = (intSipPort + 1).ToString();
				}
			}

			string stunServer, stunServerPort;

			// With a public IP configured, the PBX itself is advertised as the primary STUN server
			// on the unmodified SIP port; otherwise the dedicated STUN parameters are used.
			if (!string.IsNullOrEmpty(pbxPublicIp))
			{
				stunServer = pbxPublicIp;
				stunServerPort = externalServerPort;
			}
			else
			{
				stunServer = _psRoot.GetParameterValue("STUNSRV");
				stunServerPort = _psRoot.GetParameterValue("STUNSRVPORT");
			}

			// USETUNNEL "2" means tunnel plus proxy and is sent as UseTunnel "1" with UseProxy
			// "1". Any other value passes through as UseTunnel, with UseProxy left empty.
			string tryTunnel = ext.GetPropertyValue("USETUNNEL")?.Trim() ?? "0";

			string ssl_provLinkPbxLocal = "";
			string ssl_myPhoneLocalAddr = "";
			// Local SSL links are produced only for NAT installations; under NONAT, ProvLink and
			// MyPhoneServerLocalSSLAddr stay empty.
			if (!NetworkInstallation.Equals("NONAT", StringComparison.OrdinalIgnoreCase))
			{
				ssl_provLinkPbxLocal = ProvLink("WEB_ROOT_LOCAL_SEC");
				ssl_myPhoneLocalAddr = _psRoot.GetParameterValue("MYPHONE_LINK_LOCAL_SEC") ?? "";
			}

			var tryProxy = string.Empty;
			var proxyUrl = ext.GetPropertyValue("3CXCLIENT_PROXY_ADDRESS")?.Trim() ?? string.Empty;
			if (tryTunnel == "2")
			{
				tryTunnel = "1";
				tryProxy = "1";
			}
			else if (!string.IsNullOrEmpty(contactIp) && !string.IsNullOrEmpty(ssl_provLinkPbxLocal))
			{
				ssl_provLinkPbxLocal = UpdateHostInUri(ssl_provLinkPbxLocal, contactIp);
			}
			if (!string.IsNullOrEmpty(ssl_myPhoneLocalAddr) && !string.IsNullOrEmpty(contactIp))
			{
				ssl_myPhoneLocalAddr = UpdateHostInUri(ssl_myPhoneLocalAddr, contactIp);
			}

			rootElement.Add(new XElement("PbxVersion", _psRoot.GetParameterValue("VERSION")));
			rootElement.Add(new XElement("PBXPublicAddr", pbxPublicIp));
			rootElement.Add(new XElement("PBXSipPort", finalSipPort));
			rootElement.Add(new XElement("UseStun", string.Empty));
			rootElement.Add(new XElement("StunServer", stunServer));
			rootElement.Add(new XElement("StunServerPort", stunServerPort));

			rootElement.Add(new XElement("StunServer1", _psRoot.GetParameterValue("STUNSRV2")));
			rootElement.Add(new XElement("StunServerPort1", _psRoot.GetParameterValue("STUNSRV2PORT")));
			rootElement.Add(new XElement("StunServer2", _psRoot.GetParameterValue("STUNSRV3")));
			rootElement.Add(new XElement("StunServerPort2", _psRoot.GetParameterValue("STUNSRV3PORT")));

			rootElement.Add(node);
			rootElement.Add(extCodecNode);

			rootElement.Add(new XElement("Voicemail", VoiceMailNumber));

			var mpSipTransport = ext.GetPropertyValue("MYPHONE_SIPTRANSPORT");
			rootElement.Add(new XElement("SIPTransport", string.IsNullOrEmpty(mpSipTransport) ? "0" : mpSipTransport));

			var mpRtpMode = ext.GetPropertyValue("MYPHONE_RTPMODE");
			rootElement.Add(new XElement("RTPTransport", string.IsNullOrEmpty(mpRtpMode) ? "0" : mpRtpMode));

			var mpDtmf = ext.GetPropertyValue("MYPHONE_DTMF");
			// MYPHONE_DTMF selects exactly one method: empty or "0" means RFC2833, "1" in-band,
			// "2" SIP INFO. Any other value sets all three flags to "0". The payload type is
			// always 101.
			rootElement.Add(new XElement("DtmfRFC2833", (string.IsNullOrEmpty(mpDtmf) || mpDtmf == "0") ? "1" : "0"));
			rootElement.Add(new XElement("DtmfInband", (mpDtmf == "1") ? "1" : "0"));
			rootElement.Add(new XElement("DtmfSipinfo", (mpDtmf == "2") ? "1" : "0"));
			rootElement.Add(new XElement("DtmfPayload", "101"));
			rootElement.Add(new XElement("RegistrationTime", string.Empty));

			rootElement.Add(new XElement("UseTunnel", tryTunnel));
			rootElement.Add(new XElement("TunnelPort", _psRoot.GetParameterValue("TNL_CLIENT_LISTEN_PORT") ?? ""));
			rootElement.Add(new XElement("TunnelPass", _psRoot.GetParameterValue("TNL_CLIENT_PASSWORD") ?? ""));
			rootElement.Add(new XElement("UseProxy", tryProxy));
			rootElement.Add(new XElement("ProxyAddr", proxyUrl));
			rootElement.Add(new XElement("ProvLink", ssl_provLinkPbxLocal));
			string ssl_provLinkPbxExternal = ProvLink("WEB_ROOT_EXT_SEC");
			rootElement.Add(new XElement("ProvLinkExternal", ssl_provLinkPbxExternal));

			rootElement.Add(new XElement("MyPhoneServerLocalAddr", ""));
			rootElement.Add(new XElement("MyPhoneServerPublicAddr", ""));
			rootElement.Add(new XElement("MyPhoneServerLocalSSLAddr", ssl_myPhoneLocalAddr));
			rootElement.Add(new XElement("MyPhoneServerPublicSSLAddr", _psRoot.GetParameterValue("MYPHONE_LINK_EXT_SEC") ?? ""));

			string usectiStr = ext.GetPropertyValue("USECTI");
			rootElement.Add(new XElement("UseCTI", (usectiStr == "1") ? "true" : "false"));
			rootElement.Add(new XElement("ReprovisionOnStartup", "1"));
			rootElement.Add(new XElement("StartUpScreen", ext.GetPropertyValue("STARTUPSCREEN") ?? "0"));

			// Legacy clients receive the voicemail PIN, the crypto method and, when an integration
			// is named, the plugin manager's version for it.
			if (provisionVersion < ProvisionVersion.Authenticated)
			{
				rootElement.Add(new XElement("VMAILPIN", ext.VMPIN));
				rootElement.Add(new XElement("CryptoVersion", GetCryptoVersion()));
				string pluginIntegrationId = ext.GetPropertyValue("INTEGRATION_NAME");
				if (!string.IsNullOrEmpty(pluginIntegrationId))
				{
					rootElement.Add(new XElement("IntegrationName", pluginIntegrationId));
					rootElement.Add(new XElement("IntegrationVersion", _pluginManager.GetVersionFor(pluginIntegrationId)));
				}
			}

			return UTF8Encoding.UTF8.GetBytes(doc.ToString(SaveOptions.None));
		}

		/// <summary>
		/// An unset encryption method is reported as "0".
		/// </summary>
		private string GetCryptoVersion()
		{
			string method = _psRoot.GetParameterValue("ENCRYPT_PROV_PASSWORD_METHOD");
			return string.IsNullOrEmpty(method) ? "0" : method;
		}

		#region Helpers
		/// <summary>
		/// Read on every access, so a change to INST_NETWORKINSTALLATION takes effect without
		/// recreating the writer. A missing value reads as "" and therefore counts as not NONAT.
		/// </summary>
		private string NetworkInstallation
		{
			get
			{
				return _psRoot.GetParameterValue("INST_NETWORKINSTALLATION") ?? "";
			}
		}

		/// <summary>
		/// Makes sure the extension has EXTGUID and, for legacy provisioning, a provisioning file,
		/// saving only when one was actually created. The whole step is retried up to three times,
		/// with the extension reloaded after each failure.
		/// </summary>
		private static void PrepareExtension(Extension ext, bool authenticatedProvision)
		{
			bool SaveChanges()
			{
				bool needSave = GetOrCreateExtGUID(ext);
				// The && short-circuits, so authenticated provisioning never creates a legacy
				// provisioning file.
				bool legacyProvFileSave = !authenticatedProvision && ext.GetOrCreateProvFile();
				if (needSave || legacyProvFileSave)
				{
					ext.Save();
				}
				return true;
			}
			bool success = false;
			const int MaxTries = 3;
			int tryNumber = 0;
			Exception saveException = null;
			do
			{
				try
				{
					SaveChanges();
					success = true;
				}
				catch (Exception ex)
				{
					saveException = ex;
					++tryNumber;
					success = false;
					// Sleep(0) yields the rest of the time slice before Refresh reloads the
					// extension, so the next attempt starts from freshly loaded values instead of
					// retrying the same in-memory state.
					Thread.Sleep(0); //let others to process
					ext.Refresh();
				}
			}
			while (!success && tryNumber < MaxTries);

			if (!success)
			{
				// The last caught exception becomes the inner exception; earlier failures are not
				// kept.
				throw new InvalidOperationException("Cannot update properties of extension", saveException);
			}

		}

		/// <summary>
		/// Walks content from left to right looking for searchPattern followed by a name and a
		/// closing "%%". Every identical occurrence of that macro is replaced at once with the
		/// getter's value, or with PARAM_not_found when the value is null or empty. The search then
		/// resumes after the inserted text. Example: "%%param::foo%%" with value "bar" becomes
		/// "bar" and scanning restarts 3 characters after its start.
		/// </summary>
		private static string ReplaceMethod(string content, string searchPattern, Func<string, string> parameterGetter, ref bool replaced)
		{
			const string templateNotFound = "PARAM_not_found";
			int nextSubstitution = 0;

			// replaced is reset on entry, so a caller reusing one flag across passes sees only the
			// latest pass's result.
			replaced = false;
			int sstart;
			do
			{
				if (nextSubstitution > content.Length) break;
				sstart = content.IndexOf(searchPattern, nextSubstitution, StringComparison.Ordinal);
				if (sstart != -1)
				{
					var praramNameStart = sstart + searchPattern.Length;

					if (praramNameStart > content.Length) break;
					var praramNameEnd = content.IndexOf("%%", praramNameStart, StringComparison.Ordinal);
					// A pattern without a closing "%%" ends the scan and leaves the rest of the
					// text untouched.
					if (praramNameEnd == -1) break;
					var paramName = content.Substring(praramNameStart, praramNameEnd - praramNameStart);
					var fullMacroText = content.Substring(sstart, praramNameEnd + 2 - sstart);
					var paramValue = parameterGetter(paramName);
					if (!string.IsNullOrEmpty(paramValue))
					{
						content = content.Replace(fullMacroText, paramValue);
						nextSubstitution = sstart + paramValue.Length;
					}
					else
					{
						content = content.Replace(fullMacroText, templateNotFound);
						nextSubstitution = sstart + templateNotFound.Length;
					}
					// Because a value replaces an identical macro everywhere, a value that itself
					// contains the pattern is scanned again only if it lies beyond
					// nextSubstitution.
					replaced = true;
				}
			}
			while (sstart != -1);
			return content;
		}

		internal static string ReplaceCustomParameters(IPhoneSystem root, string content, ref bool replaced)
		{
			// Names listed as hidden custom parameters resolve to empty and so become
			// PARAM_not_found. Other names are upper-cased before the system parameter lookup,
			// which makes the macro case-insensitive.
			return ReplaceMethod(content, "%%param::", (string x) => GenericUtilsNet.SpecialCustomParameters.TemplateHiddenCustomParams.Contains(x, StringComparer.OrdinalIgnoreCase) ? string.Empty : root.GetParameterValue(x.ToUpperInvariant()), ref replaced);
		}
		internal static string ReplaceDnProperties(Extension ext, string content, ref bool replaced)
		{
			// Property names are upper-cased before lookup; missing properties become
			// PARAM_not_found via ReplaceMethod.
			return ReplaceMethod(content, "%%dnproperty::", (string x) => ext.GetPropertyValue(x.ToUpperInvariant()), ref replaced);
		}

		/// <summary>
		/// options maps an option name to pairs of macro name and value. The selected name is
		/// looked up with the dictionary's own comparer. If it is absent or empty, the default is
		/// searched case-insensitively, and failing that the first entry is used. Every pair of the
		/// chosen entry replaces %%First%% with Second; a null or empty map leaves contents
		/// unchanged.
		/// </summary>
		internal static StringBuilder ApplySelectedOption(StringBuilder contents, Dictionary<string, List<StringPair>> options, string selectedOption, string defaultOption)
		{
			List<StringPair> values = null;
			if (options != null)
			{
				if (!string.IsNullOrEmpty(selectedOption))
				{
					options.TryGetValue(selectedOption, out values);
				}
				if (values == null && options.Count > 0)
				{
					// The selected option is well known and wasn't found
					// Let's search the default option, or peek the first option
					values = (options.FirstOrDefault(x => string.Equals(x.Key, defaultOption, StringComparison.OrdinalIgnoreCase)).Value) ??
							 options.FirstOrDefault().Value;
				}
			}
			if (values != null)
			{
				foreach (StringPair val in values)
				{
					string macroText = string.Format("%%{0}%%", val.First);
					contents = contents.Replace(macroText, val.Second);
				}
			}
			return contents;
		}
		private StringBuilder ParsePhLanguagesAndDst(StringBuilder contents, PhoneTemplate t, LocalPhoneDevice phDev)
		{
			// Language falls back to the "english" entry, then to the first language, when the
			// phone has none or an unknown one.
			contents = ApplySelectedOption(contents, t.LangNameToVars, phDev.PhoneLanguage, "english");

			string strDst = _psRoot.GetParameterValue("DST");
			// DST counts as enabled only when the DST parameter is exactly "1"; enabled writes the
			// pair's First value, disabled its Second. A template with a variable name but no
			// value pair gets the macro blanked.
			bool isDSTdisabled = strDst != "1"; // only when setting equals 1 it will be enabled
			if (t.DSTEnDsbValues != null && t.DSTVarName != null)
			{
				contents = contents.Replace($"%%{t.DSTVarName}%%", isDSTdisabled ? t.DSTEnDsbValues.Second : t.DSTEnDsbValues.First);
			}
			else if (t.DSTVarName != null)
			{
				contents = contents.Replace($"%%{t.DSTVarName}%%", string.Empty);
			}
			contents = contents.Replace("%%firmware%%", phDev.Firmware ?? "");
			contents = contents.Replace("%%language%%", phDev.FirmwareLang ?? "");
			return contents;
		}
		/// <summary>
		/// Reads the global settings through the static PhoneSystem.Root rather than an injected
		/// instance. A match by Id returns at once; otherwise the last entry matching by zone in
		/// enumeration order wins. It returns null, after logging, when neither setting is present
		/// or nothing matches.
		/// </summary>
		public static TimeZoneData GetDefaultTimeZone(ILogger logger, IDictionary<string, TimeZoneData> timeZones)
		{
			var globalId = PhoneSystem.Root.GetParameterValue("TIMEZONE_GLOBAL_ID");
			var globalZone = PhoneSystem.Root.GetParameterValue("TIMEZONE_GLOBAL_ZONE");

			if (string.IsNullOrEmpty(globalId) && string.IsNullOrEmpty(globalZone))
			{
				logger.LogError("PRV: TIMEZONE_GLOBAL_ID and TIMEZONE_GLOBAL_ZONE both are not set");
				return null;
			}
			TimeZoneData byZone = null;
			foreach (KeyValuePair<string, TimeZoneData> timeZone in timeZones)
			{
				if (timeZone.Value.Id == globalId) return timeZone.Value;
				if (timeZone.Value.Zone == globalZone) byZone = timeZone.Value;
			}

			if (byZone != null)
			{
				return byZone;
			}

			logger.LogError("PRV: Cannot find any TimeZone for ID={Id} and zone={Zone}", globalId, globalZone);
			return null;
		}

		/// <summary>
		/// Precedence is: time zone set explicitly on the device, then the primary group's time
		/// zone matched by Id, then the global default when the group has none, then the first
		/// template entry with the group's offset, and finally the entry whose Id is "36". The
		/// chosen entry replaces the %%param::&lt;lower-cased name&gt;%% macro and its extra
		/// variables.
		/// </summary>
		private StringBuilder SetTimeZone(StringBuilder contents, PhoneTemplate pt, PhoneDevice pd, LocalPhoneDevice settings, Extension ext)
		{
			var timezoneMacro = $"%%param::{pt.TimeZonePrmName.ToLowerInvariant()}%%";

			if (!string.IsNullOrEmpty(settings.TimeZone))
			{
				dr.LogInformation("PRV: Timezone '{TimeZone}' is explicitly set for phone {ProvisioningFilename2} of extension {Number}", settings.TimeZone, pd.ProvisioningFilename2, ext.Number);
				return ParseTimeZone(dr, contents, pt.TimeZones, settings.TimeZone, timezoneMacro);
			}
			var extTimezone = ext.GetPrimaryGroup()?.GetInternalTimezone();
			// first we search for group timezone
			// As we are in "internal mode", let's take timezone from the group
			TimeZoneData tzd = null;
			if (extTimezone == null)
			{
				// Only reached when the extension has no primary group or that group has no
				// internal time zone; a group time zone that fails to match by Id goes to the
				// offset search instead of the global default.
				tzd = GetDefaultTimeZone(dr, pt.TimeZones);
			}
			else
			{
				var idTimeZones = pt.TimeZones.Values.FirstOrDefault(x => x.Id == extTimezone.Id);
				tzd = idTimeZones;
			}
			if (tzd != null)
			{
				var source = extTimezone == null ? "globally" : "by group";
				dr.LogInformation("PRV: Timezone '{Name}' is assigned {Source} to the phone {ProvisioningFilename2} of extension {Number}", tzd.Name, source, pd.ProvisioningFilename2, ext.Number);
			}
			else if (extTimezone != null)
			{
				var zoneTimeZones = pt.TimeZones.Values.Where(x => x.Zone == extTimezone.Offset).ToArray();
				if (zoneTimeZones.Length == 0)
				{
					dr.LogInformation("PRV: No timezone has matched by offset {Offset} for the phone {ProvisioningFilename2} of extension {Number}", extTimezone.Offset, pd.ProvisioningFilename2, ext.Number);
				}
				else
				{
					tzd = zoneTimeZones[0];
					if (zoneTimeZones.Length == 1)
					{
						dr.LogInformation("PRV: Timezone '{Name}' has matched by offset {Offset} for the phone {ProvisioningFilename2} of extension {Number}", tzd.Name, extTimezone.Offset, pd.ProvisioningFilename2, ext.Number);
					}
					else
					{
						dr.LogInformation("PRV: Timezone '{Name}' has been selected by offset {Offset} (from {Length}) for the phone {ProvisioningFilename2} of extension {Number}", tzd.Name, extTimezone.Offset, zoneTimeZones.Length, pd.ProvisioningFilename2, ext.Number);
					}
				}
			}
			if (tzd == null)
			{
				dr.LogInformation("PRV: Failed to find a suitable timezone, forcing GMT 0:00"); // that should not happen at all. Let's find something utmost valid.
				tzd = pt.TimeZones.Values.Where(x => x.Id == "36").FirstOrDefault();
			}

			return ReplaceTimeZoneParameter(contents, timezoneMacro, tzd);
		}

		/// <summary>
		/// Looks the name up as a dictionary key, then as an entry's Value, then falls back to the
		/// global default. A null or empty map returns contents unchanged, and an empty name goes
		/// straight to the default.
		/// </summary>
		internal static StringBuilder ParseTimeZone(ILogger logger, StringBuilder contents, IDictionary<string, TimeZoneData> timeZones, string timezoneName, string prm)
		{

			TimeZoneData timeZone;
			if (timeZones != null && timeZones.Any())
			{
				timeZone = null;
				if (!string.IsNullOrEmpty(timezoneName) && !timeZones.TryGetValue(timezoneName, out timeZone))
				{
					timeZone = timeZones.FirstOrDefault(x => x.Value.Value == timezoneName).Value;
				}
				if (timeZone == null)
				{
					timeZone = GetDefaultTimeZone(logger, timeZones);
				}
				return ReplaceTimeZoneParameter(contents, prm, timeZone);
			}
			return contents;
		}

		/// <summary>
		/// A null entry leaves the macro in place, so it later reaches the custom-parameter pass.
		/// Otherwise the macro and each of the entry's extra %%variables%% are replaced.
		/// </summary>
		internal static StringBuilder ReplaceTimeZoneParameter(StringBuilder contents, string prm, TimeZoneData tzd)
		{
			if (tzd != null)
			{
				contents = contents.Replace(prm, tzd.Value);
				if (tzd.Variables != null && tzd.Variables.Count > 0)
				{
					foreach (var Variable in tzd.Variables)
					{
						contents = contents.Replace("%%" + Variable.Key + "%%", Variable.Value);
					}
				}
			}
			return contents;
		}

		/// <summary>
		/// Runs only when the template's codec set is available and the device has at least one
		/// selection. The last selected codec serves as the fallback for priority slots with no
		/// explicit selection, matched by display text; a slot where that text matches no option
		/// gets the "not present" value (its variable emptied). Templates with CodecIds additionally mark
		/// each codec selected or not selected and blank the priority of codecs not placed in any
		/// slot.
		/// </summary>
		internal static StringBuilder ParseCodecs(StringBuilder contents, CodecSet codecs, IEnumerable<CodecPriority> selectedCodecs)
		{
			if (codecs?.Available == true && selectedCodecs != null && selectedCodecs.Any())
			{
				// search for last used (selected) priority codec (if any)
				var selectedIdx = selectedCodecs.Last();

				if (codecs.CodecIds.Count == 0)
				{
					foreach (KeyValuePair<string, List<CodecPriority>> codec in codecs.CodecPrToCodecs)
					{
						// search if there is something selected for a particular priority
						CodecPriority selectedForThisPriority = selectedCodecs.FirstOrDefault(x => x.Priority == codec.Key) ??
																// search for the same codec selected with selected priority
																codec.Value.FirstOrDefault(x => x.DisplayText == selectedIdx.DisplayText) ??
																NotPresentCodec(codec);

						// fill template variables with selected value (value=null means place there "not present" value)
						contents = ReplaceCodec(contents, selectedForThisPriority);
					}
				}
				else //high level means that we have individual codec configuration for all codecs including priority
				{
					HashSet<string> currentlySetCodecs = new HashSet<string>(codecs.CodecIds);
					foreach (KeyValuePair<string, List<CodecPriority>> codec in codecs.CodecPrToCodecs)
					{
						// search if there is something selected for a particular priority
						var selectedForThisPriority = selectedCodecs.FirstOrDefault(x => x.Priority == codec.Key) ??
														// search for the same codec selected with selected priority
														codec.Value.FirstOrDefault(x => x.DisplayText == selectedIdx.DisplayText) ??
														NotPresentCodec(codec);
						// An entry without Id is re-resolved by display text within this slot's
						// own options, so the slot's Id-bearing variant is used; with no such
						// option the entry itself stays.
						if (string.IsNullOrEmpty(selectedForThisPriority.Id))
						{
							// search for any value matched with selected codec, is it is change from old template
							selectedForThisPriority = codec.Value.FirstOrDefault(x => x.DisplayText == selectedForThisPriority.DisplayText) ?? selectedForThisPriority;
						}
						if (!string.IsNullOrEmpty(selectedForThisPriority.Id))
						{
							contents = contents.Replace($"%%{selectedForThisPriority.Id}.codecselected%%", codecs.SelectedValue);
							// Removing the Id leaves currentlySetCodecs holding only codecs that
							// no slot used; they get the NotSelectedValue below.
							currentlySetCodecs.Remove(selectedForThisPriority.Id);
						}

						// fill template variables with selected value (value=null means place there "not present" value)
						contents = ReplaceCodec(contents, selectedForThisPriority);
					}
					foreach (string significantlyNotProcessedCodec in currentlySetCodecs)
					{
						contents = contents.Replace($"%%{significantlyNotProcessedCodec}.priority%%", "");
						contents = contents.Replace($"%%{significantlyNotProcessedCodec}.codecselected%%", codecs.NotSelectedValue);
					}
				}
			}
			return contents;
		}

		/// <summary>The "not present" entry of a priority slot: its variable with a null value.</summary>
		private static CodecPriority NotPresentCodec(KeyValuePair<string, List<CodecPriority>> slot) =>
			new CodecPriority(null, null) { CodecVarName = slot.Value.FirstOrDefault()?.CodecVarName, Priority = slot.Key };

		private static StringBuilder ParseCodecs(StringBuilder contents, PhoneTemplate t, LocalPhoneDevice phdev)
		{
			return ParseCodecs(contents, t.Codecs, phdev?.Codecs.Values);
		}

		/// <summary>
		/// Parses one IF or ELSE body starting at startPos into cur. Text up to the first nested
		/// token becomes cur's own range (start..end); later text runs and nested IF/ELSE nodes go
		/// into cur.childs. The return value is the position just after the ENDIF that closes cur.
		/// An ELSE is parsed recursively and shares its IF's ENDIF, so both return the same
		/// position.
		/// </summary>
		private static int ParseIf(string contents, int startPos, TemplCondition cur)
		{
			Match ifMatch = _ifRegex.Match(contents, startPos);
			Match elseMatch = elseregex.Match(contents, startPos);
			Match endIfMatch = endifregex.Match(contents, startPos);
			while (true)
			{
				if (!endIfMatch.Success)
				{
					// An IF with no later ENDIF, at any depth, aborts the whole render with an
					// exception.
					throw new Exception($"IF without ENDIF at position:{startPos}. Text: {contents.Substring(cur.start, Math.Min(250, contents.Length - cur.start))}");
				}
				// Despite its name, this holds the index of whichever closing token (ELSE or
				// ENDIF) comes first; an IF is treated as nested only when it starts before that
				// index.
				int CuTokType = endIfMatch.Index;
				if (elseMatch.Success && elseMatch.Index < CuTokType)
				{
					CuTokType = elseMatch.Index;
				}
				if (ifMatch.Success && ifMatch.Index < CuTokType)
				{
					if (cur.end == 0)
					{
						cur.end = ifMatch.Index;
					}
					else
					{
						cur.childs.Add(new TemplCondition() { start = startPos, end = ifMatch.Index, _parent = cur });
					}
					TemplCondition End = new TemplCondition() { type = TCType.If, start = ifMatch.Index + ifMatch.Length, condition = ifMatch.Groups["cond"].Value, _parent = cur };
					startPos = ParseIf(contents, End.start, End);
					if (cur.end == 0)
					{
						cur.end = End.start;
					}
					cur.childs.Add(End);
				}
				else
				{
					if (elseMatch.Success && elseMatch.Index == CuTokType)
					{
						// An ELSE is accepted only directly inside an IF body, so a second ELSE
						// inside an ELSE body throws.
						if (cur.type != TCType.If)
						{
							throw new Exception("ELSE without IF at position:" + elseMatch.Index);
						}
						if (elseMatch.Index > startPos && cur.childs.Count > 0)
						{
							cur.childs.Add(new TemplCondition() { start = startPos, end = elseMatch.Index, _parent = cur });
						}
						TemplCondition Else = new TemplCondition() { type = TCType.Else, start = elseMatch.Index + elseMatch.Length, _parent = cur };
						startPos = ParseIf(contents, Else.start, Else);
						cur.childs.Add(Else);
						if (cur.end == 0)
						{
							cur.end = elseMatch.Index;
						}
						return startPos;
					}
					else
					{
						if (cur.end == 0)
						{
							cur.end = CuTokType;
						}
						else
						{
							cur.childs.Add(new TemplCondition() { start = startPos, end = CuTokType, _parent = cur });
						}
						// Example: for "b{ENDIF}c" with cur starting at 0, cur's range becomes
						// 0..1 ("b") and 8 is returned, the index of "c".
						return CuTokType + endIfMatch.Length;
					}

				}
				ifMatch = _ifRegex.Match(contents, startPos);
				elseMatch = elseregex.Match(contents, startPos);
				endIfMatch = endifregex.Match(contents, startPos);
			}
		}

		/// <summary>
		/// Splits the whole template into top-level segments: a plain run, then an IF node, then
		/// the next plain run, and so on, always ending with a plain run to the end of the text,
		/// which may be empty. Example: "a{IF x}b{ENDIF}c" gives plain "a", an IF with condition
		/// "x" and body "b", and plain "c".
		/// </summary>
		internal static List<TemplCondition> IfElseParser(string contents, int startPos)
		{
			Match match = _ifRegex.Match(contents, startPos);
			List<TemplCondition> conds = new List<TemplCondition>();
			TemplCondition cur = new TemplCondition() { start = startPos };
			while (match.Success)
			{
				cur.end = match.Index;
				conds.Add(cur);
				TemplCondition Start = new TemplCondition() { type = TCType.If, start = match.Index + match.Length, condition = match.Groups["cond"].Value };
				startPos = ParseIf(contents, Start.start, Start);
				conds.Add(Start);
				cur = new TemplCondition() { start = startPos };
				match = _ifRegex.Match(contents, startPos);
			}
			cur.end = contents.Length;
			conds.Add(cur);
			return conds;
		}

		/// <summary>
		/// Network type codes handed to condition evaluation; every type not listed, including
		/// Local, maps to "LOCALLAN".
		/// </summary>
		private static string GetNetworkType(ProvType netwType)
		{
			switch (netwType)
			{
				case ProvType.RemoteExt:
					return "REMOTESTUN";
				case ProvType.RemoteExtSipProxyMgr:
					return "REMOTESPM";
				case ProvType.SBC:
					return "SBC";
				default:
					return "LOCALLAN";
			}
		}

		/// <summary>
		/// Only RemoteExt uses the PBX public IP parameter, which may be null. Every other type
		/// uses the given local interface.
		/// </summary>
		public static string GetPBXIP(IPhoneSystem phoneSystem, ProvType netwType, string localInterface, bool checkIPv6)
		{
			string res = (netwType == ProvType.RemoteExt) ? phoneSystem.GetParameterValue(ParameterDefinitions.PbxPublicIp.Name) : localInterface;
			if (checkIPv6 && res != null)
			{ // IPv6 addresses need to be surrounded by []s to be usable as a phone provisioning address
				res = res.SquareBracketsOverIpV6();
			}
			return res;
		}
		private string GetPBXIP(PhoneDevice d, ProvType netwType, bool checkIPv6 = false)
		{
			return GetPBXIP(_psRoot, netwType, d.Interface, checkIPv6);
		}

		/// <summary>
		/// Number of the first special menu, or "" when there is none. The menu object is disposed
		/// after reading.
		/// </summary>
		private string VoiceMailNumber
		{
			get
			{
				using (SpecialMenu sm = _psRoot.GetSpecialMenus().ExtractFirstOrDefault())
				{
					return sm?.Number ?? "";
				}
			}
		}


		/// <summary>
		/// Packs the rendered key=value text into a binary body: spaces around "=" are removed,
		/// empty and lone-CR lines are dropped, and any line containing '#' anywhere is dropped.
		/// The remaining lines are joined with "&amp;" behind a 16-byte header. The body length is
		/// kept even so the checksum can work in 16-bit words.
		/// </summary>
		internal static byte[] GrandStreamParser(string contents, string MAC)
		{
			contents = contents.Replace(" = ", "=");
			contents = contents.Replace(" =", "=");
			contents = contents.Replace("= ", "=");
			const char separator = '\n';

			string[] parameters = contents.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
			List<string> filteredParameters = new List<string>();

			foreach (var parameter in parameters)
			{
				if (parameter.Length != 1 || parameter[0] != '\r')
				{
					var cleaned = parameter.TrimEnd('\r');
					if (!cleaned.Contains('#'))
					{
						filteredParameters.Add(cleaned);
					}
				}
			}

			var joinedParameters = string.Join("&", filteredParameters.ToArray());
			byte[] bytesContent = Encoding.UTF8.GetBytes(joinedParameters);

			// Example: a 5-byte body gives 21 bytes, which is odd, so one zero byte is appended
			// for a total of 22. The length field then holds 11 words.
			int contentLength = bytesContent.Length + 16;
			bool paddingNeeded = false;
			if ((bytesContent.Length + 16) % 2 == 1)
			{
				contentLength++;
				paddingNeeded = true;
			}

			byte[] response = new byte[contentLength];

			// Bytes 0–5 start at zero; 2–3 later receive the length in words and 4–5 the checksum,
			// both stored most significant byte first on a little-endian host.
			response[0] = response[1] = response[2] = response[3] = response[4] = response[5] = 0;
			if (paddingNeeded) { response[response.Length - 1] = 0; }

			// MAC must be at least 12 hex digits with no separators, written in order into bytes
			// 6–11. Shorter input throws ArgumentOutOfRangeException and non-hex input throws
			// FormatException.
			response[7] = byte.Parse(MAC.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
			response[6] = byte.Parse(MAC.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);

			response[9] = byte.Parse(MAC.Substring(6, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
			response[8] = byte.Parse(MAC.Substring(4, 2), System.Globalization.NumberStyles.AllowHexSpecifier);

			response[11] = byte.Parse(MAC.Substring(10, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
			response[10] = byte.Parse(MAC.Substring(8, 2), System.Globalization.NumberStyles.AllowHexSpecifier);

			response[12] = 0x0d;
			response[13] = 0x0a;
			response[14] = 0x0d;
			response[15] = 0x0a;

			var lenBytes = BitConverter.GetBytes((UInt16)(response.Length / 2));
			response[3] = lenBytes[0];
			response[2] = lenBytes[1];

			Buffer.BlockCopy(bytesContent, 0, response, 16, bytesContent.Length);

			// Calculate Checksum
			UInt16 chksum = 0;
			for (int i = 0; i < response.Length; i += 2)
			{
				chksum += (UInt16)((((UInt16)response[i]) << 8) | ((UInt16)response[i + 1]));
			}
			chksum = (UInt16)(0x10000 - (chksum & 0xffff));

			lenBytes = BitConverter.GetBytes(chksum);
			response[5] = lenBytes[0];
			response[4] = lenBytes[1];
			return response;
		}

		/// <summary>
		/// Replaces the codec's value macro, the payload macro only when both its name and value
		/// are non-empty, and %%&lt;Id&gt;.priority%% only when the codec has an Id.
		/// </summary>
		private static StringBuilder ReplaceCodec(StringBuilder contents, CodecPriority codecPr)
		{
			contents = contents.Replace(string.Format("%%{0}%%", codecPr.CodecVarName), codecPr.Value);
			if (!string.IsNullOrEmpty(codecPr.PayLoadVarName) && !string.IsNullOrEmpty(codecPr.PayLoad))
			{
				contents = contents.Replace(string.Format("%%{0}%%", codecPr.PayLoadVarName), codecPr.PayLoad);
			}
			if (!string.IsNullOrEmpty(codecPr.Id))
			{
				contents = contents.Replace($"%%{codecPr.Id}.priority%%", codecPr.Priority);
			}
			return contents;
		}

		/// <summary>
		/// Returns true only when a new GUID was assigned, which tells PrepareExtension that a save
		/// is needed; an existing GUID is never changed.
		/// </summary>
		private static bool GetOrCreateExtGUID(Extension ext)
		{
			var extGUID = ext.GetPropertyValue("EXTGUID");
			if (string.IsNullOrEmpty(extGUID))
			{
				extGUID = System.Guid.NewGuid().ToString();
				ext.SetProperty("EXTGUID", extGUID, PropertyType.Internal, "Unique identifier for BRIVOLIA phone provisioning");
				return true;
			}
			return false;
		}

		/// <summary>
		/// Three outcomes: null when PUSH_EXTENSION is not "1", "" when push is enabled but
		/// GCM_SENDERID is blank, otherwise the sender id.
		/// </summary>
		private string GetGcmSenderId(Extension ext)
		{
			if (ext.GetPropertyValue("PUSH_EXTENSION") == "1")
			{
				var gcmSenderId = _psRoot.GetParameterValue("GCM_SENDERID");
				if (!string.IsNullOrEmpty(gcmSenderId))
				{
					return gcmSenderId;
				}
				return "";
			}
			return null;
		}


		#endregion Helpers
		#region Fields
		/// <summary>
		/// Probe for any leftover %%...%% macro. \S+ is greedy, so adjacent macros with no
		/// whitespace between them match as one token.
		/// </summary>
		internal readonly static Regex variable = new Regex("%%\\S+%%", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private readonly static Regex blf = new Regex("%%blf(?<blf>[0-9]+)%%", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private readonly static Regex elseregex = new Regex("\\{\\s*ELSE\\s*\\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private readonly static Regex endCurlyIfRegex = new Regex("\\s*\\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private readonly static Regex endifregex = new Regex("\\{\\s*ENDIF\\s*\\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private readonly static Regex gscomment = new Regex(@"\s*(#.*)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
		private readonly static Regex gsparam = new Regex(@"\s*(?<param>P[0-9]+)\s*=\s*(?<paramval>\S*)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
		private readonly static Regex ifModelRegex = new Regex("\\{\\s*IF\\s+model\\s*=\\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private readonly static Regex ifNetworkRegex = new Regex("\\{\\s*IF\\s+network\\s*=\\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private readonly static Regex ifregex = new Regex("\\{\\s*IF\\s+blf(?<blf>[0-9]+)\\s*\\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private readonly static Regex ifUaRegex = new Regex("\\{\\s*IF\\s+ua\\s*=\\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private readonly static Regex[] cleanupRegex = new Regex[] { blf,
																	elseregex,
																	endCurlyIfRegex,
																	endifregex,
																	gscomment,
																	gsparam,
																	ifModelRegex,
																	ifNetworkRegex,
																	ifregex,
																	ifUaRegex,
																	variable
																};

		/// <summary>
		/// The condition is captured by a lazy ".+?" that does not cross line breaks, so it ends
		/// at the first "}" after the IF, and a body or ENDIF on the same line stays outside it.
		/// </summary>
		internal readonly static Regex _ifRegex = new Regex("\\{\\s*IF\\s+(?<cond>.+?)\\s*\\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// Logger used by instance methods; static helpers take their logger as a parameter
		/// instead.
		/// </summary>
		private readonly ILogger<ProvisioningWriter> dr;
		private readonly IPhoneSystem _psRoot;
		private readonly ISbcService _sbcService;
		private readonly ILicenseService _licenseService;
		#endregion Fields

	}
}
