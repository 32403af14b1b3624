/*
 * Holds directory search settings for an Exchange server: its URL, user, password, a calendar
 * profile switching flag, and lists of email addresses and folders.
 */
using System.Runtime.Serialization;

using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name = "ContactsDirSearchSettings")]
    public class XContactsDirSearchSettings
    {
        [DataMember, LongString()]
        public string? ExchangeServerUrl { get; set; }

        [DataMember, LongString()]
        public string? ExchangeUser { get; set; }

        [DataMember]
        public ConcealedPassword? ExchangePassword { get; set; }

        [DataMember]
        public bool? ExchangeCalendarProfileSwitching { get; set; }

        /// <summary>
        /// Allows up to 10000 addresses but only 1000 folders, each entry at most 255 characters.
        /// </summary>
        [DataMember, StringList(10000, 255)]
        public string[]? ExchangeEmailAddresses { get; set; }

        [DataMember, StringList(1000, 255)]
        public string[]? ExchangeFolders { get; set; }
    }
}
