/*
 * One push to one registered device (one S_PUSH record): the device's delivery type, token and
 * instance, what to send and, once Run has started it, the running send (Task, true when the
 * service took the message). Deleted is set by the sender when the service reports the device
 * gone, so that WhenAll removes its record.
 *
 * BuildMessage makes the text that is sent, in the form of the delivery type:
 *  - "V" (browser, Web Push): the notification JSON that the data callback returns;
 *  - "A" (FCM), "H" (Huawei), "I"/"IV" (APNs VoIP topic): the data callback's fields in braces;
 *  - "IS"/"IC" (APNs plain topic): an "aps" alert from Title, Body, Badge, Sound and AppsExtra,
 *    followed by DataForApp (or the data callback's fields when there is none).
 * The data callback gets the delivery type and a byte budget for its free text (caller name,
 * chat text); 0 asks for the whole text. When the message exceeds what the service accepts, it is
 * built again with the budget that makes it fit.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Push
{
    public class PushTask
    {
        readonly Func<string, int, string> _getData;

        public PushTask(IPhoneSystem phoneSystem, string type, string device, string instance, Func<string, int, string> getData)
        {
            Type = type;
            Device = device;
            Instance = instance;
            _getData = getData;
        }

        /// <summary>Delivery type of the device record ("A", "H", "I", "IV", "IS", "IC", "V").</summary>
        public string Type { get; }
        /// <summary>The device's token (destination_address); the subscription key for "V".</summary>
        public string Device { get; }
        /// <summary>The record's instance; the subscription endpoint for "V".</summary>
        public string Instance { get; }
        public string ExtNumber { get; set; }
        public string DeviceName { get; set; }
        public string Priority { get; set; }
        public MessageTypes MessageType { get; set; }
        public bool IsStartCall { get; set; }
        public bool IsEndCall { get; set; }
        public CancellationToken Cancel { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public int? Badge { get; set; }
        public string Sound { get; set; }
        /// <summary>Extra "aps" fields, starting with a comma.</summary>
        public string AppsExtra { get; set; }
        /// <summary>Fields added after "aps", starting with a comma.</summary>
        public Lazy<string> DataForApp { get; set; }
        /// <summary>The text that is sent; BuildMessage makes it.</summary>
        public string Message { get; set; }
        public Task<bool> Task { get; set; }
        public bool Deleted { get; set; }

        /// <summary>The most bytes a message of this delivery type may have.</summary>
        int MaxPayloadBytes => Type switch
        {
            "I" or "IV" => 5120,
            "V" => 4078,
            _ => 4096
        };

        bool IsAlert => Type == "IS" || Type == "IC";

        public string BuildMessage()
        {
            var message = Compose(0, Body);
            var over = Encoding.UTF8.GetByteCount(message) - MaxPayloadBytes;
            if (over <= 0)
            {
                return message;
            }
            if (IsAlert)
            {
                return Compose(0, Body == null ? null : CutToUTF8Length(Body, over));
            }
            // the size of the free text is what the message loses when it is cut to one byte
            var freeText = Encoding.UTF8.GetByteCount(message) - Encoding.UTF8.GetByteCount(Compose(1, Body)) + 1;
            return Compose(Math.Max(1, freeText - over), Body);
        }

        string Compose(int budget, string body)
        {
            if (Type == "V")
            {
                return _getData(Type, budget);
            }
            if (!IsAlert)
            {
                return "{" + _getData(Type, budget) + "}";
            }
            var aps = new List<string>();
            if (Title != null || body != null)
            {
                aps.Add($"\"alert\":{{\"title\":\"{Title}\",\"body\":\"{body}\"}}");
            }
            if (Badge != null)
            {
                aps.Add($"\"badge\":{Badge}");
            }
            if (Sound != null)
            {
                aps.Add($"\"sound\":\"{Sound}\"");
            }
            if (aps.Count == 0)
            {
                aps.Add("\"content-available\":1");
            }
            var data = DataForApp != null ? DataForApp.Value : "," + _getData(Type, budget);
            return "{\"aps\":{" + string.Join(",", aps) + AppsExtra + "}" + data + "}";
        }

        /// <summary>
        /// Removes at least bytesToCut UTF-8 bytes from the end of s, never splitting a character,
        /// and never leaving a JSON escape sequence cut in half (a lone trailing backslash).
        /// </summary>
        public static string CutToUTF8Length(string s, int bytesToCut)
        {
            var keep = Encoding.UTF8.GetByteCount(s) - bytesToCut;
            int bytes = 0, i = 0;
            while (i < s.Length)
            {
                var len = char.IsSurrogatePair(s, i) ? 2 : 1;
                var n = Encoding.UTF8.GetByteCount(s.AsSpan(i, len));
                if (bytes + n > keep)
                {
                    break;
                }
                bytes += n;
                i += len;
            }
            var cut = s[..i];
            var backslashes = cut.Length - cut.TrimEnd('\\').Length;
            return backslashes % 2 == 1 ? cut[..^1] : cut;
        }
    }
}
