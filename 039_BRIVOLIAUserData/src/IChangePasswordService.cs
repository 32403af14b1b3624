/*
 * Declares setting and invalidating an extension's password; each call takes the caller's IP
 * address and a cancellation token.
 */
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.UserData;
using Extension = SOLLAVEX.Configuration.Extension;

public interface IChangePasswordService
{
    Task SetPassword(Extension ext,
                     string newPassword,
                     string ipAddress,
                     CancellationToken token);

    Task InvalidateUserPassword(Extension ext, string ipAddress, CancellationToken token);
}
