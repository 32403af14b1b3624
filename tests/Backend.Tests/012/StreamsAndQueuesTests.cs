/*
 * Checks WAV header parsing, a waitable queue, a stream that reports its position, and small
 * helpers for key hashing, size text and accent-blind prefix search. Wav builds a header by hand,
 * so each test can vary rate, bits, channels and format code. WavHeader.TryRead returns null for a
 * header cut short, and a result with IsWav false for data that is not RIFF. IsSupportedAudio
 * accepts only 8 kHz, 16-bit, mono PCM.
 */
using System.Text;
using GenericUtilsNet;
using GenericUtilsNet.CustomStreams;
using GenericUtilsNet.Extensions;
using Xunit;

namespace Backend.Tests.Part012;

public class StreamsAndQueuesTests
{
    /// <summary>
    /// Writes RIFF/WAVE, a padded LIST chunk, a 16-byte fmt chunk and an empty data chunk, then
    /// rewinds to 0 so the reader starts at the header.
    /// </summary>
    static MemoryStream Wav(int rate, int bits, int channels, int format = 1)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true);
        w.Write("RIFF"u8); w.Write(36); w.Write("WAVE"u8);
        // The chunk size 3 is odd, so a pad byte follows; the reader must skip it to land on "fmt
        // ".
        w.Write("LIST"u8); w.Write(3); w.Write(new byte[] { 1, 2, 3, 0 });   // odd chunk with padding before "fmt "
        w.Write("fmt "u8); w.Write(16); w.Write((short)format); w.Write((short)channels);
        // Byte rate is rate × channels × bits / 8 and block align is channels × bits / 8. For 8000
        // Hz, one channel and 16 bits that gives 16000 and 2.
        w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write((short)bits);
        w.Write("data"u8); w.Write(0);
        w.Flush();
        ms.Position = 0;
        return ms;
    }

    [Fact]
    public void WavHeader_AcceptsOnly8kHz16BitMonoPcm()
    {
        var ok = WavHeader.TryRead(Wav(8000, 16, 1));
        Assert.Equal((true, WavHeader.WavFormat.PCM, 8000, 16, 1, 16000), (ok.IsWav, ok.Format, ok.SampleRate, ok.Bit, ok.Channels, ok.BytePerSec));
        Assert.True(ok.IsSupportedAudio(SupportedAudioCheckReason.Playback));
        Assert.False(WavHeader.TryRead(Wav(16000, 16, 1)).IsSupportedAudio());
        Assert.False(WavHeader.TryRead(Wav(8000, 16, 2)).IsSupportedAudio());
        // Format code 7 is not PCM, so the file fails even at 8 kHz mono.
        Assert.False(WavHeader.TryRead(Wav(8000, 8, 1, format: 7)).IsSupportedAudio());
        Assert.False(WavHeader.TryRead(new MemoryStream(Encoding.ASCII.GetBytes("ID3 not a wave file"))).IsWav);
        // Data that stops right after the "fmt " tag gives null.
        Assert.Null(WavHeader.TryRead(new MemoryStream(Encoding.ASCII.GetBytes("RIFF\x10\0\0\0WAVEfmt "))));   // cut short
    }

    [Fact]
    public async Task WaitableQueue_HandsItemsInOrderAndTimesOut()
    {
        using var queue = new WaitableQueue<string>();
        // Dequeue takes a wait in milliseconds and returns null when nothing arrives in time.
        Assert.Null(queue.Dequeue(10));
        queue.Enqueue("a");
        queue.Enqueue("b");
        Assert.Equal("a", queue.Dequeue(-1));
        Assert.Equal("b", await queue.DequeueAsync());
        // An async dequeue on an empty queue stays pending until the next Enqueue completes it.
        var waiting = queue.DequeueAsync();
        Assert.False(waiting.IsCompleted);
        queue.Enqueue("c");
        Assert.Equal("c", await waiting.WaitAsync(TimeSpan.FromSeconds(5)));
        queue.Enqueue("x");
        // Clear drops items still queued, so a later dequeue finds nothing.
        queue.Clear();
        Assert.Null(queue.Dequeue(0));
    }

    [Fact]
    public void ProgressFileStream_ReportsPositionAndCanStopTheWrite()
    {
        var positions = new List<long>();
        using var stream = new ProgressFileStream(new MemoryStream());
        // The callback sees the position after each write; throwing from it aborts the write in
        // progress.
        stream.SetPositionAction(p => { positions.Add(p); if (p > 10) throw new IOException("File size is too big"); });
        stream.Write(new byte[6]);
        stream.Write(new byte[4]);
        Assert.Equal(new long[] { 6, 10 }, positions);
        // 6 + 4 + 1 = 11 is above 10, so the third write fails with the callback's exception.
        Assert.Throws<IOException>(() => stream.Write(new byte[1]));
    }

    [Fact]
    public void KeysSizesAndSearch()
    {
        Assert.Equal(SecurityUtils.GetBasicAPIKeyHash("key-1"), SecurityUtils.GetBasicAPIKeyHash("key-1"));
        Assert.NotEqual(SecurityUtils.GetBasicAPIKeyHash("key-1"), SecurityUtils.GetBasicAPIKeyHash("key-2"));
        // The hash is the same on every call and does not contain the key text.
        Assert.DoesNotContain("key-1", SecurityUtils.GetBasicAPIKeyHash("key-1"));
        Assert.NotEqual(SecurityUtils.GenerateRandomGuid(), SecurityUtils.GenerateRandomGuid());

        // 524288000 / 1048576 = 500, formatted with N1 in the current culture plus " Mb".
        Assert.Equal(500.0.ToString("N1") + " Mb", 524288000UL.GetSizeString());
        // 1073741824 bytes is exactly 1024 Mb, which still stays in Mb.
        Assert.Equal(1024.0.ToString("N1") + " Mb", 1073741824UL.GetSizeString());   // not above 1 GB
        Assert.Equal("512 bytes", 512UL.GetSizeString());

        var ci = System.Globalization.CultureInfo.InvariantCulture.CompareInfo;
        Assert.True(SearchUtils.IsPrefixAccentInvariant(ci, "Émile", "emi"));
        // The prefix is checked against the start of the whole string only, so "Émile" after a
        // hyphen does not count.
        Assert.False(SearchUtils.IsPrefixAccentInvariant(ci, "Jean-Émile", "emi"));
        // Splitting on Separator gives the single words whose starts a search can match.
        Assert.Contains("Émile", "Jean-Émile".Split(SearchUtils.Separator, StringSplitOptions.RemoveEmptyEntries));
    }
}
