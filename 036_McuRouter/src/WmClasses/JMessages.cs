/*
 * Typed views over reply JSON documents: each class keeps one JObject, and its properties read or
 * write named keys in it. A reply can be built field by field or parsed from text, and ToString
 * sends it back out. There are two families: JApiReply uses status and errorInformation strings,
 * while JReply uses a boolean result and an error string. Constructors first set a failure
 * default, and parsing replaces the whole object, so any key missing from the parsed text reads as
 * null. Subclasses only add keys to the protected _json of their base.
 */
using System;
using Newtonsoft.Json.Linq;

namespace WMClasses
{
	public class JApiReply
	{
		/// <summary>
		/// Whole reply document; every property reads or writes a key here, and ToString serializes
		/// it.
		/// </summary>
		protected JObject _json;

		public string Status
		{
			get
			{
				return (string)_json["status"];
			}
			set
			{
				_json["status"] = value;
				// Setting "success" blanks errorInformation so a successful reply carries no
				// leftover failure text; any other status leaves the message as it was.
				if (value == "success")
					_json["errorInformation"] = "";
			}
		}

		public string ErrorInformation
		{
			get
			{
				return (string)_json["errorInformation"];
			}
			set
			{
				_json["errorInformation"] = value;
			}
		}

		/// <summary>
		/// Failure default, so a reply that is never filled in still reports an error.
		/// </summary>
		public JApiReply()
		{
			_json = new JObject
      {
        { "status", "error" },
        { "errorInformation", "Request Failed" }
      };
		}

		public JApiReply(string s)
		{
			_json = new JObject
      {
        { "status", "error" },
        { "errorInformation", "Request Failed" }
      };
			// Null or empty text keeps the failure default; any other text replaces the document
			// with the parsed object, and JObject.Parse throws if the text is not a JSON object.
			if (!string.IsNullOrEmpty(s))
			{
				_json = JObject.Parse(s);
			}
		}

		/// <summary>
		/// The result holds only the given pair, e.g. ("", "success") gives
		/// {"status":"success","errorInformation":""}.
		/// </summary>
		public JApiReply(string errorMsg, string status)
		{
			_json = new JObject
      {
        { "status", "error" },
        { "errorInformation", "Request Failed" }
      };
			_json = new JObject
      {
        { "status", status },
        { "errorInformation", errorMsg }
      };
		}

		public override string ToString()
		{
			// Serializes without indentation, as a single line.
			return _json.ToString(Newtonsoft.Json.Formatting.None);
		}
	}

	public class JApiReplyResult : JApiReply
	{
		public JToken Result
		{
			get
			{
				return _json["result"];
			}
			set
			{
				_json["result"] = value;
				// Any non-null result blanks errorInformation, but status is left unchanged, so
				// callers set it separately.
				if (value != null)
				{
					_json["errorInformation"] = "";
				}
			}
		}

		/// <summary>
		/// Keeps the base failure default, which has no result key.
		/// </summary>
		public JApiReplyResult()
		{
		}

		public JApiReplyResult(string s) : base(s)
		{
		}

		/// <summary>
		/// Stores the result as a JSON string; errorMsg is kept only when error is true, e.g.
		/// ("ok", false, "x") gives status success, result "ok", errorInformation "".
		/// </summary>
		public JApiReplyResult(string resultString, bool error, string errorMsg = "")
		{
			_json = new JObject
      {
        { "status", error ? "error" : "success" },
        { "result", resultString },
        { "errorInformation", error ? errorMsg : "" }
      };
		}

		/// <summary>
		/// Same shape as the string overload, but the object itself becomes the result.
		/// </summary>
		public JApiReplyResult(JObject resultObject, bool error = false, string errorMsg = "")
		{
			_json = new JObject
      {
        { "status", error ? "error" : "success" },
        { "result", resultObject },
        { "errorInformation", error ? errorMsg : "" }
      };
		}
	}

	public class JReply
	{
		protected JObject _json;

		public bool Result
		{
			get
			{
				return (bool)_json["result"];
			}
			set
			{
				_json["result"] = value;
				// True blanks the error text; false leaves it, so the caller supplies the message.
				if (value)
					_json["error"] = "";
			}
		}

		public string Error
		{
			get
			{
				return (string)_json["error"];
			}
			set
			{
				_json["error"] = value;
			}
		}

		/// <summary>
		/// Failure default: result false with a generic error message.
		/// </summary>
		public JReply()
		{
			_json = new JObject
      {
        { "result", false },
        { "error", "Generic Error" }
      };
		}

		public JReply(string s)
		{
			_json = new JObject
      {
        { "result", false },
        { "error", "Generic Error" }
      };
			// As in JApiReply, empty text keeps the default and any other text replaces the
			// document wholesale.
			if (!string.IsNullOrEmpty(s))
			{
				_json = JObject.Parse(s);
			}
		}

		public JReply(string errorMsg, bool result)
		{
			_json = new JObject
      {
        { "result", false },
        { "error", "Generic Error" }
      };
			_json = new JObject
      {
        { "result", result },
        { "error", errorMsg }
      };
		}

		public override string ToString()
		{
			return _json.ToString(Newtonsoft.Json.Formatting.None);
		}
	}

	/// <summary>
	/// Adds a server object, key, link, meeting server and name under lowercase keys of the same
	/// document.
	/// </summary>
	public class JMcuRouterReply : JReply
	{
		public JObject Mcu
		{
			get
			{
				return (JObject)_json["mcu"];
			}
			set
			{
				_json["mcu"] = value;
			}
		}

		public string Key
		{
			get
			{
				return (string)_json["key"];
			}
			set
			{
				_json["key"] = value;
			}
		}

		public string Link
		{
			get
			{
				return (string)_json["link"];
			}
			set
			{
				_json["link"] = value;
			}
		}

		public string MeetingServer
		{
			get
			{
				return (string)_json["meetingserver"];
			}
			set
			{
				_json["meetingserver"] = value;
			}
		}

		public string Name
		{
			get
			{
				return (string)_json["name"];
			}
			set
			{
				_json["name"] = value;
			}
		}

		public JMcuRouterReply()
		{
		}

		public JMcuRouterReply(string s) : base(s)
		{
		}
	}

	/// <summary>
	/// Like JMcuRouterReply, but here mcu is a plain string, and a version key is added.
	/// </summary>
	public class JRouterReply : JReply
	{
		public string Mcu
		{
			get
			{
				return (string)_json["mcu"];
			}
			set
			{
				_json["mcu"] = value;
			}
		}

		public string Key
		{
			get
			{
				return (string)_json["key"];
			}
			set
			{
				_json["key"] = value;
			}
		}

		public string Link
		{
			get
			{
				return (string)_json["link"];
			}
			set
			{
				_json["link"] = value;
			}
		}

		public string Version
		{
			get
			{
				return (string)_json["version"];
			}
			set
			{
				_json["version"] = value;
			}
		}

		public JRouterReply()
		{
		}

		public JRouterReply(string s) : base(s)
		{
		}
	}

	public class JFileUploadReply : JReply
	{
		public JObject Doc
		{
			get
			{
				return (JObject)_json["doc"];
			}
			set
			{
				_json["doc"] = value;
			}
		}

		public JFileUploadReply()
		{
		}
	}

	public class JGetUrlReply : JReply
	{
		public string Url
		{
			get
			{
				return (string)_json["url"];
			}
			set
			{
				_json["url"] = value;
			}
		}

		public JGetUrlReply()
		{
		}
	}

	public class JPutFileReply : JReply
	{
		public string Url
		{
			get
			{
				return (string)_json["url"];
			}
			set
			{
				_json["url"] = value;
			}
		}

		public JPutFileReply()
		{
		}
	}

	/// <summary>
	/// Parameters, server addresses, participant limit, recording lists and transcription count,
	/// all under lowercase keys of the one document.
	/// </summary>
	public class JSetPbxParametersReply : JReply
	{
		public string Challenge
		{
			get
			{
				return (string)_json["challenge"];
			}
			set
			{
				_json["challenge"] = value;
			}
		}

		public JObject PbxParameters
		{
			get
			{
				return (JObject)_json["pbxparameters"];
			}
			set
			{
				_json["pbxparameters"] = value;
			}
		}

		public JArray McuIPs
		{
			get
			{
				return (JArray)_json["mcuips"];
			}
			set
			{
				_json["mcuips"] = value;
			}
		}

		public int MaxParticipants
		{
			get
			{
				return (int)_json["maxparticipants"];
			}
			set
			{
				_json["maxparticipants"] = value;
			}
		}

		public JArray Recordings
		{
			get
			{
				return (JArray)_json["recordings"];
			}
			set
			{
				_json["recordings"] = value;
			}
		}

		public JArray FinishedRecordings
		{
			get
			{
				return (JArray)_json["finishedrecordings"];
			}
			set
			{
				_json["finishedrecordings"] = value;
			}
		}

        /// <summary>
        /// URL for downloading the current version of the OnBoard MCU
        /// </summary>
        public string OnBoardMcuVersionUrl
		{
			get
			{
				return (string)_json["onboardmcuversionurl"];
			}
			set
			{
				_json["onboardmcuversionurl"] = value;
			}
		}

		public JObject OnBoardMcuClientMap
		{
			get
			{
				return (JObject)_json["onboardmcuclientmap"];
			}
			set
			{
				_json["onboardmcuclientmap"] = value;
			}
		}

		/// <summary>
		/// Nullable, so an absent or null finishedtranscriptions key reads as null rather than
		/// failing the cast.
		/// </summary>
		public int? FinishedTranscriptions
		{
			get
			{
				return (int?)_json["finishedtranscriptions"];
			}
			set
			{
				_json["finishedtranscriptions"] = value;
			}
		}				

        public JSetPbxParametersReply()
		{
			// Seeds both objects after the base default so their getters return empty objects
			// ready to fill; the parsing constructor does not, so there they exist only if the
			// text has them.
			_json["pbxparameters"] = new JObject();
			_json["onboardmcuclientmap"] = new JObject();
		}

		public JSetPbxParametersReply(string s) : base(s)
		{
		}
	}

	/// <summary>
	/// This and the next three reply types add no keys; they only give distinct types over the
	/// result/error shape.
	/// </summary>
	public class JRequestConversionReply : JReply
	{
		public JRequestConversionReply()
		{
		}

		public JRequestConversionReply(string s) : base(s)
		{
		}
	}

	public class JFinishedConversionReply : JReply
	{
		public JFinishedConversionReply()
		{
		}

		public JFinishedConversionReply(string s) : base(s)
		{
		}
	}

	public class JMeetingUpdateReply : JReply
	{
		public JMeetingUpdateReply()
		{
		}

		public JMeetingUpdateReply(string s) : base(s)
		{
		}
	}

	public class JRouterResetReply : JReply
	{
		public JRouterResetReply()
		{
		}

		public JRouterResetReply(string s) : base(s)
		{
		}
	}

	public class JOnBoardMcuReply : JReply
	{
		public string Guid
		{
			get
			{
				return (string)_json["guid"];
			}
			set
			{
				_json["guid"] = value;
			}
		}

		public string McuFqdn
		{
			get
			{
				return (string)_json["mcufqdn"];
			}
			set
			{
				_json["mcufqdn"] = value;
			}
		}

		public string Script
		{
			get
			{
				return (string)_json["script"];
			}
			set
			{
				_json["script"] = value;
			}
		}

		public int InstallMode
		{
			get
			{
				return (int)_json["installmode"];
			}
			set
			{
				_json["installmode"] = value;
			}
		}

		public JOnBoardMcuReply()
		{
		}

		public JOnBoardMcuReply(string s) : base(s)
		{
		}
	}

    /// <summary>
    /// Carries an HTTP status code and body text beside result and error.
    /// </summary>
    public class JHttpReply : JReply
    {
		public int StatusCode 
		{ 
			get
			{
				return (int)_json["statuscode"];
			}
			set
			{
				_json["statuscode"] = value;
			}
		}
	
		public string Content
		{
			get
			{
				return (string)_json["content"];
			}
			set
			{
				_json["content"] = value;
			}
		}

		public JHttpReply() : base()
		{			
		}

		public JHttpReply(string s) : base(s)
		{			
		}
	}

    public class JRequestAiConversionReply : JReply
    {
        public string Url
        {
            get
            {
                return (string)_json["url"];
            }
            set
            {
                _json["url"] = value;
            }
        }

        public DateTime Expiration
        {
            get
            {
                return (DateTime)_json["expiration"];
            }
            set
            {
                _json["expiration"] = value;
            }
        }

        public string UUID
        {
            get
            {
                return (string)_json["uuid"];
            }
            set
            {
                _json["uuid"] = value;
            }
        }

        public JObject Transcript
        {
            get
            {
                return (JObject)_json["transcript"];
            }
            set
            {
                _json["transcript"] = value;
            }
        }

        public JRequestAiConversionReply() : base()
        {

        }

        public JRequestAiConversionReply(string s) : base(s)
        {

        }
    }

	public class JRequestAiTranscriptReply : JReply
	{
		public JArray Transcripts
		{
			get
			{
				return (JArray)_json["transcripts"];
			}
			set
			{
				_json["transcripts"] = value;
			}
		}

		public JRequestAiTranscriptReply() : base()
        {

		}

		public JRequestAiTranscriptReply(string s) : base(s)
		{

		}
	}
}
