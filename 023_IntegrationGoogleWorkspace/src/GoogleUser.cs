/*
 * Flattens a Directory API user into the flat set of fields the sync works with.
 */
using Google.Apis.Admin.Directory.directory_v1.Data;
using System.Linq;
using User = Google.Apis.Admin.Directory.directory_v1.Data.User;

namespace Integration.Google.Workspace;

public sealed class GoogleUser
{
    public required string Id { get; init; }
    public required string FirstName { get; init; }
    public required string LastName { get; init; }
    public required string Email { get; init; }
    public string? Phone { get; init; }
    public string? Department { get; init; }
    public string? PhotoUrl { get; init; }
    public required bool AccountEnabled { get; init; }

    /// <summary>
    /// Phone is the first phone of type work, and department the first organization flagged
    /// primary. Both stay null when the list is missing or no entry matches. An account counts as
    /// enabled unless Archived or Suspended is true, so a null flag counts as not set.
    /// </summary>
    public static GoogleUser From(User user) =>
        new()
        {
            Id = user.Id,
            FirstName = user.Name.GivenName,
            LastName = user.Name.FamilyName,
            Email = user.PrimaryEmail,
            Phone = user.Phones?.FirstOrDefault(x => x.Type == "work")?.Value,
            Department = user.Organizations?.FirstOrDefault(x => x.Primary == true)?.Department,
            PhotoUrl = user.ThumbnailPhotoUrl,
            AccountEnabled = user.Archived != true && user.Suspended != true,
        };
}
