/*
 * Request to decrypt a backup, holding its password and the HTTP, HTTPS, SIP and tunnel ports to
 * use.
 */
namespace PbxWebConfigTool
{
    public sealed class DecryptBackupRequest
    {
        public string? BackupPassword { get; set; }

        public ushort SipPort { get; set; }

        public ushort HttpsPort { get; set; }

        public ushort HttpPort { get; set; }

        public ushort TunnelPort { get; set; }
    }
}
