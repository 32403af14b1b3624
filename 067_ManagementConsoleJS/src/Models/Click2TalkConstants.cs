/*
 * Click2Talk login reply and the session token payload; the token's Id is required, while Name,
 * Email and Phone may be null.
 */
namespace ManagementConsoleJS.Models;

public class Click2TalkLoginResponse
{
    public string pass { get; set; }

    public required string sessionId { get; set; }

    public required string token { get; set; }
}

public class Click2TalkSessionToken
{
    public required string Id { get; set; }

    public string Name { get; set; }

    public string Email { get; set; }

    public string Phone { get; set; }
}
