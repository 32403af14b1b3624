/*
 * Phonebook options serialized as PhoneBookSettings; each member is nullable and typed by enums
 * from ConfigurationManagementModel.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using ConfigurationManagementModel;

namespace XAPI.Models;

[DataContract(Name = "PhoneBookSettings")]
public record XPhoneBookSettings
{
    [DataMember]
    public TypeOfPhoneBookResolving? ResolvingType { get; set; }

    /// <summary>
    /// When given, the length must lie between 6 and 20 inclusive; a null value skips the range
    /// check.
    /// </summary>
    [DataMember, Range(6, 20)]
    public int? ResolvingLength { get; set; }

    [DataMember]
    public TypeOfPhoneBookDisplay? PhoneBookDisplay { get; set; }

    [DataMember]
    public TypeOfPhoneBookAddQueueName? PhoneBookAddQueueName { get; set; }
}
