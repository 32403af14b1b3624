/*
 * Plain data holder for a prompt set's id, name and code.
 */
using System.Xml.Serialization;

namespace PostInstall
{
    public class Promptset
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }

    }
}
