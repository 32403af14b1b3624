/*
 * A variable a trunk template asks for: its name, title and prompt, whether it is required, its option and value type, and the checks on its value.
 */
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "TrunkVariable")]
public class XTrunkVariable
{
    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public string Title { get; set; }

    [DataMember]
    public string Prompt { get; set; }

    [DataMember]
    public bool? Required { get; set; }

    [DataMember]
    public string Option { get; set; }

    [DataMember]
    public XTrunkVariableType OptionType { get; set; }

    [DataMember]
    public string Validation { get; set; }

    [DataMember]
    public string DefaultValue { get; set; }

    [DataMember]
    public int? MaxLength { get; set; }

    [DataMember]
    public int? MinLength { get; set; }

    [DataMember]
    public string Pattern { get; set; }
}
