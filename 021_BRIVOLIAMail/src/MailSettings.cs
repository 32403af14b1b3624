/*
 * Loads mail connection settings from phone system parameters when constructed or refreshed.
 * Either fixed relay values apply or the configured parameters are used. Each property setter also
 * writes the new value back to its parameter at once, so the object and the stored configuration
 * stay in step.
 */
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Mail;

public class MailSettings
{
    private readonly IPhoneSystem _root;

    private string? _host;

    private int _port;

    private string? _from = "noreply@mailer.example";

    private string? _user;

    private string? _pwd;

    private bool _useTls;

    private static readonly string HostKey = ParameterDefinitions.MailServer.Name;
    private static readonly string UserKey = ParameterDefinitions.MailSvUser.Name;

    private static readonly string PwdKey = ParameterDefinitions.MailSvPass.Name;

    private static readonly string PortKey = ParameterDefinitions.MailPort.Name;

    private static readonly string FromAddrKey = ParameterDefinitions.ReplyAddr.Name;

    private static readonly string TlsKey = ParameterDefinitions.MailSrvTls.Name;

    public MailSettings(IPhoneSystem ps)
    {
        _root = ps;
        Refresh();
    }

    /// <summary>
    /// forBackup forces the configured parameters even when the relay type is selected.
    /// forSollavexMailTest forces the relay values whatever type is stored.
    /// </summary>
    public MailSettings(IPhoneSystem ps, bool forBackup, bool forSollavexMailTest = false)
    {
        _root = ps;
        Refresh(forBackup, forSollavexMailTest);
    }

    /// <summary>
    /// Re-reads every field and discards the current in-memory values.
    /// </summary>
    public void Refresh(bool forBackup = false, bool forSollavexMailTest = false)
    {
        LoadLocal(_root, forBackup, forSollavexMailTest);
    }

    public string? Host
    {
        get => _host;
        // Write-through setter: each assignment persists immediately, and there is no separate
        // save step.
        set
        {
            _host = value;
            _root.SetParameter(HostKey, value);
        }
    }

    public int Port
    {
        get => _port;
        set
        {
            _port = value;
            // Stored as a decimal string, which LoadLocal reads back with int.Parse.
            _root.SetParameter(PortKey, value.ToString());
        }
    }

    public string? User
    {
        get => _user;
        set
        {
            _user = value;
            _root.SetParameter(UserKey, value);
        }
    }

    public string? Password
    {
        get => _pwd;
        set
        {
            _pwd = value;
            _root.SetParameter(PwdKey, value);
        }
    }

    public string? FromAddress
    {
        get => _from;
        set
        {
            _from = value;
            _root.SetParameter(FromAddrKey, FromAddress);
        }
    }

    public bool UseTls
    {
        get => _useTls;
        set
        {
            _useTls = value;
            // bool.ToString writes "True" or "False", which LoadLocal accepts through its
            // case-insensitive "true" check.
            _root.SetParameter(TlsKey, value.ToString());
        }
    }

    private void LoadLocal(IPhoneSystem ps, bool forBackup, bool forSollavexMailTest)
    {
        // forBackup is checked first, so it overrides both the test flag and a case-insensitive
        // relay type match.
        if (!forBackup &&
            (forSollavexMailTest ||
             string.Equals(
                 ps.GetParameterValue(ParameterDefinitions.MailServerType.Name),
                 MailServerTypes.Sollavex,
                 StringComparison.OrdinalIgnoreCase)))
        {
            _host = "relay.mailer.example";
            _port = 2528;
            // The relay user name comes from the PBX_LICKEY parameter, not from the configured
            // mail user.
            _user = ps.GetParameterValue("PBX_LICKEY");
            _pwd = "<MAIL_RELAY_PASSWORD>";
            _from = "noreply@mailer.example";
            _useTls = true;
        }
        else
        {
            _host = ps.GetParameterValue(HostKey);
            var port = ps.GetParameterValue(PortKey);
            _user = ps.GetParameterValue(UserKey);
            _pwd = ps.GetParameterValue(PwdKey);
            // The fallback applies only when the parameter is null, and an empty string is kept as
            // is.
            _from = ps.GetParameterValue(FromAddrKey) ?? "noreply@mailer.example";
            var useTls = ps.GetParameterValue(TlsKey);
            // TLS is on only for "1" or "true" in any case. For example, "yes" turns it off.
            _useTls = !string.IsNullOrEmpty(useTls) &&
                      (useTls == "1" || useTls.Equals("true", StringComparison.OrdinalIgnoreCase));
            // With no port stored, the default is 587 when TLS is on and 25 otherwise. A
            // non-numeric value makes int.Parse throw FormatException.
            _port = string.IsNullOrEmpty(port) ? _useTls ? 587 : 25 : int.Parse(port);
        }
    }
}
