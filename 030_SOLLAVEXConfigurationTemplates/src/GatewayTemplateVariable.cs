/*
 * Reads the choices of a gateway template variable from XML. GatewayTemplateVariable binds the
 * generic device variable base to GatewayTemplateVariableChoice. That class's LoadFromXml keeps
 * the text of every matching "result" element in a string array, placed by the element's 1-based
 * index attribute. A first pass over the results sizes the array and a second pass fills it.
 * MyGatewayParameter wraps a gateway parameter with name-keyed lookups of its possible values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SOLLAVEX.Configuration.Exceptions;

namespace SOLLAVEX.Configuration.Templates
{
    public class GatewayTemplateVariable : DeviceVariable<GatewayTemplateVariableChoice>
    {
        internal GatewayTemplateVariable(string name, XElement xmlVar) : base(name, xmlVar)
        {
        }
    }

    public class GatewayTemplateVariableChoice : DeviceVariableChoice
    {
        public string[] Values { get; private set; } = Array.Empty<string>();

        public GatewayTemplateVariableChoice() { }

        /// <summary>
        /// Count is the array length, which includes empty slots for indexes that no result filled.
        /// </summary>
        public override int Count => Values.Length;

        internal override void LoadFromXml(string name, string displayName, XElement xmlVar)
        {
            Name = name;
            DisplayName = displayName;
            // Only result elements whose name attribute equals this choice's Name, compared
            // exactly, are read.
            var xmlNodesResult = xmlVar.Elements("result").Where(x => x.Attribute("name") != null && x.Attribute("name").Value == Name);
            if (xmlNodesResult != null)
            {
                // Slots start as empty strings so that unfilled indexes read as empty, not null.
                // With no matching results the size is 0 and Values stays empty.
                int size = GetMaxVariableSize(xmlNodesResult);
                Values = new string[size];
                for (int i = 0; i < size; i++)
                    Values[i] = string.Empty;
                ReadChoiceValues(xmlNodesResult);
            }
            else
                Values = Array.Empty<string>();
        }

        /// <summary>
        /// Returns the highest index attribute, or at least 1 if any result has no index. Results
        /// with index 2 and 5 give 5; one unindexed result plus index 3 gives 3.
        /// </summary>
        private static int GetMaxVariableSize(IEnumerable<XElement> xmlResult)
        {
            int maxSize = 0;
            foreach (XElement elmResult in xmlResult)
            {
                if (elmResult.Attribute("index") != null)
                {
                    try
                    {
                        int index = Convert.ToInt32(elmResult.Attribute("index").Value);
                        // Indexes outside 1 to 256 raise PhoneSystemException, which the filter
                        // below lets through unchanged. Any other failure, such as a non-numeric
                        // or overflowing value in Convert.ToInt32, becomes the "not an integer"
                        // PhoneSystemException.
                        if ((index < 1) || (index > 256))
                            throw new PhoneSystemException("Variable result index is out of range (1-256) while reading template file.");
                        if (index > maxSize)
                            maxSize = index;
                    }
                    catch (Exception ex) when (ex is not PhoneSystemException)
                    {
                        throw new PhoneSystemException("Variable result index is not an integer while reading template file.");
                    }
                }
                else if (maxSize < 1)
                    maxSize = 1;
            }
            return maxSize;
        }

        private void ReadChoiceValues(IEnumerable<XElement> xmlResult)
        {
            foreach (XElement elmResult in xmlResult)
            {
                // Choice Value Index
                if (elmResult.Attribute("index") != null)
                {
                    try
                    {
                        int index = Convert.ToInt32(elmResult.Attribute("index").Value);
                        if ((index < 1) || (index > 256))
                            throw new PhoneSystemException("Variable result index is out of range (1-256) while reading template file.");
                        // The index is 1-based, so index 5 fills Values[4]; a later result with
                        // the same index overwrites the earlier one.
                        Values[index - 1] = elmResult.Value;
                    }
                    catch (Exception ex) when (ex is not PhoneSystemException)
                    {
                        throw new PhoneSystemException("Variable result index is not an integer while reading template file.");
                    }
                }
                else
                    Values[0] = elmResult.Value;
            }
        }
    }

    public record struct MyGatewayParameter(GatewayParameter Param)
    {
        /// <summary>
        /// Each dictionary is keyed by value name ignoring case, so two values whose names differ
        /// only in case make ToDictionary throw when the record is created.
        /// </summary>
        public Dictionary<string, GatewayParameterValue> PossibleValuesAsSourceID { get; } = Param.PossibleValuesAsSourceID.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, GatewayParameterValue> PossibleValuesAsInbound { get; } = Param.PossibleValuesAsInbound.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, GatewayParameterValue> PossibleValuesAsOutbound { get; } = Param.PossibleValuesAsOutbound.ToDictionary((x) => x.Name, StringComparer.OrdinalIgnoreCase);
    }
}
