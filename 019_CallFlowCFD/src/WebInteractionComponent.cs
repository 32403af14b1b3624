/*
 * Performs one HTTP request as a call-flow step and keeps the reply for later steps. Either Start
 * overload clears the previous status and body. It then re-evaluates any URI and body expression
 * handlers and sends the request with the configured method, optional body and headers. The
 * reply's text and numeric status end up in ResponseContent and ResponseStatusCode. The step then
 * returns MoveToNextComponent, while a failed send surfaces as an exception instead. Call events
 * that arrive while the step is active are ignored with the same move-on result.
 */
using System.Net.Http;
using System.Text;


namespace CallFlow.CFD
{
    public class WebInteractionComponent : AbsComponent
    {
        public string Uri { get; set; } = string.Empty;
        public HttpMethod HttpMethod { get; set; } = HttpMethod.Get;
        public string ContentType { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;

        public List<Parameter> Headers { get; set; } = [];
        /// <summary>
        /// Per-request timeout in milliseconds: the default 30000 becomes a 30-second limit, and
        /// zero or a negative value leaves the client's existing timeout unchanged.
        /// </summary>
        public int Timeout { get; set; } = 30000;
        public string ResponseContent { get; private set; } = string.Empty;

        /// <summary>
        /// When set, these handlers replace Uri and Content with freshly computed strings on every
        /// start, so values assigned directly to those properties are overwritten at run time.
        /// </summary>
        private StringExpressionHandler? uriHandler;
        private StringExpressionHandler? contentHandler;

        /// <summary>
        /// Null when the four-argument constructor is used, and then the client comes from
        /// CfdModule instead.
        /// </summary>
        private readonly IHttpClientFactory? httpClientFactory;

        public WebInteractionComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : base(name, callflow, myCall, logHeader) { }
        public WebInteractionComponent(string name, ICallflow callflow, ICall myCall, string logHeader, IHttpClientFactory httpClientFactory) : base(name, callflow, myCall, logHeader)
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
            // Clearing the results first means a request that throws leaves status 0 and empty
            // content rather than the previous run's values.
            ResponseStatusCode = 0;
            ResponseContent = string.Empty;
            if (uriHandler != null)
            {
                Uri = uriHandler();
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
            logFormatter.Trace("Start executing component with uri='" + Uri + "' - httpMethod='" + HttpMethod + "' - contentType='" + ContentType + "' - content='" + Content + "'");

            HttpRequestMessage httpRequest = new(HttpMethod, Uri);
            try
            {
                // Add the body
                if (!string.IsNullOrEmpty(ContentType) && !string.IsNullOrEmpty(Content))
                {
                    // A body is attached only when both ContentType and Content are non-empty, so
                    // a GET with no content type goes out with no body at all.
                    httpRequest.Content = new StringContent(Content, Encoding.UTF8, ContentType);
                }
                for (int i = 0; i < Headers.Count; i++)
                {
                    Parameter header = Headers[i];
                    // TryAddWithoutValidation skips format checks and returns false instead of
                    // throwing when a name cannot go on request headers, such as Content-Type;
                    // that header is then simply not added.
                    httpRequest.Headers.TryAddWithoutValidation(header.Name, Convert.ToString(header.Value));
                }

                // The injected factory takes precedence and the module-wide client is the
                // fallback; if neither yields a client, the exception below ends the step before
                // anything is sent.
                HttpClient? httpClient = httpClientFactory?.CreateClient() ?? CfdModule.Instance?.GetClient();
                try
                {
                    if (httpClient is not null)
                    {
                        if (Timeout > 0)
                        {
                            // For example, Timeout 5000 gives a five-second limit; exceeding it
                            // makes SendAsync throw, and that exception propagates out of Start.
                            httpClient.Timeout = new TimeSpan(0, 0, 0, 0, Timeout);
                        }
                        using (HttpResponseMessage httpResponse = await httpClient.SendAsync(httpRequest))
                        {
                            // SendAsync does not throw for non-success codes, so a 404 reply
                            // stores 404 and its error body for later steps to inspect.
                            ResponseContent = await httpResponse.Content.ReadAsStringAsync();
                            ResponseStatusCode = (int)httpResponse.StatusCode;
                            logFormatter.Trace("End executing component with ResponseStatusCode='" + ResponseStatusCode + "' - ResponseContent: " + ResponseContent);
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
            // Call termination is passed to ProcessEventWithResult rather than an Ignore helper,
            // the only event in this step handled that way.
            return ProcessEventWithResult("OnCallTerminated", EventResults.MoveToNextComponent);
        }
        public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state)
        {
            return IgnoreEventWithResult("OnTimeout", EventResults.MoveToNextComponent);
        }
    }
}
