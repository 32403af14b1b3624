/*
 * The DN lookups of ObjectModel in the form the handlers call them: on the user's number.
 */
using SOLLAVEX.Configuration;

namespace MyPhoneServer;

internal static class ObjectModelExtensions
{
    public static Tout InvokeOnDNType<Tout, T>(this string user, Func<T, Tout> toCall) where T : class =>
        ObjectModel.InvokeOnDNType(user, toCall);

    public static Tout InvokeOnDNType<Tout>(this string user, Func<DN, Tout> toCall) =>
        ObjectModel.InvokeOnDNType(user, toCall);

    public static void InvokeOnDNType<T>(this string user, Action<T> toCall) where T : class =>
        ObjectModel.InvokeOnDNType<bool, T>(user, dn => { toCall(dn); return true; });
}
