/*
 * Gathers reference lists, namely codecs, gateway parameters, their values and time zones, into
 * one serialized object that is built entirely in its constructor.
 */
using System.Linq;
using System.Runtime.Serialization;

using SOLLAVEX.Configuration;

using XAPI.Serialization;
using XAPI.Wizards;

namespace XAPI.Models
{
    [DataContract(Name = "Defs")]
    public class XDefs
    {

        /// <summary>
        /// Id is the only settable member, and the constructor leaves it at zero.
        /// </summary>
        [DataMember]
        public int Id { get; set; }

        /// <summary>
        /// The four arrays are get-only, so their contents are fixed when the object is built.
        /// </summary>
        [DataMember]
        public XCodec[] Codecs { get; }

        [DataMember]
        public XGatewayParameter[] GatewayParameters { get; }

        [DataMember]
        public XTimeZone[] TimeZones { get; }

        [DataMember]
        public XGatewayParameterValue[] GatewayParameterValues { get; }

        public XDefs(IPhoneSystem phoneSystem, TrunkConverters conv, GatewayParameterReaderService paramReaderService)
        {
            // The null-forgiving operators assume every time zone entry has Linux, Windows and
            // display names.
            TimeZones = GenericUtilsNet.Directories.Timezones.AllTimezones.Values.Select(tz => new XTimeZone
            {
                Id = tz.Id,
                IanaName = tz.LinuxTimezone!,
                WindowsName = tz.WindowsTimezone!,
                Name = tz.Name!
            }).ToArray();

            // Passes null as the second argument, so each parameter is converted without that
            // extra input.
            GatewayParameters = phoneSystem.GetGatewayParameters().Select(param => paramReaderService.ToXAPI(param, null)).ToArray();
            GatewayParameterValues = phoneSystem.GetGatewayParameterValues().Select(param => conv.GatewayParameterValue.ToXAPI(param)).ToArray();
            Codecs = phoneSystem.GetCodecs().Select(codec => new XCodec { Id = codec.ID, Name = codec.Name, RfcName = codec.RFCName }).ToArray();
        }
    }
}
