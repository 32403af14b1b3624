/*
 * Takes the back-end callback that carries the AI results for a call and forwards them to the
 * phone system as one successful AudioTranscode entry. A shared challenge and connector readiness
 * are checked first. The transcript, summary and sentiment each arrive as separate JSON form
 * fields. Each field is parsed in its own try block, so a malformed one leaves only its own value
 * empty or null. The reply reports Result false when forwarding fails; Error is set when an
 * exception reaches the outer catch, such as the not-ready case or a failed send.
 */
using McuRouter;
using Microsoft.AspNetCore.Mvc;
using MyPhone.Notifications;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using WMClasses;

namespace WebMeetingBridge
{
    [Route("webmeeting/finishedaiconversion")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class FinishedAiConversion : WmController
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        [HttpPost]
        [Produces("application/json")]
        public async Task<IActionResult> GetAsync([FromForm][Required] string challenge, [FromForm][Required] string callId, [FromForm][Required] string text, [FromForm][Required] string summary, [FromForm][Required] string sentiment)
        {
            var finishedConversionReply = new JFinishedConversionReply();
            try
            {
                MyLog.Info("Received FinishedAiConversion {0}", callId);
                // A wrong challenge gets a bare 401 with no JSON body, and it is checked before
                // connector readiness.
                if (challenge != Config.ApiChallenge) return Unauthorized();
                if (!Config.MyPhoneConnector.Ready)
                {
                    // This is caught by the outer catch, which puts the message into the reply's
                    // Error field and still answers with JSON content.
                    throw new Exception("Video Conferencing service temporarily not available (0x0012)");
                }

                var transcription = "";
                var summaryText = "";
                var sentimentText = "";
                int? sentimentScore = null;
                try
                {
                    if (!string.IsNullOrEmpty(text))
                    {
                        transcription = (string)JObject.Parse(text)["rawtext"]!;
                        // Long transcripts are cut so the total stays at the limit. For example,
                        // with a limit of 10 and 15 characters, the first 6 characters plus "[..]"
                        // give 10.
                        if (transcription.Length > Config.MaxTranscriptLength)
                        {
                            transcription = string.Concat(transcription.AsSpan(0, Config.MaxTranscriptLength - 4), "[..]");
                        }
                    }
                }
                catch (Exception)
                {
                    // Text that is not valid JSON is logged in full, and the transcript stays
                    // empty.
                    MyLog.Warn("Invalid JSON data: {0}", text);
                }

                try
                {
                    if (!string.IsNullOrEmpty(summary))
                    {
                        summaryText = (string)JObject.Parse(summary)["summary"]!;
                    }
                }
                catch
                {
                    // ignored
                }

                try
                {
                    if (!string.IsNullOrEmpty(sentiment))
                    {
                        var sentimentJson = JObject.Parse(sentiment);
                        // The text is assigned before the score is cast, so a score that cannot
                        // become an int leaves the text set and the score null.
                        sentimentText = (string)sentimentJson["sentimenttext"]!;
                        sentimentScore = (int)sentimentJson["sentimentscore"]!;
                    }
                }
                catch
                {
                    // ignored
                }

                // Forwarding errors are logged and passed on, so the caller is told Result false.
                try
                {
                    var notification = new AudioTranscode
                    {
                        Success = true,
                        Id = callId,
                        Transcription = transcription,
                        Summary = summaryText,
                        SentimentText = sentimentText,
                        SentimentScore = sentimentScore
                    };
                    var response = new ResponseAudioTranscode();
                    response.TranscodingResults.Add(notification);
                    var sendReply = await Config.MyPhoneConnector.Send(response);
                    MyLog.Info(sendReply);
                }
                catch (Exception exception)
                {
                    MyLog.Error(exception.Message);
                    throw;
                }

                finishedConversionReply.Result = true;
            }
            catch (Exception e)
            {
                finishedConversionReply.Error = e.Message;
            }
            return Content(finishedConversionReply.ToString(), new Microsoft.Net.Http.Headers.MediaTypeHeaderValue("application/json"));
        }
    }
}
