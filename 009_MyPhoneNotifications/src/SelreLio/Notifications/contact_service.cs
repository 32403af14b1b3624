/*
 * Defines protobuf-net message contracts for two exchanges: transcribing a batch of recorded call
 * audio, and looking up contacts. A RequestAudioTranscode carries a list of AudioInfo entries, and
 * a ResponseAudioTranscode carries one AudioTranscode per result, tied back only by its Id string.
 * RequestLookupContactNew is a single flat message whose paging, filter, mask and sort fields are
 * all nullable, so unset values stay off the wire. Every class keeps a private extension object so
 * that unknown fields read from senders with a wider contract survive re-serialization. Only the
 * lookup request overrides ToString for logging.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace MyPhone.Notifications
{
    /// <summary>
    /// One audio item to process. The numbers in the ProtoMember attributes, not the property
    /// names, identify each field on the wire, so renumbering a field breaks compatibility with
    /// existing peers while renaming a property does not.
    /// </summary>
    [ProtoContract(Name = @"AudioInfo")]
    public class AudioInfo : ProtoBuf.IExtensible
    {
        private string _Id;
        private string _File;
        private int? _Type;
        private string _CallerNumber;
        private string _CallerName;
        private string _CalleeNumber;
        private string _CalleeName;
        private string _Language;

        /// <summary>
        /// Id and File are the only fields this contract marks required; the remaining fields are
        /// optional and may be null after deserialization.
        /// </summary>
        [ProtoMember(1, IsRequired = true, Name = @"Id", DataFormat = ProtoBuf.DataFormat.Default)]
        public string Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        [ProtoMember(2, IsRequired = true, Name = @"File", DataFormat = ProtoBuf.DataFormat.Default)]
        public string File
        {
            get { return _File; }
            set { _File = value; }
        }

        /// <summary>
        /// TwosComplement writes the value as a plain varint, so a negative number costs ten bytes;
        /// null means the field is left out.
        /// </summary>
        [ProtoMember(3, IsRequired = false, Name = @"Type", DataFormat = ProtoBuf.DataFormat.TwosComplement)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public int? Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

        [ProtoMember(4, IsRequired = false, Name = @"CallerNumber", DataFormat = ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string CallerNumber
        {
            get { return _CallerNumber; }
            set { _CallerNumber = value; }
        }

        [ProtoMember(5, IsRequired = false, Name = @"CallerName", DataFormat = ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string CallerName
        {
            get { return _CallerName; }
            set { _CallerName = value; }
        }

        [ProtoMember(6, IsRequired = false, Name = @"CalleeNumber", DataFormat = ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string CalleeNumber
        {
            get { return _CalleeNumber; }
            set { _CalleeNumber = value; }
        }

        [ProtoMember(7, IsRequired = false, Name = @"CalleeName", DataFormat = ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string CalleeName
        {
            get { return _CalleeName; }
            set { _CalleeName = value; }
        }

        [ProtoMember(8, IsRequired = false, Name = @"Language", DataFormat = ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string Language
        {
            get { return _Language; }
            set { _Language = value; }
        }

        /// <summary>
        /// Holds fields whose numbers this contract doesn't declare. protobuf-net creates it lazily
        /// only when asked with createIfMissing set to true, so it stays null for messages with no
        /// unknown fields.
        /// </summary>
        private ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }

    [ProtoContract(Name = @"RequestAudioTranscode")]
    public class RequestAudioTranscode : ProtoBuf.IExtensible
    {
        /// <summary>
        /// The list is created once and exposed get-only, so it is never null, and deserialization
        /// fills this same instance rather than replacing it.
        /// </summary>
        private readonly List<AudioInfo> _AudioFiles = new List<AudioInfo>();
        [ProtoMember(1, Name = @"AudioFiles", DataFormat = ProtoBuf.DataFormat.Default)]
        public List<AudioInfo> AudioFiles => _AudioFiles;

        private ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }

    [ProtoContract(Name = @"AudioTranscode")]
    public class AudioTranscode : ProtoBuf.IExtensible
    {
        private string _Id;
        /// <summary>
        /// Success is required yet nullable, so a reader must still handle null when an instance
        /// was built in code without setting it.
        /// </summary>
        private bool? _Success;
        private string _Transcription;
        private string _Summary;
        /// <summary>
        /// Optional like the text fields. A score of zero is a set value and differs from null,
        /// which means no score was sent.
        /// </summary>
        private int? _SentimentScore;
        private string _SentimentText;

        [ProtoMember(1, IsRequired = true, Name = @"Id", DataFormat = ProtoBuf.DataFormat.Default)]
        public string Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        [ProtoMember(2, IsRequired = true, Name = @"Success", DataFormat = ProtoBuf.DataFormat.Default)]
        public bool? Success
        {
            get { return _Success; }
            set { _Success = value; }
        }

        [ProtoMember(3, IsRequired = false, Name = @"Transcription", DataFormat = ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string Transcription
        {
            get { return _Transcription; }
            set { _Transcription = value; }
        }

        [ProtoMember(4, IsRequired = false, Name = @"Summary", DataFormat = ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string Summary
        {
            get { return _Summary; }
            set { _Summary = value; }
        }

        [ProtoMember(5, IsRequired = false, Name = @"SentimentScore", DataFormat = ProtoBuf.DataFormat.TwosComplement)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public int? SentimentScore
        {
            get { return _SentimentScore; }
            set { _SentimentScore = value; }
        }

        [ProtoMember(6, IsRequired = false, Name = @"SentimentText", DataFormat = ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string SentimentText
        {
            get { return _SentimentText; }
            set { _SentimentText = value; }
        }

        private ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }

    [ProtoContract(Name = @"ResponseAudioTranscode")]
    public class ResponseAudioTranscode : ProtoBuf.IExtensible
    {
        /// <summary>
        /// Each result carries its own Id, and nothing else in the response refers back to the
        /// request's AudioInfo entries, so the Id is the only link between them.
        /// </summary>
        private readonly List<AudioTranscode> _TranscodingResults = new List<AudioTranscode>();
        [ProtoMember(1, Name = @"TranscodingResults", DataFormat = ProtoBuf.DataFormat.Default)]
        public List<AudioTranscode> TranscodingResults => _TranscodingResults;

        private ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }

    /// <summary>
    /// Every scalar is nullable, so a caller sets only the criteria it needs and the rest are not
    /// sent.
    /// </summary>
    [ProtoContract(Name = @"RequestLookupContactNew")]
    public class RequestLookupContactNew : ProtoBuf.IExtensible
    {
        private string _Input;
        private int? _Offset;
        private int? _Count;
        /// <summary>
        /// Repeated enum field, written element by element as varints of the enum's numeric values.
        /// </summary>
        private readonly List<ContactSource?> _Sources = new List<ContactSource?>();
        private bool? _GroupBy;
        /// <summary>
        /// Masks form a repeated integer field; entries keep the order they were sent in, and
        /// duplicates are kept as they are.
        /// </summary>
        private readonly List<int?> _MustHaveMaskList = new List<int?>();
        private int? _SearchByMask;
        private SortContactsBy? _SortBy;

        [ProtoMember(1, IsRequired = false, Name = @"Input", DataFormat = ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string Input
        {
            get { return _Input; }
            set { _Input = value; }
        }

        [ProtoMember(2, IsRequired = false, Name = @"Offset", DataFormat = ProtoBuf.DataFormat.TwosComplement)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public int? Offset
        {
            get { return _Offset; }
            set { _Offset = value; }
        }

        [ProtoMember(3, IsRequired = false, Name = @"Count", DataFormat = ProtoBuf.DataFormat.TwosComplement)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public int? Count
        {
            get { return _Count; }
            set { _Count = value; }
        }

        /// <summary>
        /// Sources has no setter, so callers add to the existing list rather than assigning a new
        /// one; MustHaveMaskList works the same way.
        /// </summary>
        [ProtoMember(4, Name = @"Sources", DataFormat = ProtoBuf.DataFormat.TwosComplement)]
        public List<ContactSource?> Sources => _Sources;

        [ProtoMember(5, IsRequired = false, Name = @"GroupBy", DataFormat = ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public bool? GroupBy
        {
            get { return _GroupBy; }
            set { _GroupBy = value; }
        }

        [ProtoMember(6, Name = @"MustHaveMaskList", DataFormat = ProtoBuf.DataFormat.TwosComplement)]
        public List<int?> MustHaveMaskList => _MustHaveMaskList;

        [ProtoMember(7, IsRequired = false, Name = @"SearchByMask", DataFormat = ProtoBuf.DataFormat.TwosComplement)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public int? SearchByMask
        {
            get { return _SearchByMask; }
            set { _SearchByMask = value; }
        }

        /// <summary>
        /// Nullable so that an unset sort order can be told apart from the enum's zero value.
        /// </summary>
        [ProtoMember(8, IsRequired = false, Name = @"SortBy", DataFormat = ProtoBuf.DataFormat.TwosComplement)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public SortContactsBy? SortBy
        {
            get { return _SortBy; }
            set { _SortBy = value; }
        }

        private ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        
        /// <summary>
        /// Builds a one-line description for logs. Null properties print as empty text, e.g. Input
        /// "ann" with no Offset gives "Input=ann, Offset=, ...".
        /// </summary>
        public override string ToString()
        {
            // Sources are joined with '|' and masks with ',', so masks 3 and 5 appear as
            // "MustHaveMaskList=[3,5]", and empty lists print as "[]". SortBy is printed before
            // SearchByMask, unlike their field order.
            return $"RequestLookupContactNew: Input={Input}, Offset={Offset}, Count={Count}, Sources=[{string.Join('|', Sources)}], GroupBy={GroupBy}, SortBy={SortBy}, SearchByMask={this.SearchByMask}, MustHaveMaskList=[{string.Join(',', MustHaveMaskList)}]";
        }
    }
}
