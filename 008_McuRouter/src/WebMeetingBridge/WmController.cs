/*
 * Runs before every action of this controller and of controllers built on it. It checks that web
 * meetings are enabled, works out the caller's IP address and forwarded protocol, authenticates
 * the API key on API paths, and logs the request with secret-looking fields masked. It keeps the
 * results in per-request properties that actions read once OnActionExecuting has run. Static
 * helpers pick a response language from Accept-Language, build the outgoing user agent and wrap
 * text as a bash script. Another helper sends multipart HTTP requests and returns the outcome as a
 * JHttpReply instead of throwing.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using McuRouter;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WMClasses;
using System.Globalization;

namespace WebMeetingBridge;

public class WmController : Controller
{
	static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

	/// <summary>
	/// Holds the sanitized key from the API header; it is only set on API paths.
	/// </summary>
	private string ApiKey;
	public IPAddress ClientIPAddress { get; private set; }
	public ApiUser ApiUser { get; private set; }
	/// <summary>
	/// Stays null outside API paths. It is empty after a key is accepted and holds the failure text
	/// otherwise.
	/// </summary>
	public string ApiAuthError { get; private set; }
	public string XForwardedProto { get; private set; }

	public override void OnActionExecuted(ActionExecutedContext context)
	{
		base.OnActionExecuted(context);
	}

	public override void OnActionExecuting(ActionExecutingContext context)
	{
		// Every action fails with an exception while the configured web meeting version is below
		// 12.
		if (McuRouter.Config.WebMeetingVersion < 12)
		{
			throw new Exception("WebMeeting Not Enabled");
		}

		// Get IPAddress
		string sIpAddress = "";
		// A forwarding proxy's X-Forwarded-For header takes priority over the socket address;
		// several header values are joined with commas.
		if (context.HttpContext.Request.Headers.TryGetValue("X-Forwarded-For", out StringValues xffip))
		{
			sIpAddress = (string)xffip;
		}
		if (string.IsNullOrEmpty(sIpAddress))
		{
			sIpAddress = context.HttpContext.Connection.RemoteIpAddress.ToString();
		}
		if(sIpAddress.IndexOf(',')>0)
		{
			sIpAddress = sIpAddress.Split(',').Where(x=>x.Contains('.')).FirstOrDefault();
			MyLog.Debug("Multiple IPs found, taking first IPV4 one: "+ sIpAddress);
		}
		try
		{
			ClientIPAddress = IPAddress.Parse(sIpAddress);
		}
		catch
		{
			ClientIPAddress = new IPAddress(0);
        }

		XForwardedProto = McuRouter.Security.SanitizeParanoidString(TryGetHeader(context.HttpContext, "X-Forwarded-Proto"));

		// Only API paths need the key, and the prefix match is case-sensitive; on other paths
		// ApiUser stays null.
		if (context.HttpContext.Request.Path.ToString().StartsWith("/webmeeting/api", StringComparison.Ordinal))
		{
			// Get Api Key
			ApiKey = McuRouter.Security.SanitizeParanoidString(TryGetHeader(context.HttpContext, "BRIVOLIA-ApiKey"));
			if (String.IsNullOrEmpty(ApiKey))
			{
				ApiAuthError = "Missing BRIVOLIA-ApiKey Header";
			}
			else
			{
				try
				{
					// An empty error marks success; a caught authentication failure replaces it
					// below.
					ApiAuthError = "";
					ApiUser = ApiUser.Authenticate(ApiKey);
				}
				catch (CustomMessages.ApiAuthenticationException ex)
				{
					ApiAuthError = ex.Message;
					// Only the first ten characters of the key are logged, so a 32-character key
					// shows as its first 10 followed by "[..]".
					MyLog.Warn("[API] {0} - {1} - {2} - ApiKey={3}", ClientIPAddress, context.HttpContext.Request.Path, ApiAuthError, ApiKey[..Math.Min(ApiKey.Length, 10)] + "[..]");
				}

			}
		}

		// Paths ending in "debug", in any case, are not logged. Query values whose key contains
		// "token" are shown as ***, and so are form values whose key contains token, challenge,
		// text or analytics. These key matches are case-sensitive.
		if (!context.HttpContext.Request.Path.ToString().ToLowerInvariant().EndsWith("debug", StringComparison.Ordinal))
		{
			MyLog.Info("HTTP request: " + context.HttpContext.Request.Method + " " + context.HttpContext.Request.Host.Host +context.HttpContext.Request.Path + " "+ String.Join(";", context.HttpContext.Request.Query.Select(x => x.Key + "=" + (x.Key.Contains("token") ? "***" : (string)x.Value))) + (context.HttpContext.Request.HasFormContentType ? " " + string.Join(";", Request.Form.Select(x => x.Key + "=" + ((x.Key.Contains("token") || x.Key.Contains("challenge") || x.Key.Contains("text") || x.Key.Contains("analytics")) ? "***" : (string)x.Value))) : ""));
		}

		base.OnActionExecuting(context);
	}

	/// <summary>
	/// Returns "" instead of null for a missing header, so callers can sanitize the value and test
	/// it for empty without a null check.
	/// </summary>
	protected static string TryGetHeader(HttpContext context, string header)
	{
		if (context.Request.Headers != null && context.Request.Headers.TryGetValue(header, out StringValues value))
		{
			return value;
		}
		return "";
	}

	/// <summary>
	/// Splits Accept-Language into entries and cuts each to its primary subtag. Each entry gets a
	/// weight of q*100, or 1000 when no q is given, so unweighted entries outrank every weighted
	/// one. Entries are sorted by weight, highest first, and the first supported one is returned.
	/// Example: "de-DE,en;q=0.5" gives de/1000 and en/50, so de is returned if supported, else en.
	/// With no header or no match, the first configured language is returned; an empty list would
	/// make First throw.
	/// </summary>
	internal static string FindBestLanguage(HttpRequest request)
	{

		var match = "";
		if (request.Headers.TryGetValue(HeaderNames.AcceptLanguage, out StringValues languages))
		{
            match = languages.ToString();
			var perFamily = new List<KeyValuePair<string, int>>();
			foreach (var lang in match.Split(','))
			{
				try
				{
					int weigth = 1000;
					string language = lang;
                    // en-US;q=0.5
					if(language.IndexOf(';')>0)
					{
						// An entry whose q part is missing or not a number throws here; it is only
						// logged, and the entry is dropped.
						weigth = Convert.ToInt32(Convert.ToDouble(language.Split(';')[1].Split('=')[1], CultureInfo.InvariantCulture)*100);
                        language = lang.Split(';')[0];
                    }
					if(language.IndexOf('-')>0)
					{
						language = lang.Split('-')[0];
					}
					perFamily.Add(new KeyValuePair<string, int>(language, weigth));
				}
				catch (Exception e)
				{
					MyLog.Warn("FindBestLanguage: " + lang + " " + e.Message);
				}
			}

			// Highest weigth first
			perFamily.Sort((x, y) => y.Value.CompareTo(x.Value));

			// Check as ordered in perFamily
			foreach (var lang in perFamily)
			{
				if (Config.SupportedLanguages.Contains(lang.Key))
				{
                    MyLog.Debug("FindBestLanguage: " + lang.Key + " [" + match + "]");
                    return lang.Key;
				}
			}
		}

		MyLog.Debug("FindBestLanguage: no match: using default " + Config.SupportedLanguages.First() + " [" + match + "]");
		return Config.SupportedLanguages.First(); // Default to the first language
	}

	public static string DefaultUserAgent()
    {
        // ApiHandler.Start also uses this as the user agent of the command queue.
        return "Mozilla/5.0 (" + (Config.IsWindows ? "Windows" : "Linux") + ") BRIVOLIAGatewayVC/" + Config.PbxVersion;
    }

    /// <summary>
    /// Single quotes are removed so the text cannot close the single-quoted echo argument, e.g.
    /// it's becomes its. echo -e still expands backslash escapes.
    /// </summary>
    public static string FormatBashReply(string s)
    {
        return string.Format("#!/bin/bash\necho -e '{0}'\n", s.Replace("'", ""));
    }

	/// <summary>
	/// Never throws. Exceptions go into Error, StatusCode stays 0 when no response arrived, and
	/// Result is set only for 2xx statuses. The timeout is in seconds.
	/// </summary>
	public static async Task<JHttpReply> SendJsonHttpRequest(Uri uri, string userAgent, Dictionary<string, string> postData, HttpClient httpClient, HttpMethod httpMethod, int timeout = 30, string? bearerToken = null)
	{
		JHttpReply res = new JHttpReply { Content = "", StatusCode = 0 };
		try
		{
			using HttpRequestMessage hreq = new HttpRequestMessage(httpMethod, uri);
			// Asks for HTTP/2; the request's version policy decides whether a lower version may be
			// used.
			hreq.Version = new Version(2, 0);
			hreq.Headers.Add("User-Agent", userAgent);
			hreq.Method = httpMethod;
			if (bearerToken != null)
			{
                hreq.Headers.Add("Authorization", "Bearer " + bearerToken);
            }

            // GET sends no body, so postData is not read and may be null. For other methods,
            // entries with null values are skipped.
            if (httpMethod != HttpMethod.Get)
			{
                MultipartFormDataContent content = new MultipartFormDataContent();
                foreach (var post in postData)
                {
                    if (post.Value != null)
                    {
                        content.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(post.Value)), post.Key);
                    }
                }
                hreq.Content = content;

				// Logging only, don't touch content after this
				var postedText = await content.ReadAsStringAsync();
				MyLog.Debug("SendJsonHttpRequest: " + postedText);
			}

            // The timeout applies only to this request; the passed client's own timeout is left
            // as it is.
            using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(SM.TokenSource.Token);
            timeoutSource.CancelAfter(new TimeSpan(0, 0, timeout));

			using HttpResponseMessage response = await httpClient.SendAsync(hreq, timeoutSource.Token);
			res.Content = await response.Content.ReadAsStringAsync();
			res.StatusCode = (int)response.StatusCode;
			MyLog.Debug("SendJsonHttpRequest Reply: " + res.Content);
			if (response.IsSuccessStatusCode)
			{
				res.Result = true;
			}
		}
		catch (Exception e)
		{
			res.Error = e.Message;
		}
		return res;
	}
}
