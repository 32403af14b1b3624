/*
 * Describes the media servers and web meeting servers as DataContract types. Their JSON keys are
 * the lowercase DataMember names, and McusData and WebMeetingServer arrays sit inside one
 * WebMeetingGlobalParams object.
 */
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;

#nullable disable
#pragma warning disable 649

namespace Wm.PortalServer
{
    // This class is used both Front and Back-End
    [DataContract] // Used in Admin/wmmanageservers.js and manageserver2.js
    public class WebMeetingGlobalParams
    {
        [DataMember( Name = "mcus", IsRequired = true )]
        public McusData[] Mcus { get; set; }

        /// <summary>
        /// Kept as a separate plain string array, with nothing in these types tying its entries to
        /// those in Mcus.
        /// </summary>
        [DataMember( Name = "mcuips", IsRequired = true )]
        public string[] McuIPs { get; set; }

        [DataMember( Name = "webmeetingservers", IsRequired = true )]
        public WebMeetingServer[] WMServers { get; set; }
    }

    [DataContract] // Used in Admin/wmmanageservers.js and manageserver2.js
    public class WebMeetingServer
    {
        /// <summary>
        /// The key is "ip" here, while McusData uses "ipaddress" for its property of the same name.
        /// </summary>
        [DataMember( Name = "ip", IsRequired = true )]
        public string IpAddress { get; set; }
    }

    [DataContract] // Used in Admin/wmmanageservers.js and manageserver2.js
    public class McusData
    {
        [DataMember( Name = "ipaddress", IsRequired = true )]
        public string IpAddress { get; set; }

        [DataMember( Name = "friendlyname", IsRequired = true )]
        public string FriendlyName { get; set; }
    }
}
