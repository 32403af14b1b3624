/*
 * Flags enum that chooses which audio gets transcribed: bit 0 is voicemail and bit 1 is
 * recordings, so Both is 3 and Nothing is 0.
 */
using System;
using System.Runtime.Serialization;

namespace XAPI.Models
{
	[Flags]
	[DataContract(Name = "TranscriptionType")]
	public enum XTranscriptionType
	{
		/// <summary>
		/// -1 has every bit set, so HasFlag(Voicemail) or HasFlag(Recordings) is true for Inherit;
		/// test for Inherit before testing single bits.
		/// </summary>
		[EnumMember]
		Inherit		= -1,
		[EnumMember]
		Nothing 	= 0,
		[EnumMember]
		Voicemail 	= 1 << 0,
		[EnumMember]
		Recordings	= 1 << 1,
		[EnumMember]
		Both 		= (Voicemail | Recordings),
	}
}
