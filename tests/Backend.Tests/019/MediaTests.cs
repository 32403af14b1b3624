/*
 * Runs call-flow media steps inside a TestFlow built on the shared host fixture and checks the
 * mail, CSV rows and WAV files they produce. For mail, a loopback SMTP listener is started first,
 * the step is pointed at its port, and the test awaits the text the listener returns once the
 * client quits or closes. The survey test runs two flows against one CSV path, so the second run
 * appends under the header the first wrote. The speech tests check the WAV header sizes and that a
 * counting engine runs once for each distinct voice and text.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CallFlow.CFD;
using SOLLAVEX.Configuration;
using Parameter = CallFlow.CFD.Parameter;
using Xunit;

namespace Backend.Tests.Part019;

/// <summary>The steps that make files and mail from the call: recording mailed, survey answers to CSV, speech cached as WAV files.</summary>
public class MediaTests(CfdHostFixture host) : IClassFixture<CfdHostFixture>
{
    /// <summary>A mail server on 127.0.0.1 that takes one message and gives its text.</summary>
    private static (int port, Task<string> message) SmtpListener()
    {
        // Port 0 lets the system choose a free port, so tests running in parallel each get their
        // own listener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Only one connection is served. It is accepted in the background, so the port can be
        // handed out before the mail step connects.
        var message = Task.Run(async () =>
        {
            try
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                // An SMTP client waits for the 220 greeting before sending its first command.
                await writer.WriteLineAsync("220 test ESMTP");
                var data = new StringBuilder();
                // The loop also ends when the client closes the stream, because ReadLineAsync then
                // returns null.
                while (await reader.ReadLineAsync() is { } line)
                {
                    var command = line.ToUpperInvariant();
                    if (command.StartsWith("DATA"))
                    {
                        await writer.WriteLineAsync("354 end with .");
                        // The body is gathered line by line up to the lone "." terminator. It
                        // holds the headers and the base64 attachments exactly as sent, with
                        // dot-stuffing left in place.
                        while (await reader.ReadLineAsync() is { } d && d != ".")
                            data.AppendLine(d);
                        await writer.WriteLineAsync("250 queued");
                    }
                    else if (command.StartsWith("QUIT"))
                    {
                        await writer.WriteLineAsync("221 bye");
                        break;
                    }
                    else
                    {
                        // Any other command, such as EHLO, MAIL FROM or RCPT TO, is simply
                        // accepted.
                        await writer.WriteLineAsync("250 OK");
                    }
                }
                return data.ToString();
            }
            finally
            {
                // Stopping in finally frees the port even if the client disconnects early or a
                // read throws.
                listener.Stop();
            }
        });
        // LocalEndpoint shows the chosen port only after Start, so it is read at this point.
        return (((IPEndPoint)listener.LocalEndpoint).Port, message);
    }

    // Job: the caller's message is recorded until a digit, then mailed as a WAV attachment through
    // the SMTP server the flow names.
    [Fact]
    public async Task Recording_is_mailed_to_the_flows_mail_server()
    {
        using var flow = new TestFlow(host.Module);
        // The recording is preset with marker bytes so that their base64 form can be found in the
        // mailed attachment.
        flow.Call.Recording = new MemoryStream(Encoding.ASCII.GetBytes("RIFF-recorded-message"));
        var (port, message) = SmtpListener();
        var record = flow.Create<RecordAndEmailComponent>("voicemail");
        record.Beep = false;
        record.TerminateByDtmf = true;
        record.MaxTime = 60000;
        // With server settings off, the Server and Port set below send the mail to the listener.
        record.UseServerSettings = false;
        record.Server = "127.0.0.1";
        record.Port = port;
        record.EnableSSL = false;
        record.From = "pbx@example.com";
        // Recipients are given separated by "; ". The assertion below expects the To header to
        // join them with ", ".
        record.To = "sales@example.com; boss@example.com";
        record.Subject = "New message";
        record.Body = "A caller left a message.";
        flow.Root = record;

        flow.PostStartEvent();
        Assert.Equal(EventResults.Wait, await flow.Next());
        Assert.True(flow.Call.Recorded);
        // Because TerminateByDtmf is on, '#' ends the recording. The step then mails it and moves
        // on.
        flow.PostDTMFReceivedEvent('#');
        Assert.Equal(EventResults.MoveToNextComponent, await flow.Next());

        // WaitAsync bounds the wait, so a mail that never arrives fails after 20 seconds instead
        // of hanging the test.
        var text = await message.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Contains("Subject: New message", text);
        Assert.Contains("To: sales@example.com, boss@example.com", text);
        Assert.Contains("Recording.wav", text);
        Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("RIFF-recorded-message")), text);
    }

    // Errors of the mail step: an attachment that isn't there fails the step, unless missing ones
    // are to be left out; the mail then goes without it.
    [Fact]
    public async Task Mail_step_with_a_missing_attachment_fails_unless_it_is_left_out()
    {
        using var flow = new TestFlow(host.Module);
        var mail = flow.Create<EMailSenderComponent>("mail");
        mail.UseServerSettings = false;
        mail.Server = "127.0.0.1";
        mail.EnableSSL = false;
        mail.From = "pbx@example.com";
        mail.ToHandler = () => "sales@example.com";
        mail.SubjectHandler = () => "Survey results";
        // This path names a file that does not exist, which makes the attachment missing.
        mail.Attachments.Add(new MailAttachment("results.csv", () => Path.Combine(TestEnvironment.AppData, "no-such-file.csv")));
        var (port, message) = SmtpListener();
        mail.PortHandler = () => port;

        // Start is called directly with the flow's variables rather than through a posted event,
        // so the exception surfaces here instead of in flow.Errors.
        await Assert.ThrowsAsync<FileNotFoundException>(() => mail.Start(flow.Variables));
        mail.IgnoreMissingAttachments = true;
        // The same component is started again. With missing attachments ignored, it sends the mail
        // without the file.
        Assert.Equal(EventResults.MoveToNextComponent, await mail.Start(flow.Variables));
        var text = await message.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Contains("Subject: Survey results", text);
        Assert.DoesNotContain("results.csv", text);
    }

    // Job: a survey asks its questions by keypad, and the answers (after the flow's parameters) are
    // added as a row to the CSV file, under a header row written once; a wrong digit asks again.
    [Fact]
    public async Task Survey_answers_are_added_to_the_csv_file()
    {
        // A fresh GUID folder means the CSV starts out absent, so only the first run writes the
        // header row.
        var csv = Path.Combine(TestEnvironment.AppData, "surveys", Guid.NewGuid().ToString("N"), "results.csv");
        // The first run answers yes ('1') and the second answers no ('2'). Both rate 4.
        for (var run = 0; run < 2; run++)
        {
            using var flow = new TestFlow(host.Module);
            var survey = flow.Create<SurveyComponent>("survey");
            survey.RecordingsPath = Path.Combine(TestEnvironment.AppData, "surveys", "recordings");
            survey.ExportToCSVFileHandler = () => csv;
            survey.Timeout = 60000;
            survey.Parameters.Add(new Parameter("Caller", () => "5550100"));
            survey.SurveyQuestions.Add(new YesNoSurveyQuestion("Satisfied", [new AudioFilePrompt(() => "/prompts/q1.wav")], '1', '2'));
            survey.SurveyQuestions.Add(new RangeSurveyQuestion("Rating", [new AudioFilePrompt(() => "/prompts/q2.wav")], ['1', '2', '3', '4', '5']));
            flow.Root = survey;

            flow.PostStartEvent();
            Assert.Equal(EventResults.Wait, await flow.Next());
            // Ending the first question's prompt leads to one more handled event, which is awaited
            // without checking its result.
            flow.FinishPrompt();
            await flow.Next();
            flow.PostDTMFReceivedEvent('9'); // neither yes nor no: the question again
            Assert.Equal(EventResults.Wait, await flow.Next());
            flow.PostDTMFReceivedEvent(run == 0 ? '1' : '2');
            Assert.Equal(EventResults.Wait, await flow.Next());
            // '4' is in the Rating range and is the last answer, so the survey finishes.
            flow.PostDTMFReceivedEvent('4');
            Assert.Equal(EventResults.MoveToNextComponent, await flow.Next());
        }
        // Each row lists the parameters first, then the answers in question order, with yes/no
        // answers stored as YES and NO.
        Assert.Equal(["Caller,Satisfied,Rating", "5550100,YES,4", "5550100,NO,4"], File.ReadAllLines(csv));
    }

    private sealed class CountingEngine : AbsTextToSpeechEngine
    {
        /// <summary>
        /// Counts the conversions. Interlocked keeps the count right if prompts convert at the same
        /// time.
        /// </summary>
        public int Calls;
        public override async Task ConvertTextToSpeech(string fileName, string voiceName, TextToSpeechAudioPrompt.TextToSpeechVoiceTypes voiceType, TextToSpeechAudioPrompt.TextToSpeechFormats format, string text)
        {
            Interlocked.Increment(ref Calls);
            // Writing the voice and text instead of audio lets the cached file show which voice
            // made it.
            await File.WriteAllTextAsync(fileName, voiceName + ":" + text);
        }
    }

    // Job: speech audio saved as a PCM WAV file whose RIFF size is the file's length less 8.
    [Fact]
    public async Task Speech_audio_is_saved_with_a_consistent_wav_header()
    {
        // GetTempFileName creates an empty file, which CreateWavFile then overwrites.
        var file = Path.GetTempFileName();
        try
        {
            await WavFileCreator.CreateWavFile(new MemoryStream(new byte[1600]), file);
            var wav = await File.ReadAllBytesAsync(file);
            // The file is a 44-byte PCM header plus 1600 data bytes, 1644 in all.
            Assert.Equal(44 + 1600, wav.Length);
            // The RIFF size at offset 4 excludes the "RIFF" id and the size field itself: 1644 - 8
            // = 1636.
            Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
            // Offset 40 holds the data chunk size, which counts only the 1600 sound bytes.
            Assert.Equal(1600, BitConverter.ToInt32(wav, 40));
        }
        finally
        {
            File.Delete(file);
        }
    }

    // Job: speech made once for a voice and text and then taken from the project's WAV cache (kept in
    // the CFD_TTS_CACHE_<project> parameter); another voice makes a new file.
    [Fact]
    public async Task Speech_prompts_are_made_once_and_then_taken_from_the_cache()
    {
        // A random project name gives a cache parameter no earlier run has used, so the first
        // request must convert.
        var project = "tts" + Guid.NewGuid().ToString("N")[..8];
        using var flow = new TestFlow(host.Module, project);
        var engine = new CountingEngine();
        Directory.CreateDirectory(Path.Combine(CfdHostFixture.PromptPath, "Callflows", project)); // the project's audio folder, as installed
        // A new prompt object is built for each request, so any reuse has to come from the cache
        // rather than from state held inside one prompt.
        TextToSpeechAudioPrompt Prompt(string voice) => new(flow.Call, "test-flow", engine, voice, TextToSpeechAudioPrompt.TextToSpeechVoiceTypes.Neural,
            TextToSpeechAudioPrompt.TextToSpeechFormats.ssml, () => "<speak>Welcome</speak>");
        try
        {
            var first = (await Prompt("en-US-A").GetFileNames(project, flow.TempFiles)).Single();
            var again = (await Prompt("en-US-A").GetFileNames(project, flow.TempFiles)).Single();
            var other = (await Prompt("en-US-B").GetFileNames(project, flow.TempFiles)).Single();

            Assert.Equal(first, again);
            Assert.NotEqual(first, other);
            // Only the first "en-US-A" request and the "en-US-B" request reach the engine, so it
            // is called twice.
            Assert.Equal(2, engine.Calls);
            Assert.StartsWith(Path.Combine(CfdHostFixture.PromptPath, "Callflows", project), first);
            Assert.Equal("en-US-A:<speak>Welcome</speak>", File.ReadAllText(first));
            Assert.Contains(Path.GetFileName(first), PhoneSystem.Root.GetParameterValue("CFD_TTS_CACHE_" + project.ToUpperInvariant()));
        }
        finally
        {
            // The parameter name uses the uppercased project name. The ?. covers the case where no
            // parameter was ever created.
            PhoneSystem.Root.GetParameterByName("CFD_TTS_CACHE_" + project.ToUpperInvariant())?.Delete();
        }
    }
}
