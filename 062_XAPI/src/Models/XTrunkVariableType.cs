/*
 * Tells how the value of a trunk variable is typed, as plain text or as a password, and serializes
 * it under the contract name TrunkVariableType.
 */
using Microsoft.Identity.Client;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using SOLLAVEX.Configuration;
using XAPI.Serialization;

namespace XAPI.Models
{
	[DataContract(Name = "TrunkVariableType")]
	public enum XTrunkVariableType
	{
		[EnumMember] Text,
		[EnumMember] Password,
		String = Text,
		Secret = Password
	}
}
