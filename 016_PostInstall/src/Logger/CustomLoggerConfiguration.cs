/*
 * Holds the log file name, an optional size limit and a set of substrings that mark a line as
 * sensitive. FilterPasswords checks the whole text first and returns it untouched if nothing
 * matches. Otherwise it rebuilds the text line by line, replacing each matching line entirely with
 * a placeholder.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;

namespace PostInstall.Logger
{
    class CustomLoggerConfiguration
    {
        readonly string[] newLine = { Environment.NewLine };
        /// <summary>
        /// Matching ignores case, so the mixed-case entries also catch lowercase text.
        /// ConcurrentBag allows DoNotLogString to add entries while other threads are filtering.
        /// </summary>
        readonly ConcurrentBag<string> DoNotLogLinesContaining = new ConcurrentBag<string>
        {
            "password",
            "pass\":",
            "provsubdir",
            "provlinkext",
            "provlinkextsec",
            "provlinklocal",
            "provlinklocalsec",
            "provisioningfolder",
            "CertificateContent",
            "CertificateKeyContent",
            "DhParamFileContent",
            "CertificateDerContent",
            "CsrContent",
            "\"Certificate\":",
            "\"CertificateKey\":",
            "\"CsrPem\":",
            "\"CertDer\":",
            "\"IntermediateCertificate\":",
            "\"DhParam\":",
            "\"PfxCertificate\":",
            "\"EncryptedPemCertificateKey\":",
            "HostingAdminLogin",
            "HostingAdminEmail",
        };

        public CustomLoggerConfiguration(string logFileName = null, int? maxLogSize = null)
        {
            DoNotLogLinesContaining.Add("pbxpass");
            LogFileName = logFileName;
            MaxLogSize = maxLogSize;
        }

        public string LogFileName { get; }
        public int? MaxLogSize { get; }

        /// <summary>
        /// Takes effect for every later FilterPasswords call. A null str throws.
        /// </summary>
        public void DoNotLogString(string str)
        {
            DoNotLogLinesContaining.Add(str.ToLowerInvariant());
        }

        bool ContainsPass(string str)
        {
            return DoNotLogLinesContaining.Any(s => str.Contains(s, StringComparison.OrdinalIgnoreCase));
        }

        public string FilterPasswords(string sourceString)
        {
            if (string.IsNullOrEmpty(sourceString))
                return sourceString;

            if (!ContainsPass(sourceString))
                return sourceString;

            var builder = new StringBuilder(sourceString.Length);
            // Splits on Environment.NewLine only. Because AppendLine is used, the filtered text
            // always ends with a line break even if the source did not.
            var stringsToFilter = sourceString.Split(newLine, StringSplitOptions.None);
            foreach (var str in stringsToFilter)
            {
                if (!ContainsPass(str))
                {
                    builder.AppendLine(str);
                }
                else
                {
                    builder.AppendLine("Password Removed");
                }
            }
            return builder.ToString();
        }
    }
}
