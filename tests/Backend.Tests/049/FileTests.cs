/*
 * Drives a user's greeting files end to end. A WAV is uploaded into the greetings folder, listed,
 * read back, chosen as the default greeting and deleted. The voicemail root points at a temporary
 * folder so the files can be checked on disk. Along the way the test checks that unplayable audio,
 * missing files and the recordings folder are refused.
 */
using MyPhone.Notifications;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>
/// The user's folders (greetings under VOICEMAILBOX_PATH) and the greetings choice
/// (greetings.xml), asked by a user logged in with the client library.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class FileTests
{
    /// <summary>A short PCM WAV of the kind the server plays (8 kHz, 16 bit, mono).</summary>
    static byte[] Wav()
    {
        // Builds a 44-byte RIFF header followed by 1600 zero bytes. The RIFF size is 36 + 1600 =
        // 1636. The 16-byte fmt chunk gives format 1 (PCM), one channel, 8000 samples per second,
        // a byte rate of 16000 = 8000 × 2, block align 2 and 16 bits. The 1600 data bytes are 800
        // samples, a tenth of a second of silence.
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        var data = new byte[1600];
        w.Write("RIFF"u8); w.Write(36 + data.Length); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(data.Length); w.Write(data);
        return ms.ToArray();
    }

    [Fact]
    public async Task GreetingIsPutListedReadChosenAndDeleted()
    {
        await using var a = await Client.LogIn();
        var root = Directory.CreateTempSubdirectory("vmbox").FullName;
        // Both voicemail parameters point at the temporary root while the returned disposable
        // lives, and files then go under root/Data/<extension number>.
        using var _ = Fixtures.Parameters(("VOICEMAILBOX_PATH", root), ("VOICEMAILBOX_WEBACCESS_URL", root));
        try
        {
            var wav = Wav();
            var put = await a.Request<ResponseAcknowledge>(new RequestPutFile { Folder = UsersFolder.GreetingsFolder, FileName = "hello.wav", Content = wav });
            Assert.True(put.Success, put.Message);
            Assert.True(File.Exists(Path.Combine(root, "Data", a.Number, "hello.wav")));
            // only playable audio is taken
            var bad = await a.Request<ResponseAcknowledge>(new RequestPutFile { Folder = UsersFolder.GreetingsFolder, FileName = "bad.wav", Content = new byte[100] });
            Assert.Equal(ErrorCodes.InvalidMedia, bad.ErrorType);

            var folder = await a.Request<ResponseGetFolder>(new RequestGetFolder { Folder = UsersFolder.GreetingsFolder });
            Assert.Equal(["hello.wav"], folder.Files);
            var file = await a.Request<ResponseFile>(new RequestGetFile { Folder = UsersFolder.GreetingsFolder, FileName = "hello.wav" });
            Assert.Equal(wav, file.Content);

            var set = await a.Request<ResponseAcknowledge>(new RequestSetGreetings { Default = "hello.wav" });
            Assert.True(set.Success, set.Message);
            // The choice is stored in greetings.xml beside the greeting files.
            Assert.Contains("hello.wav", File.ReadAllText(Path.Combine(root, "Data", a.Number, "greetings.xml")));
            Assert.Equal("hello.wav", (await a.Request<ResponseGreetings>(new RequestGetGreetings())).Default);

            var deleted = await a.Request<ResponseAcknowledge>(new RequestDeleteFile { Folder = UsersFolder.GreetingsFolder, File = "hello.wav" });
            Assert.True(deleted.Success, deleted.Message);
            Assert.Equal(ErrorCodes.FileNotFound, (await a.Request<ResponseAcknowledge>(new RequestGetFile { Folder = UsersFolder.GreetingsFolder, FileName = "hello.wav" })).ErrorType);
            Assert.Equal(ErrorCodes.FileNotFound, (await a.Request<ResponseAcknowledge>(new RequestDeleteFile { Folder = UsersFolder.GreetingsFolder, File = "hello.wav" })).ErrorType);
            // personal recordings are not deleted from here
            Assert.Equal(ErrorCodes.NoPermission, (await a.Request<ResponseAcknowledge>(new RequestDeleteFile { Folder = UsersFolder.RecordingFolder, File = "x.wav" })).ErrorType);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
