/*
 * Manages chat file attachments: it accepts a send request, ties the file to a conversation
 * message, receives the bytes through an upload stream, stores them in the chat data folder and
 * derives preview and media metadata. Each file is a ChatFileRunTime kept in a memory cache keyed
 * by message id. A side map links upload and download tokens to that id, and both are guarded by
 * locking the cache object. Entries expire after 30 idle minutes, which disposes the runtime. A
 * sender gets an upload token and must start uploading within two minutes and keep data flowing;
 * FinishUpload then moves the file into place, builds the preview, stores metadata in the database
 * and notifies clients and bridges. Files from a bridge follow the same path, their bytes fetched
 * over HTTP once the bridge reports them available.
 */
namespace MyPhoneServer.Common;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using FreeImageAPI;
using FreeImageAPI.Drawing.Imaging;

using GenericUtilsNet;
using GenericUtilsNet.CustomStreams;

using ImageSizeReader;

using LoggerNet;

using MediaInfo;

using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

using MyPhone.Notifications;

using MyPhoneServer.Bridges;

using Npgsql;

using SOLLAVEX.Configuration;

public static class ChatFilesManager
{
    private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.ChatFilesManager");

    #region Constants
    /// <summary>
    /// Default is 16 * 1024 * 1024 = 16,777,216 bytes; InitConfig may replace it, and the upload
    /// stream enforces it both on the declared size and on every write position.
    /// </summary>
    public static ulong MaxChatFileSize { get; internal set; } = 16 * 1024 * 1024; // 16Mb by default
    public static ulong DefaultMaxImageSizeForProviders { get; internal set; } = 512 * 1024;
    internal static int PreviewMaxWidth { get; set; } = 640;
    internal static int PreviewMaxHeight { get; set; } = 480;
    private const int MaxImageDimensionForPreview = 4096;

    /// <summary>
    /// Maps each registered upload or download token to a message id, which is then looked up in
    /// _idToFile; always read and written under lock (_idToFile).
    /// </summary>
    private static readonly Dictionary<string, int> _tokenToId = new();
    /// <summary>
    /// Keyed by message id; each stored value is an ICacheEntry whose Value is the ChatFileRunTime,
    /// so readers unwrap it through ICacheEntry.Value.
    /// </summary>
    private static readonly MemoryCache _idToFile = new MemoryCache(new MemoryCacheOptions());
    /// <summary>
    /// Sliding expiration: an entry untouched for 30 minutes is evicted, and RemovedCallback then
    /// drops its tokens and disposes the runtime.
    /// </summary>
    private static readonly MemoryCacheEntryOptions _entryOptions = new MemoryCacheEntryOptions().SetSlidingExpiration(TimeSpan.FromMinutes(30)).RegisterPostEvictionCallback(RemovedCallback);

    /// <summary>
    /// Compared with the default case-sensitive comparer; ProcessSendChaFile lowercases the
    /// extension before the lookup, so only lowercase entries can match.
    /// </summary>
    internal static HashSet<string> InvalidFileExtensions { get; private set; } =
    [
        ".ade", ".adp", ".apk", ".bat", ".cab", ".chm", ".cmd", ".com", ".cpl", ".dll",
        ".dmg", ".exe", ".hta", ".ins", ".isp", ".jar", ".js", ".jse", ".lib", ".lnk", ".mde",
        ".msc", ".msi", ".msp", ".mst", ".nsh", ".pif", ".scr", ".sct", ".shb", ".sys", ".vb",
        ".vbe", ".vbs", ".vxd", ".wsc", ".wsf", ".wsh", ".ps1", ".ps1xml", ".ps2", ".ps2xml",
        ".psc1", ".psc2", ".msh", ".msh1", ".msh2", ".mshxml", ".msh1xml", ".msh2xml", ".scf",
        ".inf", ".reg", ".swf", ".wmf", ".bin", ".sh", ".zip", ".rar", ".7z", ".gz", ".html", ".bz2", ".tgz", ".tbz",
        ".txz", ".tzst", ".tar", ".br", ".xz", ".zst", ".pyo", ".pyc",
        ".app", ".appimage", ".application", ".appx", ".appxbundle", ".command", ".gadget", ".htm",
        ".ipa", ".msix", ".msixbundle", ".perl", ".phar", ".pl", ".py", ".run", ".shortcut", ".so", ".x86",
        ".xlm", ".ws", ".dtd", ".hxt", ".mno", ".svg", ".svgz", ".vml", ".xht", ".xhtml", ".xsd", ".xsf", ".xsl",
        ".xslt", ".wsdl", ".shtml", ".pyz", ".pyzw"
    ];

    /// <summary>
    /// Unlike the blocked list this set ignores case, so ".JPG" and ".jpg" both enable a preview
    /// attempt.
    /// </summary>
    internal static HashSet<string> PreviewEnabledFileExtensions { get; private set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpeg", ".jpg", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff"
    };
    #endregion

    /// <summary>
    /// Metadata JSON for a file without a preview, e.g. size 1024 gives
    /// {"HasPreview":false,"FileType":0,"Size":1024}.
    /// </summary>
    private static string NoPreview(long size) => Newtonsoft.Json.JsonConvert.SerializeObject(new { HasPreview = false, FileType = 0, Size = size });

    #region Config
    /// <summary>
    /// Reads four numeric limits from system parameters; a missing or unparsable value resets that
    /// limit to its built-in default rather than keeping the earlier value, e.g. "abc" for the
    /// preview width gives 640.
    /// </summary>
    internal static void InitConfig(IPhoneSystem ps)
    {
        if (ulong.TryParse(ps.GetParameterValue("MAX_CHAT_ATTACHMENT_FILESIZE"), out ulong val))
        {
            MaxChatFileSize = val;
        }
        else
        {
            MaxChatFileSize = 16 * 1024 * 1024;
        }

        if (ulong.TryParse(ps.GetParameterValue("MAX_PROVIDERS_IMAGESIZE"), out ulong val2))
        {
            DefaultMaxImageSizeForProviders = val2;
        }
        else
        {
            DefaultMaxImageSizeForProviders = 512 * 1024;
        }

        if (int.TryParse(ps.GetParameterValue("MAX_CHAT_PREVIEW_WIDTH"), out int val3))
        {
            PreviewMaxWidth = val3;
        }
        else
        {
            PreviewMaxWidth = 640;
        }

        if (int.TryParse(ps.GetParameterValue("MAX_CHAT_PREVIEW_HEIGHT"), out int val4))
        {
            PreviewMaxHeight = val4;
        }
        else
        {
            PreviewMaxHeight = 480;
        }

        // Done last; unlike the numeric limits, a null parameter keeps the current
        // blocked-extension set.
        SetInvalidExtensions(ps.GetParameterValue("CHAT_INVALID_FILE_EXTS"));
    }

    /// <summary>
    /// Replaces the whole set with the comma-separated entries, trimmed and with empty items
    /// dropped, e.g. ".exe, .bat,," gives {".exe", ".bat"}; null keeps the current set, and any
    /// exception is only logged.
    /// </summary>
    internal static void SetInvalidExtensions(string s)
    {
        try
        {
            if (s != null)
            {
                InvalidFileExtensions = new HashSet<string>(
                    s.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()));
            }
        }
        catch (Exception e)
        {
            Log.LogException(e);
        }
    }

    /// <summary>
    /// Returns the text from the last dot on, e.g. "archive.tar.gz" gives ".gz" and "README" gives
    /// ""; the case is kept.
    /// </summary>
    internal static string GetFileExtension(string file)
    {
        int index = file.LastIndexOf('.');
        if (index < 0)
            return "";

        return file[index..];
    }

    #endregion

    #region Client's request

    /// <summary>
    /// Sets up an outgoing file message: it rejects blocked extensions, resolves or creates the
    /// conversation, posts the chat message carrying a new ChatFileRunTime, then registers the
    /// runtime and returns its progress notification, which gives the sender the upload link.
    /// </summary>
    internal static async Task<ProtoBuf.IExtensible> ProcessSendChaFile(RequestSendChatFile message,
        IClient client, CancellationToken token)
    {
        if (client.UserID == null)
            return Acknowledges.OperationFailed("client's UserID is undefined");

        string fileExt = GetFileExtension(message.Name).ToLowerInvariant();

        var cltype = client.Session?.ClientType;

        // Checked before any conversation work, so a blocked file never creates a conversation or
        // a message.
        if (InvalidFileExtensions.Contains(fileExt))
        {
            return Acknowledges.InvalidValueCustom(nameof(message.Name), "File is blocked. File with this file extension is not supported.");
        }

        int idcnv = 0;
        if (message.IdConversation != null)
        {
            // Only gateway-service clients are stopped when the conversation's chat result is
            // finished; they get a session-closed reply instead of an error.
            if (cltype == ClientTypes.GatewayService)
            {
                int idCnv = message.IdConversation.Value;
                var finished = await DBUtils.ExecuteScalarAsync<bool?>($"select is_finished from chat_results where fkid_conversation={idCnv};", token);
                if (finished == true)
                    return new AnonymousSessionClosed() { IdConversation = idCnv, CloseReason = ExternalChatCloseReason.ECCR_AutoClose };
            }

            (message.Party, _) = await ChatManager.PartyFromConversationId(message.IdConversation.Value);
            if (message.Party == null)
                return Acknowledges.InvalidValueCustom(nameof(message.IdConversation), "Provided IdConversation is not valid");
        }
        else
        {
            string me = client.UserID;
            // Anonymous web clients are addressed with an "@webrtc" suffix, so the party is
            // normalized against that form of the sender id.
            if (cltype == ClientTypes.Anonymous)
                me += "@webrtc";

            message.Party = ChatManager.NormalizeParty(message.Party, me);

            (idcnv, _, var r, _) = await ChatManager.ConversationIdFromParty(client, message.Party, null, null, null, create: true);
            if (r.Success != true)
                return r;

            message.IdConversation = idcnv;
            if (idcnv == 0)
                return Acknowledges.InvalidValue(nameof(message.Party), "Cannot find Conversation for the provided Party value");
            Log.LogInformation("ProcessSendChaFile {Name} to {Party} from {From}, IdConversation={ConversationId}", message.Name, message.Party, me, idcnv);
        }

        // The session id is checked here because it becomes the runtime's sender id, which decides
        // who receives the upload token rather than the download token.
        if (client.Session?.SessionID == null)
        {
            Log.LogError("Sender's client has been disconnected");
            return Acknowledges.OperationFailed("sender's client has been disconnected");
        }

        // Size starts at 0 so progress reads 0 until GetStreamForUpload sets the declared size.
        ChatFileRunTime cfrt = new(client.Session.SessionID, message.Name, message.Party, message.IdConversation)
        {
            Size = 0,
            IdConversation = idcnv
        };

        // The runtime goes along with the message; a failed send returns before the runtime is
        // cached or its upload timer starts.
        var r2 = await ChatManager.SendChatToConversation(message.Message ?? "", message.ReplyOnIdMessage, message.IdConversation.Value,
            client, sendAnonymousActive: true, ChatMessageType.CMT_Normal, message.MsgGid, null, token, cfrt, message.IdSender);

        if (r2?.Success != true)
        {
            return r2;
        }

        var ret = FinishSending(cfrt, client);

        return ret;
    }

    /// <summary>
    /// Makes sure the runtime is cached under its message id, starts the two-minute wait for the
    /// upload, and builds the notification for the sending client.
    /// </summary>
    internal static NotificationChatFileProgress FinishSending(ChatFileRunTime cfrt, IClient client)
    {
        lock (_idToFile)
        {
            if (_idToFile.TryGetValue(cfrt.MessageId, out object _cfrt))
            {
                // An id already cached for another runtime object means two files claim one
                // message, so the call throws rather than leaving the file unreachable by its
                // tokens.
                if (!ReferenceEquals(cfrt, (_cfrt as ICacheEntry)?.Value))
                    throw new InvalidOperationException();
            }
            else
            {
                AddToCache(cfrt);
            }
        }

        // Returns at once; the timer runs in the background and fails the upload if no stream is
        // opened within two minutes.
        cfrt.WaitForUpload();

        return new NotificationChatFileProgress()
        {
            Id = cfrt.MessageId,
            Party = cfrt.Party,
            IdConversation = cfrt.IdConversation,
            File = cfrt.GetChatFileFor(client.Session?.SessionID)
        };
    }

    /// <summary>
    /// Eviction callback: the value is the ICacheEntry that was stored, so the runtime is unwrapped
    /// from it before its tokens are removed and it is disposed.
    /// </summary>
    private static void RemovedCallback(object key, object value, EvictionReason reason, object state)
    {
        if ((value as ICacheEntry)?.Value is ChatFileRunTime v)
        {
            lock (_idToFile)
            {
                // For runtimes loaded from the database only the download token was registered;
                // reading UploadToken here creates a fresh token, and removing it from the map
                // does nothing.
                _tokenToId.Remove(v.UploadToken.Value);
                _tokenToId.Remove(v.DownloadToken);
                v.Dispose();
            }
        }
    }

    /// <summary>
    /// Resolves a token through the cache first; on a miss it treats the token as an internal file
    /// name and loads the message row from the database. Upload tokens are never stored there, so
    /// only download tokens can be found after eviction. Returns null when no row matches or the
    /// row has no public file name.
    /// </summary>
    public static async Task<ChatFileRunTime> GetFileByToken(string token)
    {
        ChatFileRunTime file = null;
        lock (_idToFile)
        {
            if (_tokenToId.TryGetValue(token, out int _id) && _idToFile.TryGetValue(_id, out object _cfrt) && _cfrt is ICacheEntry entry)
            {
                // Returned from inside the lock, so a cache hit never touches the database.
                return entry.Value as ChatFileRunTime;
            }
        }
        await DBUtils.ExecuteActionAsync(async (connDB, token2) =>
        {
            using (var dbCommand = new NpgsqlCommand("select id_message, fkid_chat_conversation, public_file_name, internal_file_name, file_info, file_archived from chat_message where internal_file_name=$1", connDB))
            {
                dbCommand.Parameters.Add(new() { Value = token });
                await DBUtils.ExecuteReaderAsync(dbCommand, async (dr, t) =>
                {
                    if (await dr.ReadAsync(t))
                    {
                        var idMessage = dr["id_message"];
                        var idConversation = dr["fkid_chat_conversation"];
                        // The row is only used when id_message is not null; otherwise file stays
                        // null.
                        if (idMessage != DBNull.Value)
                        {
                            // No party is known from this query, so the loaded runtime has a null
                            // Party.
                            file = GetOrAddFile((int)idMessage, null, (int)idConversation, dr);
                        }
                    }
                }, token2);
            }
        });
        return file;
    }

    /// <summary>
    /// Returns the cached runtime for the message id, refreshing only its archived flag from the
    /// row, or builds and caches a new one; rows without a public file name give null.
    /// </summary>
    internal static ChatFileRunTime GetOrAddFile(int id, string party, int idCnv, IDataRecord dr)
    {
        var pubname = dr["public_file_name"] as string;
        if (pubname == null)
            return null;

        var intname = dr["internal_file_name"] as string;
        var fileInfo = dr["file_info"] as string;
        var isArchived = (bool)dr["file_archived"];

        lock (_idToFile)
        {
            if (_idToFile.TryGetValue(id, out object _cfrt))
            {
                if ((_cfrt as ICacheEntry)?.Value is ChatFileRunTime cfrt)
                {
                    cfrt.IsArchived = isArchived;
                    return cfrt;
                }
            }

            // A null internal name becomes "", so the internal path is the chat folder itself and
            // the existence check in LoadAndAddToCache fails.
            return LoadAndAddToCache(id, party, idCnv, pubname, intname ?? "", fileInfo, isArchived);
        }
    }

    /// <summary>
    /// Registers both tokens, then stores the runtime under its message id. TryAdd keeps an
    /// existing mapping, so a token already in the map stays tied to its first id. Callers hold
    /// lock (_idToFile).
    /// </summary>
    private static void AddToCache(ChatFileRunTime cfrt)
    {
        _tokenToId.TryAdd(cfrt.UploadToken.Value, cfrt.MessageId);
        _tokenToId.TryAdd(cfrt.DownloadToken, cfrt.MessageId);
        ICacheEntry entry = _idToFile.CreateEntry(cfrt.MessageId);
        entry.Value = cfrt;

        _idToFile.Set(cfrt.MessageId, entry, _entryOptions);
    }

    /// <summary>
    /// Builds a runtime for a message that already exists in the database. A non-archived file is
    /// Available only if it is present on disk, and then its size comes from disk. An archived file
    /// is always Available and takes all metadata from the stored JSON. Only the download token is
    /// registered, since nothing is left to upload.
    /// </summary>
    private static ChatFileRunTime LoadAndAddToCache(int id, string party, int idCnv, string pubname, string intname, string fileInfo, bool isArchived)
    {
        ChatFileRunTime cfrt = new(id, pubname, intname, party, idCnv) { IsArchived = isArchived };

        if (!isArchived)
        {
            // Marked Deleted first so that a missing file on disk leaves it in that state.
            cfrt.State = ChatFileState.CF_Deleted;
            FileInfo fileInfo1 = new(cfrt.InternalFilePath);
            if (fileInfo1.Exists)
            {
                cfrt.State = ChatFileState.CF_Available;
                cfrt.Size = fileInfo1.Length;
                cfrt.FillMetadata(fileInfo);
            }
        }
        else
        {
            cfrt.State = ChatFileState.CF_Available;
            cfrt.ReadFileInfo(fileInfo);
        }

        _tokenToId.TryAdd(cfrt.DownloadToken, id);
        ICacheEntry entry = _idToFile.CreateEntry(cfrt.MessageId);
        entry.Value = cfrt;

        _idToFile.Set(cfrt.MessageId, entry, _entryOptions);
        ((ManualResetEvent)cfrt.WaitForPreview).Set();
        return cfrt;
    }

    #endregion

    #region ChatFileRunTime

    /// <summary>
    /// Shared source of random bytes for GenerateToken.
    /// </summary>
    static readonly System.Security.Cryptography.RandomNumberGenerator CryptoRandom = System.Security.Cryptography.RandomNumberGenerator.Create();

    /// <summary>
    /// Runtime state of one chat file. It holds the upload and download tokens, the temporary and
    /// final paths, upload progress, preview and media metadata, and the clients and bridges to
    /// notify. Its state moves from CF_Uploading to CF_Available or CF_Deleted only through
    /// FinishUpload, so an upload can finish only once.
    /// </summary>
    public sealed class ChatFileRunTime : IDisposable
    {
        /// <summary>
        /// Bytes written so far, updated from the upload stream; it feeds SenderProgress and the
        /// stall watchdog.
        /// </summary>
        private long _position = 0;
        /// <summary>
        /// Set when FinishUpload completes, successfully or not, or when a file is loaded from the
        /// database.
        /// </summary>
        private readonly ManualResetEvent _waitForPreview = new(false);

        #region Public properties
        public bool IsProtected { get; set; } = true;

        /// <summary>
        /// Created on first read, so the token exists only once something asks for it.
        /// </summary>
        public Lazy<string> UploadToken { get; } = new(GenerateToken);
        /// <summary>
        /// Path.GetTempFileName creates an empty file when the runtime is built; FinishUpload moves
        /// it into place or Dispose deletes it.
        /// </summary>
        internal string TemporaryFile { get; } = Path.GetTempFileName();

        /// <summary>
        /// Placeholder until a real size is known from the upload stream, the file on disk or the
        /// stored metadata.
        /// </summary>
        public long Size { get; set; } = 16 * 1024 * 1024;
        #endregion

        readonly List<IClient> _clients = [];

        readonly HashSet<string> _bridges = [];

        readonly CancellationTokenSource _cancelWaiting = new();

        /// <summary>
        /// For a message already stored in the database: state Available, the internal name from
        /// the row, and an empty sender session, so GetChatFileFor never returns the upload token
        /// for it.
        /// </summary>
        internal ChatFileRunTime(int id, string pubName, string intName, string party, int idCnv)
        {
            State = ChatFileState.CF_Available;
            MessageId = id;
            SenderSessionId = "";
            PublicFileName = pubName;
            InternalFilePath = Path.Combine(ChatFilesFolder, intName);
            Party = party;
            IdConversation = idCnv;
        }

        /// <summary>
        /// For a file coming from a bridge: it starts uploading under a new random internal name,
        /// and the bridge number is kept for DownloadFileFromBridge.
        /// </summary>
        internal ChatFileRunTime(string bridgeNumber, string senderSession, string publicFileName, string party)
        {
            BridgeNumber = bridgeNumber;
            SenderSessionId = senderSession;
            PublicFileName = publicFileName;
            Party = party;
            State = ChatFileState.CF_Uploading;
            InternalFilePath = Path.Combine(ChatFilesFolder, GenerateToken());
        }

        /// <summary>
        /// For a file sent by a local client; a missing conversation id becomes 0.
        /// </summary>
        internal ChatFileRunTime(string senderSession, string publicFileName, string party, int? idCnv)
        {
            SenderSessionId = senderSession;
            PublicFileName = publicFileName;
            Party = party;
            IdConversation = idCnv ?? 0;
            State = ChatFileState.CF_Uploading;
            InternalFilePath = Path.Combine(ChatFilesFolder, GenerateToken());
        }

        /// <summary>
        /// Builds the wire description of the file for one session; only the sender's session, and
        /// only while uploading, gets the upload token as FileLink, and every other caller gets the
        /// download token.
        /// </summary>
        public ChatFile GetChatFileFor(string sessionId = null)
        {
            return new ChatFile()
            {
                FileName = PublicFileName,
                FileLink = (State == ChatFileState.CF_Uploading && SenderSessionId != null && sessionId == SenderSessionId) ? UploadToken.Value : DownloadToken,
                FileState = State,

                HasPreview = HasPreview,
                Progress = SenderProgress,

                FileSize = (ulong)Size,
                Width = Width,
                Height = Height,
                Type = FileType,
                Format = Format,
                DurationMs = DurationMs ,
            };
        }

        /// <summary>
        /// Called once the chat message row exists, so the runtime can be found by its id and
        /// tokens.
        /// </summary>
        public void SetMessageId(int messageId, int idCnv)
        {
            MessageId = messageId;
            IdConversation = idCnv;
            lock (_idToFile)
            {
                AddToCache(this);
            }
        }

        public WaitHandle WaitForPreview => _waitForPreview;

        public string BridgeNumber { get; private set; }

        public int MessageId { get; private set; }

        public string SenderSessionId { get; internal set; }

        public string Party { get; internal set; }
        public int IdConversation { get; internal set; }

        /// <summary>
        /// The random internal file name doubles as the download token, which is why GetFileByToken
        /// can search chat_message by internal_file_name.
        /// </summary>
        public string DownloadToken => InternalFileName;

        public string InternalFilePath { get; set; }

        public string InternalFileName => Path.GetFileName(InternalFilePath);

        public string PublicFileName { get; internal set; }
        public ChatFileState State { get; set; }
        public bool IsArchived { get; internal set; }

        public bool HasPreview { get; set; } = false;
        public int Width { get; set; }
        public int Height { get; set; }
        public FileType FileType { get; set; }
        public string FileData { get; set; }
        public string Format { get; set; }
        public int DurationMs { get; set; }

        public bool CanUpload => State == ChatFileState.CF_Uploading;

        /// <summary>
        /// Percent of Size written so far, e.g. 4 MiB of 16 MiB gives 25; a size of 0 or less gives
        /// 0 instead of dividing by zero.
        /// </summary>
        public float SenderProgress => Size <= 0 ? 0 : 100f * _position / Size;

        /// <summary>
        /// Adds clients that will receive progress notifications; the list is cleared once
        /// FinishUpload has notified them.
        /// </summary>
        public void NotifyAboutProgress(IEnumerable<IClient> clients)
        {
            lock (_clients)
            {
                _clients.AddRange(clients);
            }

            Log.LogTrace("NotifyAboutProgress() {Count} clients", _clients.Count);
        }

        /// <summary>
        /// Bridges are kept in a set, so adding the same number twice notifies it once; unlike
        /// clients they are not cleared after finishing.
        /// </summary>
        public void NotifyAboutProgress(string bridgeNumber)
        {
            Log.LogTrace("NotifyAboutProgress({BridgeNumber})", bridgeNumber);

            lock (_bridges)
            {
                _bridges.Add(bridgeNumber);
            }
        }

        /// <summary>
        /// Ends the upload once. The state is checked before and again inside lock (this), so
        /// concurrent callers such as the timers and the download path cannot both finish it.
        /// Success moves the temporary file into place, reads the real size and builds the preview;
        /// failure removes the temporary, final and preview files.
        /// </summary>
        public void FinishUpload(bool success)
        {
            if (State != ChatFileState.CF_Uploading)
                return;

            // Setting the position to Size makes SenderProgress report 100 in the final
            // notification.
            _position = Size;

            lock (this)
            {
                try
                {
                    if (State != ChatFileState.CF_Uploading)
                        return;

                    State = success ? ChatFileState.CF_Available : ChatFileState.CF_Deleted;
                    if (success)
                    {
                        // Any existing file at the target path is deleted first so that File.Move
                        // can put the uploaded file there.
                        if (File.Exists(InternalFilePath))
                        {
                            File.Delete(InternalFilePath);
                        }

                        File.Move(TemporaryFile, InternalFilePath);

                        Size = new FileInfo(InternalFilePath).Length;

                        CreateThumbnailImage();
                    }
                    else
                    {
                        if (File.Exists(TemporaryFile))
                            File.Delete(TemporaryFile);

                        if (File.Exists(InternalFilePath))
                            File.Delete(InternalFilePath);

                        if (File.Exists(InternalFilePath + ".preview"))
                            File.Delete(InternalFilePath + ".preview");
                    }
                }
                finally
                {
                    // Set in finally so that threads waiting for the preview are released even
                    // when moving or thumbnailing throws.
                    _waitForPreview.Set();
                }
            }

            // Notifications go out after the lock is released, with the final state and metadata.
            FireNotifyProgress();

            lock (_clients)
            {
                _clients.Clear();
            }
        }

        private async Task UpdateDB()
        {
            await DBUtils.ExecuteNonQueryAsync("update chat_message set file_info=$1 where id_message = $2;", default, new NpgsqlParameter() { Value = FileData }, new NpgsqlParameter() { Value = MessageId });
        }

        /// <summary>
        /// Loads metadata from stored JSON, e.g.
        /// {"HasPreview":true,"FileType":1,"Width":800,"Height":600,"Size":12345}; absent keys
        /// leave their fields unchanged, and "Duration" feeds DurationMs. Returns false for null or
        /// empty input, and on success keeps the text in FileData.
        /// </summary>
        internal bool ReadFileInfo(string fileinfo)
        {
            if (!string.IsNullOrEmpty(fileinfo))
            {
                var o = Newtonsoft.Json.Linq.JObject.Parse(fileinfo);
                if (o.TryGetValue("HasPreview", out var v))
                {
                    HasPreview = v == null ? false : (bool)v;
                }
                if (o.TryGetValue("FileType", out v))
                {
                    FileType = v == null ? FileType.FT_Uknown : (FileType)(int)v;
                }
                if (o.TryGetValue("Width", out v))
                {
                    Width = v == null ? 0 : (int)v;
                }
                if (o.TryGetValue("Height", out v))
                {
                    Height = v == null ? 0 : (int)v;
                }
                if (o.TryGetValue("Format", out v))
                {
                    Format = v == null ? null : v.ToString();
                }
                if (o.TryGetValue("Duration", out v))
                {
                    DurationMs = v == null ? 0 : (int)v;
                }
                if (o.TryGetValue("Size", out v))
                {
                    Size = v == null ? 0 : (long)v;
                }
                FileData = fileinfo;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stored JSON takes priority. Otherwise the image dimensions are read again only when a
        /// preview file already exists; if that fails, the preview file is deleted. CheckOtherMedia
        /// then runs in both cases, which also writes FileData to the database.
        /// </summary>
        internal void FillMetadata(string fileinfo)
        {
            if (ReadFileInfo(fileinfo))
                return;

            if (File.Exists(InternalFilePath + ".preview"))
            {
                HasPreview = false;
                try
                {
                    using (FreeImageBitmap fi = FreeImageBitmap.FromFile(InternalFilePath))
                    {
                        // Property id 274 with a first value of 5 through 8 makes the reported
                        // width and height swap.
                        PropertyItem orientation = fi.PropertyItems.FirstOrDefault(x => x.Id == 274);
                        Width = fi.Width;
                        Height = fi.Height;
                        var fmt = fi.ImageFormat.ToString();
                        // The FreeImage format name without its "FIF_" prefix, e.g. FIF_JPEG gives
                        // "JPEG".
                        Format = fmt[4..];
                        FileType = FileType.FT_Image;
                        if (orientation != null &&
                            orientation.Value?[0] > 4 &&
                            orientation.Value[0] < 9)
                        {
                            Width = fi.Height;
                            Height = fi.Width;
                        }
                        HasPreview = true;
                        FileData = Newtonsoft.Json.JsonConvert.SerializeObject(new { HasPreview = true, FileType = 1, Width, Height, Format, Size });
                    }
                }
                catch
                {
                    FileData = NoPreview(Size);
                    try
                    {
                        File.Delete(InternalFilePath + ".preview");
                    }
                    catch { }
                }
            }
            CheckOtherMedia();
        }

        /// <summary>
        /// For files without a preview, probes the media with MediaInfoWrapper: any video makes it
        /// a video; audio channels or the "Ogg" format make it audio; anything else is unknown.
        /// Zero width or height keeps the earlier values, and a failed probe stores the no-preview
        /// JSON. FileData is then written to the database under MessageId.
        /// </summary>
        private void CheckOtherMedia()
        {
            if (!HasPreview)
            {
                try
                {
                    MediaInfoWrapper infoWrapper = new(InternalFilePath, Log);
                    if (infoWrapper.Width != 0)
                        Width = infoWrapper.Width;
                    if (infoWrapper.Height != 0)
                        Height = infoWrapper.Height;
                    Format = infoWrapper.Format;

                    FileType = infoWrapper.HasVideo ? FileType.FT_Video :
                        ((infoWrapper.AudioChannels > 0 || Format == "Ogg") ? FileType.FT_Audio : FileType.FT_Uknown);

                    DurationMs = infoWrapper.Duration;
                    FileData = Newtonsoft.Json.JsonConvert.SerializeObject(new { HasPreview = false, FileType, Width, Height, AudioRate = infoWrapper.AudioRate, Duration = DurationMs, AudioChannels = infoWrapper.AudioChannels, VideoRate = infoWrapper.VideoRate, Format, Size });
                }
                catch
                {
                    FileData = NoPreview(Size);
                }
            }
            UpdateDB();
        }

        /// <summary>
        /// Reads only the image dimensions from the file, so oversized images are skipped before
        /// being decoded, e.g. 5000x3000 exceeds 4096 and returns false.
        /// </summary>
        private bool IsImageFitPreview()
        {
            using (Stream stream = File.OpenRead(InternalFilePath))
            {
                ImageSizeReader.Model.Size size = ImageSizeReaderUtil.GetImageDimensions(stream);

                // image too big - skipping.
                return size.Width <= MaxImageDimensionForPreview && size.Height <= MaxImageDimensionForPreview;
            }
        }

        /// <summary>
        /// Tries to write a JPEG preview next to the file as "&lt;internal path&gt;.preview". A
        /// file whose extension is not preview-enabled is skipped, but a file without an extension
        /// is still tried. Any failure leaves the no-preview JSON, and CheckOtherMedia always runs
        /// last to probe media and store FileData.
        /// </summary>
        internal void CreateThumbnailImage()
        {
            // no preview by default
            FileData = NoPreview(Size);
            HasPreview = false;

            try
            {
                string fileExt = System.IO.Path.GetExtension(PublicFileName);
                if (!string.IsNullOrEmpty(fileExt) && !PreviewEnabledFileExtensions.Contains(fileExt))
                    return;

                if (!IsImageFitPreview())
                    return;

                using (FreeImageBitmap fi = FreeImageBitmap.FromFile(InternalFilePath))
                {
                    PropertyItem orientation = fi.PropertyItems.FirstOrDefault(x => x.Id == 274);

                    // default width/height
                    Width = fi.Width;
                    Height = fi.Height;

                    if (orientation != null &&
                        orientation.Value?[0] > 4 &&
                        orientation.Value[0] < 9)
                    {
                        Width = fi.Height;
                        Height = fi.Width;
                    }

                    // The thumbnail's size is limited by PreviewMaxWidth, with the aspect ratio
                    // kept.
                    using (FreeImageBitmap t = fi.GetThumbnailImage(PreviewMaxWidth, true))
                    {
                        // JPEG output only accepts standard bitmaps of at most 24 bits per pixel,
                        // so other image types and deeper color, such as 32-bit with alpha, are
                        // converted first.
                        if (t.ImageType != FREE_IMAGE_TYPE.FIT_BITMAP)
                        {
                            t.ConvertType(FREE_IMAGE_TYPE.FIT_BITMAP, true);
                        }
                        if (t.ColorDepth > 24)
                        {
                            t.ConvertColorDepth(FREE_IMAGE_COLOR_DEPTH.FICD_24_BPP);
                        }

                        Log.LogDebug("Preview size calculated: {Width}, {Height}", t.Width, t.Height);
                        Log.LogDebug("Storing preview file..");
                        using (var saveFile = new FileStream(InternalFilePath + ".preview", FileMode.Create, FileAccess.Write))
                        {
                            t.Save(saveFile, FREE_IMAGE_FORMAT.FIF_JPEG, FREE_IMAGE_SAVE_FLAGS.JPEG_QUALITYNORMAL | FREE_IMAGE_SAVE_FLAGS.JPEG_OPTIMIZE);
                            Log.LogDebug("Preview file has been generated");

                            HasPreview = true;
                            FileType = FileType.FT_Image;
                            FileData = Newtonsoft.Json.JsonConvert.SerializeObject(new { HasPreview = true, FileType = 1, Width, Height, Size });
                        }
                    }
                }
            }
            catch
            {
                FileData = NoPreview(Size);
            }
            finally
            {
                CheckOtherMedia();
            }
        }

        /// <summary>
        /// Sends a bridge's progress report to the registered clients, replacing the bridge's name
        /// and link with this server's public name and download token; the state is always reported
        /// as uploading.
        /// </summary>
        internal void FireNotifyProgressFromBridge(ChatFile file)
        {
            Log.LogTrace("FireNotifyProgressFromBridge from: {FileName}, {FileState}, {Progress}", file.FileName, file.FileState, file.Progress);
            NotificationChatFileProgress resp = new()
            {
                Id = MessageId,
                Party = Party,
                File = new ChatFile()
                {
                    FileName = PublicFileName,
                    FileLink = DownloadToken,
                    FileState = ChatFileState.CF_Uploading,
                    Progress = file.Progress,
                    FileSize = file.FileSize,
                    HasPreview = file.HasPreview,
                    Width = file.Width,
                    Height = file.Height,
                    Format = file.Format,
                    DurationMs = file.DurationMs,
                }
            };
            Log.LogTrace("FireNotifyProgressFromBridge as: {Data}", resp.File);

            lock (_clients)
            {
                foreach (var client in _clients)
                {
                    ClientManager.NotifyClient(client, resp);
                }
            }
        }

        /// <summary>
        /// Sends the final file state to a copy of the client list, taken under the lock so the
        /// send runs outside it, and serializes the message once for all clients. Forwarding to
        /// bridges starts in parallel and is not awaited.
        /// </summary>
        private void FireNotifyProgress()
        {
            var resp = new NotificationChatFileProgress()
            {
                Id = MessageId,
                Party = Party,
                IdConversation = IdConversation,
                File = GetChatFileFor(null)
            };
            Log.LogTrace("FireNotifyProgress() {Count} clients, {BridgesCount} bridges. Id={Id}, Party={Party}, File={File}", _clients.Count, _bridges.Count, resp.Id, resp.Party, resp.File);

            List<IClient> clients = [];
            lock (_clients)
            {
                clients.AddRange(_clients);
            }

            var e = ClientManager.serializer.Serialize(resp);
            clients.NotifyClientsAsync(resp, e);

            lock (_bridges)
            {
                _ = _bridges.AsyncParallelForEach(x => new ValueTask(BridgeManager.ForwardToBridges(x, resp)));

            }
        }

        #region Upload

        /// <summary>
        /// Starts a background two-minute timer that fails the upload unless GetStreamForUpload
        /// cancels it first; cancellation ends the delay with an exception that is caught.
        /// </summary>
        internal void WaitForUpload()
        {
            try
            {
                Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromMinutes(2), _cancelWaiting.Token);
                        if (_cancelWaiting.Token.IsCancellationRequested)
                            return;

                        FinishUpload(false);
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Opens the temporary file for writing and cancels the start timer. A declared size above
        /// MaxChatFileSize throws before any byte is taken, e.g. 20 MiB against 16 MiB. A write
        /// position past the limit also throws, which covers a missing or false declared size. A
        /// watchdog fails the upload after more than 3 minutes without progress.
        /// </summary>
        public Stream GetStreamForUpload(long? size)
        {
            _cancelWaiting.Cancel();
            Stopwatch stopwatch = new();

            // FileShare.ReadWrite lets the file be opened by others while it is being written.
            var fstream = new FileStream(TemporaryFile, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, 40 * 1024);

            if (size.HasValue)
            {
                Size = size.Value;
                if ((ulong)Size > MaxChatFileSize)
                {
                    fstream.Dispose();
                    throw new IOException("File size is too big");
                }
            }
            Log.LogTrace("File size is {Size}", Size);

            ProgressFileStream progressFileStream = new(fstream);
            progressFileStream.SetPositionAction(x =>
            {
                _position = x;
                if ((ulong)_position > MaxChatFileSize)
                    throw new IOException("File size is too big");
            });

            // Watchdog loop: it checks once a second and ends as soon as the state leaves
            // uploading; any change in position restarts the stall clock.
            _ = Task.Run(async () =>
            {
                long curPos = _position;
                stopwatch.Start();
                while (State == ChatFileState.CF_Uploading)
                {
                    await Task.Delay(1000);
                    if (State != ChatFileState.CF_Uploading)
                        return;

                    if (curPos != _position)
                    {
                        curPos = _position;
                        stopwatch.Restart();
                    }
                    else
                    {
                        if (stopwatch.Elapsed.TotalMinutes > 3)
                        {
                            FinishUpload(false);
                            return;
                        }
                    }
                }
            });
            return progressFileStream;
        }

        /// <summary>
        /// Reloads the name, path, metadata and archived flag for MessageId from the database; no
        /// matching row leaves the runtime unchanged.
        /// </summary>
        public async Task Refresh()
        {
            await DBUtils.ExecuteActionAsync(async (connDB, token) =>
            {
                using (var dbCommand = new NpgsqlCommand("select public_file_name, internal_file_name, file_info, file_archived from chat_message where id_message=$1", connDB))
                {
                    dbCommand.Parameters.Add(new() { Value = MessageId });
                    await DBUtils.ExecuteReaderAsync(dbCommand, async (dr, token) =>
                    {
                        if (await dr.ReadAsync(token))
                        {
                            PublicFileName = dr["public_file_name"] as string;
                            InternalFilePath = Path.Combine(ChatFilesFolder, dr["internal_file_name"] as string ?? "");
                            FillMetadata(dr["file_info"] as string);
                            IsArchived = (bool)dr["file_archived"];
                        }

                    }, token);
                }
            });
        }

        /// <summary>
        /// Two GUIDs from 16 random bytes each, in "N" format, give a 64-character hex token.
        /// </summary>
        private static string GenerateToken()
        {
            byte[] bytes = new byte[16];
            CryptoRandom.GetBytes(bytes);
            string result = new Guid(bytes).ToString("N");
            CryptoRandom.GetBytes(bytes);
            return result + new Guid(bytes).ToString("N");
        }

        /// <summary>
        /// Frees the wait handles and deletes any leftover temporary file; the stored chat file and
        /// its preview are kept.
        /// </summary>
        public void Dispose()
        {
            _waitForPreview.Dispose();
            _cancelWaiting.Dispose();
            try
            {
                if (File.Exists(TemporaryFile))
                    File.Delete(TemporaryFile);
            }
            catch { }
        }
        #endregion
    }


    #endregion

    #region Internal file paths

    private static string _filesRootFolder = null;

    /// <summary>
    /// Builds the path once under the instance data folder, then checks on every read that the
    /// folder exists and creates it again if needed.
    /// </summary>
    internal static string ChatFilesFolder
    {
        get
        {
            _filesRootFolder ??= Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Chat");

            if (!Directory.Exists(_filesRootFolder))
            {
                Directory.CreateDirectory(_filesRootFolder);
            }
            return _filesRootFolder;
        }
    }
    #endregion

    #region From bridge
    /// <summary>
    /// Bridge files whose upload is still running on the bridge, keyed by the bridge's own file
    /// link; DataFromBridge removes an entry once its state is no longer uploading.
    /// </summary>
    private static readonly Dictionary<string, ChatFileRunTime> _waitingForUpload = [];

    /// <summary>
    /// Handles a progress report from a bridge for a file registered by SyncFileFromBridge.
    /// Uploading forwards the progress to clients, Available starts the download in the background,
    /// and any other state only drops the entry. Unknown links are ignored, and the reply is always
    /// a success.
    /// </summary>
    internal static ProtoBuf.IExtensible DataFromBridge(string bridgeNumber, NotificationChatFileProgress request)
    {
        Log.LogTrace("DataFromBridge({Bridge}) {FileName}, {FileState}, {Progress}", bridgeNumber, request.File.FileName, request.File.FileState, request.File.Progress);
        ChatFileRunTime v;
        bool found;
        lock (_waitingForUpload)
        {
            found = _waitingForUpload.TryGetValue(request.File.FileLink, out v);
            if (found && request.File.FileState != ChatFileState.CF_Uploading)
                _waitingForUpload.Remove(request.File.FileLink);
        }
        if (found)
        {
            if (request.File.FileState == ChatFileState.CF_Uploading)
            {
                v.FireNotifyProgressFromBridge(request.File);
            }
            else if (request.File.FileState == ChatFileState.CF_Available)
            {
                _ = Task.Run(async () =>
                {
                    await DownloadFileFromBridge(request.File, v);
                });
            }
        }

        return Acknowledges.Success();
    }

    /// <summary>
    /// Creates a runtime for a file held on a bridge. If the bridge is still receiving the file, it
    /// waits in _waitingForUpload; if the file is available, it is downloaded before returning. A
    /// bridge that is not connected is only logged, and the runtime gets a null sender session.
    /// </summary>
    internal static async Task<ChatFileRunTime> SyncFileFromBridge(string bridgeNumber, ChatFile file, string party)
    {
        Log.LogTrace("SyncFileFromBridge(bridge={BridgeNumber}, file={FileName}, party={Party}, link={FileLink})", bridgeNumber, file.FileName, party, file.FileLink);
        var bridge = BridgeManager.GetReceiver(bridgeNumber);
        if (bridge?.IsAuthenticated != true)
        {
            Log.LogWarning("Cannot find connected BridgeReceiver {BridgeNumber}", bridgeNumber);
        }

        var f = new ChatFileRunTime(bridgeNumber, bridge?.SessionId, file.FileName, party);

        if (file.FileState == ChatFileState.CF_Uploading)
        {
            Log.LogTrace("_waitForUpload.Add({FileLink}, dt={DownloadToken}, ut={UploadToken})", file.FileLink, f.DownloadToken, f.UploadToken);
            lock (_waitingForUpload)
            {
                _waitingForUpload[file.FileLink] = f;
            }
        }
        else if (file.FileState == ChatFileState.CF_Available)
        {
            await DownloadFileFromBridge(file, f);
        }

        return f;
    }

    /// <summary>
    /// Fetches a bridge file over HTTP into the runtime's upload stream. A relative link is placed
    /// under the bridge's address, e.g. "abc" gives &lt;bridge
    /// address&gt;/myphone/downloadchatfile/abc, while an absolute "http" link is used as given.
    /// Any failure, including a non-success status, marks the upload failed.
    /// </summary>
    internal static async Task DownloadFileFromBridge(ChatFile file, ChatFileRunTime v)
    {
        Log.LogTrace("DownloadFileFromBridge() From: ({FileName}, {FileState}, {FileLink}) To: ({State}, {Path})", file.FileName, file.FileState, file.FileLink, v.State, v.InternalFilePath);
        var bridge = BridgeManager.GetReceiver(v.BridgeNumber);
        if (bridge == null || !bridge.IsAuthenticated)
        {
            Log.LogError("Cannot find connected BridgeReceiver {BridgeNumber}", v.BridgeNumber);
            return;
        }

        string downloadUrlPart = file.FileLink;
        UriBuilder ub = new(bridge.CurrentMyphoneAddress);
        Uri bridgeUri = ub.Uri;
        if (!downloadUrlPart.StartsWith("http", StringComparison.Ordinal))
        {
            ub.Path = $"myphone/downloadchatfile/{downloadUrlPart}";
        }
        else
        {
            ub = new(downloadUrlPart);
        }

        try
        {
            using (HttpClient httpClient = InjectionVariables.HttpClientFactory.CreateClient())
            {
                // The bridge session header is sent only when the link has the same scheme, host
                // and port as the bridge, so it does not go to other hosts.
                if (Uri.Compare(ub.Uri, bridgeUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    httpClient.DefaultRequestHeaders.Add("MyPhoneSession", bridge.SessionId);
                }
                Log.LogTrace("Downloading {Url}", ub.Uri);
                var r = await httpClient.GetAsync(ub.Uri);
                r.EnsureSuccessStatusCode();

                // The Content-Length header, when present, becomes the declared size, so oversized
                // files are rejected before the copy starts.
                using (var s = v.GetStreamForUpload(r.Content.Headers.ContentLength))
                {
                    await r.Content.CopyToAsync(s);
                }

                v.FinishUpload(true);
                Log.LogTrace("Download of {Url} is finished", ub.Uri);
            }
        }
        catch (Exception ex)
        {
            Log.LogException(ex);
            v.FinishUpload(false);
        }
    }

    #endregion
}
