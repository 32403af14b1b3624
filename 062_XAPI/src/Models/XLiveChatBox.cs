/*
 * Describes how the website live chat widget looks and behaves for a visitor. This covers its size
 * and language, how operator names, dates and user info appear in messages, the launch button, the
 * popup delay and the logos shown. Most settings are non-nullable enums, flags or numbers, so an
 * omitted value falls back to its type's default instead of null.
 */
using System.Text.Json.Serialization;
using XAPI.Validators;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models
{
  /// <summary>
  /// Default values matter here. MinimizedStyle, LiveChatLanguage and the other enum properties
  /// take their zero member when a client leaves them out, ShowOperatorActualName becomes false and
  /// ChatDelay becomes 0 seconds. Height stays a free-form string, and WindowIcon and OperatorIcon
  /// are limited in length by MaxLength as well as checked by the Icon validator.
  /// </summary>
  [DataContract(Name = "LiveChatBox")]
  public class XLiveChatBox
  {
    /// <summary>
    /// How the minimized button is displayed to the visitor.
    /// </summary>
    [DataMember]
    public XLiveChatMinimizedStyle MinimizedStyle { get; set; }

    
    /// <summary>
    /// The chat box height.
    /// </summary>
    [DataMember]
    [ShortString]
    public string? Height { get; set; }

    /// <summary>
    /// The language of the chat box.
    /// </summary>
    [DataMember]
    public XLiveChatLanguage LiveChatLanguage { get; set; }

    /// <summary>
    /// Whether to include username and company name in the messages or not.
    /// </summary>
    [DataMember]
    public XLiveMessageUserinfoFormat LiveMessageUserinfoFormat { get; set; }

    /// <summary>
    /// If true, the chat window will use the operator’s real name when displaying messages.
    /// If false, a custom name set by the admin will be displayed.
    /// </summary>
    [DataMember]
    public bool ShowOperatorActualName { get; set; }

    /// <summary>
    /// The display name of the operator that is assisting the visitor.
    /// </summary>
    [DataMember]
    [ShortString]
    public string? OperatorName { get; set; }

    /// <summary>
    /// The date format to be used when displaying messages.
    /// </summary>
    [DataMember]
    public XLiveChatMessageDateformat MessageDateformat { get; set; }

    /// <summary>
    /// Whether to integrate the default button into the page or use a custom button.
    /// </summary>
    [DataMember]
    public XLiveChatButtonIconType ButtonIconType { get; set; }

    /// <summary>
    /// The URL location of the button icon file.
    /// </summary>
    [DataMember]
    [LongString]
    public string? ButtonIconUrl { get; set; }

    /// <summary>
    /// Time delay in seconds for the chat window to popup.
    /// </summary>
    [DataMember]
    public int ChatDelay { get; set; }

    /// <summary>
    /// The window logo.
    /// </summary>
    [DataMember]
    [MaxLength(1398101)]
    [Icon]
    public string? WindowIcon { get; set; }

    /// <summary>
    /// The operator logo that will be shown within the chat window.
    /// </summary>
    [DataMember]
    [MaxLength(1398101)]
    [Icon]
    public string? OperatorIcon { get; set; }
  }
}
