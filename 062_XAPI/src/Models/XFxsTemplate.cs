using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using SOLLAVEX.Configuration.Templates;
using XAPI.Validators;

namespace XAPI.Models;

/// <summary>
/// Represents a template for FXS (Foreign Exchange Station) configuration.
/// </summary>
[DataContract(Name = "FxsTemplate")]
public class XFxsTemplate : XTemplate
{
    /// <summary>
    /// Gets or sets the device type of the FXS template.
    /// </summary>
    [DataMember]
    [Required]
    public DeviceType? DeviceType { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the FXS template is custom.
    /// </summary>
    [DataMember]
    [Required]
    public bool? IsCustom { get; set; }

    /// <summary>
    /// Gets or sets the template type of the FXS template.
    /// </summary>
    [DataMember]
    [Required]
    public TemplateType? TemplateType { get; set; }

    /// <summary>
    /// Gets or sets the allowed network configurations for the FXS template.
    /// </summary>
    [DataMember]
    [Required]
    public string[] AllowedNetConfigs { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether SSL provisioning is allowed for the FXS template.
    /// </summary>
    [DataMember]
    public bool? AllowSSLProvisioning { get; set; }

    /// <summary>
    /// Gets or sets the URL of the FXS template.
    /// </summary>
    [DataMember]
    [Required]
    public string URL { get; set; }

    /// <summary>
    /// Gets or sets the number of extensions supported by the FXS template.
    /// </summary>
    [DataMember]
    [Required]
    public int? NumberOfExtensions { get; set; }

    /// <summary>
    /// Gets or sets the brand of the FXS template.
    /// </summary>
    [DataMember]
    [Required]
    [LongString]
    public string Brand { get; set; }

    /// <summary>
    /// Gets or sets the models of the FXS template.
    /// </summary>
    [DataMember]
    [Required]
    public XFxsModel[] Models { get; set; }

    /// <summary>
    /// Gets or sets the time zones supported by the FXS template.
    /// </summary>
    [DataMember]
    [Required]
    public string[] TimeZones { get; set; }

    /// <summary>
    /// Gets or sets the languages supported by the FXS template.
    /// </summary>
    [DataMember]
    [Required]
    public string[] Languages { get; set; }

    /// <summary>
    /// Gets or sets the variables associated with the FXS template.
    /// </summary>
    [DataMember]
    [Required]
    public XFxsVariable[] Variables { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether Remote Provisioning Service is enabled for the FXS template.
    /// </summary>
    [DataMember]
    public bool? RpsEnabled { get; set; }
}
