/*
 * Tests chat file transfer between two fresh extensions. RequestSendChatFile answers with a file
 * in the uploading state carrying a token. The sender posts the bytes to the management console's
 * uploadchatfile endpoint under its session, and the receiver sees the file in a chat message. The
 * image test then checks the dimensions, the preview and who may download. The sound test polls
 * the server's file record until it is typed as audio, then checks its duration.
 */
using System.Net;
using MyPhone.Notifications;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>
/// Chat files: sent by a request that reserves an upload token, uploaded to 067's
/// uploadchatfile endpoint, previewed (FreeImage) and downloaded by the other party.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class ChatFileTests
{
    /// <summary>A 24-bit BMP of 40x30 pixels.</summary>
    static byte[] Bmp()
    {
        // Each 40-pixel row takes 120 bytes, a multiple of 4, so rows need no padding; pixel data
        // is 120 × 30 = 3600 bytes.
        const int w = 40, h = 30, row = w * 3;
        var ms = new MemoryStream();
        var o = new BinaryWriter(ms);
        // The file size written is 54 + 3600 = 3654, where 54 is the size of the two headers and
        // also the pixel offset written last.
        o.Write("BM"u8); o.Write(54 + row * h); o.Write(0); o.Write(54);
        o.Write(40); o.Write(w); o.Write(h); o.Write((short)1); o.Write((short)24); o.Write(0); o.Write(row * h); o.Write(2835); o.Write(2835); o.Write(0); o.Write(0);
        // Filler pixel bytes cycling through 0 to 250.
        for (var i = 0; i < row * h; i++) o.Write((byte)(i % 251));
        return ms.ToArray();
    }

    [Fact]
    public async Task FileIsUploadedByTokenPreviewedAndDownloaded()
    {
        await using var a = await ChatClient.New();
        await using var b = await ChatClient.New();
        await ChatSwitch.On(a);

        var sent = await a.Request<NotificationChatFileProgress>(new RequestSendChatFile { Name = "pic.bmp", Party = b.Number });
        Assert.Equal(ChatFileState.CF_Uploading, sent.File.FileState);

        using var http = Part067.ManagementConsoleHost.Client();
        var bmp = Bmp();
        // The token from FileLink addresses the upload, and the sender's session id goes in the
        // MyPhoneSession header.
        var upload = new HttpRequestMessage(HttpMethod.Post, "MyPhone/uploadchatfile/" + sent.File.FileLink) { Content = new ByteArrayContent(bmp) };
        upload.Headers.Add("MyPhoneSession", a.Channel.SessionId);
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(upload)).StatusCode);

        var file = await b.WaitFor<ResponseMyMessages, ChatFile>(r => r.Messages.FirstOrDefault(m => m.File?.FileName == "pic.bmp")?.File);
        var link = file.FileLink;
        // Ready waits for the preview to be made before the image's sizes are read.
        var ready = await Ready(link);
        Assert.Equal(40, ready.Width);
        Assert.Equal(30, ready.Height);
        Assert.True(ready.HasPreview);

        // With b's session id, the download is byte for byte the uploaded BMP.
        Assert.Equal(bmp, await http.GetByteArrayAsync($"MyPhone/downloadchatfile/{link}?sessionId={b.Channel.SessionId}"));
        var preview = await http.GetByteArrayAsync($"MyPhone/downloadchatfile/{link}.preview");
        // The preview starts with FF D8, the JPEG start-of-image marker, although a BMP was
        // uploaded.
        Assert.Equal([0xFF, 0xD8], preview[..2]);
        // the full file only for a session, and no file for an unknown token
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync($"MyPhone/downloadchatfile/{link}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"MyPhone/downloadchatfile/{Guid.NewGuid():N}?sessionId={b.Channel.SessionId}")).StatusCode);
    }

    [Fact]
    public async Task SoundFileGetsItsMediaFacts()
    {
        await using var a = await ChatClient.New();
        await using var b = await ChatClient.New();
        await ChatSwitch.On(a);
        var sent = await a.Request<NotificationChatFileProgress>(new RequestSendChatFile { Name = "voice.wav", Party = b.Number });

        // 100 ms of 8 kHz 16-bit mono sound
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The RIFF size is the 36 header bytes that follow it plus the 1600 data bytes.
        w.Write("RIFF"u8); w.Write(36 + 1600); w.Write("WAVE"u8);
        // PCM format, 1 channel, 8000 samples/s, byte rate 8000 × 2 = 16000, block align 2, 16
        // bits per sample.
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        // 1600 bytes of silence are 800 samples, and 800 / 8000 s is the 100 ms duration checked
        // below.
        w.Write("data"u8); w.Write(1600); w.Write(new byte[1600]);
        using var http = Part067.ManagementConsoleHost.Client();
        var upload = new HttpRequestMessage(HttpMethod.Post, "MyPhone/uploadchatfile/" + sent.File.FileLink) { Content = new ByteArrayContent(ms.ToArray()) };
        upload.Headers.Add("MyPhoneSession", a.Channel.SessionId);
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(upload)).StatusCode);

        var file = await b.WaitFor<ResponseMyMessages, ChatFile>(r => r.Messages.FirstOrDefault(m => m.File?.FileName == "voice.wav")?.File);
        // The media facts appear only some time after the upload, so the record is polled until
        // its type is audio.
        var facts = await Fixtures.Until(() => MyPhoneServer.Common.ChatFilesManager.GetFileByToken(file.FileLink), f => f?.FileType == FileType.FT_Audio);
        Assert.Equal(FileType.FT_Audio, facts.FileType);
        Assert.Equal(100, facts.DurationMs);
    }

    static async Task<MyPhoneServer.Common.ChatFilesManager.ChatFileRunTime> Ready(string token)
    {
        var file = await MyPhoneServer.Common.ChatFilesManager.GetFileByToken(token);
        Assert.NotNull(file);
        // Waits at most 10 s for the preview signal; a timeout shows up in the caller's HasPreview
        // assertion.
        file.WaitForPreview.WaitOne(TimeSpan.FromSeconds(10));
        return file;
    }
}
