using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

/// <summary>
/// Represents the FXS (Foreign Exchange Station) configuration.
/// </summary>
[DataContract(Name = "Fxs")]
public class XFxs
{
    /// <summary>
    /// Gets or sets the MAC address of the FXS device.
    /// </summary>
    [Key]
    [DataMember]
    [NotEmptyString]
    [MacAddress]
    public string MacAddress { get; set; }

    /// <summary>
    /// Gets or sets the provisioning settings of the FXS device.
    /// </summary>
    [DataMember]
    [ConverterIgnore]
    public XFxsProvisioning Provisioning { get; set; }

    /// <summary>
    /// Gets or sets the FXS lines of the FXS device.
    /// </summary>
    [DataMember]
    [ConverterIgnore]
    [MaxLength(500)]
    public XDeviceLine[] FxsLines { get; set; }

    /// <summary>
    /// Gets or sets the variables associated with the FXS device.
    /// </summary>
    [DataMember]
    [ConverterIgnore]
    [MaxLength(100)]
    public XVariable[] Variables { get; set; }

    /// <summary>
    /// Gets or sets the group of the FXS device.
    /// </summary>
    [DataMember]
    [ShortString]
    public string Group { get; set; }

    /// <summary>
    /// Gets or sets the brand of the FXS device.
    /// </summary>
    [DataMember]
    [LongString]
    public string Brand { get; set; }

    /// <summary>
    /// Gets or sets the name of the FXS device.
    /// </summary>
    [DataMember]
    [ShortString]
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the model of the FXS device.
    /// </summary>
    [DataMember]
    [ShortString]
    public string Model { get; set; }

    /// <summary>
    /// Gets or sets the model name of the FXS device.
    /// </summary>
    [DataMember]
    [LongString]
    public string ModelName { get; set; }

    /// <summary>
    /// Gets or sets the language of the FXS device.
    /// </summary>
    [DataMember]
    [ShortString]
    public string Language { get; set; }

    /// <summary>
    /// Gets or sets the password of the FXS device.
    /// </summary>
    [DataMember]
    [WeakPassword]
    public string Password { get; set; }

    /// <summary>
    /// Gets or sets the secret of the FXS device.
    /// </summary>
    [DataMember]
    [WeakPassword]
    public string Secret { get; set; }

    /// <summary>
    /// Gets or sets the codecs supported by the FXS device.
    /// </summary>
    [DataMember]
    [StringList(16, 255)]
    public string[] Codecs { get; set; }

    /// <summary>
    /// Gets or sets the time zone of the FXS device.
    /// </summary>
    [DataMember]
    [ShortString]
    public string TimeZone { get; set; }

    /// <summary>
    /// Gets or sets the number of FXS lines of the FXS device.
    /// </summary>
    [DataMember]
    public int? FxsLineCount { get; set; }

    /// <summary>
    /// Gets or sets the template of the FXS device.
    /// </summary>
    [DataMember]
    [ConverterIgnore]
    public XFxsTemplate Template { get; set; }

    /// <summary>
    /// Gets or sets the registration status of the FXS device.
    /// </summary>
    [DataMember]
    [ConverterIgnore]
    public XRegistrarFxs Registered { get; set; }
}
