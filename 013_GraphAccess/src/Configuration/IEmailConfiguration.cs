/*
 * A sync setting that can be switched on and asked whether an address is included.
 */
namespace Graph.Access.Configuration;

public interface IEmailConfiguration
{
    bool IsEnabled { get; set; }

    bool IsUserPrincipalNameEnabled(string email);
}
