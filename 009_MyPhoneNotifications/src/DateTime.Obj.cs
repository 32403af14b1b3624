/*
 * Sends a date and time to whole-second precision as six optional integer parts under
 * protobuf-net. Implicit conversions go both ways with System.DateTime, and the conversion to
 * System.DateTime fills any missing part from the current UTC time. Equals, GetHashCode, ToString
 * and CompareTo all convert first, so they behave like System.DateTime at second precision.
 */
using System;
using System.ComponentModel;
namespace MyPhone.Notifications
{
	[global::ProtoBuf.ProtoContractAttribute(Name = @"DateTime")]
    public partial class DateTime : IComparable, global::ProtoBuf.IExtensible
    {
        /// <summary>
        /// A Local value is converted to UTC first, while Utc and Unspecified values are copied as
        /// they are. Milliseconds and finer are dropped. For example, local 10:15:30.750 at UTC+2
        /// stores Hour 8, Minute 15 and Second 30.
        /// </summary>
        public DateTime(System.DateTime dt) 
        {
			System.DateTime utcTime = dt.Kind != DateTimeKind.Utc && dt.Kind != DateTimeKind.Unspecified ?  dt.ToUniversalTime() : dt;
            Day = utcTime.Day;
			Month = utcTime.Month;
			Year = utcTime.Year;
			Hour = utcTime.Hour;
			Minute = utcTime.Minute;
			Second = utcTime.Second;
		}
		public static implicit operator DateTime(System.DateTime a) => new DateTime(a);
		/// <summary>
		/// Each null part is taken from UtcNow, so with only Hour 9 set the result is today's UTC
		/// date at 9 with the current minute and second. The System.DateTime constructor throws
		/// ArgumentOutOfRangeException on an impossible combination, such as Day 31 with Month 2.
		/// </summary>
		public static implicit operator System.DateTime(DateTime a)
		{
            System.DateTime n = System.DateTime.UtcNow;
            return new System.DateTime(
                 a.Year.HasValue ? a.Year.Value : n.Year,
                 a.Month.HasValue ? a.Month.Value : n.Month,
                 a.Day.HasValue ? a.Day.Value : n.Day,
                 a.Hour.HasValue ? a.Hour.Value : n.Hour,
                 a.Minute.HasValue ? a.Minute.Value : n.Minute,
                 a.Second.HasValue ? a.Second.Value : n.Second
                 , DateTimeKind.Utc
                 );
		}
        /// <summary>
        /// Null or any other type yields false. Otherwise both sides are converted and compared as
        /// UTC values.
        /// </summary>
        public override bool Equals(Object obj)
        {
            DateTime dt = obj as DateTime;
            
            return dt != null && (System.DateTime)this == (System.DateTime)dt;
        }
        /// <summary>
        /// Hashes the same converted value that Equals compares, so equal instances give equal hash
        /// codes.
        /// </summary>
        public override int GetHashCode() => ((System.DateTime)this).GetHashCode();
        public override string ToString() => ((System.DateTime)this).ToString();
        /// <summary>
        /// Unlike the usual IComparable pattern, a null argument throws InvalidCastException, just
        /// as an argument of another type does.
        /// </summary>
        public int CompareTo(Object obj)
        {
			if (obj == null)
				throw new InvalidCastException();
			if (!(obj is DateTime))
				throw new InvalidCastException();
			return ((System.DateTime)this).CompareTo((System.DateTime)(DateTime)obj);
		}
		public DateTime() { }
		/// <summary>
		/// Stays null when not set, and a null part is then taken from the clock on conversion.
		/// </summary>
		private int? _Year = null;
		[global::ProtoBuf.ProtoMemberAttribute(1, IsRequired=false, Name=@"Year", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public int? Year
        {
            get => this._Year;
            set => this._Year = value;
        }
		private int? _Month = null;
		[global::ProtoBuf.ProtoMemberAttribute(2, IsRequired=false, Name=@"Month", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public int? Month
        {
            get => this._Month;
            set => this._Month = value;
        }

		private int? _Day = null;
		[global::ProtoBuf.ProtoMemberAttribute(3, IsRequired=false, Name=@"Day", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public int? Day
        {
            get => this._Day;
            set => this._Day = value;
        }
		private int? _Hour = null;
		[global::ProtoBuf.ProtoMemberAttribute(4, IsRequired=false, Name=@"Hour", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public int? Hour
        {
            get => this._Hour;
            set => this._Hour = value;
        }
		private int? _Minute = null;
		[global::ProtoBuf.ProtoMemberAttribute(5, IsRequired=false, Name=@"Minute", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public int? Minute
        {
            get => this._Minute;
            set => this._Minute = value;
        }

		private int? _Second = null;
		[global::ProtoBuf.ProtoMemberAttribute(6, IsRequired=false, Name=@"Second", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public int? Second
        {
            get => this._Second;
            set => this._Second = value;
        }
		private global::ProtoBuf.IExtension extensionObject;
		global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) 
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
}
