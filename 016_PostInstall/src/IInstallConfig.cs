/*
 * Collects the fixed installation constants as read-only properties. They cover product and patch
 * versions, validation patterns, remote service URLs, database connection defaults, reserved
 * extensions, default and forbidden port ranges, and folder and ini file names. The interface
 * offers no setters, so consumers can only read these values. Every port is a ushort, so each one
 * lies between 0 and 65535.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace PostInstall {
	public interface IInstallConfig {
		string OsPathSeparatorForSqlString { get; }

		Version ProductVersion { get; }

		string MyPhonePatchVersion { get; }

		Regex LicenseKeyRegex { get; }

		string[] UrlsToResolveBeforeInstallation { get; }

		Uri FqdnDnsNamesUrl { get; }

		Uri ExternalIpUrl { get; }

		Uri PrompsetsDownloadsUri { get; }

		string[] CertificateFileExtensions { get; }

		string PfxFileExtension { get; }

		string TemporarySelfSignedCertificateGeneratedParameterName { get; }

		string FqdnNameRegex { get; }

		FqdnDomain DefaultFqdnDomain { get; }

		/// <summary>
		/// These two strings are the text forms used for true and false.
		/// </summary>
		string TrueString { get; }

		string FalseString { get; }

		string DbServiceName { get; }

		/// <summary>
		/// Uses a TimeSpan for the service start allowance, so the value carries its own unit.
		/// </summary>
		TimeSpan ServiceStartTimeSpan { get; }

		UriBuilder CloudWebServiceUrl { get; }

		/// <summary>
		/// Gives the lower and upper password lengths in the same form as the minLen and maxLen
		/// arguments of GenerateRandomPassword.
		/// </summary>
		int MinPasswordLength { get; }

		int MaxPasswordLength { get; }

		string DbHost { get; }

		IPAddress LocalHost { get; }

		ushort DatabasePort { get; }

		string MasterDbName { get; }

		string MasterDbUser { get; }

		/// <summary>
		/// Each database has a name, a user and an initial password kept as plain strings.
		/// </summary>
		string MasterDbInitialPassword { get; }


		string TemplateDbName { get; }

		string TemplateDbUser { get; }

		string TemplateDbInitialPassword { get; }

		string CloudSystemAdminUserName { get; }

		ushort DefaultWsApiPort { get; }

		string WebAdminUserName { get; }

		/// <summary>
		/// The first and last ports of the WebRtc external range, each held as a ushort.
		/// </summary>
		ushort WebRtcExternalPortFirst { get; }

		ushort WebRtcExternalPortLast { get; }

		string ExternalSystemId { get; }

		string TenantId { get; }

		string ConferencePlaceExtension { get; }

		string FaxToEmailGatewayExtension { get; }

		string PINProtectIVRExtension { get; }

		string VoiceMailSpecialMenuExtension { get; }

		string LanguageCode { get; }

		ushort DefaultHttpPort { get; }

		ushort NginxHttpPort { get; }

		ushort NginxHttpsPort { get; }

		/// <summary>
		/// Keeps one array of PortRange entries for each service kind: HTTP, HTTPS, SIP and tunnel,
		/// alongside the default ports above and below.
		/// </summary>
		PortRange[] NotAllowedHttpPorts { get; }

		PortRange[] NotAllowedHttpsPorts { get; }

		PortRange[] NotAllowedSipPorts { get; }

		PortRange[] NotAllowedTunnelPorts { get; }

		ushort SipPort { get; }

		ushort TunnelPort { get; }

		string ServiceWatcher { get; }

		string MediaServerName { get; }
		ushort CfgServerPort { get; }

		string CfgUserDefault { get; }

		string DbAdminAppIniName { get; }

		string MsSettingsCacheIniName { get; }

		string MediaServerAdminIniName { get; }

		string InstanceName { get; }

		string ReportsDirectoryPath { get; }

		string SollavexInstanceFolderName { get; }

		string SollavexInstanceFoldersTemplate { get; }

		string HttpPath { get; }

		string UpdatesPath { get; }

		string AdminServiceWebConfigPath { get; }

		string InterfaceProvisioningPath { get; }

		string RecordingsPath { get; }

		string IvrPromptsPath { get; }

		string IvrVoicemailPath { get; }

		string BackupsFolder { get; }

		string ConfigurationServerApplicationName { get; }

		string ProvsubDir { get; }

		string BinPath { get; }

		int DefaultExtensionNumberLength { get; }

		/// <summary>
		/// A count and a TimeSpan that together set how CallErp is retried.
		/// </summary>
		int CallErpRetryCount { get; }

		TimeSpan CallErpRetryTimeout { get; }

		string LogDirectoryPath { get; }
	}
}
