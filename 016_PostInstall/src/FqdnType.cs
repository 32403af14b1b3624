/*
 * Kind of DNS setup for the domain: split DNS, which is the zero default, or domain DNS.
 */
namespace PostInstall;

public enum FqdnType
{
    SplitDns = 0,
    DomainDns,
    UsePublicHostname = SplitDns,
    UseHostname = DomainDns,
};
