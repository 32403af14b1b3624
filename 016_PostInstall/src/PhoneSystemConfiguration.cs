/*
 * Holds the phone system password, config server password, customer database, tenant id, reports
 * directory path and the SkipPrompsetRequest flag.
 */
namespace PostInstall
{
    public class PhoneSystemConfiguration
    {
        public string Password { get; set; }

        public string CfgServerPassword { get; set; }

        public string CustomerDb { get; set; }

        public string TenantId { get; set; }

        public string ReportsDirectoryPath { get; set; }

        public bool SkipPrompsetRequest { get; set; }
    }
}
