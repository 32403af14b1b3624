/*
 * Marks an API model property that ModelConverter leaves unmapped.
 */
using System;

namespace XAPI.Serialization;

[AttributeUsage(AttributeTargets.Property)]
internal sealed class ConverterIgnoreAttribute : Attribute
{
}
