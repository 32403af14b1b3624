/*
 * Names the phone system property that an API property maps to.
 */
using System;

namespace XAPI.Serialization;

[AttributeUsage(AttributeTargets.Property)]
internal sealed class PbxAttribute : Attribute
{
    public string Name { get; init; }
}
