/*
 * Represents one meeting participant with identity, role flags and PBX extension, built from call
 * arguments, portal participant details or a JSON object. GetRole turns the flags into role text,
 * with organizer outranking moderator. AsJson, AsJsonPbx and ToParticipantDetails produce the
 * outgoing shapes, and IsDifferent tells whether an incoming copy carries an update. The property
 * setters record in Changed whether that one assignment altered the value.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;
using Wm;


namespace McuRouter
{
	
	public class Participant
	{
		private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

		private string _name;
		private string _email;
		private bool _moderator;
		private bool _organizer;
		private string _pbx_extension;
		
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				// Changed is overwritten, not accumulated. Setting IsModerator from false to true
				// gives true, and then assigning Name its current value resets it to false.
				Changed = _name != value;
				_name = value;
			}
		}

		public string Email
		{
			get
			{
				return _email;
			}
			set
			{
				Changed = _email != Security.SanitizeEmailString(value);
				_email = Security.SanitizeEmailString(value);
			}
		}
		

		public string Key { get; internal set; }

		public bool IsModerator
		{
			get
			{
				return _moderator;
			}
			set
			{
				Changed = _moderator != value;
				_moderator = value;
			}
		}

		public bool Changed { get; set; }

		public bool IsOrganizer
		{
			get
			{
				return _organizer;
			}
			set
			{
				Changed = _organizer != value;
				_organizer = value;
			}
		}

		public string PbxExtension
		{
			get
			{
				return _pbx_extension;
			}
			set
			{
				Changed = _pbx_extension != value;
				_pbx_extension = value;
			}
		}

		/// <summary>
		/// McuSession user-agent (client browser user-agent)
		/// </summary>
		public string Useragent { get; set; }

		public bool Anonymous { get; private set; }		

		public Participant(string email = "", string name = "", bool isModerator = false, string key = "", string extension = "", string useragent = "", bool isAnonymous = false, int id = 0)
		{	
			// Validate email
			_name          = name;
			_email         = Security.SanitizeEmailString(email);
			_organizer     = false;
			_moderator     = isModerator;
			_pbx_extension = extension;
			Key = key;			
			Useragent = useragent;
			Anonymous = isAnonymous;
			Changed = true;
		}

		public static string GetRole(Participant part)
		{
			if (part.IsOrganizer)
				return "Organizer";
			else if (part.IsModerator)
				return "CoHost";
			else
				return "Participant";
		}

		/// <summary>
		/// Details carry no organizer flag, so this overload yields CoHost only for Moderator equal
		/// to 1 and Participant for any other value.
		/// </summary>
		public static string GetRole(Wm.PortalServer.ParticipantDetails part)
		{
			if (part.Moderator == 1)
				return "CoHost";
			else
				return "Participant";
		}

		public Participant(Wm.PortalServer.ParticipantDetails part)
		{
			// Validate email
			_name          = part.Name;
			_email         = Security.SanitizeEmailString(part.Email);
			_organizer     = false;
			_moderator     = part.Moderator == 1;
			_pbx_extension = part.Extension;
			Key = part.Key;			
			Useragent = "";
			Anonymous = false;
			Changed = true;
		}

		/// <summary>
		/// Part constructor with json input
		/// </summary>
		/// <param name="jo"></param>
		public Participant(JObject jo, bool isOrganizer = false, bool isAnonymous = false)
		{
			// Validate email
			string email = (string)jo["email"];
			// For some reason there could be more than one, if so take first
			if (email.Contains(','))
				email = email.Substring(0, email.IndexOf(','));

			// A missing email key leaves email null, so the Contains check above throws before any
			// field is set.
			_name          = (string)jo["name"];
			_email         = Security.SanitizeEmailString(email);
			_organizer     = isOrganizer;
			// The moderator key must hold an integer: 1 sets the flag, any other number clears it,
			// and a missing key makes the cast throw. Organizer comes from the parameter, not from
			// the JSON.
			_moderator     = (int)jo["moderator"] == 1;			
			_pbx_extension = Security.SanitizeParanoidString((string)jo["pbx_extension"], 0);
			Key = Security.SanitizeParanoidString((string)jo["key"], 0);
			Useragent       = "";
			Anonymous = isAnonymous;
			Changed = true;
		}

		/// <summary>
		/// Get json representaion of data
		/// </summary>
		/// <returns></returns>
		public JObject AsJson()
		{
			// Flags are written as 1 or 0, which matches what the JSON constructor reads for
			// moderator. PbxExtension and Anonymous are not included.
			JObject jo = new();
			jo.Add("name", _name);
			jo.Add("email", _email);
			jo.Add("organizer", _organizer ? 1 : 0);
			jo.Add("moderator", _moderator ? 1 : 0);			
			jo.Add("key", Key);
			jo.Add("useragent", Useragent);
			return jo;
		}

		/// <summary>
		/// Get json representaion of data for PBX side
		/// </summary>
		/// <returns></returns>
		public JObject AsJsonPbx()
		{
			// Unlike AsJson, this writes the flags as JSON booleans and leaves Useragent out.
			JObject jo = new();
			jo.Add("name", _name);
			jo.Add("email", _email);
			jo.Add("organizer", _organizer);
			jo.Add("moderator", _moderator);
			jo.Add("key", Key);
			return jo;
		}

		/// <summary>
		/// Check if there an update
		/// </summary>
		/// <param name="newpart"></param>
		/// <returns></returns>
		public bool IsDifferent(Participant newpart)
		{
			// Only Key, Email, Name and the moderator flag are compared, so changes to organizer,
			// extension, user agent or anonymity report no difference. Every check runs, so each
			// differing field gets its own debug line.
			var diff = false;

			if (Key != newpart.Key)
			{
				MyLog.Debug("Participant Key different: " + this.Key + "!=" + newpart.Key);
				diff = true;
			}

			if (_email != newpart.Email)
			{
				MyLog.Debug("Participant Email different: " + _email + "!=" + newpart.Email);
				diff = true;
			}

			if (_name != newpart.Name)
			{
				MyLog.Debug("Participant Name different: " + _name + "!=" + newpart.Name);
				diff = true;
			}

			if (_moderator != newpart.IsModerator)
			{
				MyLog.Debug("Participant Moderator different: " + _moderator.ToString() + "!=" + newpart.IsModerator.ToString());
				diff = true;
			}
			return diff;
		}

		public Wm.PortalServer.ParticipantDetails ToParticipantDetails()
		{
			// The details have no place for organizer, Useragent or Anonymous, so converting back
			// through the details constructor loses them.
			return new Wm.PortalServer.ParticipantDetails()
			{ 
				Email = this.Email,				
				Extension = this.PbxExtension,
				Key = this.Key,
				Moderator = IsModerator ? 1 : 0,
				Name = this.Name
			};
		}
	}
}
