/*
 * Marks properties; it carries no data and only tags them.
 */
using System;

namespace XAPI.Audit;

[AttributeUsage(AttributeTargets.Property)]
internal sealed class AuditAttribute : Attribute
{
}
