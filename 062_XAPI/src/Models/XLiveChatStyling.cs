/*
 * Holds the visual styling of the live chat widget: an animation choice, a free-form style string
 * of at most 2048 characters, and optional flags for starting minimized and using the Rubik font.
 */
using System.Text.Json.Serialization;
using XAPI.Validators;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models
{
  /// <summary>
  /// Animation is a non-nullable enum, so it takes its zero member when omitted, whereas the two
  /// flags stay null.
  /// </summary>
  [DataContract(Name = "LiveChatStyling")]
  public class XLiveChatStyling
  {
    /// <summary>
    /// The animation style.
    /// </summary>
    [DataMember]
    public XAnimationStyle Animation { get; set; }

    /// <summary>
    /// The chat box style.
    /// </summary>
    [DataMember]
    [MaxLength(2048)]
    public string? Style { get; set; }

    /// <summary>
    /// Whether the button is minimized by default or not.
    /// </summary>
    [DataMember]
    public bool? Minimized { get; set; }

    /// <summary>
    /// Flag value to use Rubik font or not.
    /// </summary>
    [DataMember]
    public bool? UseRubik { get; set; }
  }
}
