/*
 * Wraps the Microsoft Graph requests the directory synchronization needs: member and guest
 * listings, user ids, a user's contacts and calendar events, a single user or contact, and the
 * 120x120 profile photo. Every list call asks for a first page of up to PageSize items with a
 * fixed select list. It then hands that page to a Graph PageIterator, which follows next-page
 * links until the collection ends, because each callback returns true. Contact, event, single-item
 * and photo reads catch their errors, log them and return a partial list, null or a result
 * carrying a reason. The user listings let exceptions reach the caller. The photo download
 * compares a sanitized etag with the stem of the previous file name so that an unchanged image is
 * not fetched again.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ExternalConnectors;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Graph.Users.Item.CalendarView;
using Microsoft.Graph.Users.Item.Contacts;
using Microsoft.Graph.Users.Item.Contacts.Item;
using Microsoft.Graph.Users.Item.Photos.Item;
using Microsoft.Graph.Users.Item.Photo;
using Microsoft.Graph.Users.Item.Photos;
using Microsoft.Graph.Users;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Abstractions;
using Integration.Microsoft365.Extensions;
using Integration.Microsoft365.Storing;

namespace Integration.Microsoft365
{
    using Microsoft.Extensions.Logging;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Reads directory information from office 365 account
    /// </summary>
    public partial class Microsoft365DirectoryReader : IMicrosoft365DirectoryReader
    {
        /// <summary>
        /// Shared client used for every request; it is also handed to each PageIterator so the
        /// iterator can fetch the following pages.
        /// </summary>
        private GraphServiceClient _client;

        private ILogger<Microsoft365DirectoryReader> _logger;

        /// <summary>
        /// A string representing a set of forbidden characters for Profile photo API
        /// </summary>
        [GeneratedRegex("[^\\w0-9]", RegexOptions.Compiled)]
        private static partial Regex EtagRegex();

        /// <summary>
        /// Longest sanitized etag kept as the photo file stem; a 40-character etag keeps its first
        /// 32 characters, and '.' and the extension are added after that.
        /// </summary>
        private const int MaxFilenameLength = 32;

        /// <summary>
        /// Page size for requests to Microsoft 365
        /// </summary>
        public const int PageSize = 500;

        /// <summary>
        /// Contact selector for request
        /// </summary>
        private readonly string[] ContactSelectFields = new string[]
        {
                        "givenName",
                        "surname",
                        "businessPhones",
                        "mobilePhone",
                        "homePhones",
                        "companyName",
                        "emailAddresses",
                        "displayName",
                        "title",
                        "department",
        };

        /// <summary>
        /// Event selector for request
        /// </summary>
        private readonly string[] EventSelectFields = new string[]
                    {
                        "showAs",
                        "start",
                        "end",
                        "isAllDay",
                        "isCancelled",
                        "subject"
                    };

        /// <summary>
        /// Select default user Fields
        /// </summary>
        private readonly string[] UserSelectStandardFields = new string[]
        {
            "accountEnabled",
            "givenname",
            "surname",
            "mail",
            "mobilePhone",
            "userType",
            "displayName",
            "userPrincipalName",
            "Id",
            "assignedPlans",
            "mail",
            "BusinessPhones",
        };

        /// <summary>
        /// Filter members list
        /// </summary>
        private const string UserFilterMembers = "userType eq 'Member'";

        /// <summary>
        /// Filter guests list
        /// </summary>
        private const string UserFilterGuests = "userType eq 'Guest'";

        /// <summary>
        /// The size 120 x 120 pixels of the photo is the smallest available.
        /// https://learn.microsoft.com/en-us/graph/api/profilephoto-get
        /// </summary>
        private const string PhotoSizeId120 = "120x120";

        /// <summary>
        /// Creates new instance of <see cref="Microsoft365DirectoryReader"/>
        /// </summary>
        /// <param name="client">Provides graph operations</param>
        /// <param name="logger">Provides logging</param>
        public Microsoft365DirectoryReader(GraphServiceClient client, ILogger<Microsoft365DirectoryReader> logger)
        {
            _client = client;
            _logger = logger;
        }

        /// <inheritdoc/>
        public async Task<List<Contact>> GetContactsAsync(string upn, CancellationToken token)
        {
            // Filled page by page and returned in every case, so after a failure it holds whatever
            // contacts were read before the error, possibly none.
            var exchangePhoneBook = new List<Contact>();

            try
            {
                // Fetches only the first page: Top asks for up to 500 contacts and Select trims
                // each contact to the listed fields.
                var contacts = await _client.Users[upn]
                    .Contacts
                    .GetAsync(config =>
                    {
                        config.QueryParameters.Top = PageSize; //Number of items to return in a page
                        config.QueryParameters.Select = ContactSelectFields;
                    }, token);

                if (contacts != null)
                {
                    // The iterator starts from the page already fetched and requests each next
                    // link; returning true from the callback keeps it going to the last page.
                    await PageIterator<Contact, Microsoft.Graph.Models.ContactCollectionResponse>
                        .CreatePageIterator(
                            _client,
                            contacts,
                            (contact) =>
                            {
                                exchangePhoneBook.Add(contact);
                                return true;
                            })
                        .IterateAsync(token);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, at warning level; the exception does not leave the
                // method.
                _logger.LogWarning("GetContactsAsync for {Upn}: {Message}", upn, ex.Message);
            }

            return exchangePhoneBook;
        }

        /// <inheritdoc/>
        public async Task<HashSet<string>> GetAzureUserIds(CancellationToken token)
        {
            // There is no try/catch here, so Graph or cancellation errors propagate to the caller;
            // only Id is selected to keep the pages small.
            var result = await _client.Users.GetAsync(config =>
            {
                config.QueryParameters.Top = PageSize;
                config.QueryParameters.Select = new string[] { "Id" };
            }, token);

            var ids = new HashSet<string>();
            if (result != null)
            {
                await PageIterator<Microsoft.Graph.Models.User, Microsoft.Graph.Models.UserCollectionResponse>
                    .CreatePageIterator(
                        _client,
                        result,
                        (user) =>
                        {
                            // The HashSet keeps each id once even if it appears on more than one
                            // page.
                            ids.Add(user.Id);
                            return true;
                        })
                        .IterateAsync(token);
            }

            return ids;
        }

        /// <inheritdoc/>
        public async Task GetEventsAsync(string upn, DateTimeOffset fromTime, DateTimeOffset toTime, Action<Event> callback, CancellationToken token)
        {
            // Both bounds are converted to UTC first; the "s" pattern then writes them as
            // yyyy-MM-ddTHH:mm:ss without a zone.
            const string dateTimeFormat = "s";

            try
            {
                // CalendarView returns the events and recurrence occurrences that fall inside the
                // start and end window, paged like the other listings.
                var events = await _client.Users[upn]
                .CalendarView
                .GetAsync(config =>
                {
                    config.QueryParameters.StartDateTime = fromTime.UtcDateTime.ToString(dateTimeFormat);
                    config.QueryParameters.EndDateTime = toTime.UtcDateTime.ToString(dateTimeFormat);
                    config.QueryParameters.Top = PageSize;
                    config.QueryParameters.Select = EventSelectFields;
                }, token);

                if (events != null)
                {
                    await PageIterator<Event, Microsoft.Graph.Models.EventCollectionResponse>
                        .CreatePageIterator(
                            _client,
                            events,
                            (event1) =>
                            {
                                // Events are streamed to the caller one at a time instead of being
                                // collected; an exception thrown by the callback ends the
                                // iteration and is caught below.
                                callback(event1);
                                return true;
                            })
                        .IterateAsync(token);
                }
            }
            catch (Exception ex)
            {
                // The method still completes normally, so callers get no signal of the failure;
                // events already passed to the callback stay delivered.
                _logger.LogError(ex, "GetEventsAsync");
            }
        }

        /// <inheritdoc/>
        public async Task<AzureDirectoryUsers> GetAzureDirectoryUsersAsync(CancellationToken token)
        {
            // Times both the member and guest listings for the information log further down.
            Stopwatch sw = new Stopwatch();
            sw.Start();

            var ordinaryUserList = new List<AzureDirectoryUser>();
            var guestUsersList = new List<AzureDirectoryUser>();
            var userMailboxes = new List<AzureDirectoryUser>();

            // Members are read first with the standard field list; they are not filtered on
            // AccountEnabled.
            var members = await _client.Users.GetAsync(config =>
            {
                config.QueryParameters.Top = PageSize;
                config.QueryParameters.Select = UserSelectStandardFields;
                config.QueryParameters.Filter = UserFilterMembers;
            }, token);

            if (members != null)
            {
                await PageIterator<Microsoft.Graph.Models.User, Microsoft.Graph.Models.UserCollectionResponse>
                    .CreatePageIterator(
                        _client,
                        members,
                        user =>
                        {
                            // IsSharedMailbox splits members into two groups, and both are kept; a
                            // member is either an ordinary user or a shared mailbox, never both.
                            if (!user.IsSharedMailbox())
                            {
                                ordinaryUserList.Add(new AzureDirectoryUser(user));
                            }
                            else
                            {
                                userMailboxes.Add(new AzureDirectoryUser(user));
                            }

                            return true;
                        })
                    .IterateAsync(token);
            }

            // A second, separate listing for guests, using the same page size and fields.
            var guests = await _client.Users.GetAsync(config =>
            {
                config.QueryParameters.Top = PageSize;
                config.QueryParameters.Select = UserSelectStandardFields;
                config.QueryParameters.Filter = UserFilterGuests;
            }, token);

            if (guests != null)
            {
                await PageIterator<Microsoft.Graph.Models.User, Microsoft.Graph.Models.UserCollectionResponse>
                    .CreatePageIterator(
                        _client,
                        guests,
                        user =>
                        {
                            // AccountEnabled is a nullable bool, so only an explicit true admits a
                            // guest; false or null drops it.
                            if (user.AccountEnabled == true)
                            {
                                guestUsersList.Add(new AzureDirectoryUser(user));
                            }

                            return true;
                        })
                    .IterateAsync(token);
            }

            // The elapsed time is read before Stop, and covers both listings.
            _logger.LogInformation("Elapsed Time is ms: {ElapsedMilliseconds} After choosing license", sw.ElapsedMilliseconds);
            sw.Stop();

            // The lists are copied to arrays; each category is an empty array when no user
            // matched.
            var result = new AzureDirectoryUsers()
            {
                SharedMailboxUsers = userMailboxes.ToArray(),
                GuestUsers = guestUsersList.ToArray(),
                OrdinaryUsers = ordinaryUserList.ToArray()
            };

            return result;
        }

        /// <inheritdoc/>
        public async Task<Contact> GetContactAsync(string upn, string id, CancellationToken token)
        {
            try
            {
                // No Select is set, so the contact comes back with Graph's default fields; any
                // error is logged and turned into null.
                return await _client.Users[upn].Contacts[id].GetAsync(cancellationToken: token);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error GetContactAsync for user with upn {Upn} and contact id {Id}", upn, id);
                return null;
            }
        }

        /// <inheritdoc/>
        public async Task<Microsoft.Graph.Models.User> GetUserAsync(string upn, CancellationToken token)
        {
            try
            {
                // Uses the same field list as the user listings, so AzureDirectoryUser gets the
                // same properties from either path.
                var user = await _client
                        .Users[upn]
                        .GetAsync(requestConfiguration =>
                        {
                            requestConfiguration.QueryParameters.Select = UserSelectStandardFields;
                        }, token);

                return user;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error GetUserAsync for user with id {Id}", upn);
                return null;
            }
        }

        /// <inheritdoc/>
        public async Task<ImageUpdateResult> GetAndSaveUserPhotoAsync(string id, string? photoName, string path)
        {
            // Every exit returns this object; IsSuccessful is set to true only after the new file
            // has been written.
            ImageUpdateResult result = new ImageUpdateResult();
            // Stem of the previously saved photo name; it stays empty when there was none, and an
            // empty stem never matches.
            string clearOriginalTag = string.Empty;

            // Removing trash characters from old tag
            if (!string.IsNullOrEmpty(photoName))
            {
                // For "ab12.jpeg" the stem is "ab12"; with several dots only the text before the
                // first dot is kept.
                var originalMediaTag = photoName.Split('.');
                clearOriginalTag = originalMediaTag[0];
            }

            StringBuilder newFullPhotoName = new StringBuilder();
            try
            {
                // Metadata request only; the image bytes are fetched later, and only when the etag
                // changed.
                var profile = await _client
                    .Users[id]
                    .Photos[PhotoSizeId120] // User profile photo
                    .GetAsync();

                if (profile == null)
                {
                    result.Reason = ImageUpdateReason.UserHaveNoImage;
                    return result;
                }

                // The content type, such as "image/png", later gives the file extension; the etag
                // identifies the photo version.
                var mediaContentType = profile.AdditionalData["@odata.mediaContentType"].ToString();
                var mediaTag = profile.AdditionalData["@odata.mediaEtag"].ToString();

                if (mediaTag == null)
                {
                    result.Reason = ImageUpdateReason.ImageSize120NotFound;
                    return result;
                }

                // Strips everything but letters, digits and underscores, so "\"ab-12\"" becomes
                // "ab12" and can be used as a file name.
                string mediaEtag = EtagRegex().Replace(mediaTag, "");

                if (mediaEtag.Length > MaxFilenameLength)
                {
                    mediaEtag = mediaEtag.Substring(0, MaxFilenameLength);
                }

                result.MediaTag = mediaEtag;
                // The truncated, sanitized etag is compared with the old stem; when they are equal
                // the download is skipped and MediaTag still reports the current tag.
                if (!string.IsNullOrEmpty(mediaEtag) && mediaEtag == clearOriginalTag)
                {
                    result.Reason = ImageUpdateReason.MediaTagNotUpdated;
                    return result;
                }

                // Second request, for the binary content of the same 120x120 photo.
                using var fileStream = await _client.Users[id].Photos[PhotoSizeId120].Content.GetAsync();
                if (fileStream != null)
                {
                    newFullPhotoName.Append(mediaEtag);
                    newFullPhotoName.Append('.');
                    if (!string.IsNullOrEmpty(mediaContentType))
                    {
                        // "image/png" yields "png"; a value without '/' makes the index throw,
                        // which the general catch below reports as Exception.
                        var imageExtension = mediaContentType.Split('/');
                        newFullPhotoName.Append(imageExtension[1]);
                    }
                    else
                    {
                        newFullPhotoName.Append("jpeg");
                    }

                    // Clears any file already holding the new name before the new photo is
                    // created.
                    if (File.Exists(Path.Combine(path, newFullPhotoName.ToString())))
                    {
                        File.Delete(Path.Combine(path, newFullPhotoName.ToString()));
                    }

                    var fileName = Path.Combine(path, newFullPhotoName.ToString());
                    // IsSuccessful and NewName are set only after CopyTo returns; NewName holds
                    // the bare file name, without the folder.
                    using (var outputFileStream = File.Create(fileName))
                    {
                        fileStream.CopyTo(outputFileStream);
                        result.IsSuccessful = true;
                        result.NewName = newFullPhotoName.ToString();
                    }

                    // The previous photo is deleted by its full stored name, extension included,
                    // so only the newest image stays in the folder.
                    if (!string.IsNullOrEmpty(photoName) && photoName != newFullPhotoName.ToString() && File.Exists(Path.Combine(path, photoName)))
                    {
                        File.Delete(Path.Combine(path, photoName));
                    }

                    _logger.LogDebug("Photo for user {Id} is downloaded and saved to {Filename}.", id, fileName);
                }
                else
                {
                    _logger.LogDebug("Photo download for user {Id} is unsuccessful . fileStream is null", id);
                }
            }
            catch (ODataError ex)
            {
                // Two known Graph error codes map to specific reasons and are not logged; any
                // other code is logged as a warning. ExceptionMsg is filled in every case.
                if (ex.Error?.Code == "MailboxNotEnabledForRESTAPI")
                {
                    result.Reason = ImageUpdateReason.MailboxNotEnabledForRESTAPI;
                }
                else if (ex.Error?.Code == "ImageNotFound")
                {
                    result.Reason = ImageUpdateReason.UserHaveNoImage;
                }
                else
                {
                    result.Reason = ImageUpdateReason.Exception;
                    _logger.LogWarning("Save photo for user {Id}: {Message}", id, ex.Message);
                }

                result.ExceptionMsg = ex.Message;
            }
            catch (Exception ex)
            {
                // Non-Graph failures, such as file system errors, end here with the Exception
                // reason.
                _logger.LogWarning("Save photo for user {Id}: {Message}", id, ex.Message);
                result.Reason = ImageUpdateReason.Exception;
                result.ExceptionMsg = ex.Message;
            }

            return result;
        }
    }
}
