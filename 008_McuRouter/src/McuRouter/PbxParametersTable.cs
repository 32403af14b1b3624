/*
 * Holds the phone system's parameters as a name-to-value map shared across the process. It is
 * loaded from WmBridgeParameters messages and read by name. Every access takes storageLock, so a
 * reader never sees a batch that is only partly applied.
 */
using MyPhone.Notifications;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace McuRouter
{
    public static class PbxParametersTable
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// SortedDictionary keeps the keys ordered, which sets the order Dump prints in.
        /// </summary>
        private static readonly SortedDictionary<string, string> storage = new SortedDictionary<string, string>();
        private static readonly object storageLock = new object();

        /// <summary>
        /// Replaces the whole map. When a name is listed twice, the later value wins.
        /// </summary>
        public static void Init(List<Param> paramList)
        {
            lock (storageLock)
            {
                storage.Clear();
                foreach (Param item in paramList)
                {
                    MyLog.Trace("Init param {0} to {1}", item.Name, item.Value);
                    storage[item.Name] = item.Value;
                }
            }
        }
        /// <summary>
        /// Adds or overwrites names, and never removes a name missing from the list.
        /// </summary>
        public static void Update(List<Param> paramList)
        {
            lock (storageLock)
            {
                foreach (Param item in paramList)
                {
                    MyLog.Trace("Update param {0} to {1}", item.Name, item.Value);
                    storage[item.Name] = item.Value;
                }
            }
        }
        public static void Update(string name, string value)
        {
            lock (storageLock)
            {
                MyLog.Trace("Update param {0} to {1}", name, value);
                storage[name] = value;
            }
        }
        /// <summary>
        /// Throws instead of returning null, so callers must know the name exists or catch the
        /// exception.
        /// </summary>
        public static string Get(string name)
        {
            lock (storageLock)
            {
                if (storage.TryGetValue(name, out string? result))
                {
                    MyLog.Trace("Get param {0} has value {1}", name, result);
                    return result;
                }
            }
            MyLog.Debug("Get param {0} not found", name);
            throw new Exception("Key Not Found");
        }

        /// <summary>
        /// Prints one name=value line per entry, joined with CRLF and ordered by key.
        /// </summary>
        public static string Dump()
        {
            lock (storageLock)
            {
                return String.Join("\r\n", storage.Select(x => x.Key + "=" + x.Value));
            }
        }
    }
}
