/*
 * Carries a single table name, marked for script use.
 */
using GenericUtilsNet;

namespace _BRIVOLIACloudDBManager;

internal struct Table
{
    [ConfigurationScriptValue]
    public string TableName { get; set; }
}
