// Stand-in for the configuration object model: a role a group defines (name and rights, the
// rights as the text of a CommonRightsCache.RightsDescriptor).
namespace SOLLAVEX.Configuration;

public record class RoleDescription
{
    public string Name { get; set; }

    public string RightsData { get; set; }
}
