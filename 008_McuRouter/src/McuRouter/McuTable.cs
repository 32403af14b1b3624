/*
 * Maps each self-hosted media server record to and from a flat JSON object with lower-case keys,
 * and keeps those records in a locked, file-backed list keyed by host. Optional keys fall back to
 * defaults when read, while host, ip and port are read directly. The table adds removal of cloud
 * entries and lookup by guid, both done while holding the list's semaphore.
 */
using MyPhone.Notifications;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Wm.PortalServer;

namespace McuRouter
{
    /// <summary>
    /// Key names in FromJson and AsJson match, so Serialize followed by Deserialize gives back the
    /// same field values.
    /// </summary>
    public class McuRow : IJsonConvertible
    {
        static private readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        public string McuHost { get; set; }
        public string McuIp { get; set; }
        public int McuPort { get; set; }
        public string Country { get; set; }
        public string CountryName { get; set; }
        public string CityName { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public bool Enabled { get; set; }
        public bool Active { get; set; }
        public int BandCap { get; set; }
        public int PartsCap { get; set; }
        public bool ManualGeo { get; set; }
        public string Zone { get; set; }
        public string Secret { get; set; }
        public bool Cloud { get; set; }
        public string Version { get; set; }
        public System.DateTime? TsCreated { get; set; }
        public System.DateTime? TsActivated { get; set; }
        public int ServerStatus { get; set; }
        public string Guid { get; set; }
        public OnBoardMcuServerOS ServerOS { get; set; }
        public string InstallScript { get; set; }
        public McuRow() { }

        public McuRow(JObject jo)
        {
            FromJson(jo);
        }

        void FromJson(JObject jo)
        {
            // A missing or non-numeric port throws; the error is logged and the row keeps the
            // fields already read, with the rest left at their defaults.
            try
            {
                McuHost = (string)jo["host"];
                McuIp = (string)jo["ip"];
                McuPort = (int)jo["port"];
                // Enabled and Active default to true when the key is absent, every other flag to
                // false.
                Enabled = jo.JsonBool("enabled", true);
                Country = jo.JsonString("country", null);
                CountryName = jo.JsonString("countryname", null);
                CityName = jo.JsonString("cityname", null);
                Latitude = jo.JsonDouble("latitude", null);
                Longitude = jo.JsonDouble("longitude", null);
                Active = jo.JsonBool("active", true);
                BandCap = jo.JsonInt("bandcap", 0);
                PartsCap = jo.JsonInt("partscap", 0);
                ManualGeo = jo.JsonBool("manualgeo", false);
                Zone = jo.JsonString("zone", null);
                Secret = jo.JsonString("secret", null);
                Cloud = jo.JsonBool("cloud", false);
                Version = jo.JsonString("version", null);
                TsCreated = jo.JsonDateTime("ts_created", null);
                TsActivated = jo.JsonDateTime("ts_activated", null);
                ServerStatus = jo.JsonInt("serverstatus", 0);
                Guid = jo.JsonString("guid", null);
                InstallScript = jo.JsonString("installscript", null);
                // Any stored integer is cast to the enum without a range check; an absent key
                // gives 0.
                ServerOS = (OnBoardMcuServerOS)jo.JsonInt("serveros", 0);
            }
            catch (Exception ex)
            {
                MyLog.Error("McuRow Deserialize Error {0}", jo.ToString(Formatting.None));
                MyLog.Error(ex.Message);
            }
        }

        JObject AsJson()
        {
            var jo = new JObject();

            jo.Add("host", McuHost);
            jo.Add("ip", McuIp);
            jo.Add("port", McuPort);
            jo.Add("country", Country);
            jo.Add("countryname", CountryName);
            jo.Add("cityname", CityName);
            // Null nullable values are written as JSON null rather than left out.
            jo.Add("latitude", Latitude);
            jo.Add("longitude", Longitude);
            jo.Add("active", Active);
            jo.Add("enabled", Enabled);
            jo.Add("bandcap", BandCap);
            jo.Add("partscap", PartsCap);
            jo.Add("manualgeo", ManualGeo);
            jo.Add("zone", Zone);
            jo.Add("secret", Secret);
            jo.Add("cloud", Cloud);
            jo.Add("version", Version);
            jo.Add("ts_created", TsCreated);
            jo.Add("ts_activated", TsActivated);
            jo.Add("serverstatus", ServerStatus);
            jo.Add("guid", Guid);
            jo.Add("installscript", InstallScript);
            jo.Add("serveros", (int)ServerOS);

            return jo;
        }

        public static string Serialize(McuRow mr)
        {
            // Produces a single-line string with no indentation.
            return mr.AsJson().ToString(Formatting.None);
        }

        public static McuRow Deserialize(string s)
        {
            // Invalid JSON throws from JObject.Parse here, outside FromJson's own catch.
            return new McuRow(JObject.Parse(s));
        }

        public Task<JObject> ToJsonConvertibleAsync()
        {
            return Task.FromResult(AsJson());
        }

        public Task FromJsonConvertibleAsync(JObject jo)
        {
            FromJson(jo);
            return Task.CompletedTask;
        }
    }

    public class McuTable : StoredLockedList<McuRow>
    {
        public McuTable(string fileName) : base( fileName)
        {
        }

        /// <summary>
        /// Removes the row only when it exists under that host and is marked Cloud; for a manual
        /// row or an unknown host nothing changes and no update runs.
        /// </summary>
        public async Task RemoveCloudAsync( string mcuHost)
        {
            bool needUpdate = false;
            
            await semaphoreSlim.WaitAsync();
            try
            {
                if( ItemList.TryGetValue( mcuHost, out var mcu) && mcu.Cloud == true)
                {
                    MyLog.Debug("RemoveCloud: {0}", mcuHost);
                    ItemList.Remove( mcuHost);
                    // If this throws, the row has already left ItemList but needUpdate stays
                    // false, so no manager update follows.
                    await SM.Mcus.Remove(mcuHost);
                    needUpdate = true;
                }
            }
            catch (Exception e)
            {
                MyLog.Error("RemoveCloudAsync: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            if( needUpdate)
            {
                // Runs after the semaphore has been released, so the list lock is not held during
                // the manager update.
                await SM.McuManager.UpdateAsync();
            }
        }


        public async Task<McuRow> GetByGuid( string guid)
        {
            McuRow res = null;
            await semaphoreSlim.WaitAsync();
            try
            {
                // Scans every row and takes the first whose Guid matches; with no match
                // FirstOrDefault yields a default pair whose Value is null, so null is returned. A
                // null guid matches the first row that has no Guid.
                res = (from v in ItemList where v.Value.Guid == guid select v).FirstOrDefault().Value;
            }
            catch (Exception e)
            {
                MyLog.Error("GetByGuid: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            return res;
        }

    }

}
