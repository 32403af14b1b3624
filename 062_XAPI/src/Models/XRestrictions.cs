using System.Runtime.Serialization;

namespace XAPI.Models
{
    /// <summary>
    /// Restrictions DTO
    /// </summary>
    [DataContract(Name = "Restrictions")]
    public class XRestrictions
    {
        /// <summary>
        /// Maximum number of voice prompts allowed
        /// </summary>
        [DataMember]
        public int? MaxPrompts { get; set; }

        /// <summary>
        /// SBC restrictions
        /// </summary>
        [DataMember]
        public XEntityRestrictions? Sbcs { get; set; }

        /// <summary>
        /// Live chat restrictions
        /// </summary>
        [DataMember]
        public XEntityRestrictions? LiveChats { get; set; }

        /// <summary>
        /// User restrictions
        /// </summary>
        [DataMember]
        public XEntityRestrictions? Users { get; set; }

        /// <summary>
        /// System restrictions
        /// </summary>
        [DataMember]
        public XEntityRestrictions? System { get; set; }

        /// <summary>
        /// Trunk restrictions
        /// </summary>
        [DataMember]
        public XEntityRestrictions? Trunks { get; set; }

        /// <summary>
        /// DECT restrictions
        /// </summary>
        [DataMember]
        public XEntityRestrictions? Dects { get; set; }
    }
}
