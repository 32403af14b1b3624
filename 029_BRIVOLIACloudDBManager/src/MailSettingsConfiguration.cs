/*
 * Mutable pair of optional mail settings, both null until set, marked for script use.
 */
using GenericUtilsNet;

namespace _BRIVOLIACloudDBManager;

public class MailSettingsConfiguration
{
    [ConfigurationScriptValue]
    public string? CloudAdminEmail { get; set; }
    
    [ConfigurationScriptValue]
    public string? NotifyServicesDown { get; set; }
}
