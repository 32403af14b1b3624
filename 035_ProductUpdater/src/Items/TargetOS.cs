/*
 * Names the operating systems an update can target; Both is a separate value.
 */
using System.Diagnostics.CodeAnalysis;

namespace ProductUpdater.Items;

public enum TargetOS
{
    Linux,
    Windows,
    Mac,
    Both
}
