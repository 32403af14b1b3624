/*
 * Holds a softphone template's local interface and codecs, and builds the default template as XML.
 */
using System;
using System.Linq;
using SOLLAVEX.Configuration;

namespace ExtensionUtils
{
    public class MyPhoneTemplateInfo
    {
        public MyPhoneTemplateInfo()
        {
            this.LocalInterface = "";
            this.Codecs = new Codec[0] { };
        }

        public String LocalInterface { get; set; }
        public Codec[] Codecs { get; set; }

        public static String GetDefaultTemplateInfo()
        {
            string[] codecs = new string[] { "G729", "PCMU", "PCMA", "G722" };
            // Yields <Codec>G729</Codec><Codec>PCMU</Codec> and so on in list order, placed after
            // an empty LocalInterface element.
            string codecsSection = codecs.Aggregate("", (s, x) => s + "<Codec>" + x + "</Codec>");
            return "<MyPhoneTemplateInfo>" +
                     "<LocalInterface></LocalInterface>" +
                     codecsSection +
                     "</MyPhoneTemplateInfo>";
        }
    }
}
