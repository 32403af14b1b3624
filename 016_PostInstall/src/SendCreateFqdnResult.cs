/*
 * The outcome of sending the create-FQDN request: the service's answer, or the error text that
 * stopped it.
 */
using IpUpdater;

namespace PostInstall;

public abstract record SendCreateFqdnResult
{
    public sealed record Success(PostCreateFqdnResponse PostCreateFqdnResponse) : SendCreateFqdnResult;

    public sealed record Failed(string ErrorMessage) : SendCreateFqdnResult;
}
