using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

/// <summary>
/// Represents a choice for an FXS variable.
/// </summary>
[DataContract(Name = "FxsVariableChoice")]
public class XFxsVariableChoice
{
    /// <summary>
    /// Gets or sets the name of the FXS variable choice.
    /// </summary>
    [DataMember]
    [Required]
    [ShortString]
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the display name of the FXS variable choice.
    /// </summary>
    [DataMember]
    [Required]
    [LongString]
    public string DisplayName { get; set; }
}
