/*
 * Reads directory entries through an Exchange service and turns them into phone entries for the
 * phonebook.
 */
using Integration.Exchange.Contacts;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Integration.Exchange.Clients
{
    static class GALExtensions
    {
        public static async Task<List<PhoneEntry>> GetContactsFromGAL(this ExchangeService service, string ConvertPlusTo)
        {
            List<PhoneEntry> contacts = new List<PhoneEntry>();
            // Resolves the search string "SMTP:" against the directory only, with contact details
            // requested so that each result carries a Contact to convert; results whose conversion
            // returns null are skipped.
            var nameResoulitions = await service.ResolveName("SMTP:", ResolveNameSearchLocation.DirectoryOnly, true);

            foreach (var nameResoulition in nameResoulitions)
            {
                var phone = nameResoulition.Contact.Import(ConvertPlusTo, "GAL");
                if(phone != null)
                    contacts.Add(phone);
            }
            return contacts;
        }


    }
}
