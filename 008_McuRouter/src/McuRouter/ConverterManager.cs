/*
 * Chooses a conversion server for an MCU host. GetBestConverterAsync resolves the host to a
 * configured Mcu and asks FindClosestConverterAsync for an fqdn, first requiring an online server
 * and then, if the caller allows, accepting any enabled one. An unknown host goes straight to the
 * relaxed search. The fqdn is then looked up in the active dictionary kept by the base manager. An
 * empty string from the search means no candidate, and the method returns null.
 */
using MyPhoneServer;
using Newtonsoft.Json.Linq;

namespace McuRouter
{
    public class ConverterManager : RemoteServiceManager<Converter>
    {
        private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

        public ConverterManager(string querySelectAll, string url) : base(querySelectAll, url, null)
        {
        }

        public async Task<Converter?> GetBestConverterAsync(string mcuHost, bool mustBeOnline = true)
        {
            IRemoteService? converter = null;
            var itemDict = await base.GetActiveDictionary();
            // Where plus FirstOrDefault on a dictionary gives a default KeyValuePair when no key
            // matches, so Value is null, mcu stays null and control goes to the unknown-MCU
            // branch.
            Mcu? mcu = (Mcu?)((await SM.McuManager.GetConfiguredDictionary()).Where((m) => { return m.Key == mcuHost; })).FirstOrDefault().Value;
            if (mcu is not null)
            {
                MyLog.Info("Using converter Zone {0}", mcu.Zone);
                string fqdn = await FindClosestConverterAsync(mcu);
                if (fqdn != "")
                {
                    // A non-empty fqdn must be a key of the active dictionary, because the indexer
                    // throws KeyNotFoundException for a missing key.
                    converter = itemDict[fqdn];
                }
                // The second, relaxed search runs only if the online search found nothing and the
                // caller passed mustBeOnline false.
                if (converter == null && mustBeOnline == false)
                {
                    //zona non presente o converter non  online
                    MyLog.Info("Finding one enabled but not active converter");
                    fqdn = await FindClosestConverterAsync(mcu, false);
                    if (fqdn != "")
                    {
                        converter = itemDict[fqdn];
                    }
                }
            }
            else
            {
                MyLog.Warn("Unknown mcu, picking random converter");
                string fqdn = await FindClosestConverterAsync(null, false);
                if (fqdn != "")
                {
                    converter = itemDict[fqdn];
                }
            }
            if (converter != null)
            {
                MyLog.Info($"Assigned converter for {mcuHost} is {converter.Host}");
            }
            else
            {
                MyLog.Warn($"No converters available");
            }
            return (Converter?)converter;
        }

        public async Task<string> FindClosestConverterAsync(Mcu? mcu, bool mustBeOnline = true)
        {
            string ret = "";
            List<ConverterScore> converterScoreList = [];
            try
            {
                // Awaited inside the try, so a failure there is logged below and the method
                // returns an empty string.
                await SM.Converters.GetAll();

                string zone = "unknown";
                // Candidates are picked uniformly at random, e.g. with 3 entries
                // Random.Shared.Next(3) returns 0, 1 or 2, whatever their scores.
                if (converterScoreList.Count > 0)
                {
                    int idx = Random.Shared.Next(converterScoreList.Count);
                    ConverterScore ccs = converterScoreList[idx];
                    ret = ccs.Fqdn;
                    MyLog.Info("Selected converter: {0} mcu={1} score={2} (random pick between {3} converters", ret, zone, ccs.Score, converterScoreList.Count);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the empty result tells callers that no converter
                // was found.
                MyLog.Error(ex.Message);
            }
            return ret;
        }
    }
}
