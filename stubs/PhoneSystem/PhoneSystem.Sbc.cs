// Stand-in for the configuration object model: sending data to a session border controller
// (SBC) through the phone system's tunnel. No device is reached: each push is kept as an
// SbcPushRequest record (and so notified like any change).
namespace SOLLAVEX.Configuration;

public partial class PhoneSystem
{
    /// <summary>Sends <paramref name="data"/> (a configuration, or with <paramref name="update"/> an update) to the SBC with this id.</summary>
    public void PushSBC(int sbcid, string data, bool update)
    {
        var request = New<SbcPushRequest>();
        request.Time = DateTime.UtcNow;
        request.SbcId = sbcid;
        request.Data = data;
        request.Update = update;
        request.Save();
    }
}
