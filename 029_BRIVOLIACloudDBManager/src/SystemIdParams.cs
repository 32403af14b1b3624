/*
 * Carries a single system id string, marked for script use.
 */
using GenericUtilsNet;

namespace _BRIVOLIACloudDBManager
{
    internal struct SystemIdParams
    {
        [ConfigurationScriptValue]
        public string SystemId { get; set; }
    }
}
