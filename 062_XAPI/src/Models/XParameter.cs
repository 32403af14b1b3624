/*
 * A named system parameter as a record extending XSnapshot, with a validated name, a description
 * and a free-form value.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

using XAPI.Validators;

namespace XAPI.Models;

/// <summary>
/// This class represents the JSON for XParameter.
/// </summary>
[DataContract(Name = "Parameter")]
public record XParameter : XSnapshot
{
    /// <remarks>
    /// JSON schema type is "String".
    /// </remarks>
    [DataMember]
    [ShortString]
    [ParameterName]
    public string Name { get; set; }

    [DataMember]
    [LongString]
    public string Description { get; set; }

    /// <summary>
    /// Value may hold up to 131072 characters.
    /// </summary>
    [DataMember]
    [MaxLength(131072)]
    public string Value { get; set; }
}
