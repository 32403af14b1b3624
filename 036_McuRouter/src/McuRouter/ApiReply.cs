/*
 * Holds the outcome of one HTTP request: status code, message, body, and the reply a parser builds
 * from that body. Only a 200 response is parsed; any other code records its message as HttpError.
 * Result is the success test the queue uses to decide between reporting and retrying.
 */
using NLog;
using System;
using System.Net;
using WMClasses;
using Newtonsoft.Json.Linq;

namespace McuRouter
{
	public class ApiReply
	{
		public ApiReply()
		{
		}

		public ApiReply(ApiReplyParser apiReplyParser, ApiCommand cmd, HttpStatusCode httpResultCode, string httpResultMessage, string content)
		{
			Reply = new JReply();

			HttpResultCode = httpResultCode;
			HttpResultMessage = httpResultMessage;
			Content = content;
			
			if (httpResultCode == HttpStatusCode.OK)
			{
				try
				{
					// The parser gets this partly filled object; if it throws, the default JReply
					// (result false) keeps the exception message.
					Reply = apiReplyParser.Parse(this, cmd, httpResultCode, httpResultMessage, content);
				}
				catch (Exception ex)
				{
					Reply.Error = ex.Message;
				}
			}
			else
			{
				HttpError = httpResultMessage;
			}
		}

		public bool Result
		{
			get
			{
                return (HttpResultCode == HttpStatusCode.OK && Reply != null && Reply.Result);
			}
		}

		public JReply Reply { get; private set; }
		public string HttpResultMessage;
		public string Content;
		/// <summary>
		/// The BadRequest default makes Result false for an ApiReply built without a response.
		/// </summary>
		public HttpStatusCode HttpResultCode = HttpStatusCode.BadRequest;
		public string HttpError { get; set; }
	}

	public class ApiReplyParser
	{
		public virtual JReply Parse(ApiReply apiReply, ApiCommand cmd, HttpStatusCode httpResultCode, string httpResultMessage, string content)
		{
			throw new NotImplementedException();
		}
    }
}
