// Stand-in for the configuration object model: what a voicemail e-mail carries.
namespace SOLLAVEX.Configuration;

public enum VMEmailOptionsType
{
    None,
    WithMedia,
    // names of another revision (025)
    VMEmailNone = None,
    VMEmailAndAttachment = WithMedia,
    Attachment = WithMedia,
    /// <summary>Mailed with the recording, then the message is deleted from the box.</summary>
    VMEmailAndSoftDelete,
}
