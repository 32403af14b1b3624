/*
 * Queues new call recordings for speech-to-text and analysis. Newly added recording-data
 * statistics in the created state are either queued by name on an unbounded channel or, when no
 * transcription is required, marked success at once. A single background loop reloads each entry
 * and moves it from created to processing, or to failed. It then either hands an archived copy to
 * queued transcription with a callback, or transcribes the local file directly. Summary and
 * sentiment from analysis are stored together with the transcript.
 */
using System.Threading.Channels;
using _BRIVOLIA.ExtensionUtils.ExternalLinks;
using _BRIVOLIA.Mail;
using _BRIVOLIA.Recordings;
using _torreLin.ObjectModelManager;
using ExtensionUtils;
using LoggerNet;
using Microsoft.Extensions.Hosting;
using SOLLAVEX.Configuration;
using RenleLia;
using static RenleLia.TranscriptionService;

namespace _torreLin.Recordings;

internal class RecordingProcessor : IHostedService
{
    private readonly IPhoneSystem phoneSystem;
    private readonly IRecordingsFactory RecordingsFactory;
    private readonly IObjectModelManager objectModelManager;
    private readonly ITranscriptionService Transcription;
    private readonly IHostApplicationLifetime hostApplicationLifetime;
    private readonly ILogger<RecordingProcessor> logger;
    private readonly Channel<string> WorkQueue;
    private Task Processor;

    public RecordingProcessor(IPhoneSystem PhoneSystem, IRecordingsFactory RecordingsFactory,
        IObjectModelManager ObjectModelManager, ITranscriptionService Transcription,
        IHostApplicationLifetime hostApplicationLifetime, ILogger<RecordingProcessor> Logger)
    {
        phoneSystem = PhoneSystem;
        this.RecordingsFactory = RecordingsFactory;
        objectModelManager = ObjectModelManager;
        this.Transcription = Transcription;
        this.hostApplicationLifetime = hostApplicationLifetime;
        logger = Logger;

        WorkQueue = Channel.CreateUnbounded<string>();
        Processor = Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Errors during start are logged rather than thrown, so the host keeps running even if
            // this service did not start.
            Processor = Task.Run(QueueProcessor, cancellationToken);
            objectModelManager.StatisticsChanged += StatisticsChanged;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to start properly");
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        WorkQueue.Writer.TryComplete();
        objectModelManager.StatisticsChanged -= StatisticsChanged;

        return Processor;
    }

    private void StatisticsChanged(NotificationEventArgs args, UpdateOperation op)
    {
        // Only newly added recording-data entries are considered; later modifications are ignored
        // here.
        if (args.EntityName != "S_RECORDINGDATA" ||
            op != UpdateOperation.Added)
            return;

        var stat = (Statistics)args.ConfObject;

        EnqueueForProcessing(stat);
    }

    private bool TranscriptionEnabled
    {
        get
        {
            // Only the two named engines enable this. With any other engine nothing is queued, and
            // new entries are left in their current state.
            return Transcription.EngineName == "Google" || Transcription.EngineName == "OpenAI";
        }
    }

    private void EnqueueForProcessing(Statistics stat)
    {
        if (!TranscriptionEnabled)
            return;

        if (stat["state"] != "created")
            return;

        string CallerDn = stat["CallerDn"];
        string OriginDn = stat["OriginDn"];
        // A non-empty OriginDn replaces CallerDn, so the transcription rule is checked against the
        // extension the call came from.
        if (!string.IsNullOrEmpty(OriginDn) && CallerDn != OriginDn)
            CallerDn = OriginDn;

        if (Transcription.TranscribeRequired(Level.ExtensionsOnly, CallerDn, stat["CalleeDn"]))
        {
            // Only the statistics name is queued. Process reloads the entry, so it acts on the
            // current state rather than on the event's copy.
            WorkQueue.Writer.TryWrite(stat.GetName());
        }
        else
        {
            //No need to transcribe. Mark as "success"
            stat = (Statistics)stat.Clone();
            stat["state"] = "success";
            stat.update();
        }
    }

    private async Task QueueProcessor()
    {
        logger.LogInformation("SPEECH RecordingProcessor started");
        try
        {
            // Items are handled one at a time. A failure is logged per recording, and cancellation
            // of the stopping token ends the loop through the outer catch.
            await foreach (string recName in WorkQueue.Reader.ReadAllAsync(hostApplicationLifetime.ApplicationStopping))
            {
                try
                {
                    await Process(recName);
                }
                catch (Exception ex)
                {
                    logger.LogError("Error processing {Rec}: {ErrorMessage}", recName, ex.Message);
                }
            }
        }
        catch { }

        logger.LogInformation("SPEECH RecordingProcessor exited");
    }

    private async Task Process(string name)
    {
        using Statistics stat = phoneSystem.CreateStatistics("S_RECORDINGDATA", name);
        // Because the state leaves created before any slow work starts, a name that is queued
        // twice is handled only once.
        if (stat.ID == 0 || stat["state"] != "created")
        {
            // No such statistics or not created or already being processed
            return;
        }

        if (!int.TryParse(stat["recording_id"], out int recId))
            return;

        RecordingData rec = await RecordingsFactory.CreateRecordings().GetRecordingById(recId, CancellationToken.None);
        // A recording that can't be found marks the entry failed, so it does not stay in created.
        if (rec is null)
        {
            stat["state"] = "failed";
            stat.update();
            return;
        }

        stat["state"] = "processing";
        stat.update();

        if (Transcription.EngineName == "Google")
        {
            // This engine works from an archived copy, and a null URI marks the entry failed. The
            // transcript arrives later through the callback, which analyses the text and stores it
            // with the final flag set to true.
            string? uri = await rec.Archive(true);
            if(uri is null)
            {
                stat["state"] = "failed";
                stat.update();
                return;
            }
            Transcription.QueueForTranscription(uri, rec.EndTime - rec.StartTime, async (transcr) =>
            {
                var AIResponse = await Analyze(rec, transcr);
                await rec.UpdateTranscriptionAndSummary(phoneSystem, name, transcr, AIResponse.Summary, AIResponse.Sentiment, true);
            });
        }
        else
        {
            // Other engines transcribe the local file inline, so the loop waits for this recording
            // before it takes the next one.
            var transcr = await Transcription.Transcribe(rec.GetLocalPath());
            var AIResponse = await Analyze(rec, transcr);
            await rec.UpdateTranscriptionAndSummary(phoneSystem, name, transcr, AIResponse.Summary, AIResponse.Sentiment, false);
        }
    }

    /// <summary>
    /// Returns a response with null summary and sentiment when no extra features are set, when the
    /// text is empty, or when analysis throws. The error is logged with the recording URL, and the
    /// transcript is still stored by the caller.
    /// </summary>
    private async Task<ChatResponse> Analyze(RecordingData rec, string text)
    {
        try
        {
            var features = Transcription.ExtraFeatures;
            if (features != Features.None && !string.IsNullOrEmpty(text))
            {
                var AIResponse = await Transcription.Analyze(text, features);
                if (string.IsNullOrEmpty(AIResponse.Summary) && AIResponse.Sentiment is null)
                    logger.LogTrace("SPEECH No summary for recording {Id}", rec.Id);
                return AIResponse;
            }
        }
        catch(Exception e)
        {
            logger.LogInformation("{Url}: {ErrorMessage}", rec.RecordingUrl, e.Message);
        }
        return new ChatResponse(null, null);
    }
}
