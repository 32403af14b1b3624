/*
 * Request parameters for a page of users: a continuation token, a page size, a user type and a
 * search string.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models.Microsoft365
{
    [DataContract(Name = "UsersRequestOptions")]
    public class XUsersRequestOptions
    {
        /// <summary>
        /// MaxLength caps the token at 10240 characters, and null passes.
        /// </summary>
        [DataMember]
        [MaxLength(10240)]
        public string NextPageToken { get; set; }

        /// <summary>
        /// Range allows a page size of 0 through 100 inclusive.
        /// </summary>
        [DataMember]
        [Required]
        [Range(0, 100)]
        public int Count { get; set; }

        [DataMember]
        [Required]
        public XTypeOfUser TypeOfUser { get; set; }

        [DataMember]
        [LongString]
        public string Search { get; set; }
    }
}
