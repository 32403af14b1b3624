/*
 * Shared status strings and a sentinel number for the update services; as const fields, their
 * values are inlined into callers at compile time.
 */
using System.Diagnostics.CodeAnalysis;

namespace ProductUpdater.Services;

[SuppressMessage("Design", "CA1515:Consider making public types internal", Justification = "Constants")]
static class Consts
{
    public const string Installing = "INSTALLING";
    public const string Hotfix = "HOTFIX";
    /// <summary>
    /// Built from Hotfix, this gives "HOTFIX_INSTALLING".
    /// </summary>
    public const string HotfixInstalling = Hotfix + "_INSTALLING";
    public const string DebianUpgrade = "DEBIAN_9_UPGRADE";
    public const int NoHotfixInstalling = -1;
}
