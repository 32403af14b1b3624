/*
 * Calls a named web service as a call-flow step by POSTing to the base URI joined with the service
 * name, and keeps the reply for later steps. Each start clears the previous status and body and
 * re-evaluates the optional URI, service-name and body handlers. It then builds the request with
 * its body and headers and sends it through either the injected client or the module-wide one. The
 * reply text and numeric status are stored in ResponseContent and ResponseStatusCode and the step
 * moves on, while send failures propagate as exceptions. Other call events are ignored with the
 * same move-on result.
 */
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading.Tasks;


namespace CallFlow.CFD
{
    public class WebServicesInteractionComponent : AbsComponent
    {
        public string Uri { get; set; } = string.Empty;
        public string WebServiceName { get; set; } = string.Empty;
        public string ContentType { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;

        public List<Parameter> Headers { get; set; } = [];
        /// <summary>
        /// Per-request timeout in milliseconds: the default 30000 becomes 30 seconds, and zero or a
        /// negative value keeps the client's existing timeout.
        /// </summary>
        public int Timeout { get; set; } = 30000;
        public string ResponseContent { get; private set; } = string.Empty;

        /// <summary>
        /// Each handler, when set, overwrites its matching property on every start, so those
        /// properties hold the computed values after a run.
        /// </summary>
        private StringExpressionHandler? uriHandler;
        private StringExpressionHandler? webServiceNameHandler;
        private StringExpressionHandler? contentHandler;

        /// <summary>
        /// Null when the four-argument constructor is used, and then the client comes from
        /// CfdModule instead.
        /// </summary>
        private readonly IHttpClientFactory? httpClientFactory;

        public WebServicesInteractionComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : base(name, callflow, myCall, logHeader) { }
        public WebServicesInteractionComponent(string name, ICallflow callflow, ICall myCall, string logHeader, IHttpClientFactory httpClientFactory) : base(name, callflow, myCall, logHeader)
        {
            this.httpClientFactory = httpClientFactory;
        }

        public StringExpressionHandler UriHandler
        {
            set
            {
                uriHandler = value;
            }
        }

        public StringExpressionHandler WebServiceNameHandler
        {
            set
            {
                webServiceNameHandler = value;
            }
        }

        public StringExpressionHandler ContentHandler
        {
            set
            {
                contentHandler = value;
            }
        }

        public int ResponseStatusCode { get; private set; } = 0;

        private async Task<EventResults> ExecuteStart()
        {
            // Resetting first means a run that throws leaves status 0 and empty content instead of
            // the previous run's results.
            ResponseStatusCode = 0;
            ResponseContent = string.Empty;
            if (uriHandler != null)
            {
                Uri = uriHandler();
            }
            if (webServiceNameHandler != null)
            {
                WebServiceName = webServiceNameHandler();
            }
            if (contentHandler != null)
            {
                Content = contentHandler();
            }
            await PerformRequest();
            return EventResults.MoveToNextComponent;
        }

        async private Task PerformRequest()
        {
            logFormatter.Trace("Start executing component with uri='" + Uri + "' - webServiceName='" + WebServiceName + "' - contentType='" + ContentType + "' - content='" + Content +"'");

            // The method is always POST. With Uri "base" and WebServiceName "Lookup" the target is
            // "base/Lookup", and an empty service name still leaves the trailing slash.
            HttpRequestMessage httpRequest = new(HttpMethod.Post, Uri + "/" + WebServiceName);
            // Unlike the plain HTTP step, the body is attached unconditionally, with ContentType
            // (or text/plain when it is empty) as its media type and UTF-8 encoding, even when
            // Content is empty.
            try
            {
                // Add the body
                httpRequest.Content = new StringContent(Content, System.Text.Encoding.UTF8, string.IsNullOrEmpty(ContentType) ? "text/plain" : ContentType);
                for (int i = 0; i < Headers.Count; i++)
                {
                    Parameter header = Headers[i];
                    // Headers.Add validates each entry and throws for content headers such as
                    // Content-Type or for malformed values, which ends the step before sending; a
                    // repeated name adds another value.
                    httpRequest.Headers.Add(header.Name, Convert.ToString(header.Value));
                }

                // The injected factory wins and the module-wide client is the fallback; if neither
                // yields a client, the exception below is raised and nothing is sent.
                HttpClient? httpClient = httpClientFactory?.CreateClient() ?? CfdModule.Instance?.GetClient();
                try
                {
                    if (httpClient is not null)
                    {
                        if (Timeout > 0)
                        {
                            // For example, Timeout 5000 gives a five-second limit; exceeding it
                            // makes SendAsync throw, and the exception propagates out of Start.
                            httpClient.Timeout = new TimeSpan(0, 0, 0, 0, Timeout);
                        }
                        using (HttpResponseMessage httpResponse = await httpClient.SendAsync(httpRequest))
                        {
                            // Non-success codes do not throw, so a 500 reply stores 500 and the
                            // service's error body for later steps.
                            ResponseContent = await httpResponse.Content.ReadAsStringAsync();
                            ResponseStatusCode = (int)httpResponse.StatusCode;
                            logFormatter.Trace("End executing component with ResponseStatusCode='" + ResponseStatusCode +"' - ResponseContent: " + ResponseContent);
                        }
                    }
                    else
                    {
                        throw new Exception("HTTP Client could not be created");
                    }
                }
                finally
                {
                    httpClient?.Dispose();
                }
            }
            finally
            {
                httpRequest.Dispose();
            }
        }

        public override async Task<EventResults> Start(Dictionary<string, Variable> variableMap)
        {
            return await ExecuteStart();
        }
        public override async Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            return await ExecuteStart();
        }

        public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
        {
            return IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);
        }
        public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            return IgnoreEventWithResult("OnPromptPlayed", EventResults.MoveToNextComponent);
        }
        public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            return IgnoreEventWithResult("OnTransferFailed", EventResults.MoveToNextComponent);
        }
        public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result)
        {
            return IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);
        }
        public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            // Call termination goes to ProcessEventWithResult rather than an Ignore helper, the
            // only event in this step handled that way.
            return ProcessEventWithResult("OnCallTerminated", EventResults.MoveToNextComponent);
        }
        public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state)
        {
            return IgnoreEventWithResult("OnTimeout", EventResults.MoveToNextComponent);
        }
    }
}
