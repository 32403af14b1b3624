/*
 * Reads the TAttribute applied to an enum value's member, returning null for non-enum values or
 * members without it.
 */
using System;
using System.Linq;

namespace GenericUtilsNet
{
    public static class AttributeExtensions
    {
        public static TAttribute GetAttribute<TAttribute>(this object value) where TAttribute : Attribute
        {
            Type type = value.GetType();
            if (type.IsEnum)
            {
                // A value naming no member, such as a cast integer, throws here.
                string name = Enum.GetName(type, value) ?? throw new Exception("Type not found");
                return type.GetField(name)?.GetCustomAttributes(typeof(TAttribute), false).FirstOrDefault() as TAttribute;
            }
            return default;
        }
    }
}
