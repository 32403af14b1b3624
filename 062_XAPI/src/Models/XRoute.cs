using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    /// <summary>
    /// Represents outbound routes.
    /// </summary>
    [DataContract(Name = "Route")]
    public class XRoute
    {
        /// <summary>
        /// The route type.
        /// </summary>
        [DataMember]
        public XDestination? Route { get; set; }

        /// <summary>
        /// The route prompt.
        /// </summary>
        [DataMember, LongString, ValidPath]
        public string? Prompt { get; set; }

        /// <summary>
        /// Whether or not prompt is enabled for this route.
        /// </summary>
        [DataMember]
        public bool? IsPromptEnabled { get; set; }
    }
}
