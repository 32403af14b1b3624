/*
 * The DNs a click-to-call link names: the link's id is the DN's "C2CID" property.
 */
using SOLLAVEX.Configuration;

namespace MyPhoneServer.Common;

static partial class ClientManager
{
    internal static IEnumerable<DN> GetClicktoCallDN(string c2cId) =>
        phonesystem.GetAll<DN>().Where(dn => string.Equals(dn.GetPropertyValue("C2CID"), c2cId, StringComparison.OrdinalIgnoreCase));
}
