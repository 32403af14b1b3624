/*
 * Which directory users are synchronised, plus the features switched on for them: single sign-on,
 * calendar events, guest users, personal contacts, presence, and the presence mapping; whether the
 * office phone, photo and departments are copied to extensions, and the first number of new extensions. Compared
 * by value.
 */
using System.ComponentModel.DataAnnotations;

namespace Graph.Access.Configuration;

public class ADUsersSyncConfiguration : UsersSyncConfiguration
{
    public bool EnableSSO { get; set; }

    public bool SyncEvents { get; set; }

    public bool SyncGuestUsers { get; set; }

    public bool SyncPersonalContacts { get; set; }

    public bool SetTeamsPresence { get; set; }

    public bool IsSyncOfficePhone { get; set; }

    public bool IsSyncPhoto { get; set; }

    public bool IsSyncDepartments { get; set; }

    public string StartingExtensionNumber { get; set; } = string.Empty;

    [Required] public StatusSyncConfiguration StatusSyncConfiguration { get; set; } = new();

    public override bool Equals(object? obj)
    {
        return obj is ADUsersSyncConfiguration p && Equals(p);
    }

    public bool Equals(ADUsersSyncConfiguration p)
    {
        return base.Equals(p) && EnableSSO == p.EnableSSO && SyncEvents == p.SyncEvents
               && SyncGuestUsers == p.SyncGuestUsers && SyncPersonalContacts == p.SyncPersonalContacts
               && SetTeamsPresence == p.SetTeamsPresence && IsSyncOfficePhone == p.IsSyncOfficePhone
               && IsSyncPhoto == p.IsSyncPhoto && IsSyncDepartments == p.IsSyncDepartments && StartingExtensionNumber == p.StartingExtensionNumber
               && StatusSyncConfiguration.Equals(p.StatusSyncConfiguration);
    }

    public override int GetHashCode() => base.GetHashCode();
}
