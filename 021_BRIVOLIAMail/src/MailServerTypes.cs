/*
 * Holds the string values stored in the mail server type parameter, plus an array listing all four
 * values.
 */
namespace _BRIVOLIA.Mail;

public static class MailServerTypes
{
    public const string Custom = "Custom";

    public const string Sollavex = "BRIVOLIA";

    public const string MS365 = "MS365";

    public const string GoogleWorkspace = "GoogleWorkspace";

    public static readonly string[] WellKnownTypes =
    [
        Custom,
        Sollavex,
        MS365,
        GoogleWorkspace
    ];
}
