/*
 * Lists a DN's registrar contacts as records. Each record holds the DN number, the contact as
 * device id and the user agent, one per entry from GetRegistrarContactsEx, in the same order.
 */
using System.Linq;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Models.CallControl
{
    public class DNDevice
    {

        internal static DNDevice[] GetDNDevices(DN dn)
        {
            return
                    dn.GetRegistrarContactsEx()
                    .Select(x => new DNDevice(dn, x))
                    .ToArray();
        }

        internal DNDevice(DN dn, RegistrarRecord rr)
        {
            this.dn = dn.Number;
            this.device_id = rr.Contact;
            this.user_agent = rr.UserAgent;
        }

        public string dn { get; set; }
        public string device_id { get; set; }
        public string user_agent { get; set; }
    }
}
