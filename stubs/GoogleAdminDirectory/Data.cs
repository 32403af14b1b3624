/*
 * Stand-in for the Admin SDK Directory API client's resources: the JSON fields of users, user
 * photos and notification channels that the Workspace integration reads or sends.
 */
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Admin.Directory.directory_v1.Data;

/// <summary>
/// Only these fields of a user are mapped. The Directory client's User class has many more, such as
/// emails and orgUnitPath.
/// </summary>
public class User : IDirectResponseSchema
{
    [JsonProperty("id")] public virtual string Id { get; set; }
    [JsonProperty("primaryEmail")] public virtual string PrimaryEmail { get; set; }
    [JsonProperty("name")] public virtual UserName Name { get; set; }
    [JsonProperty("phones")] public virtual IList<UserPhone> Phones { get; set; }
    [JsonProperty("organizations")] public virtual IList<UserOrganization> Organizations { get; set; }
    [JsonProperty("thumbnailPhotoUrl")] public virtual string ThumbnailPhotoUrl { get; set; }
    [JsonProperty("archived")] public virtual bool? Archived { get; set; }
    [JsonProperty("suspended")] public virtual bool? Suspended { get; set; }
    [JsonProperty("etag")] public virtual string ETag { get; set; }
}

public class UserName
{
    [JsonProperty("givenName")] public virtual string GivenName { get; set; }
    [JsonProperty("familyName")] public virtual string FamilyName { get; set; }
    [JsonProperty("fullName")] public virtual string FullName { get; set; }
}

public class UserPhone
{
    [JsonProperty("type")] public virtual string Type { get; set; }
    [JsonProperty("value")] public virtual string Value { get; set; }
}

public class UserOrganization
{
    [JsonProperty("primary")] public virtual bool? Primary { get; set; }
    [JsonProperty("department")] public virtual string Department { get; set; }
}

public class Users : IDirectResponseSchema
{
    [JsonProperty("users")] public virtual IList<User> UsersValue { get; set; }
    [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    [JsonProperty("etag")] public virtual string ETag { get; set; }
}

public class UserPhoto : IDirectResponseSchema
{
    [JsonProperty("photoData")] public virtual string PhotoData { get; set; }
    [JsonProperty("mimeType")] public virtual string MimeType { get; set; }
    [JsonProperty("etag")] public virtual string ETag { get; set; }
}

public class Channel : IDirectResponseSchema
{
    [JsonProperty("id")] public virtual string Id { get; set; }
    [JsonProperty("type")] public virtual string Type { get; set; }
    [JsonProperty("address")] public virtual string Address { get; set; }
    [JsonProperty("token")] public virtual string Token { get; set; }
    [JsonProperty("params")] public virtual IDictionary<string, string> Params__ { get; set; }
    [JsonProperty("resourceId")] public virtual string ResourceId { get; set; }
    [JsonProperty("expiration")] public virtual long? Expiration { get; set; }
    [JsonProperty("etag")] public virtual string ETag { get; set; }
}
