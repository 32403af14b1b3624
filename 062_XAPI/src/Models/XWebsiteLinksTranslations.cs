/*
 * The texts a live-chat window shows, each stored as a property of the link's route point.
 */
using System.Runtime.Serialization;

namespace XAPI.Models;

/// <summary>
/// Serialized as WebsiteLinksTranslations; every text is a nullable string, so one left unset stays
/// null rather than empty.
/// </summary>
[DataContract(Name = "WebsiteLinksTranslations")]
public class XWebsiteLinksTranslations
{
    [DataMember]
    public string? AuthenticationMessage { get; set; }

    [DataMember]
    public string? EndingMessage { get; set; }

    [DataMember]
    public string? GdprMessage { get; set; }

    [DataMember]
    public string? InviteMessage { get; set; }

    /// <summary>
    /// Each message is independent: none falls back to another when null, as the class holds no
    /// logic of its own.
    /// </summary>
    [DataMember]
    public string? OfflineFormInvalidEmail { get; set; }

    [DataMember]
    public string? OfflineEmailMessage { get; set; }

    [DataMember]
    public string? OfflineFinishMessage { get; set; }

    [DataMember]
    public string? OfflineFormInvalidName { get; set; }

    [DataMember]
    public string? OfflineFormMaximumCharactersReached { get; set; }

    [DataMember]
    public string? OfflineNameMessage { get; set; }

    [DataMember]
    public string? StartChatButtonText { get; set; }

    [DataMember]
    public string? UnavailableMessage { get; set; }

    [DataMember]
    public string? WindowTitle { get; set; }

    [DataMember]
    public string? FirstResponseMessage { get; set; }

    /// <summary>
    /// GreetingMessage and GreetingOfflineMessage are two separate texts, so each can be set or
    /// left null alone.
    /// </summary>
    [DataMember]
    public string? GreetingMessage { get; set; }

    [DataMember]
    public string? GreetingOfflineMessage { get; set; }
}
