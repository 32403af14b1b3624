/*
 * Holds category keys as lowercase internal compile-time constants, whose literal values are built
 * into the code that uses them.
 */
namespace ProductUpdater.Utilities
{
    internal static class CategoryNames
    {
        public const string Gateway = "gateway";
        public const string Provider = "provider";
        public const string Messaging = "messaging";
        public const string Fxs = "fxs";
        public const string Cti = "cti";
        /// <summary>
        /// The key differs from the member name, so code that matches on the raw key must use
        /// "firmwareupdates".
        /// </summary>
        public const string Firmware = "firmwareupdates";
        public const string TlsCertificates = "tlscert";
        public const string PromptSets = "promptsets";
        public const string Crms = "crm";
        public const string Clients = "clients";
        public const string Hotfix = "hotfix";
    }
}
