using _BRIVOLIA.AuditLog;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

/// <summary>
/// Represents the model of an FXS device.
/// </summary>
[DataContract(Name = "FxsModel")]
public class XFxsModel
{
    /// <summary>
    /// Gets or sets the user agent value of the FXS model.
    /// </summary>
    [DataMember]
    [Required]
    [ShortString]
    public string UserAgent { get; set; }

    /// <summary>
    /// Gets or sets the display-friendly value of the FXS model.
    /// </summary>
    [DataMember]
    [Required]
    [LongString]
    public string DisplayName { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the FXS model device can be an SBC.
    /// </summary>
    [DataMember]
    public bool? CanBeSBC { get; set; }
}
