/*
 * Holds failover settings and converts them to and from one XML string kept by the phone system.
 * Load fetches that string and parses it into the properties; Save builds the XML from them and
 * hands it back. Script names are kept bare in memory but written as full paths under the phone
 * system's failover script folder, and reading strips them back to file names.
 */
using System;
using GenericUtilsNet;
using LoggerNet;
using SOLLAVEX.Configuration;

namespace ConfigurationManagementModel
{
    public sealed class FailoverOptions
    {
        public bool Enabled { get; set; }
        public FailoverMode Mode { get; set; }
        /// <summary>
        /// The default applies only when no stored XML overrides it; Load leaves it at 30 when the
        /// stored string is blank.
        /// </summary>
        public int Interval { get; set; } = 30;
        public string RemoteServer { get; set; }
        public bool TestSIPServer { get; set; }
        public bool TestWebServer { get; set; }
        public bool TestTunnel { get; set; }
        public FailoverCondition Condition { get; set; }
        public string PreStartScript { get; set; }
        public string PostStartScript { get; set; }

        public FailoverOptions()
        {
            RemoteServer = "";
            PreStartScript = "";
            PostStartScript = "";
        }

        public void Load(IPhoneSystem ps)
        {
            LoadXML(ps.GetFailoverOptionsXML());
        }

        internal void Save(IPhoneSystem ps)
        {
            ps.SetFailoverOptionsXML(SaveXml(ps));
        }

        /// <summary>
        /// Any text other than "active" maps to Passive, and on the next line any text other than
        /// "all" maps to Any, so unknown values load without error.
        /// </summary>
        private string ModeAsString { get => Mode == FailoverMode.Active ? "active" : "passive"; set => Mode = value == "active" ? FailoverMode.Active : FailoverMode.Passive; }
        private string ConditionAsString { get => Condition == FailoverCondition.AllService ? "all" : "any"; set => Condition = value == "all" ? FailoverCondition.AllService : FailoverCondition.AnyService; }

        private string SaveXml(IPhoneSystem ps)
        {
            // Booleans interpolate as "True" or "False", which bool.Parse accepts when loading. An
            // empty script name is written as an empty element; otherwise a name such as "pre.sh"
            // becomes the script folder joined with "pre.sh".
            return $"<failover_options enabled=\"{Enabled}\" state=\"{ModeAsString}\" interval=\"{Interval}\" triggered_by=\"{ConditionAsString}\">" +
                $"<remote_fqdn>{System.Security.SecurityElement.Escape(RemoteServer)}</remote_fqdn>" +
                $"<pre_start_script>{(string.IsNullOrEmpty(PreStartScript) ? "" : System.Security.SecurityElement.Escape(System.IO.Path.Combine(ps.GetFailoverScriptPath(), PreStartScript)))}</pre_start_script>" +
                $"<post_start_script>{(string.IsNullOrEmpty(PostStartScript) ? "" : System.Security.SecurityElement.Escape(System.IO.Path.Combine(ps.GetFailoverScriptPath(), PostStartScript)))}</post_start_script>" +
                $"<check_sip_server enabled=\"{TestSIPServer}\"/>" +
                $"<check_http enabled=\"{TestWebServer}\"/>" +
                $"<check_tunnel enabled=\"{TestTunnel}\" />" +
                $"</failover_options>";
        }

        private void LoadXML(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return;

            try
            {
                // Fields are assigned in order, so if a later attribute or element is missing and
                // the read throws, properties set before it keep their new values and the rest
                // keep their old ones; the exception is logged, not rethrown.
                var el = SafeXDocument.Parse(xml).Root;
                this.Enabled = bool.Parse(el.Attribute("enabled").Value);
                this.ModeAsString = el.Attribute("state").Value;
                this.Interval = int.Parse(el.Attribute("interval").Value);
                this.ConditionAsString = el.Attribute("triggered_by").Value;
                this.RemoteServer = el.Element("remote_fqdn").Value;
                this.TestSIPServer = bool.Parse(el.Element("check_sip_server").Attribute("enabled").Value);
                this.TestWebServer = bool.Parse(el.Element("check_http").Attribute("enabled").Value);
                this.TestTunnel = bool.Parse(el.Element("check_tunnel").Attribute("enabled").Value);
                this.PreStartScript = System.IO.Path.GetFileName(el.Element("pre_start_script").Value);
                this.PostStartScript = System.IO.Path.GetFileName(el.Element("post_start_script").Value);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

    }
}
