/*
 * Stand-in for the People API client's resources: the JSON fields of a connections page and of
 * the people in it that the Workspace integration reads.
 */
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.PeopleService.v1.Data;

public class ListConnectionsResponse : IDirectResponseSchema
{
    [JsonProperty("connections")] public virtual IList<Person> Connections { get; set; }
    [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    public virtual string ETag { get; set; }
}

/// <summary>
/// The library's Person declares many more fields, such as addresses, birthdays and memberships.
/// JSON fields not declared here are dropped when a response is read into these classes.
/// </summary>
public class Person : IDirectResponseSchema
{
    [JsonProperty("resourceName")] public virtual string ResourceName { get; set; }
    [JsonProperty("names")] public virtual IList<Name> Names { get; set; }
    [JsonProperty("phoneNumbers")] public virtual IList<PhoneNumber> PhoneNumbers { get; set; }
    [JsonProperty("emailAddresses")] public virtual IList<EmailAddress> EmailAddresses { get; set; }
    [JsonProperty("organizations")] public virtual IList<Organization> Organizations { get; set; }
    [JsonProperty("photos")] public virtual IList<Photo> Photos { get; set; }
    [JsonProperty("etag")] public virtual string ETag { get; set; }
}

public class Name
{
    [JsonProperty("givenName")] public virtual string GivenName { get; set; }
    [JsonProperty("familyName")] public virtual string FamilyName { get; set; }
}

public class PhoneNumber
{
    [JsonProperty("value")] public virtual string Value { get; set; }
    [JsonProperty("type")] public virtual string Type { get; set; }
}

public class EmailAddress
{
    [JsonProperty("value")] public virtual string Value { get; set; }
    [JsonProperty("type")] public virtual string Type { get; set; }
    [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
}

public class FieldMetadata
{
    [JsonProperty("sourcePrimary")] public virtual bool? SourcePrimary { get; set; }
    [JsonProperty("source")] public virtual Source Source { get; set; }
}

public class Source
{
    [JsonProperty("type")] public virtual string Type { get; set; }
}

public class Organization
{
    [JsonProperty("name")] public virtual string Name { get; set; }
    [JsonProperty("title")] public virtual string Title { get; set; }
    [JsonProperty("department")] public virtual string Department { get; set; }
}

public class Photo
{
    [JsonProperty("url")] public virtual string Url { get; set; }
    [JsonProperty("default")] public virtual bool? Default__ { get; set; }
}
