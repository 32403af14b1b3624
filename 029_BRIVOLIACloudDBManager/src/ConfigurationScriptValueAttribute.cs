using System;

#pragma warning disable IDE0130 // Does not seem to work well in the multiproject solution. Namespace does not match the folder structure, we would need to move this file in order to resolve warning.
namespace _BRIVOLIACloudDBManager
#pragma warning restore IDE0130
{
    /// <summary>
    /// The property will be used in configuration script.
    /// It will be named as old_property_name or old_property_name_subproperty  (in case the value is a composite object, for example ExternalSystemConfiguration
    /// Composite objects are processed between calls, hence their values should be constant
    /// Please note, that only string, or primitive types and objects can be processed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ConfigurationScriptValueAttribute : Attribute
    {
        public ConfigurationScriptValueAttribute() { }
    }
}
