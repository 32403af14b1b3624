/*
 * Describes one mail attachment, either as a file path produced by an expression or as an open
 * stream with its content type; the members of the other form stay null.
 */
using System.IO;

namespace CallFlow.CFD
{
    public class MailAttachment
    {
        readonly StringExpressionHandler fileHandler;

        public MailAttachment(string name, StringExpressionHandler fileHandler)
        {
            Name = name;
            this.fileHandler = fileHandler;
            Stream = null;
            ContentType = null;
        }

        public MailAttachment(string name, Stream stream, string contentType)
        {
            Name = name;
            this.fileHandler = null;
            Stream = stream;
            ContentType = contentType;
        }

        #region Public properties
        public string Name { get; }
        /// <summary>
        /// Runs the handler on every read, so the path reflects current values; it is null when the
        /// attachment was built from a stream.
        /// </summary>
        public string File => fileHandler?.Invoke();

        public Stream Stream { get; }

        public string ContentType { get; }

        #endregion
    }
}
