using System;
using System.Runtime.Serialization;

namespace XAPI.Models;

/// <summary>
/// This class represents the JSON for XMusicOnHoldSettings.
/// </summary>
[DataContract(Name = "MusicOnHoldSettings")]
public class XMusicOnHoldSettings
{
    /// <summary>
    /// The ID of this instance.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Integer".
    /// The value is not subject to change by the user.
    /// </remarks>
    [DataMember]
    public int? Id { get; set; }

    /// <summary>
    /// MoH 0. The 0-based path of a wav file within Prompts
    /// or the path to a playlist.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// Either a valid playlist, an existing prompt or an empty string.
    /// </remarks>
    [DataMember]
    [Validators.PlaylistOrPromptPath]
    public string MusicOnHold { get; set; }

    /// <summary>
    /// MoH 1. The 0-based path of a wav file within Prompts
    /// or the path to a playlist.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// Either a valid playlist, an existing prompt or an empty string.
    /// </remarks>
    [DataMember]
    [Validators.PlaylistOrPromptPath]
    public string MusicOnHold1 { get; set; }

    /// <summary>
    /// MoH 2. The 0-based path of a wav file within Prompts
    /// or the path to a playlist.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// Either a valid playlist, an existing prompt or an empty string.
    /// </remarks>
    [DataMember]
    [Validators.PlaylistOrPromptPath]
    public string MusicOnHold2 { get; set; }

    /// <summary>
    /// MoH 3. The 0-based path of a wav file within Prompts
    /// or the path to a playlist.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// Either a valid playlist, an existing prompt or an empty string.
    /// </remarks>
    [DataMember]
    [Validators.PlaylistOrPromptPath]
    public string MusicOnHold3 { get; set; }

    /// <summary>
    /// MoH 4. The 0-based path of a wav file within Prompts
    /// or the path to a playlist.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// Either a valid playlist, an existing prompt or an empty string.
    /// </remarks>
    [DataMember]
    [Validators.PlaylistOrPromptPath]
    public string MusicOnHold4 { get; set; }

    /// <summary>
    /// MoH 5. The 0-based path of a wav file within Prompts
    /// or the path to a playlist.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// Either a valid playlist, an existing prompt or an empty string.
    /// </remarks>
    [DataMember]
    [Validators.PlaylistOrPromptPath]
    public string MusicOnHold5 { get; set; }

    /// <summary>
    /// MoH 6. The 0-based path of a wav file within Prompts
    /// or the path to a playlist.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// Either a valid playlist, an existing prompt or an empty string.
    /// </remarks>
    [DataMember]
    [Validators.PlaylistOrPromptPath]
    public string MusicOnHold6 { get; set; }

    /// <summary>
    /// MoH 7. The 0-based path of a wav file within Prompts
    /// or the path to a playlist.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// Either a valid playlist, an existing prompt or an empty string.
    /// </remarks>
    [DataMember]
    [Validators.PlaylistOrPromptPath]
    public string MusicOnHold7 { get; set; }

    /// <summary>
    /// MoH 8. The 0-based path of a wav file within Prompts
    /// or the path to a playlist.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// Either a valid playlist, an existing prompt or an empty string.
    /// </remarks>
    [DataMember]
    [Validators.PlaylistOrPromptPath]
    public string MusicOnHold8 { get; set; }

    /// <summary>
    /// MoH 9. The 0-based path of a wav file within Prompts
    /// or the path to a playlist.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// Either a valid playlist, an existing prompt or an empty string.
    /// </remarks>
    [DataMember]
    [Validators.PlaylistOrPromptPath]
    public string MusicOnHold9 { get; set; }

    /// <summary>
    /// Plays MoH 0-9 in no particular order.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? MusicOnHoldRandomize { get; set; }

    /// <summary>
    /// Each call will receive MoH 0-9 in no
    /// particular order.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? MusicOnHoldRandomizePerCall { get; set; }
}
