/*
 * Mutable record holding an interface name, certificate and private-key strings, and an enabled
 * flag; the strings start empty rather than null, and ToString returns the interface.
 */
namespace ConfigurationManagementModel
{
    using System.Security.Cryptography;
    using SOLLAVEX.Configuration;

    public record CertificateInfo
    {
        public CertificateInfo()
        {
            this.Interface = "";
            this.Certificate = "";
            this.PrivateKey = "";
        }

        public string Interface { get; set; }
        public string Certificate { get; set; }
        public string PrivateKey { get; set; }
        public bool Enabled { get; set; }

        public override string ToString() => Interface;
    }
}
