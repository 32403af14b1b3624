/*
 * Reads contacts from a public folder given as a slash-separated path. The path is resolved one
 * segment at a time, starting among the children of the public-folder root and descending into
 * each match. The folder's items are then read page by page. Each contact is converted by
 * Contact.Import, with the path as the source name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Exchange.WebServices.Data;

namespace Integration.Exchange.Contacts;

public static class PublicFolderExtensions
{
    private const int PAGE_SIZE = 500;

    /// <summary>
    /// Segments are matched by display name, ignoring case under the current culture. Example:
    /// "Company/Contacts" looks up "Company" under the root, then "Contacts" inside it. A missing
    /// segment throws rather than returning null.
    /// </summary>
    private static async Task<Folder> GetPublicFolderByPath(ExchangeService service, string ewsFolderPath)
    {
        var folders = ewsFolderPath.Split('/');
        if (folders.Length == 0)
        {
            return null;
        }

        var folder = await GetTopLevelFolder(service, folders[0]).ConfigureAwait(false);
        Folder child = folder;
        for (var i = 1; i < folders.Length; i++)
        {
            var name = folders[i];
            child = await GetFolder(service, folder.Id, name).ConfigureAwait(false);
            folder = child;
        }

        return child;
    }

    /// <summary>
    /// Returns the first matching folder and throws when none matches.
    /// </summary>
    private static async Task<Folder> GetTopLevelFolder(ExchangeService service, string folderName)
    {
        var folders = await service
            .FindFolders(
                WellKnownFolderName.PublicFoldersRoot,
                new FolderView(int.MaxValue))
            .ConfigureAwait(false);

        foreach (var folder in folders.Where(folder => folderName.Equals(folder.DisplayName, System.StringComparison.CurrentCultureIgnoreCase)))
        {
            return folder;
        }
        throw new System.Exception("Top Level Folder not found: " + folderName);
    }

    private static async Task<Folder> GetFolder(ExchangeService service, FolderId parentFolderId, string folderName)
    {
        var folders = await service
            .FindFolders(
                parentFolderId,
                new FolderView(int.MaxValue))
            .ConfigureAwait(false);

        foreach (var folder in folders.Where(folder => folderName.Equals(folder.DisplayName, System.StringComparison.CurrentCultureIgnoreCase)))
        {
            return folder;
        }
        throw new System.Exception("Folder not found: " + folderName);
    }

    public static async Task<List<PhoneEntry>> GetContactsFromPublicFolder(this ExchangeService service, string PublicFolder, string ConvertPlusTo)
    {
        var contactsList = new List<PhoneEntry>();
        var contactsFolder = await GetPublicFolderByPath(service, PublicFolder).ConfigureAwait(false);
        var folderID = contactsFolder?.Id;
        if (folderID != null)
        {
            service.TraceEnabled = false;
            // Pages hold up to PAGE_SIZE items and load only the properties that Contact.Import
            // reads.
            var view = new ItemView(PAGE_SIZE) { PropertySet = ContactExtensions.CreateImportPropertySet() };
            bool more;
            do
            {
                var findItems = await service
                    .FindItems(folderID, view)
                    .ConfigureAwait(false);
                // Taking Offset from NextPageOffset moves the next request to the following page;
                // the loop stops once MoreAvailable is false.
                if (findItems.NextPageOffset != null)
                {
                    view.Offset = findItems.NextPageOffset.Value;
                }
                // Non-contact items in the folder are skipped, as are contacts that Import
                // rejects.
                foreach (var item in findItems.OfType<Contact>())
                {
                    var contact = item.Import(ConvertPlusTo, PublicFolder);
                    if (contact != null)
                    {
                        contactsList.Add(contact);
                    }
                }
                more = findItems.MoreAvailable;
            } while (more);
        }

        return contactsList;
    }
}
