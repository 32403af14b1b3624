// Stand-in for the configuration object model: objects made from their backed-up XML, and the
// voicemail box counters reset after a restore's clean-up.
using System.Xml.Linq;

namespace SOLLAVEX.Configuration;

public partial class PhoneSystem
{
    public IOMSnapshot CreateFromXML(XElement node, IOMSnapshot owner, SerializationExtension.Context context) =>
        SerializationExtension.Deserialize(this, node, owner as OMObject, context);

    public void CleanUpVoiceMailBoxInformation()
    {
        var changed = GetDN().Where(d => d.VoiceMailBox != default).ToArray();
        foreach (var dn in changed) dn.VoiceMailBox = default;
        using var batch = CreateBatch("Voicemail box information");
        batch.AppendUpdate(changed);
        batch.Commit();
    }
}
