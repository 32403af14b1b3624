// Stand-in for the configuration object model: IPhoneSystem members of area Restore (see PhoneSystem.Restore.cs).
using System.Xml.Linq;

namespace SOLLAVEX.Configuration;

public partial interface IPhoneSystem
{
    /// <summary>The object of a backed-up element (see SerializationExtension); null when the context refuses it.</summary>
    IOMSnapshot CreateFromXML(XElement node, IOMSnapshot owner, SerializationExtension.Context context);

    /// <summary>Resets the voicemail box counters of every DN.</summary>
    void CleanUpVoiceMailBoxInformation();
}
