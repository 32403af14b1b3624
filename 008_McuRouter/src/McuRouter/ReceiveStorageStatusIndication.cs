/*
 * Records a storage server's status report in the cached StorageData for its host, creating the
 * entry when none exists, and acknowledges the report. A failure is answered with an ack carrying
 * the exception message.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading.Tasks;

namespace McuRouter
{
    public class ReceiveStorageStatusIndication
    {
        static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        public static async Task CreateAsync(JObject jo, Storage storage)
        {
            try
            {
                // Unlike MCU reports, the values are read from a top-level status object, not from
                // details.
                var status = jo["status"] as JObject;
                var md = await SM.Storages.Get(storage.Host);
                if (md == null)
                {
                    MyLog.Warn("Storage not found: " + storage.Host + " creating new storagedata");
                    md = new StorageData(storage);
                }
                // The timestamp is this server's receipt time in UTC, not a time taken from the
                // report.
                md.Ts = DateTime.UtcNow;
                // Cpu and Descr are reset on every report, so an omitted field reads 0 or empty;
                // Memory and FreeDiskSpace keep their previous values when omitted.
                md.Cpu = 0;
                if (status.Property("cpu") != null)
                {
                    md.Cpu = (int)status["cpu"];
                }
                if (status.Property("memory") != null)
                {
                    md.Memory = (int)status["memory"];
                }
                if (status.Property("freediskspace") != null)
                {
                    md.FreeDiskSpace = (long)status["freediskspace"];
                }
                md.Descr = "";
                if (status.Property("descr") != null)
                {
                    md.Descr = (string)status["descr"];
                }

                // Store storage statistics locally
                await SM.Storages.Update(storage.Host, md);

                // Confirm that we received the indication
                await storage.TrySendAsync(RemoteServiceReply.CreateAck(jo));
            }
            catch (OperationCanceledException)
            {
                // just leave
                return; //exit out of task         
            }
            catch (Exception exc)
            {
                MyLog.Error(exc.Message);
                await storage.TrySendAsync(RemoteServiceReply.CreateAck(jo, exc.Message));
            }
        }
    }
}
