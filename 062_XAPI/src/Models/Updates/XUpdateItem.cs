/*
 * Describes one update entry by its category, texts, image, local and server versions and flags.
 * String members start as an empty string, so a newly built item has no null text unless null is
 * assigned.
 */
using ProductUpdater.Utilities;
using System.Runtime.Serialization;

namespace XAPI.Models.Updates
{
    [DataContract(Name = "UpdateItem")]
    public class XUpdateItem
    {
        [DataMember]
        public string Category { get; set; } = string.Empty;
        [DataMember]
        public string Description { get; set; } = string.Empty;
        [DataMember]
        public string DescriptionLink { get; set; } = string.Empty;
        [DataMember]
        public Guid Guid { get; set; }
        [DataMember]
        public string Image { get; set; } = string.Empty;
        [DataMember]
        public bool Ignore { get; set; }
        [DataMember]
        public string LocalVersion { get; set; } = string.Empty;
        [DataMember]
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// This flag is set independently of LocalVersion and ServerVersion; nothing here compares
        /// the two version strings.
        /// </summary>
        [DataMember]
        public bool OutOfDate { get; set; }
        [DataMember]
        public string ServerVersion { get; set; } = string.Empty;
        [DataMember]
        public UpdateType? UpdateType { get; set; }
    }
}
