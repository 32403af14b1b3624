/*
 * Tracks remote storage servers. SharedMemoryStorage holds one StorageData per host, each Storage
 * object is the channel to one server, and StorageManager picks an active one. Connection events
 * on Storage flip the Connected flag in the shared list, while the age of Ts decides Online, and a
 * server is usable only when both hold. After connecting, the channel sends a start request and
 * treats the first inbound message as its reply. Later commands are dispatched by their
 * notification and action names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace McuRouter
{
    public class SharedMemoryStorage : StoredLockedList<StorageData>
    {
        public SharedMemoryStorage(string fileName) : base(fileName)
        {
        }

        public async Task UpdateStatusAsync(string storageHost, JArray status)
        {
            // Get fetches the entry from the shared list. An unknown host is ignored and nothing
            // is saved.
            StorageData sd = await Get(storageHost);
            if (sd != null)
            {
                sd.Status = status;
                SaveToFile();
            }
        }

        public async Task<List<StorageData>> GetOnline()
        {
            // Filters on Available, so a server must be connected and must have reported within
            // the timeout (see StorageData.Online).
            return (await GetAll()).Where(md => md.Available).ToList();
        }

        public async Task SetConnected(string storageHost, bool connected)
        {
            StorageData sd = await Get(storageHost);
            if (sd != null)
            {
                sd.Connected = connected;
                SaveToFile();
            }
        }
    }

    public class Storage : RemoteService
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        public override void Init(JObject jo, IRemoteServiceManager remoteServiceManager, RemoteServiceSession remoteServiceSession = null)
        {
            base.Init(jo, remoteServiceManager, null);
        }

        public override async Task OnConnecting()
        {
            StorageData sd = await SM.Storages.Get(Host);
            MyLog.Debug("Old Storage=" + sd.Storage.GetHashCode().ToString() + " New Storage=" + GetHashCode().ToString());
            // Points the shared entry at this new channel object, so code that reaches the server
            // through StorageData uses the current connection. Connected stays false until
            // OnConnected runs.
            sd.Storage = this;

            MyLog.Info("Storage " + Host + ":" + Port + " connecting...");
            await SM.Storages.SetConnected(Host, false);
        }

        public override async Task OnConnected()
        {
            MyLog.Info("Storage " + Host + ":" + Port + " connected");
            await SM.Storages.SetConnected(Host, true);

            // The start request goes out right after the connected flag is set. OnReceivedCommand
            // treats the next inbound message as the reply to it.
            JObject jo = await RemoteServiceRequest.CreateStorageStart(this);
            await TrySendAsync(jo);
        }

        public override async Task<bool> OnDisconnected(string closeStatusMessage)
        {
            MyLog.Info("Storage {0}:{1} disconnected ({2})", Host, Port, closeStatusMessage);

            await SM.Storages.SetConnected(Host, false);

            return true;
        }

        public override async Task OnReceivedCommand(JObject jo)
        {
            // Until a start reply has been processed, every inbound message is handled as that
            // reply. If processing it throws, the token source is cancelled and an exception
            // leaves this method.
            if (WaitForFirstCommand)
            {
                try
                {
                    await RemoteServiceReply.CreateStorageStartReplyAsync(jo, this);

                    WaitForFirstCommand = false;
                }
                catch (Exception)
                {
                    ItemTokenSource.Cancel();
                    throw new Exception("Invalid start reply");
                }
            }
            else
            {
                try
                {
                    string notification = (string)jo["notification"];
                    string action = (string)jo["action"];
                    int id = (int)jo["id"];

                    // Builds a lower-case key from the two fields, so "Status" with "INDICATION"
                    // maps to status.indication. A missing field throws and lands in the catch
                    // below.
                    string reqName = notification.ToLowerInvariant() + "." + action.ToLowerInvariant();
                    switch (reqName)
                    {
                        case "status.indication":
                            await ReceiveStorageStatusIndication.CreateAsync(jo, this);
                            break;
                        case "uploadfile.request":
                            await ReceiveStorageUploadFileRequest.CreateAsync(jo, this);
                            break;
                        case "geturl.request":
                            await ReceiveStorageGetUrlRequest.CreateAsync(jo, this);
                            break;
                        case "putfile.request":
                            await ReceiveStoragePutFileRequest.CreateAsync(jo, this);
                            break;
                        case "documentdelete.ack":
                            // Document-deletion acknowledgements are accepted without any action.
                            break;
                        default:
                            throw new Exception("Storage " + Host + ": Unknown command: " + reqName);
                    }

                }
                catch (Exception e)
                {
                    // Errors in later commands, including unknown names, are logged together with
                    // the raw JSON and are not rethrown, so one bad message does not stop command
                    // handling.
                    MyLog.Error(e);
                    MyLog.Error(jo.ToString(Formatting.None));
                }
            }
        }
    }

    public class StorageData : IJsonConvertible
    {
        public Storage Storage;
        public string Host;
        public DateTime StartTime;
        public string Version;
        public int Cpu;
        public int Memory { get; set; }
        public JArray Status;
        public DateTime Ts;
        public string Descr { get; set; }
        public long FreeDiskSpace;
        public bool Connected;
        /// <summary>
        /// Online means the last report (Ts) is at most Config.WebSocketServiceTimeout milliseconds
        /// old. With a timeout of 30000, a Ts 20 s ago is online and one 40 s ago is not. Ts starts
        /// at its default value, so a new entry stays offline until a report sets it.
        /// </summary>
        public bool Online { get { return DateTime.UtcNow.Subtract(Ts).TotalMilliseconds <= Config.WebSocketServiceTimeout; } }
        public bool Available { get { return Online && Connected; } }

        public StorageData(Storage storage, JArray status = null)
        {
            Storage = storage;
            Host = Storage.Host;
            Cpu = 0;
            Memory = 0;
            Ts = default;
            StartTime = DateTime.UtcNow;
            FreeDiskSpace = 0;
            Status = status;
            Connected = false;
            Descr = "";
        }

        public async Task<JObject> ToJsonConvertibleAsync()
        {
            // The channel object's own JSON goes under the key "converter". Online and Available
            // are computed at the moment of conversion.
            JObject jo = new JObject()
            {
                { "fqdn", Host },
                { "converter", await Storage.ToJsonConvertibleAsync() },
                { "cpu", Cpu },
                { "memory", Memory },
                { "ts", CMUtils.DateTimeToMySql(Ts) },
                { "starttime", CMUtils.DateTimeToMySql(StartTime) },
                { "freediskspace", FreeDiskSpace },
                { "connected", Connected },
                { "online", Online },
                { "available", Available },
                { "descr", Descr }

            };

            return jo;
        }

        public Task FromJsonConvertibleAsync(JObject jo)
        {
            // Conversion works one way only: reading a StorageData back from JSON always throws.
            throw new NotSupportedException();
        }
    }

    public class StorageManager : RemoteServiceManager<Storage>
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        public StorageManager(string querySelectAll, string url) : base(querySelectAll, url, null)
        {
        }

        public async Task<Storage> GetStorage()
        {
            // Takes the first active entry. With no active storage, FirstOrDefault yields an empty
            // pair and the method returns null. LoadRemoteServicesAsync supplies at most one
            // storage host, so ordering does not matter with that data source.
            return (Storage)(await GetActiveDictionary()).FirstOrDefault().Value;
        }
    }
}
