/*
 * Defines the permission set of one user role as a record that is written and read both by data
 * contract serialization and by XmlSerializer. In XML it maps to a role element with the role name
 * as an attribute. Each permission is a nullable flag paired with a ShouldSerialize method, so an
 * unset flag is left out of the XML rather than written as false.
 */
using System.Xml.Serialization;
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;
using XAPI.Validators;
using System.Runtime.Serialization;


namespace XAPI.Models;

/// <summary>
/// The data contract name differs from the type name, so contract-based payloads see this type as
/// Rights. The Key attribute on RoleName makes the name the entity key. Required plus the RoleName
/// validator check the name, whose default is an empty string.
/// </summary>
[DataContract(Name = "Rights")]
[XmlRoot("role")]
public record XRights
{
    /// <summary>
    /// Role name
    /// </summary>
    [DataMember, Key]
    [XmlAttribute("name")]
    [Required, RoleName]
    public string RoleName { get; set; } = string.Empty;

    /// <summary>
    /// Manage company address book
    /// </summary>
    [DataMember]
    [XmlElement("allowToManageCompanyBook")]
    public bool? AllowToManageCompanyBook { get; set; }
    /// <summary>
    /// XmlSerializer calls this method by naming convention before writing
    /// AllowToManageCompanyBook. Returning false for null drops the element, so a role read back
    /// from XML keeps null instead of gaining false. Every flag below follows the same pattern, and
    /// a new flag needs its own method named ShouldSerialize plus the property name.
    /// </summary>
    public bool ShouldSerializeAllowToManageCompanyBook() => AllowToManageCompanyBook.HasValue;
    /// <summary>
    /// Change presence
    /// </summary>
    [DataMember]
    [XmlElement("allowToChangePresence")]
    public bool? AllowToChangePresence { get; set; }
    public bool ShouldSerializeAllowToChangePresence() => AllowToChangePresence.HasValue;
    /// <summary>
    /// See group members
    /// </summary>
    [DataMember]
    [XmlElement("canSeeGroupMembers")]
    public bool? CanSeeGroupMembers { get; set; }
    public bool ShouldSerializeCanSeeGroupMembers() => CanSeeGroupMembers.HasValue;
    /// <summary>
    /// See call of my group members
    /// </summary>
    [DataMember]
    [XmlElement("canSeeGroupCalls")]
    public bool? CanSeeGroupCalls { get; set; }
    public bool ShouldSerializeCanSeeGroupCalls() => CanSeeGroupCalls.HasValue;
    /// <summary>
    /// Group member's can see presence of that member
    /// </summary>
    [DataMember]
    [XmlElement("showMyPresence")]
    public bool? ShowMyPresence { get; set; }
    public bool ShouldSerializeShowMyPresence() => ShowMyPresence.HasValue;
    /// <summary>
    /// Outside group member's can see presence of that member
    /// </summary>
    [DataMember]
    [XmlElement("showMyPresenceOutside")]
    public bool? ShowMyPresenceOutside { get; set; }
    public bool ShouldSerializeShowMyPresenceOutside() => ShowMyPresenceOutside.HasValue;
    /// <summary>
    /// Member's group member's can see groups of that member
    /// </summary>
    [DataMember]
    [XmlElement("showMyCalls")]
    public bool? ShowMyCalls { get; set; }
    public bool ShouldSerializeShowMyCalls() => ShowMyCalls.HasValue;
    /// <summary>
    /// Allow perform supervisor operations
    /// </summary>
    [DataMember]
    [XmlElement("performOperations")]
    public bool? PerformOperations { get; set; }
    /// <summary>
    /// Example: with PerformOperations true and CanBargeIn null, the role element contains a
    /// performOperations child with value true and no canBargeIn child.
    /// </summary>
    public bool ShouldSerializePerformOperations() => PerformOperations.HasValue;
    /// <summary>
    /// Allow barge-in member's group
    /// </summary>
    [DataMember]
    [XmlElement("canBargeIn")]
    public bool? CanBargeIn { get; set; }
    public bool ShouldSerializeCanBargeIn() => CanBargeIn.HasValue;
    /// <summary>
    /// Allow send intercom messages to member's group
    /// </summary>
    [DataMember]
    [XmlElement("canIntercom")]
    public bool? CanIntercom { get; set; }
    public bool ShouldSerializeCanIntercom() => CanIntercom.HasValue;
    /// <summary>
    /// Allow perform call parking and callback from park
    /// </summary>
    [DataMember]
    [XmlElement("allowParking")]
    public bool? AllowParking { get; set; }
    public bool ShouldSerializeAllowParking() => AllowParking.HasValue;
    /// <summary>
    /// Allow use DISA call route
    /// </summary>
    [DataMember]
    [XmlElement("allowIVR")]
    public bool? AllowIVR { get; set; }
    public bool ShouldSerializeAllowIVR() => AllowIVR.HasValue;
    /// <summary>
    /// Assign and clear call operations
    /// </summary>
    [DataMember]
    [XmlElement("assignClearOperations")]
    public bool? AssignClearOperations { get; set; }
    public bool ShouldSerializeAssignClearOperations() => AssignClearOperations.HasValue;
    /// <summary>
    /// See group recordings
    /// </summary>
    [DataMember]
    [XmlElement("canSeeGroupRecordings")]
    public bool? CanSeeGroupRecordings { get; set; }
    public bool ShouldSerializeCanSeeGroupRecordings() => CanSeeGroupRecordings.HasValue;

    /// <summary>
    /// Carried in data contract payloads only. XmlIgnore keeps it out of the role XML in both
    /// directions, so a role read from XML always has it null.
    /// </summary>
    [DataMember]
    [XmlIgnore]
    public bool? Invalid { get; set; }
}
