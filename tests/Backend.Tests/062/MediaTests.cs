/*
 * Fetches a custom prompt file with no sign-in through a key made by ASP.NET Core data protection,
 * and checks that a malformed key is refused. The test writes a small temporary file, protects its
 * full path, downloads it anonymously, and compares the type and the bytes.
 */
using System.Net;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>Area E: the anonymous custom-prompt download by a data-protected, time-limited key.</summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class MediaTests
{
    [Fact]
    public async Task A_custom_prompt_is_downloaded_anonymously_with_a_fresh_key_and_refused_with_a_bad_one()
    {
        var file = Path.Combine(Path.GetTempPath(), $"xapi62c-{Guid.NewGuid():N}.wav");
        await File.WriteAllBytesAsync(file, [0x52, 0x49, 0x46, 0x46, 1, 2, 3, 4]);
        try
        {
            // The key protects the file's full path for one hour, under the purpose string the
            // download endpoint must use to unprotect it. A key made under another purpose, or an
            // expired key, does not unprotect.
            var key = XapiHost.Services.GetRequiredService<IDataProtectionProvider>()
                .CreateProtector("XAPI.V1.CustomPrompts").ToTimeLimitedDataProtector()
                .Protect(file, TimeSpan.FromHours(1));
            // No sign-in: the download is anonymous.
            using var client = XapiHost.Anonymous();
            var response = await client.GetAsync("/xapi/v1/CustomPrompts/Download/" + Uri.EscapeDataString(key));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("audio/x-wav", response.Content.Headers.ContentType?.MediaType);
            Assert.Equal(await File.ReadAllBytesAsync(file), await response.Content.ReadAsByteArrayAsync());

            var refused = await client.GetAsync("/xapi/v1/CustomPrompts/Download/not-a-key");
            // A string that is no protected payload answers 400.
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
