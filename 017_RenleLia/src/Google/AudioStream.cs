/*
 * Streams a WAV recording as the JSON body of a speech-recognition request, so the whole file is
 * never held in memory. The constructor opens and validates the file through RiffChunker. Read
 * then emits the body in three stages: the config and the opening of the content string, then
 * base64 of the audio data, then the closing quote and braces. After that, Read returns 0, which
 * ends the body. CreateHttpStream wraps the stream in StreamContent with a JSON content type. The
 * stream is forward-only, and only its read members work.
 */
namespace RenleLia.Google
{
    using System;
    using System.IO;
    using System.Net.Http.Headers;

    class AudioStream : Stream
    {
        /// <summary>
        /// One shared header value, assigned to every content object that CreateHttpStream builds.
        /// </summary>
        private static readonly MediaTypeHeaderValue ContentType
          = new MediaTypeHeaderValue("application/json");
        
        private readonly int APIVersion;
        private readonly string Language;

        private readonly string Model;
        private readonly bool Punctuation;
        private readonly bool Profanity;
        /// <summary>
        /// Staging area for raw audio bytes, sized by buffer_size; it caps how many bytes one
        /// Data-stage read can take from the file.
        /// </summary>
        private readonly byte[] Buffer;
        private RiffChunker File;
        /// <summary>
        /// Starts at Begin, the enum's default value, and only moves forward through Data to End.
        /// </summary>
        private Stage State;

        private enum Stage
        {
            Begin, Data, End
        }

        /// <summary>
        /// The constructor runs here, so an invalid file throws AudioStreamException while the
        /// request is being built rather than while it is being sent.
        /// </summary>
        public static System.Net.Http.HttpContent CreateHttpStream(
          string filename,
          string language,
          int version,
          string model = null,
          bool punctuation = true,
          bool profanity = true,
          int buffer_size = 65536)
        {
            AudioStream audioStream
              = new AudioStream(filename, language, version, model, punctuation, profanity, buffer_size);
            var content = new System.Net.Http.StreamContent(audioStream);
            content.Headers.ContentType = ContentType;
            return content;
        }

        public AudioStream(
          string filename, 
          string language,
          int version,
          string model, 
          bool punctuation, 
          bool profanity,
          int buffer_size)
        {
            File = new RiffChunker(filename, false, 60);
            // On an invalid file the chunker is disposed before throwing, so no file handle
            // outlives the failed constructor; a missing reason falls back to generic text.
            if (!File.Valid) {
                string reason = File.FailureReason ?? "File not found or content is invalid"; 
                File.Dispose();
                File = null;
                throw new AudioStreamException(reason);
            }

            APIVersion = version;
            Language = language;
            Punctuation = punctuation;
            Profanity = profanity;
            // Applied only when the caller passes null; a non-null model is used as given.
            Model = model ?? "long";
            Buffer = new byte[buffer_size];
        }

        /// <summary>
        /// Disposes the chunker once; because File becomes null, any later Read returns 0 at once.
        /// </summary>
        public override void Close()
        {
            if (File != null) {
                File.Dispose();
                File = null;
            }
            base.Close();
        }
        
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (File == null || buffer == null)
                return 0;
            
            // Runs once: version 1 nests the content string under 'audio', while version 2 puts
            // 'content' at the top level next to a config that names the model, language and
            // LINEAR16 decoding at the file's sample rate.
            if (State == Stage.Begin) {
                State = Stage.Data;
                string start;
                if (APIVersion == 1) {
                    start
                      = "{" +
                        "'config': {" +
                        "'languageCode': '" + Language + "', " +
                        "'sampleRateHertz': " + File.RiffHeader.SampleRate + ", " +
                        "'encoding': 'LINEAR16', " +
                        "'enableAutomaticPunctuation':" + Punctuation.ToString().ToLowerInvariant() + " " +
                        "}, " +
                        "'audio': {" +
                        "'content': '";
                }
                else {
                    var decoding_config = 
                      $"{{'encoding': 'LINEAR16', 'sample_rate_hertz': {File.RiffHeader.SampleRate}, 'audio_channel_count': 1}}";
                    var features
                      = "{'enableAutomaticPunctuation': " + Punctuation.ToString().ToLowerInvariant() + "}";
                    var config 
                      = $"{{'model': '{Model}', 'language_codes': ['{Language}'], 'explicit_decoding_config': {decoding_config}, 'features': {features} }}";
                    start 
                      = "{" +
                        "'config': " + config + ", " +
                        "'content': '";                    
                }
                // The number of UTF-8 bytes written becomes this Read's result.
                return System.Text.Encoding.UTF8.GetBytes(start, 0, start.Length, buffer, offset);
            }
            
            if (State == Stage.Data) {
                // Halving the request leaves room for base64's 4/3 growth, and a multiple of 3
                // makes each chunk encode without padding, so the concatenated chunks form one
                // valid base64 string. Example: count 65536 → min(32768, 65536) = 32768 → 32768 −
                // 2 = 32766 bytes → 43688 base64 characters, which fit in 65536.
                count = Math.Min(count / 2, Buffer.Length);
                if (count > 3) {
                    count = count - (count % 3);
                }
                count = File.Read(Buffer, 0, count);
                
                // Whatever the encoder reports is passed up as the number of bytes written for
                // this read.
                if (count > 0) {
                    return Utility.Base64.Encode(Buffer, 0, count, buffer, offset);
                }

                // Reached when the file has no more data; the closing text matches the nesting
                // opened in the Begin stage.
                State = Stage.End;
                string end = APIVersion == 1 ? "'}}" : "'}";
                return System.Text.Encoding.UTF8.GetBytes(end, 0, end.Length, buffer, offset);
            }

            // After End, every call returns 0, which signals end of stream to the HTTP content.
            return 0;
        }
        
        public override bool CanRead
        {
            get { return true; }
        }
        
        public override bool CanSeek
        {
            get { return false; }
        }
        
        public override bool CanWrite
        {
            get { return false; }
        }
        
        public override long Length
        {
            get { throw new NotImplementedException(); }
        }
        
        public override long Position
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        
        public override void Flush()
        {
            throw new NotImplementedException();
        }
        
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }
        
        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }
        
        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotImplementedException();
        }
    }
}
