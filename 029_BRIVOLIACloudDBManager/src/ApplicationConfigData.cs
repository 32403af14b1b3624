/*
 * Holds an application's name, database credentials and tenant name, all marked
 * ConfigurationScriptValue; the database user is internal, the rest public.
 */
namespace _BRIVOLIACloudDBManager;

public struct ApplicationConfigData
{
    [ConfigurationScriptValue]
    public string ApplicationName { get; set; }
    
    [ConfigurationScriptValue]
    internal string ApplicationDbUser { get; set; }

    [ConfigurationScriptValue]
    public string ApplicationDbPassword { get; set; }

    [ConfigurationScriptValue]
    public string ApplicationTenantName { get; set; }    
}
