/*
 * Reads the default Contacts folder of the mailbox the service works as. It reads in pages of
 * PAGE_SIZE and turns each contact into a PhoneEntry with UserEmail as its source name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Exchange.WebServices.Data;

namespace Integration.Exchange.Contacts;

public static class UserNameExtensions
{
    private const int PAGE_SIZE = 500;

    /// <summary>
    /// Paging works as in the public-folder reader. UserEmail only names the source in each Tag; it
    /// does not choose which mailbox is read.
    /// </summary>
    public static async Task<List<PhoneEntry>> GetContactsFromUserEmail(
        this ExchangeService service,
        string ConvertPlusTo,
        string UserEmail)
    {
        var contactsList = new List<PhoneEntry>();
        var view = new ItemView(PAGE_SIZE) { PropertySet = ContactExtensions.CreateImportPropertySet() };
        bool more;
        do
        {
            var findItems = await service
                .FindItems(WellKnownFolderName.Contacts, view)
                .ConfigureAwait(false);
            if (findItems.NextPageOffset != null)
            {
                view.Offset = findItems.NextPageOffset.Value;
            }
            foreach (var item in findItems.OfType<Contact>())
            {
                var contact = item.Import(ConvertPlusTo, UserEmail);
                if (contact != null)
                {
                    contactsList.Add(contact);
                }
            }
            more = findItems.MoreAvailable;
        } while (more);
        return contactsList;
    }
}
