/*
 * Loads and saves integration templates as XML through one static XmlSerializer, which is built
 * once for the template type and reused by both methods. Read throws when the stream holds
 * something that is not a template. Malformed XML already makes XmlSerializer throw.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Integration.Crm.Engine
{
    public static class CrmTemplateFuncs
    {
        static readonly XmlSerializer _serializer = new XmlSerializer(typeof(CrmIntegrationTemplate));

        public static CrmIntegrationTemplate Read(this Stream stream)
        {
            CrmIntegrationTemplate template = _serializer.Deserialize(stream) as CrmIntegrationTemplate;
            if (template == null)
                throw new Exception("Can't deserialize template");
            return template;
        }

        public static void Write(this Stream stream, CrmIntegrationTemplate template)
        {
            _serializer.Serialize(stream, template);
        }
    }
}
