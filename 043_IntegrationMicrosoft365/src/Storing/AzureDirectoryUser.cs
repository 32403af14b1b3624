/*
 * Holds a snapshot of a Graph user, copied once at construction, with license state reduced to two
 * flags.
 */
using Microsoft.Graph.Models;

namespace Integration.Microsoft365.Storing;

public class AzureDirectoryUser
{
    public AzureDirectoryUser(User remoteUser)
    {
        UserPrincipalName = remoteUser.UserPrincipalName;
        Mail = remoteUser.Mail;
        DisplayName = remoteUser.DisplayName;
        // A missing phone list or plan list becomes an empty array, so BusinessPhones is never
        // null and the license checks always get a list.
        BusinessPhones = remoteUser.BusinessPhones?.ToArray() ?? [];
        GivenName = remoteUser.GivenName;
        Id = remoteUser.Id;
        MobilePhone = remoteUser.MobilePhone;
        Surname = remoteUser.Surname;
        UserType = remoteUser.UserType;
        var assignedPlans = remoteUser.AssignedPlans ?? [];
        IsExchangeProvisioned = LicenseUtils.IfExchangeProvisioned(assignedPlans);
        IsTeamsProvisioned = LicenseUtils.IfTeamsProvisioned(assignedPlans);
        AccountEnabled = remoteUser.AccountEnabled;
    }

    /// <summary>
    /// Kept nullable; the sync treats only an explicit false as disabled.
    /// </summary>
    public bool? AccountEnabled { get; }

    public string? GivenName { get; }

    public string? Surname { get; }

    public string? Mail { get; }

    public string? MobilePhone { get; }

    public string? UserType { get; }
    public string? DisplayName { get; }
    public string? UserPrincipalName { get; }
    public string? Id { get; }
    public string[] BusinessPhones { get; }
    public bool IsExchangeProvisioned { get; }
    public bool IsTeamsProvisioned { get; }

    /// <summary>
    /// Returns the principal name, which may be null.
    /// </summary>
    public override string? ToString()
    {
        return UserPrincipalName;
    }
}
