/*
 * Checks how outbound rule number lists are converted. RangeToComaSeparated expands ranges into a
 * comma list, returns it through the ref string and reports success as a bool. ConvertToRanges
 * sorts a list and merges runs of consecutive numbers back into ranges.
 */
using ConfigurationManagementModel;
using Xunit;

namespace Backend.Tests.Part002;

/// <summary>Outbound rule number lists and their range form.</summary>
public sealed class OutboundRuleRangeTests
{
    [Fact]
    public void Ranges_expand_to_numbers_and_runs_collapse_back_to_ranges()
    {
        var result = "";
        // Leading zeros keep their width, the space after a comma is dropped, and entries that are
        // not ranges, such as *5#, pass through unchanged.
        Assert.True(OutboundRuleExtensions.RangeToComaSeparated("100-102, 0010-0011,*5#", ref result));
        Assert.Equal("100,101,102,0010,0011,*5#", result);
        // The unordered input comes back sorted, 100, 101 and 102 merge into 100-102, and 0010 and
        // 105 stay single entries.
        Assert.Equal("*5#,0010,100-102,105", OutboundRuleExtensions.ConvertToRanges("102,100,101,105,*5#,0010"));
    }

    [Theory]
    [InlineData("5-", false)]
    [InlineData("1-20000", false)]
    [InlineData("a-b", false)]
    [InlineData("12$", false)]
    [InlineData("007", true)]
    [InlineData("*1", true)]
    public void Invalid_entries_too_large_ranges_and_non_numbers_are_refused(string value, bool onlyNumbers)
    {
        var result = "";
        // With onlyNumbers true, even 007 and *1 are refused, while the default accepted *5#
        // above.
        Assert.False(OutboundRuleExtensions.RangeToComaSeparated(value, ref result, onlyNumbers));
    }

    [Fact]
    public void A_list_of_255_characters_or_more_is_refused_and_cut()
    {
        var result = "";
        // 10000-10060 expands to 61 five-digit numbers plus 60 commas, which is 365 characters, so
        // the call fails and result keeps only the first 255.
        Assert.False(OutboundRuleExtensions.RangeToComaSeparated("10000-10060", ref result));
        Assert.Equal(255, result.Length);
    }
}
