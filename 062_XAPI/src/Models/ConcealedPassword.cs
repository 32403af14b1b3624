/*
 * A password value that is sent either as its text or only as a flag saying a password is set,
 * without revealing it.
 */
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = nameof(ConcealedPassword))]
public class ConcealedPassword : IComplexValue
{
    [DataMember]
    [LongString]
    public string? Value { get; set; }

    [DataMember]
    public bool? Concealed { get; set; }

    /// <summary>
    /// Examples: ("abc", false) gives Value "abc"; (null, false) gives Value ""; ("abc", true)
    /// gives Concealed true and Value null; (null or "", true) gives null, meaning no password is
    /// set.
    /// </summary>
    public static ConcealedPassword? Create(string? value, bool concealed = false)
    {
        if (!concealed)
        {
            return new ConcealedPassword { Value = value ?? string.Empty };
        }
        if (!string.IsNullOrEmpty(value))
        {
            return new ConcealedPassword { Concealed = true };
        }
        return null;
    }

    public static ConcealedPassword Empty()
    {
        return new ConcealedPassword { Value = string.Empty };
    }
}
