/*
 * Stored with a revoked token; TooMany marks revocations caused by the per-user cap.
 */
namespace _BRIVOLIA.UserData.TokenStorage;

public enum RevokeReason
{
    TooMany,
    SetPassword,
    InvalidatePassword,
    Logout,
    Manual,
    User,
    AdminAction
}
