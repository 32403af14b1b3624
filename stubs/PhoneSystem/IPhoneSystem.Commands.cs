// Stand-in for the configuration object model: IPhoneSystem members of area Commands (see PhoneSystem.Commands.cs).
namespace SOLLAVEX.Configuration;

public partial interface IPhoneSystem
{
    CoreCommand InvokeCommand(string command, Dictionary<string, string> args);

    CoreCommand ServiceCall(string dn, Dictionary<string, string> parameters);

    SpecialMenu[] GetSpecialMenus();

    CoreCommand MakeCall(string kind, Dictionary<string, string> parameters);
}
