/*
 * Pins the accepted forms of the GenericValidators checks with pass and fail examples. The cases
 * cover bare email addresses, strict IPv4 and IPv6 text, contiguous subnet masks, separator-free
 * MAC addresses and integer ranges. They also cover host-and-port splitting and phone number
 * shapes.
 */
using GenericUtilsNet;
using Xunit;

namespace Backend.Tests.Part012;

public class ValidatorsTests
{
    [Fact]
    public void IsValidEmail_AcceptsBareAddressesOnly()
    {
        Assert.True(GenericValidators.IsValidEmail("john.doe@example.com"));
        // A domain with no dot is accepted.
        Assert.True(GenericValidators.IsValidEmail("admin@localhost"));        // top-level domain allowed
        Assert.True(GenericValidators.IsValidEmail("jürgen@bücher.de"));       // international allowed
        // A display name with angle brackets is refused; only the address itself passes.
        Assert.False(GenericValidators.IsValidEmail("John <john@example.com>"));
        Assert.False(GenericValidators.IsValidEmail("john@"));
        Assert.False(GenericValidators.IsValidEmail("john.example.com"));
        Assert.False(GenericValidators.IsValidEmail("a b@example.com"));
        Assert.False(GenericValidators.IsValidEmail(null));
        // maxLength caps the whole address: these 16 characters exceed 10.
        Assert.False(GenericValidators.IsValidEmail("john@example.com", maxLength: 10));
    }

    [Fact]
    public void IpAndSubnetMask_FollowTheStrictForms()
    {
        Assert.True(GenericValidators.IsValidIP("192.168.1.10"));
        // Three parts are refused even though IPAddress.Parse would fill in the missing one.
        Assert.False(GenericValidators.IsValidIP("1.2.3"));   // .NET would read 1.2.0.3
        Assert.True(GenericValidators.IsValidIP("fe80::1"));
        Assert.True(GenericValidators.IsValidSubnetMask("255.255.255.0"));
        Assert.False(GenericValidators.IsValidSubnetMask("255.0.255.0"));
        // Twelve hex digits in either case, with no separators; the colon form fails.
        Assert.True(GenericValidators.IsValidMAC("0011AAbbCCdd"));
        Assert.False(GenericValidators.IsValidMAC("00:11:AA:BB:CC:DD"));
        // -5 lies between -10 and 10, while 11 is above the upper bound.
        Assert.True(GenericValidators.IsValidRange("-5", -10, 10));
        Assert.False(GenericValidators.IsValidRange("11", -10, 10));
    }

    [Fact]
    public void ParseDomainOrIpWithPort_SplitsPortAndBracketsIpV6()
    {
        // The result is a nullable tuple of host and optional port, and Value unwraps a successful
        // parse.
        Assert.Equal(("sip.example.com", (ushort?)5060), GenericValidators.ParseDomainOrIpWithPort("sip.example.com:5060").Value);
        Assert.Equal(("sip.example.com", (ushort?)null), GenericValidators.ParseDomainOrIpWithPort("sip.example.com").Value);
        // Bare IPv6 comes back in brackets, the form used before a port.
        Assert.Equal(("[2001:db8::1]", (ushort?)null), GenericValidators.ParseDomainOrIpWithPort("2001:db8::1").Value);
        // A non-numeric port or a host with a space makes the whole parse null.
        Assert.Null(GenericValidators.ParseDomainOrIpWithPort("sip.example.com:abc"));
        Assert.Null(GenericValidators.ParseDomainOrIpWithPort("bad host"));
    }

    [Fact]
    public void PhoneNumbers_E164AndExternal()
    {
        Assert.True(GenericValidators.IsE164("+4930123456"));
        // E.164 needs the leading plus; the 00 prefix form fails.
        Assert.False(GenericValidators.IsE164("004930123456"));
        // Spaces, parentheses and dashes are allowed in a general phone number, but not in an
        // external number.
        Assert.True(GenericValidators.IsValidPhone("+44 (20) 7946-0958"));
        Assert.False(GenericValidators.IsValidPhone("call me"));
        Assert.False(GenericValidators.IsValidExternalNumber("12 34"));
    }
}
