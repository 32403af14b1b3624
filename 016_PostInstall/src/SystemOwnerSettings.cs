/*
 * Plain holder of the system owner's e-mail and user name.
 */
using System.Xml.Serialization;

namespace PostInstall
{
    public class SystemOwnerSettings
    {
        public string Email { get; set; }
        public string Username { get; set; }
    }
}
