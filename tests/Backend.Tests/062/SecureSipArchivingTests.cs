using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using ConfigurationManagementModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.Extensions.DependencyInjection;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>
/// Area D: the SIP certificate, remote archiving and the apps' branding images, through the test
/// host. Names start 627; the parameters and files touched are put back.
/// </summary>
[Collection(XapiCollection.Name)]
public class SecureSipArchivingTests
{
    static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    static async Task<JsonElement> Ok(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{(int)response.StatusCode}: {body}");
        return body.Length == 0 || !body.StartsWith('{') ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    /// <summary>A self-signed certificate for the domain and its private key, as PEM texts.</summary>
    static (string Certificate, string Key) Pair(string domain)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest($"CN={domain}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return (cert.ExportCertificatePem(), rsa.ExportRSAPrivateKeyPem());
    }

    [Fact]
    public async Task A_generated_certificate_and_key_are_stored_for_the_SIP_domain_and_signalled_and_a_mismatched_pair_refused()
    {
        var ps = XapiHost.Ps;
        var domain = ps.GetParameterValue("SIPDOMAIN");
        ps.SetParameter("SIPDOMAIN", "sip627.test.local");
        var signalled = new List<string>();
        void Updated(object sender, NotificationEventArgs e) { if (e.ConfObject is Parameter p) lock (signalled) signalled.Add(p.Name); }
        ps.Updated += Updated;
        var certPath = Path.Combine(ps.GetCertPath(), NetworkUtils.GetDomainCertName("sip627.test.local"));
        var keyPath = Path.Combine(ps.GetCertPath(), NetworkUtils.GetDomainPrivateKeyName("sip627.test.local"));
        using var client = XapiHost.Client();
        try
        {
            var (cert, key) = Pair("sip627.test.local");
            var start = await SettingsSingletonsTests.AuditStart();
            await Ok(await client.PatchAsync("/xapi/v1/SecureSipSettings", Json(JsonSerializer.Serialize(new
            {
                Certificate = new { Contents = cert },
                PrivateKey = new { Contents = key },
            }))), HttpStatusCode.NoContent);
            Assert.Equal(cert.Trim(), System.IO.File.ReadAllText(certPath).Trim());
            Assert.Equal(key.Trim(), System.IO.File.ReadAllText(keyPath).Trim());
            lock (signalled) Assert.Contains("UPDATE_CERTIFICATES", signalled);
            await SettingsSingletonsTests.Audited(start, "%Certificate%BEGIN CERTIFICATE%");
            var read = await Ok(await client.GetAsync("/xapi/v1/SecureSipSettings"));
            Assert.Equal(Path.GetFileName(certPath), read.GetProperty("Certificate").GetProperty("Name").GetString());
            Assert.DoesNotContain(key, read.GetRawText());

            var (_, other) = Pair("sip627.test.local");
            var refused = await client.PatchAsync("/xapi/v1/SecureSipSettings", Json(JsonSerializer.Serialize(new { PrivateKey = new { Contents = other } })));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("WARNINGS.XAPI.INVALID", await refused.Content.ReadAsStringAsync());
            Assert.Equal(key.Trim(), System.IO.File.ReadAllText(keyPath).Trim());
        }
        finally
        {
            ps.Updated -= Updated;
            System.IO.File.Delete(certPath);
            System.IO.File.Delete(keyPath);
            if (domain is null) ps.DeleteParameter("SIPDOMAIN"); else ps.SetParameter("SIPDOMAIN", domain);
        }
    }

    [Fact]
    public async Task Recordings_are_archived_to_a_folder_made_on_the_FTP_server_and_a_manual_run_is_signalled()
    {
        using var ftp = new Part015.FtpServerFixture();
        Directory.CreateDirectory(Path.Combine(ftp.Root, "arch627"));
        using var kept = new ParametersKept();
        var signalled = new List<string>();
        void Updated(object sender, NotificationEventArgs e) { if (e.ConfObject is Parameter p) lock (signalled) signalled.Add(p.Name); }
        XapiHost.Ps.Updated += Updated;
        using var client = XapiHost.Client();
        var start = await SettingsSingletonsTests.AuditStart();
        try
        {
            await Ok(await client.PatchAsync("/xapi/v1/RemoteArchivingSettings", Json($$"""
                { "Location": { "FileSystemType": "Ftp", "FtpPath": "{{ftp.Url("arch627")}}", "FtpUser": "{{Part015.FtpServerFixture.User}}", "FtpPassword": { "Value": "{{Part015.FtpServerFixture.Password}}" } },
                  "Recordings": { "Enabled": true, "Folder": "/rec627/", "Archiving": true, "ScheduleDays": 2 } }
                """)), HttpStatusCode.NoContent);
            Assert.True(Directory.Exists(Path.Combine(ftp.Root, "arch627", "rec627")));
            await SettingsSingletonsTests.Audited(start, "%Recordings%rec627%");
            var read = await Ok(await client.GetAsync("/xapi/v1/RemoteArchivingSettings"));
            Assert.Equal("Ftp", read.GetProperty("Location").GetProperty("FileSystemType").GetString());
            Assert.DoesNotContain(Part015.FtpServerFixture.Password, read.GetRawText());
            var recordings = read.GetProperty("Recordings");
            Assert.Equal(("rec627", 2, true), (recordings.GetProperty("Folder").GetString(), recordings.GetProperty("ScheduleDays").GetInt32(), recordings.GetProperty("Enabled").GetBoolean()));

            await Ok(await client.PostAsync("/xapi/v1/RemoteArchivingSettings/Pbx.ArchiveRecordings", Json("{}")), HttpStatusCode.NoContent);
            lock (signalled) Assert.Contains(GenericUtilsNet.ParameterDefinitions.ManualArchiveRec.Name, signalled);
        }
        finally
        {
            XapiHost.Ps.Updated -= Updated;
        }
    }

    [Fact]
    public async Task Branding_images_are_not_stored_without_the_paid_apps_licence_while_the_other_fields_are()
    {
        using var kept = new ParametersKept();
        var ps = XapiHost.Ps;
        var (url, logo) = (ps.GetParameterValue(GenericUtilsNet.ParameterDefinitions.BrandUrl.Name), ps.GetParameterValue(GenericUtilsNet.ParameterDefinitions.BrandLogoImage.Name));
        using var client = XapiHost.Client();
        var png = Convert.ToBase64String([137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 32, 0, 0, 0, 32, 8, 6, 0, 0, 0, 0, 0, 0, 0]);
        await Ok(await client.PatchAsync("/xapi/v1/GeneralSettingsForApps", Json($$"""
            { "NameOfCustomAvailableStatus": "Avail 627", "BrandUrl": "https://brand627.example", "BrandLogoImage": "data:image/png;base64,{{png}}" }
            """)), HttpStatusCode.NoContent);
        Assert.Equal("Avail 627", ps.GetParameterValue(GenericUtilsNet.ParameterDefinitions.Custom1Name.Name));
        Assert.Equal((url, logo), (ps.GetParameterValue(GenericUtilsNet.ParameterDefinitions.BrandUrl.Name), ps.GetParameterValue(GenericUtilsNet.ParameterDefinitions.BrandLogoImage.Name)));
    }

    [Fact]
    public void A_branding_change_refused_for_its_main_image_keeps_the_stored_logo_and_its_file()
    {
        using var kept = new ParametersKept();
        var ps = XapiHost.Ps;
        using var scope = XapiHost.Services.CreateScope();
        var images = scope.ServiceProvider.GetRequiredService<ExtensionUtils.IUserImageService>();
        byte[] png = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 32, 0, 0, 0, 32, 8, 6, 0, 0, 0, 0, 0, 0, 0];
        Directory.CreateDirectory(images.ProfileImagePath);
        var filesBefore = Directory.GetFiles(images.ProfileImagePath);
        var logo = Path.Combine(images.ProfileImagePath, "logo627.png");
        File.WriteAllBytes(logo, png);
        ps.SetParameter(GenericUtilsNet.ParameterDefinitions.BrandLogoImage.Name, "logo627.png");
        try
        {
            // An admin in the Branding role (which the paid apps licence gives) sends a valid logo
            // beside a main image that is no base64, as the console's POST passes them.
            var request = new DefaultHttpContext { RequestServices = scope.ServiceProvider, User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Role, "Branding")], "Bearer")) };
            scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = request;
            var controller = ActivatorUtilities.CreateInstance<XAPI.GeneralSettingsForAppsController>(scope.ServiceProvider);
            controller.ControllerContext = new ControllerContext { HttpContext = request };
            var delta = new Delta<XAPI.Models.XGeneralSettingsForApps>();
            delta.TrySetPropertyValue("BrandLogoImage", "data:image/png;base64," + Convert.ToBase64String(png));
            delta.TrySetPropertyValue("BrandMainImage", "#627");
            Assert.IsType<BadRequestObjectResult>(controller.Patch(delta));
            Assert.Equal("logo627.png", ps.GetParameterValue(GenericUtilsNet.ParameterDefinitions.BrandLogoImage.Name));
            Assert.True(File.Exists(logo));
        }
        finally
        {
            foreach (var file in Directory.GetFiles(images.ProfileImagePath).Except(filesBefore)) File.Delete(file);
        }
    }
}
