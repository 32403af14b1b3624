/*
 * Tenant settings passed to the creation scripts. Every property carries
 * [ConfigurationScriptValue], so BuildParamsDictionary turns each non-null one into a
 * :{PropertyName} placeholder, with ints written as their number text. CustomerIdParams supplies a
 * CustomerId placeholder on its own. Being structs, both are boxed when passed as the
 * configuration object.
 */
using GenericUtilsNet;

#pragma warning disable IDE0130 // Does not seem to work well in the multiproject solution. Namespace does not match the folder structure, we would need to move this file in order to resolve warning.
namespace _BRIVOLIACloudDBManager
#pragma warning restore IDE0130
{
    public struct CustomerDBConfiguration
    {
        /// <summary>
        /// At 1, a failed CreateCustomerDatabase keeps the database user; any other value drops it
        /// too.
        /// </summary>
        [ConfigurationScriptValue]
        public int SingleInstance { get; set; }
        /// <summary>
        /// Null strings are skipped by BuildParamsDictionary, so a script that references an unset
        /// property fails with UndefinedParametersInScriptException.
        /// </summary>
        [ConfigurationScriptValue]
        public string CustomerId { get; set; }
        [ConfigurationScriptValue]
        public string CustomerName { get; set; }
        

        [ConfigurationScriptValue]
        public string ConfigurationDatabaseServerHost { get; set; }
        [ConfigurationScriptValue]
        public int ConfigurationDatabaseServerPort { get; set; }        
        /// <summary>
        /// Also used as the database name in the drop statements of CreateCustomerDatabase and
        /// RemoveCustomer.
        /// </summary>
        [ConfigurationScriptValue]
        public string ConfigurationDatabaseName { get; set; }
        /// <summary>
        /// This user is dropped on removal, and on failed creation outside single-instance mode.
        /// </summary>
        [ConfigurationScriptValue]
        public string ConfigurationDatabaseUser { get; set; }
        [ConfigurationScriptValue]
        public string ConfigurationDatabasePassword { get; set; }
        [ConfigurationScriptValue]
        public string ConfigurationServerUser { get; set; }
        [ConfigurationScriptValue]
        public string ConfigurationServerPassword { get; set; }
        [ConfigurationScriptValue]
        public int ExtensionNumberLength { get; set; }
        [ConfigurationScriptValue]
        public string ConferencePlaceExtension { get; set; }
        [ConfigurationScriptValue]
        public string FaxToEmailGatewayExtension { get; set; }
        [ConfigurationScriptValue]
        public string FaxToEmailGatewayAuthId { get; set; }
        [ConfigurationScriptValue]
        public string FaxToEmailGatewayPass { get; set; }
        [ConfigurationScriptValue]
        public string PINProtectIVRExtension { get; set; }
        [ConfigurationScriptValue]
        public string VoiceMailSpecialMenuExtension { get; set; }
        [ConfigurationScriptValue]
        public string LanguageCode { get; set; }
        /// <summary>
        /// Subfolder under the instance's ProvisioningFolderRoot that receives the default
        /// provisioning files.
        /// </summary>
        [ConfigurationScriptValue]
        public string ProvisioningFolder { get; set; }
        [ConfigurationScriptValue]
        public string BlockedCountryCodes { get; set; }
        [ConfigurationScriptValue]
        public string WebRTCGatewayDNPassword { get; set; }
        /// <summary>
        /// LocalWebPath and ExternalWebPath identify the hosts entries that RemoveCustomer removes.
        /// </summary>
        [ConfigurationScriptValue]
        public string LocalWebPath { get; set; }
        [ConfigurationScriptValue]
        public string ExternalWebPath { get; set; }
        [ConfigurationScriptValue]
        public string ExternalSystemId { get; set; }

        [ConfigurationScriptValue]
        public string InitializationParameters { get; set; }
        /// <summary>
        /// Get-only with a fixed literal, so every script sees the same value.
        /// </summary>
        [ConfigurationScriptValue]
        public string ClientTunnelID { get { return "123456"; } }

        /// <summary>
        /// Computed on every read, so each parameter build calls PasswordGenerator.DefaultPassword
        /// again.
        /// </summary>
        [ConfigurationScriptValue]
        public string ClientTunnelPassword { get { return PasswordGenerator.DefaultPassword(); } }
        [ConfigurationScriptValue]
        public string ProductVersion { get; set; }

        [ConfigurationScriptValue]
        public string TenantAdminEmail { get; set;}

        [ConfigurationScriptValue]
        public int AutoDeleteRecsAfter { get; set; }

        [ConfigurationScriptValue]
        public int AutoDeleteVmBoxAfter { get; set; }
        
        [ConfigurationScriptValue]
        public string Sep { get; set; }


        [ConfigurationScriptValue]
        public string MyPhoneVersion { get; set; }
    }

    struct CustomerIdParams
    {
        [ConfigurationScriptValue]
        public string CustomerId { get; set; }
    }
}
