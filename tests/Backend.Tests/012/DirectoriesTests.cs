/*
 * Checks the static country and time zone directories. Lookup by name ignores case and unknown
 * names give null. Calling codes across the directory are unique, and codes under the shared +1
 * are listed in their own right. Each time zone record links its IANA id, its Windows id and a
 * fixed offset text.
 */
using GenericUtilsNet.Directories;
using Xunit;

namespace Backend.Tests.Part012;

public class DirectoriesTests
{
    [Fact]
    public void Countries_GiveCallingAndExitCodes()
    {
        // Lookup ignores case: "germany" finds the entry named "Germany".
        var de = Countries.GetCountry("germany");
        Assert.Equal(("Germany", "49", "00", "Europe"), (de.Name, de.CountryCode, de.ExitCode, de.Continent));
        var us = Countries.GetCountry("United States");
        Assert.Equal(("1", "011"), (us.CountryCode, us.ExitCode));
        var jm = Countries.GetCountry("Jamaica");
        Assert.Contains("1876", jm.CountryCodes);                 // singled out within the shared +1
        Assert.Null(Countries.GetCountry("Atlantis"));

        var codes = Countries.GetAllCodes().ToList();
        // A distinct count equal to the full count means no calling code is listed twice.
        Assert.Equal(codes.Distinct().Count(), codes.Count);
        Assert.Contains("1876", codes);
        Assert.Contains("800", codes);                            // international networks are listed to be blocked
        Assert.Contains(Countries.InternationalNetworks, Countries.AllCountries.Keys);
        Assert.Contains(Countries.GetLicenseCountries(), c => c.ErpCode == "DE");
    }

    [Fact]
    public void Timezones_MapIanaAndWindowsIds()
    {
        var berlin = Timezones.GetTimezone("Europe/Berlin");
        Assert.Equal(("Europe/Berlin", "W. Europe Standard Time", "1:00"), (berlin.LinuxTimezone, berlin.WindowsTimezone, berlin.Offset));
        Assert.Equal("Europe/Berlin", Timezones.GetTimezone("W. Europe Standard Time").LinuxTimezone);
        // Looking up by Id returns the very same instance, not an equal copy.
        Assert.Same(berlin, Timezones.GetTimezone(berlin.Id));
        // "6" resolves as a stored Id rather than a zone name.
        Assert.Equal(("America/Los_Angeles", "-8:00"), (Timezones.GetTimezone("6").LinuxTimezone, Timezones.GetTimezone("6").Offset)); // the stored default
        // America/Boise has no entry of its own and is matched through its Windows zone to the
        // Denver entry.
        Assert.Equal("America/Denver", Timezones.GetTimezone("America/Boise").LinuxTimezone);                                    // by its Windows zone
        Assert.Equal("5:30", Timezones.GetTimezone("Asia/Kolkata").Offset);
        Assert.Equal("-8:00", Timezones.GetTimezone("America/Los_Angeles").Offset);
        Assert.Null(Timezones.GetTimezone("Mars/Olympus"));
        // The Linux id stored for a Windows name must be resolvable by the runtime on this
        // machine.
        Assert.NotNull(TimeZoneInfo.FindSystemTimeZoneById(Timezones.GetTimezone("Pacific Standard Time").LinuxTimezone));
    }
}
