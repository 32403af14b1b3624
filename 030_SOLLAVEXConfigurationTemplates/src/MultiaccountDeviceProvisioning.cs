/*
 * Holds a device's provisioning settings as a record so the repository can copy it with a
 * with-expression; these defaults apply when no stored provisioning exists.
 */
namespace SOLLAVEX.Configuration.Templates;

public record MultiaccountDeviceProvisioning
{
  public ProvType Method { get; set; }
  public string LocalInterface { get; set; } = string.Empty;
  public int LocalSipPort { get; set; } = 5065;
  public int LocalAudioPortStart { get; set; } = 14000;
  public int LocalAudioPortEnd { get; set; } = 14019;
  public string RemoteFQDN { get; set; } = string.Empty;
  public int RemotePort { get; set; } = 5060;
  public string SbcName { get; set; } = string.Empty;
}
