/*
 * Lists the categories a schedule can cover; Firmware and UpdatesGeneral are marked obsolete.
 */
using System.Diagnostics.CodeAnalysis;

namespace ProductUpdater.Schedule;

public enum ScheduleCategory
{
    GeneralCheck,
    [Obsolete("Included into GeneralCheck")]
    Firmware,
    [Obsolete("Included into GeneralCheck")]
    UpdatesGeneral,
    UpdatesPbx,
#pragma warning disable CS0612 // Type or member is obsolete
#pragma warning disable CS0618 // Type or member is obsolete
    /// <summary>
    /// Obsolete with error set to true: any reference to this member fails to compile rather than
    /// warning.
    /// </summary>
    [Obsolete("UpdatesSecurity is deprecated, Security updates are included in UpdatesPBX.", true)]
    UpdatesSecurity,
#pragma warning restore CS0618 // Type or member is obsolete
#pragma warning restore CS0612 // Type or member is obsolete
    PbxUpdate,
    SystemUpdates,
}
