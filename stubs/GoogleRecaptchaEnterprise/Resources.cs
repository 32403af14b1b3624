/*
 * Stand-in for the reCAPTCHA Enterprise client's messages: keys with web settings, assessments
 * with their event, token properties and risk analysis, and the request messages, in their REST
 * JSON form.
 */
using System.Runtime.Serialization;
using Google.Api.Gax.ResourceNames;
using Google.Apis.Requests;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Google.Cloud.RecaptchaEnterprise.V1;

public sealed class KeyName
{
    public KeyName(string projectId, string keyId)
    {
        ProjectId = projectId;
        KeyId = keyId;
    }

    public string ProjectId { get; }

    public string KeyId { get; }

    /// <summary>Reads "projects/{project}/keys/{key}".</summary>
    public static KeyName Parse(string name)
    {
        var parts = name?.Split('/') ?? [];
        return parts.Length == 4 && parts[0] == "projects" && parts[2] == "keys"
            ? new KeyName(parts[1], parts[3])
            : throw new ArgumentException($"Not a key resource name: {name}");
    }

    public override string ToString() => $"projects/{ProjectId}/keys/{KeyId}";
}

public sealed class Key : IDirectResponseSchema
{
    [JsonProperty("name")] public string Name { get; set; }

    /// <summary>
    /// In this stub an empty Name throws, and so does any name not of the form
    /// projects/{project}/keys/{key}. The library's property gives null for an empty name and an
    /// unparsed KeyName for other forms.
    /// </summary>
    [JsonIgnore] public KeyName KeyName => Name == null ? null : KeyName.Parse(Name);

    [JsonProperty("displayName")] public string DisplayName { get; set; }

    [JsonProperty("webSettings")] public WebKeySettings WebSettings { get; set; }

    [JsonIgnore] public string ETag { get; set; }
}

public sealed class WebKeySettings
{
    [JsonProperty("allowedDomains")] public List<string> AllowedDomains { get; } = new();

    [JsonProperty("integrationType")] public Types.IntegrationType IntegrationType { get; set; }

    public static class Types
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum IntegrationType
        {
            [EnumMember(Value = "INTEGRATION_TYPE_UNSPECIFIED")] Unspecified,
            [EnumMember(Value = "SCORE")] Score,
            [EnumMember(Value = "CHECKBOX")] Checkbox,
            [EnumMember(Value = "INVISIBLE")] Invisible
        }
    }
}

public sealed class ListKeysRequest
{
    public ProjectName ParentAsProjectName { get; set; }
}

public sealed class ListKeysResponse : IDirectResponseSchema
{
    [JsonProperty("keys")] public List<Key> Keys { get; set; }

    [JsonProperty("nextPageToken")] public string NextPageToken { get; set; }

    [JsonIgnore] public string ETag { get; set; }
}

public sealed class CreateKeyRequest
{
    public ProjectName ParentAsProjectName { get; set; }

    public Key Key { get; set; }
}

public sealed class CreateAssessmentRequest
{
    public ProjectName ParentAsProjectName { get; set; }

    public Assessment Assessment { get; set; }
}

public sealed class Assessment : IDirectResponseSchema
{
    [JsonProperty("event")] public Event Event { get; set; }

    [JsonProperty("tokenProperties")] public TokenProperties TokenProperties { get; set; }

    [JsonProperty("riskAnalysis")] public RiskAnalysis RiskAnalysis { get; set; }

    [JsonIgnore] public string ETag { get; set; }
}

public sealed class Event
{
    [JsonProperty("token")] public string Token { get; set; }

    [JsonProperty("siteKey")] public string SiteKey { get; set; }

    [JsonProperty("expectedAction")] public string ExpectedAction { get; set; }
}

public sealed class TokenProperties
{
    [JsonProperty("valid")] public bool Valid { get; set; }

    [JsonProperty("invalidReason")] public string InvalidReason { get; set; }

    [JsonProperty("hostname")] public string Hostname { get; set; }

    [JsonProperty("action")] public string Action { get; set; }
}

public sealed class RiskAnalysis
{
    [JsonProperty("score")] public float Score { get; set; }

    [JsonProperty("reasons")] public List<string> Reasons { get; set; } = new();
}
