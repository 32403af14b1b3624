/*
 * Reports the result of a port check. It holds free flags for the HTTP, HTTPS, SIP and tunnel
 * ports, optional text for ports that are not allowed, per-port selection flags, whether the
 * default site was stopped, and an overall flag.
 */
using System.ComponentModel.DataAnnotations;

namespace PbxWebConfigTool
{
    public sealed class CheckPortsResult
    {
        /// <summary>
        /// AllValid is set independently by whoever builds the result; nothing here derives it from
        /// the other fields.
        /// </summary>
        [Required]
        public bool AllValid { get; set; }

        [Required]
        public bool HttpPortFree { get; set; }

        [Required]
        public bool HttpsPortFree { get; set; }

        [Required]
        public bool SipPortFree { get; set; }

        [Required]
        public bool TunnelPortFree { get; set; }

        public string? HttpPortNotAllowed { get; set; }

        public string? HttpsPortNotAllowed { get; set; }

        public string? SipPortNotAllowed { get; set; }

        public string? TunnelPortNotAllowed { get; set; }

        [Required]
        public bool HttpPortSelected { get; set; }

        [Required]
        public bool SipPortSelected { get; set; }

        [Required]
        public bool TunnelPortSelected { get; set; }

        [Required]
        public bool DefaultSiteStopped { get; set; }
    }
}
