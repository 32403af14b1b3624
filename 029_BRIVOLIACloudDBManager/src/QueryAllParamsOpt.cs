/*
 * Options holding a single table name, marked for script use.
 */
using GenericUtilsNet;

namespace _BRIVOLIACloudDBManager;

internal struct QueryAllParamsOpt
{
    [ConfigurationScriptValue]
    public string TableName { get; set; }
}
