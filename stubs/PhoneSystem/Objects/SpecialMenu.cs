// Stand-in for the configuration object model: a special menu (the voicemail menu).
namespace SOLLAVEX.Configuration;

public class SpecialMenu : DN
{
}
