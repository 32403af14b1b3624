/*
 * Holds one reported call event: timestamp, state, call history id, party and two sets of named
 * values, one text and one numeric. GetFullString joins the one-line ToString summary, the party
 * and all values sorted by key, and TraceEvent sends that dump to the debug log. ReadInt and
 * ReadString decode packed numbers and length-prefixed UTF-8 text, moving a shared position
 * forward.
 */
using _BRIVOLIA.CallHistory;
using LoggerNet;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
namespace CallHistoryReceiver
{
	class CHEvent : ICHEvent
	{
		readonly Func<ICHEvent> chEventFactory;
		public CHEventState.State StateEvent { get; set; }

		public override string ToString()
		{
			return Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff") + "|" + StateEvent.ToString() + "|" + CallHistId + "|" + Party.ToString();
		}
		public string GetFullString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(this.ToString());
			sb.Append("  >").AppendLine(Party.ToString());
			// Text values seed the sorted list, so a numeric key that is also a text key makes Add
			// throw.
			SortedList<string, string> paramList = new SortedList<string, string>(this.Params);
			foreach (var kvp in this.IntParams)
			{
				// Numeric values whose keys end in these suffixes print as enum member names
				// rather than raw numbers.
				if (kvp.Key.EndsWith("dn.type", StringComparison.Ordinal))
					paramList.Add(kvp.Key, ((EndpointType)kvp.Value).ToString()); 
				else if (kvp.Key.EndsWith("party.type", StringComparison.Ordinal))
					paramList.Add(kvp.Key, ((ePartyType)kvp.Value).ToString());
				else if (kvp.Key.EndsWith(".failed", StringComparison.Ordinal))
					paramList.Add(kvp.Key, ((FailCode)kvp.Value).ToString());
				else
					paramList.Add(kvp.Key, kvp.Value.ToString()); 
			}
			foreach (var kvp in paramList)
				sb.Append("   ").Append(kvp.Key).Append('=').AppendLine(kvp.Value);
			return sb.ToString();
		}
		public CHEvent() { }
		public CHEvent(PartyInfo partyInfo, Func<ICHEvent> chEventFunc)
		{
			this.Party = partyInfo;
			this.chEventFactory = chEventFunc;
		}
		public DateTime Timestamp { get; set; }
		public string CallHistId { get; set; }
		public Dictionary<string, string> Params
		{
			get { return _Params; }
		}
		public Dictionary<string, ulong> IntParams
		{
			get { return _IntParams; }
		}
		public readonly Dictionary<string, string> _Params = new Dictionary<string, string>();
		public readonly Dictionary<string, ulong> _IntParams = new Dictionary<string, ulong>();
		static readonly string[] __KnownIntParams = new string[] { "fail.reason", "fwd.reason", "role" };
		public readonly PartyInfo Party;
		public string GetStringParam(string name)
		{
			if (this.Params.TryGetValue(name, out string val))
				return val;
			return null;
		}
		public bool GetIntParam(string name, out ulong val)
		{
			// A numeric value wins; otherwise the text value is parsed, so "42" gives 42 and true,
			// while "x" gives 0 and false.
			if (this.IntParams.TryGetValue(name, out val))
				return true;
			if (this.Params.TryGetValue(name, out string sVal))
				return ulong.TryParse(sVal, out val);
			val = 0;
			return false;
		}

		private static ulong ReadInt(byte[] buffer, ref int pos)
		{
			// A lead byte below 0x80 is the value itself; otherwise its top three bits pick the
			// width.
			byte b = buffer[pos++]; if (b < 0x80) return b;
			int hiB = b >> 5;
			ulong res = 0;
			switch (hiB)
			{
				case 4:
					// Five low bits plus one byte: 0x81 0x02 gives 1*256+2 = 258.
					return (ulong)((b & 0x1F) * 0x100 + buffer[pos++]);
				case 5:
					res = (ulong)((b & 0x1F) * 0x1000000 + buffer[pos] * 0x10000 + buffer[pos + 1] * 0x100 + buffer[pos + 2]);
					pos += 3;
					break;
				case 6:
					res = (ulong)(b & 0x1F);
					for (int i = 0; i < 7; i++)
						res = res * 0x100 + buffer[pos++];
					break;
				case 7:
					// The lead byte's low bits are dropped here and eight full bytes follow.
					for (int i = 0; i < 8; i++)
						res = res * 0x100 + buffer[pos++];
					break;
			}
			return res;
		}
		private static string ReadString(byte[] buffer, ref int pos)
		{
			// The length uses the same packed form, then that many UTF-8 bytes are decoded and
			// skipped.
			ulong len = ReadInt(buffer, ref pos);
			var res = Encoding.UTF8.GetString(buffer, pos, (int)len);
			pos += (int)len;
			return res;
		}
		public void TraceEvent(string msg = "{0}")
		{
			Log.Debug(msg, this.GetFullString());
		}
	}
}
