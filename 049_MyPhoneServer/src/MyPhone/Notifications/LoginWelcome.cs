/*
 * A plain enum without protobuf attributes. Its members take the implicit values 0, 1 and 2 in
 * declaration order.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    public enum LoginWelcome
    {
        NoDialog,
        ProvisionSmartphone,
        BrowserExtensionDeprecated
    }
}
