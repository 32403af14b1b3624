/*
 * Checks License against the shared root configuration in three cases. With no record it reports
 * NoLicenseRecord. A record written as plain JSON is refused. Every server call fails, and the
 * stored record and the object's key stay as they were. The record lives in one configuration
 * parameter, which is cleared before and after each test so no test sees another's record. Each
 * assertion after a failed call checks that nothing partial reached the License.
 */
using QuareZa;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part011;

/// <summary>
/// The License the parts create over the configuration (record in LICENSE_RECORD), with the
/// licence server stand-in, which refuses every request and issues no record.
/// </summary>
public sealed class LicenseTests : IDisposable
{
    const string RecordParameter = "LICENSE_RECORD";
    /// <summary>
    /// PhoneSystem.Root is one process-wide configuration, so the record parameter is shared by
    /// every test that touches it; the cleanup in the constructor and in Dispose keeps the tests
    /// apart.
    /// </summary>
    readonly IPhoneSystem ps = PhoneSystem.Root;

    /// <summary>
    /// xUnit creates a new instance for each test, so the record is removed before every test;
    /// Dispose removes whatever the test itself wrote.
    /// </summary>
    public LicenseTests() => ps.DeleteParameter(RecordParameter);

    public void Dispose() => ps.DeleteParameter(RecordParameter);

    [Fact]
    public void Without_a_record_nothing_is_licensed_and_no_expiry_date_is_known()
    {
        using var license = new License(ps);

        // LoadLicense reports failure through its return value and LastError rather than by
        // throwing. Every query after it answers as unlicensed: false, null or zero.
        Assert.False(license.LoadLicense());
        Assert.Equal(ErrorType.NoLicenseRecord, license.LastError);
        Assert.False(license.IsValid);
        Assert.False(license.IsProfessional());
        Assert.False(license.IsEnterprise());
        Assert.Null(license.Response.ExpirationDate);
        Assert.Null(license.GetModuleInfo(ModuleId.MODULE_MAIN));
        Assert.Equal(0, license.GetLicensedFeatureAmount(LicenseFeature.licfeat_MaxSimCalls));
        Assert.False(license.IsFunctionalityEnabled(Functionality.QueuesAllowed));
    }

    [Fact]
    public void A_record_written_into_the_configuration_is_not_loaded_without_the_servers_seal()
    {
        // The record is plain JSON claiming a professional product with a far expiry; without the
        // server's seal the loader must reject it before using any field.
        ps.SetParameter(RecordParameter,
            "{\"LicenseKey\":\"T011-KEY\",\"Response\":{\"ProductCode\":\"PRO\",\"ExpirationDate\":\"2999-01-01T00:00:00+00:00\"},"
            + "\"Features\":{\"licfeat_IsProfessional\":1,\"licfeat_LicenseLevel\":2},\"Functionality\":63}");
        using var license = new License(ps) { LicenseKey = "T011-OWN" };

        // The failure names the offending parameter in ExtraErrorInfo. None of the JSON's values
        // reaches Response or the feature checks, while the key set on the object itself is kept.
        Assert.False(license.LoadLicense());
        Assert.Equal(ErrorType.InvalidEncryption1, license.LastError);
        Assert.Equal(RecordParameter, license.ExtraErrorInfo);
        Assert.False(license.IsValid);
        Assert.False(license.IsProfessional());
        Assert.False(license.IsEnterprise());
        Assert.False(license.IsFunctionalityEnabled(Functionality.ReportsAllowed));
        Assert.Null(license.Response.ProductCode);
        Assert.Null(license.Response.ExpirationDate);
        Assert.Equal("T011-OWN", license.LicenseKey);
    }

    [Fact]
    public void Every_request_to_the_licence_server_is_refused_and_changes_nothing()
    {
        ps.SetParameter(RecordParameter, "stored-record");
        using var license = new License(ps) { LicenseKey = "T011-OLD" };
        // The request is filled as a real activation would be, so the failure comes from the
        // server's refusal and not from an empty request.
        license.Request.Version = new QuareZa.Version { Major = 20, Minor = 0, Build = 1, SP = 2 };
        license.Request.CompanyName = "Company";
        license.Request.InstallationMode = InstallationMode.INS_NEW_KEY;

        // Each call sets ExtraErrorInfo to the name of its operation; activate and refresh map the
        // same refusal to different ErrorType values.
        Assert.False(license.Activate());
        Assert.Equal(ErrorType.NEW_LICENSEKEY_IS_NOTFOUND, license.LastError);
        Assert.Contains("refused the activate request", license.Error);
        Assert.Equal("activate", license.ExtraErrorInfo);

        Assert.False(license.RefreshLicense());
        Assert.Equal(ErrorType.KeyNotFound, license.LastError);
        Assert.Equal("refresh", license.ExtraErrorInfo);

        // A refused replacement leaves the old key in place.
        Assert.False(license.ReplaceAndActivateLicenseKey("T011-NEW"));
        Assert.Equal("replace", license.ExtraErrorInfo);
        Assert.Equal("T011-OLD", license.LicenseKey);

        Assert.False(license.QueryLicenseKeyInfo("T011-NEW", null));
        Assert.Equal("query", license.ExtraErrorInfo);
        Assert.Null(license.Response.ProductCode);

        Assert.False(license.IsValid);
        // None of the failed calls rewrote the stored record.
        Assert.Equal("stored-record", ps.GetParameterValue(RecordParameter));
    }
}
