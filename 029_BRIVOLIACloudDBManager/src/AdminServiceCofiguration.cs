/*
 * Holds the database connection settings, the local and external domains and the updates path for
 * the admin service. Every property is marked ConfigurationScriptValue, and there is no logic
 * beyond the struct's default values.
 */
namespace _BRIVOLIACloudDBManager;

public struct AdminServiceCofiguration
{
    [ConfigurationScriptValue]
    public string DBHost { get; set; }
 
    [ConfigurationScriptValue]
    public int DBPort { get; set; }
    
    [ConfigurationScriptValue]
    public string DBName { get; set; }
    
    [ConfigurationScriptValue]
    public string DBUser { get; set; }
    
    [ConfigurationScriptValue]
    public string DBPass { get; set; }
    
    [ConfigurationScriptValue]
    public string LocalDomain { get; set; }
    
    [ConfigurationScriptValue]
    public string ExternalDomain { get; set; }
    
    [ConfigurationScriptValue]
    public string GlobalUpdatesPath { get; set; }
}
