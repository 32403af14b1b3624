/*
 * Two credential strings. As a marked property of another structure, BuildParamsDictionary
 * flattens them into PropertyName_ExternalSystemId and PropertyName_ExternalSystemPassword
 * placeholders.
 */
using System;

#pragma warning disable IDE0130 // Does not seem to work well in the multiproject solution. Namespace does not match the folder structure, we would need to move this file in order to resolve warning.
namespace _BRIVOLIACloudDBManager
#pragma warning restore IDE0130
{
    public struct ExternalSystemConfiguration
    {
        [ConfigurationScriptValue]
        public String ExternalSystemId { get; set; }
        [ConfigurationScriptValue]
        public String ExternalSystemPassword { get; set; }
    }
}
