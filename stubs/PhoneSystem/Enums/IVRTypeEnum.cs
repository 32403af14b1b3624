// Stand-in for the configuration object model: the kind of digital receptionist.
namespace SOLLAVEX.Configuration;

public enum IVRTypeEnum
{
    Default,
}
