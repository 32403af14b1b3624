/*
 * Builds an XML export of a trunk. A header holds the gateway name, the UTC time, the template
 * file and the template kind. A data element then holds a device section with provider,
 * registration, codec and parameter fields, an sms section with the messaging template's variables
 * and flags, or both. Which sections appear depends on whether a template is given and whether it
 * has a device part and a messaging part.
 */
using ConfigurationManagementModel;
using System;
using System.Linq;
using System.Xml.Linq;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;

namespace XAPI.Helpers
{
    public static class TrunkImportExport
    {
        /// <summary>
        /// Only inbound parameter bindings whose value has one of these names are exported;
        /// outbound bindings are all exported.
        /// </summary>
        private static readonly string[] _allowedInboundParameters = {"$CallerNum", "$CalledNum", "$CallerName"};

        private static XElement Field(string fieldName, string value) => new XElement("field", new XAttribute("name", fieldName), value);
        /// <summary>
        /// Writes the binding as a field with name, custom and parameter attributes and the value's
        /// name as text; a null Custom becomes an empty attribute.
        /// </summary>
        private static XElement GatewayParameterField(string fieldName, GatewayParameterBinding parameter) => new XElement("field", 
            new XAttribute("name", fieldName), new XAttribute("custom", parameter.CustomValue ?? string.Empty), new XAttribute("parameter", parameter.Param.Name), parameter.Value.Name);

        private static string TemplateTypeSubType(MessagingTemplate? template)
        {
            string TemplateTypeSIP = "gateway-template";
            string TemplateTypeMessaging = "messaging-template";

            // Only a template with messaging and no device counts as messaging; a null template,
            // or any template with a device part, gives gateway-template.
            if (template != null && template.HasMessaging && !template.HasDevice)
            {
                return TemplateTypeMessaging;
            }
            
            return TemplateTypeSIP;
        }
        
        public static XDocument ToExportXml(this ExternalLine trunk, MessagingTemplate? template)
        {
            var doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));

            var docRoot = new XElement("doc");

            var docHeader = new XElement("header");
            docHeader.Add(new XElement("name", trunk.Gateway.Name));
            // The current UTC time makes two exports of the same trunk differ.
            docHeader.Add(new XElement("time", DateTime.UtcNow));
            docHeader.Add(new XElement("template", new XComment("Do not change this field"), trunk.Gateway.TemplateFilename));
            docHeader.Add(new XElement("type", new XComment("Do not change this field"), TemplateTypeSubType(template)));
            docRoot.Add(docHeader);

            var data = new XElement("data");
            docRoot.Add(data);            
            var gateway = trunk.Gateway;
            // A null template is treated as a plain device trunk, so the device section is written
            // and the sms section is not.
            if (template == null || template.HasDevice)
            {
                var device = new XElement("device");
                data.Add(device);

                device.Add(Field("Name", gateway.Name));
                device.Add(new XElement("type", "provider"));
                device.Add(new XElement("manufacturer", ""));
                device.Add(new XElement("model", "provider"));
                device.Add(Field("RegistrarHost", gateway.Host));
                device.Add(Field("RegistrarPort", gateway.Port.ToString()));

                // Proxy and registration-timing fields exist only on VoipProvider gateways, so
                // other gateway kinds are exported without them.
                var voipProvider = trunk.Gateway as VoipProvider;
                if (voipProvider != null)
                {
                    device.Add(Field("ProxyHost", voipProvider.ProxyHost));
                    device.Add(Field("ProxyPort", voipProvider.ProxyPort.ToString()));
                    device.Add(Field("IpInContactReg", ToString(voipProvider.IPInRegistrationContact)));
                    device.Add(Field("TimeBetweenRegistration", voipProvider.TimeBetweenReg.ToString()));
                }

                device.Add(Field("SecondaryRegistrar", trunk.GetSecondaryRegistrar()));
                device.Add(Field("IPRestriction", ExternalLineExtension.ToString(trunk.GetIPRestriction())));
                device.Add(Field("TransportRestriction", ExternalLineExtension.ToString(trunk.GetTransportRestriction())));
                device.Add(Field("RequireAuthFor", ToString(gateway.RequireRegistrationFor)));

                // These three fields are written with empty values. For the last two, their
                // presence only records that GetSeparateAuthIDEnabled or PublicIPinSIPEnabled
                // returned true.
                device.Add(Field("IpInContactRegValue", string.Empty));
                if (trunk.GetSeparateAuthIDEnabled())
                {
                    device.Add(Field("3wayauthenticationid", string.Empty));
                }

                if (trunk.PublicIPinSIPEnabled())
                {
                    device.Add(Field("PublicIPVia", string.Empty));
                }
            
                // Only a STICKY_REGISTER value of exactly "1" exports as "1"; any other value,
                // including a missing one, gives "0".
                device.Add(Field("RegistrarInvite", trunk.GetPropertyValue("STICKY_REGISTER") == "1" ? "1" : "0"));
                device.Add(Field("IsSupportReinvite", gateway.SupportReinvite ? "1" : "0"));
                device.Add(Field("IsSupportReplaces", gateway.SupportReplaces ? "1" : "0"));
                device.Add(Field("DisableVideo", trunk.GetDisableVideo() ? "1" : "0"));
                // SRTPMode is written as its enum's numeric value, not its name.
                device.Add(Field("SRTPMode", ((int)gateway.SRTPMode).ToString()));
                device.Add(Field("IsBindToMS", gateway.DeliverAudio ? "1" : "0"));

                // One codec element per gateway codec, in the gateway's order, carrying only the
                // RFC name.
                device.Add(new XElement("codecs", gateway.Codecs.Select(x => new XElement("codec", 
                    new XAttribute("rfcname", x.RFCName)))));

                // Only the first source identification binding is exported. MatchStrategy appears
                // only when such a binding exists and the strategy is TrunkNumber.
                var source = gateway.SourceIdentification.FirstOrDefault();
                if (source != null)
                {                
                    device.Add(GatewayParameterField("Source", source));
                    if (gateway.MatchingStrategy == MatchingStrategyType.TrunkNumber)
                    {
                        device.Add(Field("MatchStrategy", "1"));
                    }
                }

                foreach (var param in gateway.InboundParams.Where(p => _allowedInboundParameters.Contains(p.Value.Name)))
                {                
                    device.Add(GatewayParameterField("ParameterIn", param));
                }

                foreach (var param in gateway.OutboundParams)
                {
                    device.Add(GatewayParameterField("ParameterOut", param));
                }
            }
        
            // This check is independent of the device check, so a template with both parts yields
            // both sections.
            if(template != null && template.HasMessaging)
            {
                var sms = new XElement("sms");
                data.Add(sms);
            
                // Secure variables are left out. Each other variable takes the trunk's property,
                // else the template default, else an empty string.
                foreach (var smsVar in template.SmsVariables.Where(smsVar => !smsVar.Secure))
                {
                    var variable = new XElement("variable", new XAttribute("name", smsVar.Name));
                    variable.Add(new XElement("option", trunk.GetPropertyValue(smsVar.Name) ?? smsVar.DefaultValue ?? string.Empty));
                    sms.Add(variable);
                }
            
                // When messaging is not optional, Enabled is always 1; otherwise it follows the
                // trunk's GetMessagingEnabled.
                sms.Add(new XElement("field", new XAttribute("name", "Enabled"), (template.MessagingIsOptional ? trunk.GetMessagingEnabled() : true) ? 1 : 0));
                // Each of the following fields is written only when Template.IsSpecified accepts
                // its field status.
                if (Template.IsSpecified(template.MessagingIsOptionalFieldStatus))
                {
                    sms.Add(new XElement("field", new XAttribute("name", "OptionalProvider"), template.MessagingIsOptional == true ? 1 : 0));
                }            
                if (Template.IsSpecified(template.MessagingProviderTypeFieldStatus))
                {
                    sms.Add(new XElement("field", new XAttribute("name", "ProviderType"), template.MessagingProviderType));
                }
                if (Template.IsSpecified(template.OutboundRoutingFieldStatus))
                {
                    sms.Add(new XElement("field", new XAttribute("name", "OutboundRouting"), template.OutboundRouting == true ? 1 : 0));
                }
                if (Template.IsSpecified(template.ProviderNameFieldStatus))
                {
                    sms.Add(new XElement("field", new XAttribute("name", "ProviderName"), template.ProviderName));
                }
                if (Template.IsSpecified(template.ProviderUrlFieldStatus))
                {
                    sms.Add(new XElement("field", new XAttribute("name", "MessagingUrl"), template.ProviderUrl));
                }
            }

            doc.Add(docRoot);
            return doc;
        }

        /// <summary>
        /// Maps each registration requirement to a numeric code from 1 to 4. An unlisted value
        /// throws NotSupportedException, which aborts ToExportXml.
        /// </summary>
        private static string ToString(RequireRegistrationForType type) => type switch 
        {
            RequireRegistrationForType.InboundCalls => "1",
            RequireRegistrationForType.OutboundCalls => "2",
            RequireRegistrationForType.Both => "3",
            RequireRegistrationForType.Neither => "4",
            _ => throw new NotSupportedException(type.ToString()),
        };

        /// <summary>
        /// None and Force both give "1", so the export does not distinguish them, and no value
        /// yields "3". An unlisted value throws NotSupportedException.
        /// </summary>
        private static string ToString(IPInRegistrationContactType type) => type switch
        {
            IPInRegistrationContactType.None or IPInRegistrationContactType.Force => "1",
            IPInRegistrationContactType.Use => "2",
            IPInRegistrationContactType.UseOnlyLocalIPAddress => "4",
            _ => throw new NotSupportedException(type.ToString()),
        };
    }
}
