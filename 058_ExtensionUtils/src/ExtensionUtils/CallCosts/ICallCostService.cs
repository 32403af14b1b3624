/*
 * Contract to read and save the whole CallCost array and to move it to and from XML.
 */
using System.IO;

namespace ExtensionUtils.CallCosts
{
    public interface ICallCostService
    {
        public CallCost[] GetCallCosts();
        public void SaveCallCosts(CallCost[] callCosts);
        public byte[] ExportCallCostsToXml();
        public bool ImportCallCostsFromXml(Stream stream);
    }
}
