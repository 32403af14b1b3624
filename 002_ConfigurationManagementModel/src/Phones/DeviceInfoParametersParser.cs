/*
 * Parses a device's semicolon-separated key=value parameter string into public fields. Only the
 * keys it recognises are filled; the others are left null or zero. Quotes are stripped from
 * firmware, model, vendor and border-controller IP but kept in the contact.
 */
using System;
using System.Linq;

namespace ConfigurationManagementModel.Phones
{
    /// <summary>Class to parse DeviceInfo.parameters</summary>
    public class DeviceInfoParametersParser
    {
        public string FirmwareVersion;

        public string Model;

        public string Vendor;

        public string SipIpPort;

        public int SipPort;

        public string Contact;

        public string Proxy;

        public string SbcIp;

        public DeviceInfoParametersParser(string paramString)
        {
            // Each entry is trimmed and split on every '='. Only the text between the first and
            // second '=' is read, so a value containing '=' is cut short.
            foreach (string[] pair in paramString.Split(';').Select(x => x.Trim().Split('=')).ToArray())
            {
                string[] parts;
                string key = pair[0];
                int port;
                switch (key)
                {
                    case "fw_ver":
                        FirmwareVersion = pair[1].Replace("\"", "");
                        continue;
                    case "model":
                        Model = pair[1].Replace("\"", "");
                        continue;
                    case "vendor":
                        Vendor = pair[1].Replace("\"", "");
                        continue;
                    case "contact":
                        Contact = pair[1];
                        parts = pair[1].Split(':');
                        if (parts.Length == 3)
                        {
                            // A port that fails to parse leaves SipPort at 0.
                            int.TryParse(parts[2], out port);
                            SipPort = port;
                            SipIpPort = parts[1] + ":" + parts[2];
                        }
                        parts = pair[1].Split('@');
                        if (parts.Length != 2)
                            continue;
                        SipIpPort = parts[1];
                        continue;
                    case "proxy":
                        // The proxy is read from the raw string because its "<...>" value may hold
                        // ';' or '=' that the splitting above would break. The result keeps the
                        // angle brackets, e.g. proxy="<sip:x;lr>" gives "<sip:x;lr>".
                        int proxyIndex = paramString.IndexOf("proxy", StringComparison.Ordinal);
                        int startIndex = paramString.IndexOf("\"<", proxyIndex, StringComparison.Ordinal);
                        if (startIndex < 0)
                        {
                            Proxy = pair[1].Trim('"');
                            continue;
                        }
                        int endIndex = paramString.IndexOf(">\"", startIndex, StringComparison.Ordinal);
                        Proxy = paramString.Substring(startIndex, endIndex - startIndex + 2).Trim('"');
                        continue;
                    case "sbc_ip":
                        SbcIp = pair[1].Replace("\"", "");
                        continue;
                    default:
                        continue;
                }
            }
        }
    }
}
