// Stand-in for the configuration object model: IPhoneSystem members of area Sbc (see PhoneSystem.Sbc.cs).
namespace SOLLAVEX.Configuration;

public partial interface IPhoneSystem
{
    void PushSBC(int sbcid, string data, bool update);
}
