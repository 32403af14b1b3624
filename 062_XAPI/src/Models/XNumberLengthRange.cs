using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models;

/// <summary>
/// This class represents the "NumberLengthRange" JSON type.
/// </summary>
[DataContract(Name = "NumberLengthRange")]
public class XNumberLengthRange
{
    /// <summary>
    /// The lover bound of the length range.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Integer".
    /// </remarks>
    [DataMember]
    [Required]
    public int From { get; set; }

    /// <summary>
    /// The upper bound of the length range.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Integer".
    /// </remarks>
    [DataMember]
    [Required]
    public int To { get; set; }
}
