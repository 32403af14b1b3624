/*
 * Describes one external user account by id, name and email, with all three strings starting
 * empty.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models.Microsoft365
{
    [DataContract(Name = "ExternalAccount")]
    public class XExternalAccount
    {
        /// <summary>
        /// Required rejects a null, empty or whitespace Id during validation.
        /// </summary>
        [Required]
        [DataMember]
        public string Id { get; init; } = string.Empty;

        [DataMember]
        public string Name { get; init; } = string.Empty;

        [DataMember]
        public string Email { get; init; } = string.Empty;

        /// <summary>
        /// Returns only Id, so formatting an account as text shows its identifier.
        /// </summary>
        public override string ToString()
        {
            return Id;
        }
    }
}
