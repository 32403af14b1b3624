/*
 * Holds one participant's details for data-contract JSON messages; a null moderator or PBX
 * extension is left out of the output.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Wm.PortalServer
{
  /// <summary>
  /// Deserializing fails when name, email or key is absent, and the Extension property is carried
  /// under the JSON name pbx_extension.
  /// </summary>
  [DataContract]
  public class ParticipantDetails
  {
    /// <summary>
    /// User name
    /// </summary>
    [DataMember(Name = "name", IsRequired = true)]
    public string Name { get; set; }

    /// <summary>
    /// Email
    /// </summary>
    [DataMember(Name = "email", IsRequired = true)]
    public string Email { get; set; }

    /// <summary>
    /// Moderator
    /// </summary>
    [DataMember(Name = "moderator", EmitDefaultValue = false)]
    public int? Moderator { get; set; }

    /// <summary>
    /// Key
    /// </summary>
    [DataMember(Name = "key", IsRequired = true)]
    public string Key { get; set; }

    /// <summary>
    /// PBX Extension
    /// </summary>
    [DataMember(Name = "pbx_extension", EmitDefaultValue = false)]
    public string Extension { get; set; }

  }

  
}
