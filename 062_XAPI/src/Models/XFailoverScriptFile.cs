/*
 * Names one failover script file; the required Filename is also its OData key.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;


namespace XAPI.Models;
[DataContract(Name = "FailoverScriptFile")]
public class XFailoverScriptFile
{
    [DataMember, Required, Key]
    public string Filename { get; set; }
}
