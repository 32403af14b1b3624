/*
 * Describes one selectable SMTP server preset. Each Is flag compares Name with one fixed string,
 * case-sensitively, so at most one flag holds.
 */
namespace PostInstall
{
    public class SmtpServerSettings
    {
        public bool IsSollavex => Name == "BRIVOLIA";
        public bool IsCustom => Name == "Custom";
        public bool IsMS365 => Name == "MS365";
        public bool IsGoogle => Name == "GoogleWorkspace";

        public string Description { get; set; }
        public string Name { get; set; }
        public string Server { get; set; }
        public string Example { get; set; }
        public bool IcsPutAttendee { get; set; }
    }
}
