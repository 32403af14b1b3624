/*
 * Copies values between a phone system object type and an API model type by reflection. The
 * constructor pairs each API property with the phone system property that has the same name, or
 * the name given by PbxAttribute. It fails when any property not marked ConverterIgnore has no
 * partner. The two copy methods then walk those pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace XAPI.Serialization;

internal class ModelConverter<OMType, XAPIType> : IModelConverter<OMType, XAPIType> where XAPIType : class, new()
{
    private readonly Dictionary<string, (PropertyInfo, PropertyInfo)> _pbxToXapi = new Dictionary<string, (PropertyInfo, PropertyInfo)>();

    public ModelConverter()
    {
        var dictionary = GetPublicProperties(typeof(OMType)).ToDictionary((PropertyInfo x) => x.Name);
        foreach (PropertyInfo property in typeof(XAPIType).GetProperties())
        {
            if (property.GetCustomAttribute<ConverterIgnoreAttribute>() == null)
            {
                string key = property.GetCustomAttribute<PbxAttribute>()?.Name ?? property.Name;
                // Types must match after Nullable is unwrapped on the API side: int? pairs with
                // int, but int? against long throws just like a missing name.
                if (dictionary.TryGetValue(key, out var value) && (Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType) == value.PropertyType)
                {
                    _pbxToXapi[property.Name] = (property, value);
                    continue;
                }

                throw new Exception("Property not found");
            }
        }
    }

    /// <summary>
    /// Type.GetProperties on an interface omits members inherited from its base interfaces, so
    /// those are gathered too; a name declared twice makes ToDictionary throw.
    /// </summary>
    private static IEnumerable<PropertyInfo> GetPublicProperties(Type type)
    {
        if (!type.IsInterface)
        {
            return type.GetProperties();
        }

        return new Type[] { type }.Concat(type.GetInterfaces()).SelectMany((Type i) => i.GetProperties());
    }

    public XAPIType ToXAPI(XAPIType dest, OMType src)
    {
        foreach (var (key, value) in _pbxToXapi)
        {
            (PropertyInfo, PropertyInfo) tuple = value;
            // Every pair whose API property is writable is copied, null values included.
            if (tuple.Item1.CanWrite)
            {
                tuple.Item1.SetValue(dest, tuple.Item2.GetValue(src));
            }
        }

        return dest;
    }

    public OMType ToPhoneSystem(OMType dest, XAPIType src)
    {
        foreach (var (key, value) in _pbxToXapi)
        {
            (PropertyInfo, PropertyInfo) tuple = value;
            object apiValue = tuple.Item1.GetValue(src);
            // Null API values are skipped, so a property the client left null keeps the
            // destination's value; an int of zero is not null and is copied.
            if (apiValue != null && tuple.Item2.CanWrite)
            {
                tuple.Item2.SetValue(dest, apiValue);
            }
        }

        return dest;
    }
}
