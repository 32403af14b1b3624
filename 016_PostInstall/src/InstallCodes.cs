/*
 * Request codes for the questions of the guided setup, one string constant per question. Each
 * value comes from nameof, so it is exactly the identifier's own text and cannot drift from it
 * through a typo. Answers from a setup config are looked up by an ordinal comparison of codes, so
 * a config entry matches only when it is spelled with identical case.
 */
namespace PostInstall;

/// <summary>
/// Holds only compile-time constants; because of nameof, renaming a constant also changes its
/// value, which alters what config entries must contain.
/// </summary>
public class InstallCodes
{
    /// <summary>
    /// Example: PublicIP evaluates to the string "PublicIP", and a config option coded "publicip"
    /// would not match it, since the lookup uses StringComparison.Ordinal.
    /// </summary>
    public const string PublicIP = nameof(PublicIP);
    public const string ManualPublicIP = nameof(ManualPublicIP);
    public const string StaticOrDynamicIP = nameof(StaticOrDynamicIP);
    public const string LocalIP = nameof(LocalIP);
    public const string ManualLocalIP = nameof(ManualLocalIP);
    public const string NAT = nameof(NAT);
    public const string NeedFqdn = nameof(NeedFqdn);
    public const string Hostname = nameof(Hostname);
    public const string DomainGroup = nameof(DomainGroup);
    public const string DnsSuffix = nameof(DnsSuffix);
    public const string FullExternalFqdn = nameof(FullExternalFqdn);
    public const string CertificatePath = nameof(CertificatePath);
    public const string CertificatePassword = nameof(CertificatePassword);
    /// <summary>
    /// Unlike its neighbours, this value ends in Request, so an entry for it must carry that suffix
    /// too.
    /// </summary>
    public const string CertificateKeyPasswordRequest = nameof(CertificateKeyPasswordRequest);
    public const string CertificateKey = nameof(CertificateKey);
    public const string DnsHelper = nameof(DnsHelper);
    public const string HasLocalDns = nameof(HasLocalDns);
    public const string InternalFqdn = nameof(InternalFqdn);
    public const string HttpsPort = nameof(HttpsPort);
    public const string HttpPort = nameof(HttpPort);
    public const string SipPort = nameof(SipPort);
    public const string TunnelPort = nameof(TunnelPort);
    public const string CreateFqdn = nameof(CreateFqdn);
    public const string BackupFile = nameof(BackupFile);
    public const string BackupPassword = nameof(BackupPassword);
    public const string SetupConfigSource = nameof(SetupConfigSource);
    public const string SetupConfigPath = nameof(SetupConfigPath);
    public const string LicenseKey = nameof(LicenseKey);
    public const string NumberOfExtensions = nameof(NumberOfExtensions);
    public const string MailServerType = nameof(MailServerType);
    public const string MailServerAddress = nameof(MailServerAddress);
    public const string MailServerReplyTo = nameof(MailServerReplyTo);
    public const string MailServerUserName = nameof(MailServerUserName);
    public const string MailServerPassword = nameof(MailServerPassword);
    public const string MailServerEnableSslTls = nameof(MailServerEnableSslTls);
    public const string Language = nameof(Language);
    public const string Continent = nameof(Continent);
    public const string Country = nameof(Country);
    public const string Timezone = nameof(Timezone);
    public const string OperatorExtension = nameof(OperatorExtension);
    /// <summary>
    /// OperatorFirstName and OperatorLastName equal the literal strings that MenuBuilder passes to
    /// its two OperatorNameRequest nodes.
    /// </summary>
    public const string OperatorFirstName = nameof(OperatorFirstName);
    public const string OperatorLastName = nameof(OperatorLastName);
    public const string OperatorEmail = nameof(OperatorEmail);
    public const string OperatorVoicemail = nameof(OperatorVoicemail);
    public const string Promptset = nameof(Promptset);
    public const string LicenseContactName = nameof(LicenseContactName);
    public const string LicenseCompanyName = nameof(LicenseCompanyName);
    public const string LicenseEmail = nameof(LicenseEmail);
    public const string LicensePhone = nameof(LicensePhone);
    public const string ResellerId = nameof(ResellerId);
    public const string InstallationType = nameof(InstallationType);
}
