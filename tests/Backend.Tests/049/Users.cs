/*
 * Creates and saves an extension with a unique number from a thread-safe counter (the first is
 * 49001), used as number, auth id and last name; the optional setup runs before Save.
 */
using SOLLAVEX.Configuration;

namespace Backend.Tests.Part049;

/// <summary>Extensions of this part's tests (numbers 49xxx), made in the configuration stand-in.</summary>
internal static class Users
{
    static int next = 49000;

    public static string Make(string password, Action<Extension> setup = null)
    {
        _ = MyPhoneHost.Host;
        var number = Interlocked.Increment(ref next).ToString();
        var ext = PhoneSystem.Root.GetTenant().CreateExtension(number);
        ext.AuthID = number;
        ext.AuthPassword = password;
        ext.FirstName = "User";
        ext.LastName = number;
        setup?.Invoke(ext);
        ext.Save();
        return number;
    }
}
