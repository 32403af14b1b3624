/*
 * Loads the phone system's URI, user name and password from the first entry of the Bridges array
 * in a JSON configuration file. Init must run before the properties are read; until then they are
 * null. A missing file throws an error that names the path, and any read or parse failure is
 * replaced by a generic error.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;

namespace McuRouter
{
    public static class GatewayConfig
    {
        public static string MyPhoneUri { get; private set; }
        public static string User { get; private set; }
        public static string Password { get; private set; }
        public static void Init(string configFile)
        {
            if (File.Exists(configFile))
            {
                try
                {
                    var jb = JObject.Parse(File.ReadAllText(configFile));

                    var mss = (JArray)jb["Bridges"];

                    // Only the first bridge is used. An empty or missing array throws here, and
                    // the catch below turns that into the generic error.
                    var ms = (JObject)mss.First();

                    // A missing key leaves the property null rather than throwing.
                    MyPhoneUri = (string)ms["MyPhoneUri"];
                    User = (string)ms["User"];
                    Password = (string)ms["Password"];
                    

                }
                catch (Exception)
                {
                    throw new Exception("Cannot read Bridges configuration from BRIVOLIAGatewayService.config.json");
                }
            }
            else
                throw new Exception(String.Format("{0} config file not found", configFile));
        }
    }

}
