/*
 * Holds three plain settable strings, Code, Name and Domain, which the constructor sets together.
 */
namespace IpUpdater
{
    public class FqdnDomain
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Domain { get; set; }

        public FqdnDomain(string code, string name, string domain)
        {
            Code = code;
            Name = name;
            Domain = domain;
        }
    }
}
