using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

/// <summary>
/// Represents a custom variable of an FXS template.
/// </summary>
[DataContract(Name = "FxsVariable")]
public class XFxsVariable
{
    /// <summary>
    /// Gets or sets the name of the custom variable.
    /// </summary>
    [DataMember]
    [Required]
    [ShortString]
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the title of the custom variable.
    /// </summary>
    [DataMember]
    [Required]
    [LongString]
    public string Title { get; set; }

    /// <summary>
    /// Gets or sets the choices of a list variable.
    /// </summary>
    [DataMember]
    public XFxsVariableChoice[] Choices { get; set; }

    /// <summary>
    /// Gets or sets the name of any validator this variable has.
    /// </summary>
    [DataMember]
    public string ValidationType { get; set; }
}
