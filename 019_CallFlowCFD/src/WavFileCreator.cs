/*
 * Writes raw audio as a WAV file: CreateWavFile reads the whole source stream into memory, then
 * writes a PCM header sized from that byte count followed by the bytes unchanged. The header
 * fields come from the channel count and sample rate passed in; CreateWavFile always passes one
 * channel at 8000 Hz. PackageInt turns each numeric field into little-endian bytes of the width
 * the header needs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CallFlow.CFD
{
	public static class WavFileCreator
	{
		private static readonly byte[] RIFF_HEADER = { (byte)'R', (byte)'I', (byte)'F', (byte)'F' };
		private static readonly byte[] FORMAT_WAVE = { (byte)'W', (byte)'A', (byte)'V', (byte)'E' };
		private static readonly byte[] FORMAT_TAG = { (byte)'f', (byte)'m', (byte)'t', (byte)' ' };
		private static readonly byte[] AUDIO_FORMAT = { (byte)1, (byte)0 }; // Format = 1 for PCM
		private static readonly byte[] SUBCHUNK_ID = { (byte)'d', (byte)'a', (byte)'t', (byte)'a' };

		private const int BYTES_PER_SAMPLE = 2;

		/// <summary>
		/// Writes the RIFF header, a 16-byte fmt chunk for PCM with 16 bits per sample, and the
		/// data chunk header; fields must go in exactly this order.
		/// </summary>
		private static async Task WriteHeader(FileStream outputFileStream, int soundDataSize, int channelCount, int sampleRate)
		{
			// Two bytes per sample per channel; mono at 8000 Hz gives 16000 bytes per second and a
			// block align of 2.
			int byteRate = sampleRate * channelCount * 2;
			int blockAlign = channelCount * 2;

			await outputFileStream.WriteAsync(RIFF_HEADER);
			await outputFileStream.WriteAsync(PackageInt(soundDataSize + 36, 4).AsMemory(0, 4));
			await outputFileStream.WriteAsync(FORMAT_WAVE);
			await outputFileStream.WriteAsync(FORMAT_TAG);
			await outputFileStream.WriteAsync(PackageInt(16, 4).AsMemory(0, 4));
			await outputFileStream.WriteAsync(AUDIO_FORMAT);
			await outputFileStream.WriteAsync(PackageInt(channelCount, 2).AsMemory(0, 2));
			await outputFileStream.WriteAsync(PackageInt(sampleRate, 4).AsMemory(0, 4));
			await outputFileStream.WriteAsync(PackageInt(byteRate, 4).AsMemory(0, 4));
			await outputFileStream.WriteAsync(PackageInt(blockAlign, 2).AsMemory(0, 2));
			await outputFileStream.WriteAsync(PackageInt(16, 2).AsMemory(0, 2));
			await outputFileStream.WriteAsync(SUBCHUNK_ID);
			await outputFileStream.WriteAsync(PackageInt(soundDataSize, 4).AsMemory(0, 4));
		}

		/// <summary>
		/// Little-endian encoding truncated to 2 or 4 bytes; 8000 as 4 bytes is 0x40 0x1F 0x00
		/// 0x00, and any other width throws.
		/// </summary>
		private static byte[] PackageInt(int source, int length = 2)
		{
			switch (length)
			{
				case 2:
				case 4:
					break;

				default:
					throw new ArgumentException("length must be either 2 or 4", nameof(length));
			}

			var bytes = new byte[length];

			bytes[0] = (byte)(source & 0xFF);
			bytes[1] = (byte)((source >> 8) & 0xFF);

			if (length == 4)
			{
				bytes[2] = (byte)((source >> 16) & 0xFF);
				bytes[3] = (byte)((source >> 24) & 0xFF);
			}

			return bytes;
		}

		private static async Task<byte[]> StreamToBytes(Stream s)
		{
			using (var ms = new MemoryStream())
			{
				await s.CopyToAsync(ms);

				return ms.ToArray();
			}
		}

		/// <summary>
		/// Loads the whole stream into memory first because the data size must be written in the
		/// header before the audio.
		/// </summary>
		public static async Task CreateWavFile(Stream dataStream, string fileName)
		{
			byte[] soundData = await StreamToBytes(dataStream);

			using (var outputFileStream = File.Create(fileName))
			{
				await WriteHeader(outputFileStream, soundData.Length, 1, 8000);
				await outputFileStream.WriteAsync(soundData);
			}
		}
	}
}
