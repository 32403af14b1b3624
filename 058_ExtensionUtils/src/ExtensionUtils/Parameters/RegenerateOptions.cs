using Autofac;

using Microsoft.AspNetCore.DataProtection;

using SOLLAVEX.Configuration;

namespace ExtensionUtils.Parameters;

/// <summary>
/// Denotes the options for regenerating a specific secret. 
/// </summary>
public class RegenerateOptions
{
    /// <summary>
    /// RPS key.
    /// </summary>
    public bool RpsKey { get; set; }

    /// <summary>
    /// SIP password.
    /// </summary>
    public bool SipAuth { get; set; }

    /// <summary>
    /// User Portal (WebClient) password.
    /// </summary>
    public bool WebclientPassword { get; set; }

    /// <summary>
    /// Voice mailbox PIN.
    /// </summary>
    public bool VoicemailPIN { get; set; }

    /// <summary>
    /// Deskphone password.
    /// </summary>
    public bool DeskphonePassword { get; set; }

    /// <summary>
    /// Send a welcome email.
    /// </summary>
    public bool SendWelcomeEmail { get; set; }

    /// <summary>
    /// Renew the configuration link.
    /// </summary>
    public bool ConfigurationLink { get; set; }
}
