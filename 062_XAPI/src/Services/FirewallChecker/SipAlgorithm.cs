/*
 * Builds, serializes and parses SIP-style text messages and computes the CRC-32 checksums that
 * show whether a message changed in transit. Message holds a start line, an ordered header list
 * with case-insensitive lookup, and a body; ToString and Parse convert between that and
 * CRLF-delimited text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace XAPI.Services.FirewallChecker;

public static class Crc32 {
    private static readonly uint[] table;

    /// <summary>
    /// Precomputes the 256-entry table for the reflected byte-at-a-time form: each entry is its
    /// byte shifted right eight times, XORing in the polynomial whenever a 1 bit drops off.
    /// </summary>
    static Crc32()
    {
        const uint polynomial = 0xedb88320;
        table = new uint[256];

        for(uint i = 0; i < table.Length; ++i) {
            uint temp = i;
            for (int j = 8; j > 0; --j)
            {
                if ((temp & 1) == 1)
                {
                    temp = (temp >> 1) ^ polynomial;
                }
                else
                {
                    temp >>= 1;
                }
            }
            table[i] = temp;
        }
    }

    public static uint Calc(string text)
    {
        // Under ASCII encoding non-ASCII characters become '?', so texts that differ only in such
        // characters give the same checksum.
        return Calc(Encoding.ASCII.GetBytes(text));
    }
    public static uint Calc(byte[] bytes)
    {
        // The register starts at all ones and is inverted at the end, so an empty array returns 0;
        // each byte picks a table entry by the register's low byte XOR the input byte.
        uint crc = uint.MaxValue;

        for(int i = 0; i < bytes.Length; ++i) {
            byte index = (byte)((crc & 0xff) ^ bytes[i]);
            crc = (crc >> 8) ^ table[index];
        }
        return ~crc;
    }
}

internal partial class Message
{
    public string title;
    public class Header
    {
        public string name, value;

        public Header(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    public class Headers : IEnumerable<Header>
    {
        private readonly List<Header> items = new();

        public Header Add(string name, string value)
        {
            Header header = new(name, value);
            this.items.Add(header);
            return header;
        }

        public void RemoveAll(string name)
        {
            this.items.RemoveAll(hdr => string.Equals(hdr.name, name, StringComparison.OrdinalIgnoreCase));
        }

        public void Remove(string name)
        {
            int index = this.items.FindIndex(hdr => string.Equals(hdr.name, name, StringComparison.OrdinalIgnoreCase));
            if(index != -1) {
                this.items.RemoveAt(index);
            }
        }

        public IEnumerator<Header> GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        /// <summary>
        /// Getting returns the first matching header's value or an empty string. Setting always
        /// appends another header, so an existing header with that name stays and the getter still
        /// returns its older value.
        /// </summary>
        public string this[string name] {
            get {
                Header? header = this.items.Find(hdr => string.Equals(hdr.name, name, StringComparison.OrdinalIgnoreCase));
                if(header == null) {
                    return string.Empty;
                }
                return header.value;
            }
            set {
                this.items.Add(new Header(name, value));
            }
        }
    }

    public const string
        CRLF = "\r\n",
        HEADER_CSREQ = "X-CSREQ",
        HEADER_CSRESP = "X-CSRESP";
    private const string HEADER_CONTENTLENGTH = "Content-Length";

    public Headers headers;
    public string content;
    public Message() {
        this.title = string.Empty;
        this.headers = new Headers();
        this.content = string.Empty;
    }
    public Message(string title, Headers headers, string content) {
        this.title = title;
        this.headers = headers;
        this.content = content;
    }

    public override string ToString() {
        StringBuilder builder = new();
        builder.Append(this.title).Append(CRLF);
        foreach(Header header in this.headers) {
            builder.Append(header.name).Append(": ").Append(header.value).Append(CRLF);
        }
        // Content-Length is added only when absent and counts characters of content, which equals
        // bytes only for ASCII bodies.
        if(this.headers.FirstOrDefault(header => string.Equals(header.name, HEADER_CONTENTLENGTH, StringComparison.OrdinalIgnoreCase)) == null) {
            builder.Append(HEADER_CONTENTLENGTH).Append(": ").Append(this.content.Length).Append(CRLF);
        }
        builder.Append(CRLF).Append(this.content);
        return builder.ToString();
    }

    public static Message Parse(string data)
    {
        Message message = new();
        Headers headers = message.headers;
        int eol = data.IndexOf(CRLF, StringComparison.Ordinal);
        if(eol < 0) {
            throw new MalformedException();
        }
        message.title = data[..eol];
        // Each pass reads one header line from eol up to the next CRLF; an empty line ends the
        // headers and the rest is the body. For A CRLF B: c CRLF CRLF xyz, the title is A, the one
        // header is B with value c, and the content is xyz.
        for(eol += CRLF.Length; eol >= 0; eol += CRLF.Length) {
            int oh = data.IndexOf(CRLF, eol, StringComparison.Ordinal);
            if(oh < 0) {
                throw new MalformedException();
            }
            if(eol == oh) {
                message.content = data[(oh + CRLF.Length)..];
                break;
            }
            string header = data[eol..oh];
            // Name and value must be split by a colon followed by a space; a line with a bare
            // colon makes the message malformed.
            int sep = header.IndexOf(": ", StringComparison.Ordinal);
            if(sep < 0) {
                throw new MalformedException();
            }
            headers.Add(header[..sep], header[(sep + ": ".Length)..]);
            eol = oh;
        }
        return message;
    }

    [GeneratedRegex("branch=(.*);", RegexOptions.IgnoreCase)]
    private static partial Regex BranchRegex();
    [GeneratedRegex("tag=(.*)", RegexOptions.IgnoreCase)]
    private static partial Regex TagRegex();

    /// <summary>
    /// The greedy capture runs to the last semicolon in the first Via header, so branch=abc;rport
    /// yields abc, and with no semicolon after it the result is empty.
    /// </summary>
    public string branch => BranchRegex().Match(this.headers["via"]) is var match && match.Success ? match.Groups[1].ToString() : string.Empty;
    public string tag => TagRegex().Match(this.headers["from"]) is var match && match.Success ? match.Groups[1].ToString() : string.Empty;
    public string callid => this.headers["Call-ID"];
    public string cseq => this.headers["CSeq"];

    public class MalformedException : Exception
    {
        public MalformedException() {}
        public MalformedException(string what) : base(what) {}
        public MalformedException(string message, Exception innerException) : base(message, innerException) {}
    }
}
