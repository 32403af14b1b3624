/*
 * Tells whether an OData partial update changes the entity's key property, which it finds by
 * reflection.
 */
using Microsoft.AspNetCore.OData.Deltas;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace XAPI.Extensions;

internal static class DeltaExtensions
{
    internal static bool IsKeyChanged<T>(this Delta<T> delta) where T : class
    {
        string keyPropertyName = GetKeyName<T>();
        if (string.IsNullOrEmpty(keyPropertyName)) return false;

        // Compares the changed property names with the key name, ignoring case.
        return !string.IsNullOrEmpty(delta.GetChangedPropertyNames().FirstOrDefault(changedProperties => changedProperties.Equals(keyPropertyName, StringComparison.OrdinalIgnoreCase)));
    }

    internal static string GetKeyName<T>() where T : class
    {
        PropertyInfo[] props = typeof(T).GetProperties();

        // A property marked with KeyAttribute comes first; otherwise any property named Id in any
        // casing; otherwise an empty string, which IsKeyChanged treats as having no key.
        PropertyInfo? keyProp = props.FirstOrDefault(prop => Attribute.IsDefined(prop, typeof(KeyAttribute)));
        if (keyProp != null)
        {
            return keyProp.Name;
        }

        PropertyInfo? idProp = props.FirstOrDefault(prop => prop.Name.Equals("Id", StringComparison.OrdinalIgnoreCase));
        if (idProp != null)
        {
            return idProp.Name;
        }

        return string.Empty;
    }
}
