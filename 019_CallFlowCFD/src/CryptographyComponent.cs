/*
 * Runs one text transformation per start: TripleDES encryption or decryption, or an MD5 hash,
 * chosen by Algorithm and Action. Binary results are written as lowercase hex or as Base64,
 * according to Format. ExecuteStart first refreshes Text from the optional handler, then
 * dispatches to Encrypt3Des, Decrypt3Des or ComputeMD5Hash and stores the string in Result. The
 * TripleDES path derives both key and IV from the Key string and uses zero padding, so decryption
 * strips trailing NUL characters. Every call event except termination is ignored and advances the
 * flow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace CallFlow.CFD
{
    public class CryptographyComponent : AbsComponent
    {
        StringExpressionHandler textHandler;

        public enum CryptographyAlgorithms
        {
            TripleDES,
            HashMD5
        }

        public enum CryptographyActions
        {
            Encrypt,
            Decrypt
        }

        public enum CodificationFormats
        {
            Hexadecimal,
            Base64
        }

        public string Key { get; set; } = string.Empty;

        public string Text { get; set; } = string.Empty;

        public string Result { get; private set; } = string.Empty;

        public CryptographyComponent(string name, ICallflow callflow, ICall myCall, string logHeader) 
            : base(name, callflow, myCall, logHeader)
        {
        }

        /// <summary>
        /// The defaults are the first enum members: TripleDES, Hexadecimal and Encrypt. Any
        /// Algorithm other than TripleDES hashes the text and ignores Action.
        /// </summary>
        public CryptographyAlgorithms Algorithm { get; set; } = default;

        public CodificationFormats Format { get; set; } = default;

        public CryptographyActions Action { get; set; } = default;

        public StringExpressionHandler TextHandler
        {
            set { textHandler = value; }
        }

        #region private methods

        /// <summary>
        /// Returns the input length rounded up to whole cipher blocks. For TripleDES, BlockSize is
        /// 64 bits, so a block is 8 bytes: 13 input bytes give 8 + 8*1 = 16, and 16 bytes give 8*2
        /// = 16 with no extra block.
        /// </summary>
        private static int GetRealLength(byte[] array, SymmetricAlgorithm symmetricAlgorithm)
        {
            if ((array.Length % (symmetricAlgorithm.BlockSize / 8)) > 0)
                return (symmetricAlgorithm.BlockSize / 8) + 8 * (array.Length / (symmetricAlgorithm.BlockSize / 8));
            else
                return 8 * (array.Length / (symmetricAlgorithm.BlockSize / 8));
        }

        private static async Task<byte[]> EncryptData(string strToEncrypt, SymmetricAlgorithm symmetricAlgorithm, byte[] keyBytes, byte[] ivBytes)
        {
            using MemoryStream ms = new();
            using CryptoStream encStream = new(ms, symmetricAlgorithm.CreateEncryptor(keyBytes, ivBytes), CryptoStreamMode.Write);

            byte[] bin = Encoding.UTF8.GetBytes(strToEncrypt);

            await encStream.WriteAsync(bin.AsMemory());
            // FlushFinalBlock pads and writes the last partial block into ms; without it the final
            // bytes would be missing from the buffer read below.
            encStream.FlushFinalBlock();

            // TryGetBuffer exposes the stream's backing array, which can be larger than the data
            // written, so only the computed length is copied out.
            if (ms.TryGetBuffer(out var arraySegment))
            {
                int length = GetRealLength(bin, symmetricAlgorithm);

                byte[] cryptedBinary = new byte[length];
                for (int i = 0; i < length; i++)
                    cryptedBinary[i] = arraySegment.Array![i];

                return cryptedBinary;
            };
            throw new Exception("Can't get encryption buffer");
        }

        private static async Task<string> DecryptData(byte[] strToDecrypt, SymmetricAlgorithm symmetricAlgorithm, byte[] keyBytes, byte[] ivBytes)
        {
            using MemoryStream ms = new();
            // The ciphertext is written and the stream rewound, so the decrypting CryptoStream
            // reads from the first byte.
            await ms.WriteAsync(strToDecrypt);

            ms.Seek(0, SeekOrigin.Begin);

            string result = string.Empty;
            using CryptoStream decStream = new(ms, symmetricAlgorithm.CreateDecryptor(keyBytes, ivBytes), CryptoStreamMode.Read);

            byte[] bin = new byte[128];
            int read = 0;
            using MemoryStream plain = new();

            // Reads in 128-byte chunks until ReadAsync returns 0, gathering the plaintext in a
            // second stream so output of any length is collected.
            do
            {
                read = await decStream.ReadAsync(bin.AsMemory());

                plain.Write(bin, 0, read);
            } while (read > 0);

            result = Encoding.UTF8.GetString(plain.ToArray());

            return result;
        }

        private static string ConvertToHexadecimal(byte[] data)
        {
            StringBuilder hashString = new();
            for (int i = 0; i < data.Length; i++)
                hashString.AppendFormat("{0,2:x2}", data[i]);
            return hashString.ToString();
        }

        private static byte[] ConvertFromHexadecimal(string data)
        {
            // Takes two characters per byte; an odd trailing character is dropped, and a pair that
            // isn't valid hex makes Convert.ToByte throw.
            byte[] result = new byte[data.Length / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = Convert.ToByte(data.Substring(2 * i, 2), 16);
            return result;

        }

        private async Task<string> Encrypt3Des(bool resultAsHexadecimal)
        {
            TripleDES algorithm = TripleDES.Create();
            // Zero padding makes the ciphertext the input length rounded up to 8-byte blocks,
            // which GetRealLength reproduces; decryption then yields trailing zero bytes.
            algorithm.Padding = PaddingMode.Zeros;

            // The UTF-8 bytes of Key become the 3DES key, so their count must be one TripleDES
            // accepts (16 or 24 bytes), or creating the encryptor throws.
            byte[] keyBytes = Encoding.UTF8.GetBytes(Key);
            // The IV is the UTF-8 bytes of Key's first eight characters; a Key shorter than eight
            // characters makes the range throw. Decrypt3Des derives the IV the same way, which
            // decryption needs.
            byte[] ivBytes = Encoding.UTF8.GetBytes(Key[..8]);

            byte[] encrypted = await EncryptData(Text, algorithm, keyBytes, ivBytes);

            return resultAsHexadecimal ? ConvertToHexadecimal(encrypted) : Convert.ToBase64String(encrypted);
        }

        private async Task<string> Decrypt3Des(bool inputIsHexadecimal)
        {
            TripleDES algorithm = TripleDES.Create();
            algorithm.Padding = PaddingMode.Zeros;

            byte[] keyBytes = Encoding.UTF8.GetBytes(Key);
            byte[] ivBytes = Encoding.UTF8.GetBytes(Key[..8]);

            byte[] toDecrypt = inputIsHexadecimal ? ConvertFromHexadecimal(Text) : Convert.FromBase64String(Text);
            string decryptedString = await DecryptData(toDecrypt, algorithm, keyBytes, ivBytes);

            // Removes the trailing '\0' characters that zero padding left after decoding.
            return decryptedString.TrimEnd(new char[1]);
        }

        private string ComputeMD5Hash(bool resultAsHexadecimal)
        {
            // MD5 yields 16 bytes, so the hex form is 32 characters and the Base64 form is 24.
            byte[] hashed = MD5.HashData(Encoding.UTF8.GetBytes(Text));

            return resultAsHexadecimal ? ConvertToHexadecimal(hashed) : Convert.ToBase64String(hashed);
        }

        private async Task<EventResults> ExecuteStart()
        {
            Result = string.Empty;

            if (textHandler != null)
                Text = textHandler();

            // Only lengths are logged here, never the text or the result.
            logFormatter.Trace("Start executing component with text length: " + (Text?.Length ?? 0));

            if (Algorithm == CryptographyAlgorithms.TripleDES)
            {
                if (Action == CryptographyActions.Encrypt)
                    Result = await Encrypt3Des(Format == CodificationFormats.Hexadecimal);
                else
                    Result = await Decrypt3Des(Format == CodificationFormats.Hexadecimal);
            }
            else
                Result = ComputeMD5Hash(Format == CodificationFormats.Hexadecimal);

            logFormatter.Trace("End executing component with result length: " + (Result?.Length ?? 0));

            return EventResults.MoveToNextComponent;
        }

        #endregion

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
            // Termination goes through ProcessEventWithResult rather than an Ignore helper; the
            // flow still moves on.
            return ProcessEventWithResult("OnCallTerminated", EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state)
        {
            return IgnoreEventWithResult("OnTimeout", EventResults.MoveToNextComponent);
        }
    }
}
