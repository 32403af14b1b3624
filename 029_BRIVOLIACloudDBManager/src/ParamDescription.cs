/*
 * Mutable record pairing a parameter's name and value with its numeric id, marked for script use.
 */
using GenericUtilsNet;

namespace _BRIVOLIACloudDBManager
{
    internal struct ParamDescription
    {
        [ConfigurationScriptValue]
        public string ParameterName { get; set; }
        [ConfigurationScriptValue]
        public string ParameterValue { get; set; }
        [ConfigurationScriptValue]
        public int ParameterId { get; set; }
    }
}
