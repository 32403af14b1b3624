/*
 * Reports a connection test outcome as a TestResult contract.
 */
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "TestResult")]
public class XTestResult
{
	/// <summary>
	/// Nullable, so the outcome can be true, false or unset.
	/// </summary>
	[DataMember]
	public bool? Success { get; set; }


	[DataMember]
	public string Error { get; set; }


	[DataMember]
	public string[] Parameters { get; set; }
}
