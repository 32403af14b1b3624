/*
 * Stores call-cost rates as tenant properties named BILL_ followed by a numeric id. Each property
 * holds one XML element whose n, p and r attributes give CountryName, Prefix and Rate.
 * TryParseCallCost turns a property into a CallCost for listing and export, and GetCallCostXml
 * builds the element for saving, export and import. SaveCallCosts reconciles the given array with
 * the stored properties: matched ids are updated, unmatched ids other than 0 are deleted, and
 * entries without an id get the lowest free ids. Every write path collects the changed properties
 * and commits them with a single tenant Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace ExtensionUtils.CallCosts
{
    public class CallCostService : ICallCostService
    {
	    private readonly IPhoneSystem phoneSystem;

	    /// <summary>
	    /// A single shared empty instance is handed out through the out parameter on every failed
	    /// parse; callers only keep the result when the parse returns true.
	    /// </summary>
	    private static readonly CallCost defaultCallCost = new CallCost();

	    public CallCostService(IPhoneSystem phoneSystem)
	    {
		    this.phoneSystem = phoneSystem;
	    }

		/// <summary>
		/// The text after the five-character BILL_ must parse as an int, so "BILL_0007" gives id 7
		/// and a bare "BILL_" fails. Any exception, such as from malformed XML, is caught and
		/// yields false.
		/// </summary>
		private static bool TryParseCallCost(TenantProperty tenantProperty, out CallCost callCost)
        {
            callCost = defaultCallCost;
            try
            {
                string nameId = tenantProperty.Name;
                if (!Int32.TryParse(nameId.Substring(5, nameId.Length - 5), out int id))
                    return false;

                var xelement = XElement.Parse(tenantProperty.Value);
                string country = xelement.Attribute("n")?.Value;
                string prefix = xelement.Attribute("p")?.Value;
                string rate = xelement.Attribute("r")?.Value;

                if (country == null || prefix == null || rate == null)
                    return false;

                // Id 0 is flagged ReadOnly, and SaveCallCosts never deletes a property with id 0.
                callCost = new CallCost
                {
                    CountryName = country, 
                    Prefix = prefix, 
                    Rate = GenericUtilsNet.Utilities.ConvertToDecimal(rate), 
                    Id = id, 
                    ReadOnly = id == 0
                };

                return true;
            }
            catch
            {
                return false;
            }
        }

	    /// <summary>
	    /// Matches names starting with BILL_ case-insensitively and silently skips properties that
	    /// fail to parse, so an empty array can mean nothing parsed.
	    /// </summary>
	    public CallCost[] GetCallCosts()
	    {
		    using var tenant = phoneSystem.GetTenant();
		    using var tenantProps = tenant.GetProperties().GetDisposer();

		    var res = new List<CallCost>();
		    foreach (var prop in tenantProps.Where(prop => prop.Name.StartsWith("BILL_", StringComparison.OrdinalIgnoreCase)))
		    {
			    if (TryParseCallCost(prop, out var callCost))
				    res.Add(callCost);
		    }
		    return res.ToArray();
	    }

        /// <summary>
        /// The country name is cut to 150 characters and the rate is rounded to two decimals with
        /// invariant culture. Math.Round rounds to even by default, so 0.125m becomes "0.12".
        /// Prefix is written as given.
        /// </summary>
        private static XElement GetCallCostXml(string name, CallCost callCost)
        {
            return new XElement(name, 
                new XAttribute("n",  Trim(callCost.CountryName, 150)), 
                new XAttribute("p",  callCost.Prefix), 
                new XAttribute("r",  Math.Round(callCost.Rate, 2).ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Compares the rebuilt XML text with the stored value and queues the property only when
        /// they differ, so an unchanged rate causes no write.
        /// </summary>
        private static void UpdateCallCostProperty(CallCost callCost, TenantProperty tenantProperty, List<TenantProperty> updateOnSave)
        {
            var newValue = GetCallCostXml("b", callCost).ToString();
            if (tenantProperty.Value != newValue)
            {
                tenantProperty.Value = newValue;
                updateOnSave.Add(tenantProperty);
            }
        }

        /// <summary>
        /// The id is padded to four digits, so 7 gives "BILL_0007"; ids above 9999 simply produce
        /// longer names.
        /// </summary>
        private static void CreateCallCostProperty(int id, Tenant tenant, List<TenantProperty> updateOnSafe, CallCost callCost)
        {
            var prop = tenant.CreateOrGetProperty($"BILL_{id:D4}");
            prop.Value = GetCallCostXml("b", callCost).ToString();
            updateOnSafe.Add(prop);
        }

        /// <summary>
        /// Walks up from lastUsedId to the first id not in usedIds and reserves it. With {1,2,4}
        /// used and a start of 1, it returns 3. The next call starts at 3 and returns 5.
        /// </summary>
        private static int GetNextFreeId(int lastUsedId, HashSet<int> usedIds)
        {
            while (usedIds.Contains(lastUsedId))
                lastUsedId++;
            usedIds.Add(lastUsedId);
            return lastUsedId;
        }

        /// <summary>
        /// Called only after tenant.Save has returned, so a failed notify never undoes saved rates.
        /// </summary>
        private void NotifyOtherPatriesWhenBillingChanges()
        {
            try
            {
                // Notify others about changed 'bills'
                phoneSystem.NotifyParameterUpdate("BILLINGNOTIFIER", null);
            }
            catch
            {
                // If notify not succeds - no problem. Notification exists to make managers
                // be in sync - how much resourses it will take is not so big factor for us, 
                // so it's ok to just ignore failed notify.
            }
        }

        /// <summary>
        /// A null array is a no-op. Two costs with the same prefix (exact, case-sensitive match)
        /// throw before Save, so nothing is written. A cost whose Id matches no stored property is
        /// not written.
        /// </summary>
        public void SaveCallCosts(CallCost[] callCosts)
        {
            if (callCosts == null)
                return;

            using var tenant = phoneSystem.GetTenant();
            using var tenantProps = tenant.GetProperties().GetDisposer();
            var usedIds = new HashSet<int>();
            var deleteProps = new List<TenantProperty>();
            var updateOnSave = new List<TenantProperty>();
            var existingPrefixes = new HashSet<string>();
            // ToDictionary throws ArgumentException if two costs carry the same Id.
            var costDictionary = callCosts.Where(cost => cost.Id.HasValue).ToDictionary(cost => cost.Id.Value);

            foreach (var prop in tenantProps.Where(prop => prop.Name.StartsWith("BILL_", StringComparison.OrdinalIgnoreCase)))
            {
                string nameId = prop.Name;
                // A name whose suffix is not an integer is left alone: it is neither updated nor
                // deleted.
                if (!Int32.TryParse(nameId.Substring(5, nameId.Length - 5), out int id))
                    continue;

                if (costDictionary.TryGetValue(id, out CallCost callCost))
                {
                    UpdateCallCostProperty(callCost, prop, updateOnSave);
                    usedIds.Add(id);
                    if (!existingPrefixes.Contains(callCost.Prefix))
                    {
                        existingPrefixes.Add(callCost.Prefix);
                    }
                    else
                    {
                        throw new Exception($"Duplicate prefix '{callCost.Prefix}'");
                    }
                }
                else
                {
                    // The id 0 property stays when it is absent from the input, consistent with
                    // its ReadOnly flag.
                    if (id != 0)
                    {
                        deleteProps.Add(prop);
                    }
                }
            }

            // New ids start at 1, so id 0 is never assigned. Each search resumes from the last id
            // handed out.
            var newId = 1;
            foreach (var callCost in callCosts.Where(cost => !cost.Id.HasValue))
            {
                newId = GetNextFreeId(newId, usedIds);
                CreateCallCostProperty(newId, tenant, updateOnSave, callCost);
                if (!existingPrefixes.Contains(callCost.Prefix))
                {
                    existingPrefixes.Add(callCost.Prefix);
                }
                else
                {
                    throw new Exception($"Duplicate prefix '{callCost.Prefix}'");
                }
            }
            
            // small optimization if same property exists in both arrays
            var updateKeys = updateOnSave.ToIgnoreNonUniqueDictionary(item => item.Name);
            // A name can end up in both lists. For example, stored BILL_0003 is absent from the
            // input and queued for deletion, then a new entry gets id 3 and CreateOrGetProperty
            // returns that same property. This filter keeps it from being deleted.
            tenant.DeleteOnSave(deleteProps.Where(item => !updateKeys.ContainsKey(item.Name)));
            tenant.AttachOnSave(updateOnSave);
            // Deletions and updates are committed together by this one Save.
            tenant.Save();

            NotifyOtherPatriesWhenBillingChanges();
        }

        /// <summary>
        /// Only properties that parse are exported. Their value element is rebuilt through
        /// GetCallCostXml, so exported rates are already rounded and names already trimmed.
        /// </summary>
        public byte[] ExportCallCostsToXml()
        {
            using var tenant = phoneSystem.GetTenant();
            using var tenantProps = tenant.GetProperties().GetDisposer();

            var rootElem = new XElement("TenantProperties");
            foreach (var prop in tenantProps.Where(prop => prop.Name.StartsWith("BILL_", StringComparison.OrdinalIgnoreCase)))
            {
                if (TryParseCallCost(prop, out var callCost))
                {
                    rootElem.Add(new XElement("TenantProperty",
                        new XElement("name", prop.Name),
                        new XElement("description", prop.Description),
                        new XElement("type", prop.Type.ToString()),
                        GetCallCostXml("value", callCost)));
                }
            }

            using var xmlFile = new MemoryStream();
            // The inner using disposes the XmlWriter, which flushes it, before ToArray reads the
            // stream; otherwise buffered output would be missing.
            using (var xml = XmlWriter.Create(xmlFile, new XmlWriterSettings { Indent = true }))
            {
                rootElem.WriteTo(xml);
            }

            return xmlFile.ToArray();
        }

        /// <summary>
        /// Returns false only for malformed XML or an unconvertible rate. The rate case returns
        /// before Save, so nothing from the file is written. Import adds or overwrites by name and
        /// never deletes. Unlike SaveCallCosts, it does no duplicate-prefix check and sends no
        /// billing notification.
        /// </summary>
        public bool ImportCallCostsFromXml(Stream stream)
        {
            XDocument xml;
            try
            {
                xml = XDocument.Load(stream);
            }
            catch (XmlException)
            {
                return false;
            }

            using var tenant = phoneSystem.GetTenant();
            var updatedTenantProperties = new List<TenantProperty>();
            foreach (var tenantPropertyXml in xml.Root.Elements("TenantProperty"))
            {
                var key = tenantPropertyXml.Element("name")?.Value;
                if (key is null || !key.StartsWith("BILL_", StringComparison.OrdinalIgnoreCase))
                    continue;

                // The type element must be present, but its value is not used.
                if (tenantPropertyXml.Element("type")?.Value == null)
                    continue;

                var valueXml = tenantPropertyXml.Element("value");
                if (valueXml == null)
                    continue;

                string country = valueXml.Attribute("n")?.Value;
                string prefix = valueXml.Attribute("p")?.Value;
                string rateString = valueXml.Attribute("r")?.Value;

                if (country == null || prefix == null || rateString == null)
                    continue;

                decimal rate = default;
                if (!Utilities.TryConvertToDecimal(rateString, ref rate))
                    return false;

                var prop = tenant.CreateOrGetProperty(key);
                
                // Rebuilding the value stores imported rates in the same rounded, trimmed form
                // that SaveCallCosts writes.
                var newValue = GetCallCostXml("b", new CallCost {CountryName = country, Prefix = prefix, Rate = rate}).ToString();
                if (prop.Value != newValue)
                {
                    prop.Value = newValue;
                }
                
                var newDescription = tenantPropertyXml.Element("description")?.Value;
                // A missing description becomes an empty string; otherwise it is cut to 250
                // characters.
                var newDescriptionValue = newDescription != null ? Trim(newDescription, 250) : string.Empty;
                if (prop.Description != newDescriptionValue)
                {
                    prop.Description = newDescriptionValue;
                }

                // The property is attached even when neither its value nor its description
                // changed.
                updatedTenantProperties.Add(prop);
            }

            tenant.AttachOnSave(updatedTenantProperties);
            tenant.Save();

            return true;
        }

        private static string Trim(string str, int max)
        {
            // For example, a 200-character name with max 150 keeps its first 150 characters.
            return str.Length > max ? str.Substring(0, max) : str;
        }
    }
}
