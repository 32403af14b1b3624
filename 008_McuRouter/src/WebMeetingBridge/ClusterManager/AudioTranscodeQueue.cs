/*
 * Runs one background worker that takes recordings from a Dataflow BufferBlock and drives each
 * through a fixed sequence: check the WAV file, POST the call details to get either a finished
 * transcript or an upload target, upload the file with GoogleSignedUrlUploader, then PATCH the
 * upload outcome. Append feeds the buffer, and a set of queued ids guarded by a one-slot semaphore
 * keeps the same recording from being queued twice. Start must run before Append or Stop, since
 * both use the buffer and id set it creates. The Finished flag and the cancellation token together
 * end the worker, and transcripts or rejection notices go back through Config.MyPhoneConnector.
 */
using System.Net;
using System.Threading.Tasks.Dataflow;
using GenericUtilsNet;
using Google.Apis.Storage.v1.Data;
using McuRouter;
using Newtonsoft.Json;
using NLog;
using MyPhone.Notifications;
using WMClasses;
using DateTime = System.DateTime;

// ReSharper disable ConvertToUsingDeclaration

namespace WebMeetingBridge.ClusterManager
{
    public static class AudioTranscodeQueue
    {
        private static Task? TaskLoop;
        private static CancellationTokenSource? TokenSource;

        /// <summary>
        /// Set by Stop or by a status 588 reply; once true, Append drops new items and the worker
        /// leaves its loop after the current item.
        /// </summary>
        private static bool Finished;
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        private static readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Ids appended but not yet taken by the worker; Append consults it to skip duplicates.
        /// </summary>
        private static HashSet<string>? QueuedIds;
        private static System.Threading.Tasks.Dataflow.BufferBlock<AudioTranscodeItem>? Queue;
        private static ApiReplyParser? ApiReplyParser;


        public static void Start()
        {
            MyLog.Debug("AudioTranscodeQueue starting");

            // A second Start is a no-op while a buffer or worker exists; Stop clears both so
            // Restart can start again.
            if (Queue != null || TaskLoop != null)
            {
                MyLog.Warn("AudioTranscodeQueue already started");
                return;
            }
            
            TokenSource = new CancellationTokenSource();
            ApiReplyParser = new McuRouterReplyParser();
            Queue = new System.Threading.Tasks.Dataflow.BufferBlock<AudioTranscodeItem>();
            QueuedIds = new HashSet<string>();
            Finished = false;
            TaskLoop = Task.Run(MainLoopAsync);
            MyLog.Debug("AudioTranscodeQueue started");
        }

        public static void Restart()
        {
            Stop();
            Start();
        }
        
        public static void Stop()
        {
            MyLog.Info("AudioTranscodeQueue stopping");
            // Completing the buffer makes a pending ReceiveAsync fail, and cancelling the token
            // interrupts any retry delay, so the Wait below returns once the current step stops.
            // Items still buffered are discarded when Queue is set to null.
            Queue.Complete();
            ApiRequestSender.Stop();
            Finished = true;
            TokenSource.Cancel();
            // Blocks the calling thread until the worker has exited.
            TaskLoop?.Wait();
            Queue = null;
            TaskLoop = null;
            MyLog.Info("AudioTranscodeQueue stopped");
        }

        public static async Task Append(AudioInfo ai)
        {
            if(Finished)
                return;
            
            await semaphoreSlim.WaitAsync();
            try
            {
                // Duplicates are detected by recording id only; a second Append with the same id
                // is dropped while the first is still waiting, even if its other details differ.
                if (QueuedIds.Contains((ai.Id)))
                {
                    MyLog.Info("{0} already queued, skipping", ai.Id);
                    return;
                }

                var item = new AudioTranscodeItem
                {
                    AudioInfo = ai,
                    Ts = DateTime.UtcNow,
                    Status = TranscodeStatus.Unknown
                };

                MyLog.Debug("Adding new transcode {0}: {1}", item.AudioInfo.Id, item.AudioInfo.CallerNumber);
                QueuedIds.Add(ai.Id);
                // The buffer is created without a capacity, so this send does not wait for the
                // worker.
                await Queue.SendAsync(item);
                MyLog.Debug("Added to queue, tot={0}", Queue.Count);
            }
            catch (Exception e)
            {
                MyLog.Error(e);
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }


        private static async Task MainLoopAsync()
        {
            MyLog.Debug("AudioTranscodeQueue Loop");
            while (!Finished)
            {
                try
                {
                    var reply = new ApiReply();
                    var count = 1;
                    // Waits for the next item; this throws InvalidOperationException once the
                    // buffer is completed and empty, or a cancellation exception when the token
                    // fires, both caught below so the loop can recheck Finished.
                    var at = await Queue.ReceiveAsync(TokenSource.Token);

                    if (at == null)
                        continue;

                    await semaphoreSlim.WaitAsync();
                    try
                    {
                        // The id leaves the set as soon as the item is taken, before any checks,
                        // so the same recording can be appended again while it is being processed
                        // or after it fails.
                        QueuedIds.Remove(at.AudioInfo.Id);
                        MyLog.Debug("Removed from hashset {0}", at.AudioInfo.Id);
                    }
                    catch (Exception e)
                    {
                        MyLog.Error(e);
                    }
                    finally
                    {
                        semaphoreSlim.Release();
                    }
                    
                    MyLog.Debug("Processing item {0}", at.AudioInfo.Id);
                    
                    double duration;

                    // The stream lives only until the end of this if-block, so the file is closed
                    // again before the upload step reads it.
                    if (File.Exists(at.AudioInfo.File))
                    {
                        using var fs = new FileStream(at.AudioInfo.File, FileMode.Open, FileAccess.Read);
                        var wh = WavHeader.TryRead(fs);

                        if (wh == null)
                        {
                            MyLog.Error("AudioTranscode {0} Invalid WAV file detected", at.AudioInfo.File);
                            continue;
                        }

                        // Only 8 kHz, 16-bit, mono PCM is accepted; anything else is logged and
                        // dropped without notifying anyone.
                        if (wh.IsWav == false || wh.Format != WavHeader.WavFormat.PCM || wh.SampleRate != 8000
                                              || wh.Bit != 16 || wh.Channels != 1)
                        {
                            MyLog.Error("AudioTranscode {0} Invalid WAV format detected fmt={1} sr={2} bit={3} ch={4}",
                                at.AudioInfo.File, wh.Format, wh.SampleRate, wh.Bit, wh.Channels);
                            continue;
                        }

                        // Duration is whole file size over the header's byte rate, so header bytes
                        // count too: 160,044 bytes at 16,000 bytes per second gives 10.00275,
                        // rounded to 10.0 seconds.
                        duration = Math.Round(Convert.ToDouble(fs.Length / (double)wh.BytePerSec), 2);
                        MyLog.Debug("File {0} length {1} duration {2}s", at.AudioInfo.File, fs.Length, duration);

                        // Recordings outside the configured range are answered with a notice sent
                        // as transcript text instead of being sent for transcription.
                        if (duration > Config.MaxCallDurationSeconds)
                        {
                            MyLog.Error("AudioTranscode {0} File too long - MAXCALLDURATION={1}s detected {2}s {3} bytes", at.AudioInfo.File,Config.MaxCallDurationSeconds, duration, fs.Length);
                            await SendTranscriptMessageAsync(at, "Unable to transcribe. The audio file is too long.");
                            continue;
                        }

                        if (duration < Config.MinCallDurationSeconds)
                        {
                            MyLog.Warn("AudioTranscode {0} File too short - MINCALLDURATION={1}s detected {2}s {3} bytes", at.AudioInfo.File, Config.MinCallDurationSeconds, duration, fs.Length);
                            await SendTranscriptMessageAsync(at, "Unable to transcribe. The audio file is too short.");
                            continue;
                        }
                    }
                    else
                    {
                        MyLog.Error("AudioTranscode {0} File not found", at.AudioInfo.File);
                        continue;
                    }
                    
                    // Call POST with call information to the server
                    var cmd = new ApiRequestAiConversion(
                        at.AudioInfo.CallerNumber,
                        at.AudioInfo.Id+"@"+Portal.PbxFqdn,
                        at.AudioInfo.File,
                        at.AudioInfo.Type==MyPhone.Notifications.AudioPriority.Voicemail ? 1:0,
                        at.AudioInfo.CallerNumber,
                        at.AudioInfo.CallerName,
                        at.AudioInfo.CalleeNumber,
                        at.AudioInfo.CalleeName
                        );

                    // An Attempts value of 0 means retry without limit; otherwise count runs from
                    // 1 to Attempts, so Attempts 3 gives three tries. The loop also ends on
                    // success, on status 588, or when cancellation throws out of Task.Delay.
                    while (cmd.Attempts == 0 || count <= cmd.Attempts)
                    {
                        MyLog.Info("API POST Request attempt {0} {1}/{2}", cmd.CallId, count, cmd.Attempts);
                        reply = await ApiRequestSender.Send(cmd, ApiReplyParser, TokenSource);

                        if (reply.Result) // true if HTTP Code 200 and parse ok
                        {
                            MyLog.Info("API POST Request {0} OK", cmd.CallId);
                            break;
                        }
                        
                        MyLog.Warn("API POST Request Failed: {0} {1} waiting={2}", cmd.CallId, reply.HttpError, Queue.Count);
                        
                        // Status 588 stops the whole queue, not just this item: Finished is set,
                        // the item is dropped below, and the outer loop then exits.
                        if (reply.HttpResultCode == (HttpStatusCode)588)
                        {
                            MyLog.Error("BRIVOLIA AI Transcription not available");
                            Finished = true;
                            break;
                        }

                        var del = cmd.Delay;
                        // Jitter of about ten percent either way: with Delay 30 this is 30 - 3 +
                        // Next(6), giving 27 to 32 seconds; below 5 the random range is 0 and
                        // Next(0) returns 0, so the wait is Delay minus Delay/10.
                        var delRand = del - del / 10 + Random.Shared.Next(del * 2 / 10);
                        count++;

                        MyLog.Debug("API POST Request {0} retry in {1} seconds", cmd.CallId, delRand);
                        // ReSharper disable once MethodSupportsCancellation
                        await Task.Delay(delRand * 1000, TokenSource.Token);
                    }

                    // Nothing in this class puts the item back; it returns only if Append is
                    // called again with its id.
                    if (reply.Result == false) // could not get an upload URL
                    {
                        MyLog.Error("AudioTranscode {0} POST Request failed - waiting for reschedule", cmd.CallId);
                        continue;
                    }

                    // Already transcribed?
                    if (reply.Result && ((JRequestAiConversionReply)reply.Reply).Transcript != null)
                    {
                        // A non-null Transcript in the POST reply means the recording was already
                        // transcribed: its rawtext entry is sent back and the upload and PATCH
                        // steps are skipped.
                        var txt = "";

                        try
                        {
                            txt = (string)((JRequestAiConversionReply)reply.Reply).Transcript["rawtext"];
                            await SendTranscriptMessageAsync(at, txt);
                            continue;
                        }
                        catch (Exception e)
                        {
                            // Any failure reading rawtext or sending it is only logged, and the
                            // item is dropped without a PATCH.
                            MyLog.Warn("Invalid JSON data: {0}", e.Message);
                            continue;
                        }
                    }
                    
                    // Upload the file
                    var uploadSuccess = false;
                    // Sent in the PATCH below; it keeps the last upload exception text, or File
                    // Not Found, and stays empty if no attempt failed.
                    var errorMessage = "";
                    
                    // Rechecked because the file may have been removed since it was validated.
                    if (File.Exists(cmd.FileName))
                    {
                        for (var attempts = 0; cmd.Attempts == 0 || attempts < cmd.Attempts; attempts++)
                        {
                            try
                            {
                                MyLog.Info("Signed URL Upload attempt {0} {1}/{2}", cmd.CallId, attempts, cmd.Attempts);
                                // Each attempt builds a fresh uploader from the same POST reply
                                // and file.
                                var gcu = new GoogleSignedUrlUploader((JRequestAiConversionReply)reply.Reply, cmd.FileName, TokenSource);
                                await gcu.UploadAsync();
                                uploadSuccess = true;
                                break;
                            }
                            catch (Exception e)
                            {
                                errorMessage = e.Message;
                                MyLog.Error(errorMessage);
                            }

                            // Reached only after a failed attempt, using the same jittered wait as
                            // the POST loop.
                            var del = cmd.Delay;
                            var delRand = del - del / 10 + Random.Shared.Next(del * 2 / 10);
                            
                            MyLog.Warn("Signed URL Upload Failed {0} retry in {1} seconds", cmd.CallId, delRand);
                            // ReSharper disable once MethodSupportsCancellation
                            await Task.Delay(delRand * 1000, TokenSource.Token);
                        }

                        // A failed upload still goes on to the PATCH, which carries errorMessage.
                        if(!uploadSuccess)
                            MyLog.Error("AudioTranscode {0} Signed URL Upload failed - waiting for reschedule", cmd.CallId);
                    }
                    else
                    {
                        MyLog.Error("Cannot upload wav, file not found: {0}", cmd.FileName);
                        errorMessage = "File Not Found";
                    }

                    // Reset so the PATCH loop gets its own attempt count.
                    count = 1;

                    // Update PATCH call with good or bad result of the upload
                    cmd = new ApiRequestAiConversion(
                        at.AudioInfo.CallerNumber,
                        at.AudioInfo.Id+"@"+Portal.PbxFqdn,
                        at.AudioInfo.File,
                        at.AudioInfo.Type==MyPhone.Notifications.AudioPriority.Voicemail ? 1 : 0,
                        null,
                        null,
                        null,
                        null,
                        errorMessage,
                        1
                    );

                    // Same retry and jitter rules as the POST loop, except that status 588 is
                    // retried like any other failure.
                    while (cmd.Attempts == 0 || count <= cmd.Attempts)
                    {
                        MyLog.Info("API PATCH Request attempt {0} {1}/{2}", cmd.CallId, count, cmd.Attempts);
                        reply = await ApiRequestSender.Send(cmd, ApiReplyParser, TokenSource);

                        if (reply.Result) // true if HTTP Code 200 and parse ok
                        {
                            MyLog.Info("API PATCH Request {0} OK", cmd.CallId);
                            break;
                        }
                        
                        MyLog.Warn("API PATCH Request Failed: {0} {1} waiting={2}", cmd.CallId, reply.HttpError, Queue.Count);

                        var del = cmd.Delay;
                        var delRand = del - del / 10 + Random.Shared.Next(del * 2 / 10);
                        count++;

                        MyLog.Debug("API PATCH Request {0} retry in {1} seconds", cmd.CallId, delRand);
                        // ReSharper disable once MethodSupportsCancellation
                        await Task.Delay(delRand * 1000, TokenSource.Token);
                    }

                    if (reply.Result == false)
                    {
                        MyLog.Error("AudioTranscode {0} PATCH Request failed - waiting for reschedule", cmd.CallId);
                        continue;
                    }
                }
                catch (TaskCanceledException)
                {
                    // Raised by ReceiveAsync or Task.Delay when Stop completes the buffer or
                    // cancels the token; the while condition then sees Finished and ends the loop.
                    continue; // we will end
                }
                catch (InvalidOperationException)
                {
                    continue; // we will end
                }
                catch (Exception e)
                {
                    // Any other exception drops only the current item; the worker keeps running.
                    MyLog.Error("MainLoopAsync exception:");
                    MyLog.Error(e);
                }
            }
            MyLog.Debug("AudioTranscodeQueue Loop end");
        }

        /// <summary>
        /// Wraps text as a single successful AudioTranscode with empty summary and sentiment and
        /// sends it through Config.MyPhoneConnector; the too-long and too-short notices travel this
        /// same path with Success true.
        /// </summary>
        private static async Task SendTranscriptMessageAsync(AudioTranscodeItem at, string text)
        {
            var item = new AudioTranscode
            {
                Success = true,
                Id = at.AudioInfo.Id,
                Transcription = text,
                Summary = "",
                SentimentText = "",
                SentimentScore = null
            };
            
            var msgout = new ResponseAudioTranscode();
            msgout.TranscodingResults.Add(item);
            var retmsg = await Config.MyPhoneConnector.Send(msgout);
            MyLog.Info(retmsg);
        }
    }
}
