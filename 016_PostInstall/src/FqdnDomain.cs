/*
 * One selectable FQDN domain with its code, display name, domain suffix, group, and whether new
 * registrations may use it. NetworkSettings.FullExternalFqdn appends Domain after a dot.
 */
namespace PostInstall
{
    public class FqdnDomain
    {
        public FqdnDomain(string code, string name, string domain, string group, bool allowedToNewRegistrations)
        {
            Code = code;
            Name = name;
            Domain = domain;
            AllowedToNewRegistrations = allowedToNewRegistrations;
            Group = group;
        }

        public FqdnDomain(string code) : this(code, null, null, null, false)
        {
        }

        public string Code { get; set; }

        public string Name { get; set; }

        public string Domain { get; set; }

        public bool AllowedToNewRegistrations { get; set; }

        public string Group { get; set; }
    }
}
