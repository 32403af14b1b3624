/*
 * Keeps a phone's multicast paging setting as an on/off flag plus an ordered list of group
 * numbers, stored as an mcgroups element inside the settings XML. Load resets both before it
 * reads, so a missing element means disabled with no groups. FillContent turns each list position
 * into numbered template placeholders.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using GenericUtilsNet;

namespace SOLLAVEX.Configuration.Templates
{
    public class MulticastGroupsSettings
    {
        public List<string> GroupNumbers { get; } = new List<string>();

        public bool Enabled { get; set; } = false;

        internal void Save(XElement root)
        {
            // The flag is written as a bool, which gives "True" or "False"; bool.TryParse in Load
            // reads either case.
            var mcGroupsNode = new XElement("mcgroups", new XAttribute("enabled", Enabled));
            foreach (var groupNumber in this.GroupNumbers)
            {
                mcGroupsNode.Add(new XElement("groupNumber", groupNumber));
            }

            root.Add(mcGroupsNode);
        }

        internal void Load(XElement root)
        {
            Enabled = false;
            GroupNumbers.Clear();

            var node = root.Element("mcgroups");
            if (node != null)
            {
                // A missing or unparseable flag leaves Enabled false.
                if (bool.TryParse(node.Attribute("enabled")?.Value, out var enabled))
                {
                    Enabled = enabled;
                }

                foreach (var groupNumberNode in node.Elements("groupNumber"))
                {
                    GroupNumbers.Add(groupNumberNode.Value);
                }
            }
        }

        /// <summary>
        /// Returns the content unchanged when the template defines no multicast settings. Otherwise
        /// each slot from 1 to MaxGroupCount gets a name, an address, a port and an address:port
        /// value, or the template's blank value.
        /// </summary>
        internal StringBuilder FillContent(StringBuilder content, SOLLAVEX.Configuration.Templates.MulticastGroups templateSettings)
        {
            if (!templateSettings.Existed)
                return content;

            for (int i = 0; i < templateSettings.MaxGroupCount; i += 1)
            {
                string groupNumber = null;
                // Slots beyond the end of the list stay blank.
                if (GroupNumbers.Count > i)
                    groupNumber = GroupNumbers[i]; 

                string name = templateSettings.BlankValue;
                string ip = templateSettings.BlankValue;
                string port = templateSettings.BlankValue;
                string ipport = templateSettings.BlankValue;

                if (!string.IsNullOrEmpty(groupNumber))
                {
                    using var ringGroup = PhoneSystem.Root.GetDNByNumber(groupNumber);
                    if (ringGroup is RingGroup rg)
                    {
                        // Only a ring group with the SimRings strategy fills values; other number
                        // types or strategies keep the blanks.
                        if (rg.RingStrategy == StrategyType.SimRings)
                        {
                            name = rg.Name;
                            ip = rg.GetPropertyValue("MULTICASTADDR");
                            port = rg.GetPropertyValue("MULTICASTPORT");
                            // With only one of the two set, both values are kept; for example, an
                            // empty address with port 5000 gives the ipport ":5000".
                            bool bothParametersAreEmpty = string.IsNullOrEmpty(ip) && string.IsNullOrEmpty(port);
                            if (bothParametersAreEmpty)
                            {
                                ip = templateSettings.BlankValue;
                                port = templateSettings.BlankValue;
                            }
                            else
                            {
                                ipport = $"{ip}:{port}";
                            }
                        }
                    }
                }

                // Placeholders count from 1, so the first list entry fills the placeholders that
                // end in 1.
                content = content.Replace($"%%multicastrgname{i+1}%%", name);
                content = content.Replace($"%%multicastrgip{i+1}%%", ip);
                content = content.Replace($"%%multicastrgport{i+1}%%", port);
                content = content.Replace($"%%multicastrgipport{i+1}%%", ipport);
            }

            content = templateSettings.Enabled.FillValue(content, this.Enabled);
            return content;
        }
    }

    
}
