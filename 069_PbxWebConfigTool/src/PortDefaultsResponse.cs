/*
 * Default HTTP, HTTPS, SIP and tunnel ports offered by the wizard, together with one text per
 * protocol listing the ports that are not allowed.
 */
using System.ComponentModel.DataAnnotations;

namespace PbxWebConfigTool
{
    public sealed class PortDefaultsResponse
    {
        [Required]
        public ushort HttpPort { get; set; }

        [Required]
        public ushort HttpsPort { get; set; }

        [Required]
        public ushort SipPort { get; set; }

        [Required]
        public ushort TunnelPort { get; set; }

        /// <summary>
        /// The not-allowed lists are single strings, not arrays, so the client receives one text
        /// per protocol.
        /// </summary>
        [Required]
        public required string NotAllowedHttpPorts { get; set; }

        [Required]
        public required string NotAllowedHttpsPorts { get; set; }

        [Required]
        public required string NotAllowedSipPorts { get; set; }

        [Required]
        public required string NotAllowedTunnelPorts { get; set; }
    }
}
