// Stand-in for the configuration object model: what a voicemail e-mail carries.
namespace SOLLAVEX.Configuration;

public enum VMEmailOptionsType
{
    None,
    WithMedia,
}
