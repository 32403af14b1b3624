/*
 * Authentication reply: Status must always be set, while Token and TwoFactorAuth may stay null.
 */
using _BRIVOLIA.Authorization.Extensions;

namespace ManagementConsoleJS.Models
{
    public class AuthResponse
    {
        public required string Status { get; set; }

        public TokenResponse Token { get; set; }

        public XTwoFactorAuth TwoFactorAuth { get; set; }
    }
}
