/*
 * Describes one voice prompt by file name, transcription text and identifier, serialized as
 * Prompt, with no validation on any member.
 */
namespace XAPI.Models;

using System.Runtime.Serialization;

[DataContract(Name = "Prompt")]
public class XPrompt
{
    [DataMember]
    public string? Filename
    {
        get;
        set;
    }

    [DataMember]
    public string? Transcription
    {
        get;
        set;
    }

    [DataMember]
    public string? Id
    {
        get;
        set;
    }
}
