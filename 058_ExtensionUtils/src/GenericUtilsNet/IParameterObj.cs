/*
 * Describes a named parameter with a string default that converts between its string form and an
 * object through three decode methods and Encode; ParameterType lists three kinds.
 */
using System;

namespace GenericUtilsNet
{
    public interface IParameterObj
    {
        string Name { get; }

        string Description { get; }

        string DefaultValue { get; }

        object DecodeOrDefault(string strValue);

        object Decode(string strValue);

        bool TryDecode(string strValue, out object result);

        string Encode(object value);
    }

    public enum ParameterType
    {
        Bool = 0,

        Int = 1,

        String = 2
    }
}
