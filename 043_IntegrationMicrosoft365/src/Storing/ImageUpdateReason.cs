/*
 * Reasons an attempt to update a user's photo could end with.
 */
using System.Collections.Immutable;

using Microsoft.Graph.Models;
namespace Integration.Microsoft365.Storing;

public enum ImageUpdateReason
{
    NoReason,
    MailboxNotEnabledForRESTAPI,
    UserHaveNoImage,
    ImageSize120NotFound,
    MediaTagNotUpdated,
    Exception
}
