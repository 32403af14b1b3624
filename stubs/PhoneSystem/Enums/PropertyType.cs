// Stand-in for the configuration object model: kind of a DN or tenant property.
namespace SOLLAVEX.Configuration;

public enum PropertyType
{
    UserSettings,
    System,
    String,
    Internal,
    Int32,
    Generic,
    Scalar,
    Value,
    DATA,
}
