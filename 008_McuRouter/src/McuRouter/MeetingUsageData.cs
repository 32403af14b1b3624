/*
 * Holds one usage record of a meeting participant session for billing and statistics and converts
 * it to and from a JObject with lowercase keys. Both conversion methods use the same key set, so a
 * record written by one can be read back by the other. The timestamp travels as a string produced
 * and parsed by CMUtils.
 */
using Newtonsoft.Json.Linq;

namespace McuRouter
{
	public class MeetingUsageData : IJsonConvertible
	{
		public string MeetingKey;
		public string Email;
		public string ClientName;
		public bool Organizer;
		public DateTime Ts;
		public string SessionId;
		public int PCount;
		public int KbTx;
		public int KbRx;
		public int Duration;
		public bool Processed;
		public bool Recorded;
		public string Mcu;
		public string UserAgent;
		public string IpAddress;
		public string Profile;

		/// <summary>
		/// Ts becomes DateTime.MinValue here. Strings stay null and counters stay zero until
		/// FromJsonConvertibleAsync or direct field assignment fills them.
		/// </summary>
		public MeetingUsageData()
		{
			Ts = new();
			Processed = false;
			Recorded = false;
		}

		public MeetingUsageData(string meetingKey, string email, string clientName, bool organizer, DateTime ts, string sessionId, int pCount, int kbTx, int kbRx, int duration, bool processed, bool recorded, string mcu, string userAgent, string ipAddress, string profile)
		{
			MeetingKey = meetingKey;
			Email = email;
			ClientName = clientName;
			Organizer = organizer;
			Ts = ts;
			SessionId = sessionId;
			PCount = pCount;
			KbTx = kbTx;
			KbRx = kbRx;
			Duration = duration;
			Processed = processed;
			Recorded = recorded;
			Mcu = mcu;
			UserAgent = userAgent;
			IpAddress = ipAddress;
			Profile = profile;
		}

		public Task<JObject> ToJsonConvertibleAsync()
		{
			JObject jo = new JObject();

			jo.Add("meetingkey", MeetingKey);
			jo.Add("email", Email);
			jo.Add("clientname", ClientName);
			jo.Add("organizer", Organizer);
			// Ts is written as a string, not as a JSON date, so readers must parse it back with
			// CMUtils.MySqlToDateTime.
			jo.Add("ts", CMUtils.DateTimeToMySql(Ts));
			jo.Add("sessionid", SessionId);
			jo.Add("pcount", PCount);
			jo.Add("kbtx", KbTx);
			jo.Add("kbrx", KbRx);
			jo.Add("duration", Duration);
			jo.Add("processed", Processed);
			jo.Add("recorded", Recorded);
			jo.Add("mcu", Mcu);
			jo.Add("useragent", UserAgent);
			jo.Add("ipaddress", IpAddress);
			jo.Add("profile", Profile);

			return Task.FromResult(jo);
		}

		/// <summary>
		/// A missing string key comes back as null. A missing organizer, processed, recorded or
		/// numeric key makes the explicit cast throw, so every key that ToJsonConvertibleAsync
		/// writes must be present.
		/// </summary>
		public Task FromJsonConvertibleAsync(JObject jo)
		{
			MeetingKey = (string)jo["meetingkey"];
			Email = (string)jo["email"];
			ClientName = (string)jo["clientname"];
			Organizer = (bool)jo["organizer"];
			Ts = CMUtils.MySqlToDateTime((string)jo["ts"]);
			SessionId = (string)jo["sessionid"];
			PCount = (int)jo["pcount"];
			KbTx = (int)jo["kbtx"];
			KbRx = (int)jo["kbrx"];
			Duration = (int)jo["duration"];			
			Processed = (bool)jo["processed"];
			Recorded = (bool)jo["recorded"];
			Mcu = (string)jo["mcu"];
			UserAgent = (string)jo["useragent"];
			IpAddress = (string)jo["ipaddress"];
			Profile = (string)jo["profile"];
			return Task.CompletedTask;
		}
	}
}
