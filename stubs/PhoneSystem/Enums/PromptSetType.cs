// Stand-in for the configuration object model: origin of a prompt set.
namespace SOLLAVEX.Configuration;

public enum PromptSetType
{
    System,
    User,
}
