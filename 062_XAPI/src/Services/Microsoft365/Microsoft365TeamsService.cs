/*
 * Supports Teams direct routing setup. It checks that an FQDN resolves to the phone system's
 * public IPv4 address, fills an embedded PowerShell dial-plan template, and builds a script that
 * assigns numbers and batch policies to users. GetAzureUsersProperties produces the (UPN, Teams
 * number, valid) tuples that GetMapUsersScript takes.
 */
using ConfigurationManagementModel;
using DnsClient;
using ExtensionUtils;
using GenericUtilsNet;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using SOLLAVEX.Configuration;
using Graph.Access;
using XAPI.Extensions;

namespace XAPI.Services.Microsoft365
{
	public partial class Microsoft365TeamsService : IMicrosoft365TeamsService
	{
		#region helpful methods
		private readonly IPhoneSystem _phoneSystem;

		public Microsoft365TeamsService(IPhoneSystem phoneSystem)
		{
			_phoneSystem = phoneSystem;
		}

		/// <summary>
		/// Matches a plus sign, a nonzero digit, 1 to 14 more digits (2 to 15 in all), then ";ext="
		/// and digits: "+4420123;ext=101" matches but "+4420123" does not.
		/// </summary>
		[GeneratedRegex("^\\+[1-9][0-9]{1,14};ext=[0-9]+$", RegexOptions.Compiled)]
		private static partial Regex TeamsRegex();

		public async Task<bool> CheckFqdnRecord(string fqdn, CancellationToken token)
		{
			// A blank FQDN counts as passing.
			if (string.IsNullOrWhiteSpace(fqdn))
				return true;

			try
			{
				// Any failure, such as an unparsable configured IP, a DNS error or cancellation,
				// is caught and gives false.
				var defaultIp = IPAddress.Parse(_phoneSystem.GetProperty<string>(ParameterDefinitions.DefaultConfiguredPublicIP));
				var dnsQuery = new LookupClient();
				var dnsResponse = await dnsQuery.QueryAsync(fqdn, QueryType.A, QueryClass.IN, token);

				return dnsResponse.Answers.ARecords().Any(record => record.Address.AddressFamily == AddressFamily.InterNetwork
																						&& record.Address.Equals(defaultIp));
			}
			catch (Exception)
			{ }

			return false;
		}
		#endregion

		#region powershell scripts
		public string? GetDialPlanScript(string dialPlanCode, string sbcFqdn, int? tlsPort, string areaCode)
		{
			using Stream? stream = ResourceManager<Microsoft365TeamsIntegrationController>.GetManifestResourceStream(dialPlanCode + "_DialPlan.ps1");

			if (stream is null)
				return null;

			var expectedNodes = _phoneSystem.GetENL();
			using var reader = new StreamReader(stream);
			return new StringBuilder(reader.ReadToEnd())
															.Replace(":{FQDN}", sbcFqdn)
															.Replace(":{TLS_PORT}", tlsPort?.ToString())
															.Replace(":{ENL}", expectedNodes.ToString())
															.Replace(":{ENL_1}", (expectedNodes - 1).ToString())
															.Replace(":{AREA_CODE}", areaCode)
															.ToString();
		}

		public static string GetMapUsersScript((string AzureUPN, string TeamsAlias, bool teamsPhoneIsValid)[] azureUsersProperties)
		{
			StringBuilder stringBuilder = new();
			stringBuilder.AppendLine("# Note: office phone number should start with a '+' and have from 2 to 15 digits");
			stringBuilder.AppendLine("# If it's invalid please correct it in the Microsoft365 user settings");
			stringBuilder.AppendLine();
			foreach (var properties in azureUsersProperties)
			{
				stringBuilder.AppendLine($"Set-CsPhoneNumberAssignment -Identity {properties.AzureUPN} -EnterpriseVoiceEnabled $true");
				// Every user gets enterprise voice, but the number assignment line is written as a
				// PowerShell comment when the number fails the regex.
				stringBuilder.AppendLine($"{(properties.teamsPhoneIsValid ? "" : "# Phone number invalid: ")}Set-CsPhoneNumberAssignment -Identity {properties.AzureUPN} -PhoneNumber \"{properties.TeamsAlias}\" -PhoneNumberType DirectRouting");
			}
			// Only users with valid numbers go into the batch list; with none the script holds an
			// empty @().
			stringBuilder.AppendLine($"$users_ids = @({string.Join(",", azureUsersProperties.Where(properties => properties.teamsPhoneIsValid).Select(properties => "\"" + properties.AzureUPN + "\""))})");

			stringBuilder.AppendLine("New-CsBatchPolicyAssignmentOperation -PolicyType TenantDialPlan -PolicyName \"BRIVOLIA Dial Plan\" -Identity $users_ids -OperationName \"Batch assign dial plan\"");
			stringBuilder.AppendLine("New-CsBatchPolicyAssignmentOperation -PolicyType OnlineVoiceRoutingPolicy -PolicyName \"BRIVOLIA Voice Route Policy\" -Identity $users_ids -OperationName \"Batch assign voice routing\"");
			stringBuilder.AppendLine("New-CsBatchPolicyAssignmentOperation -PolicyType TeamsCallingPolicy -PolicyName \"BRIVOLIA Calling Policy\" -Identity $users_ids -OperationName \"Batch assign calling policy\"");

			return stringBuilder.ToString();
		}

		#endregion

		/// <summary>
		/// Retrieves the properties of Azure users from the BRIVOLIA extension entities.
		/// </summary>
		/// <returns>Array of Azure users properties</returns>
		public (string name, string value, bool isDynamic)[] GetAzureUsersProperties()
		{
			using var extensions = _phoneSystem.GetExtensions().GetDisposer();

			// An extension is kept only when all three properties are non-empty. The spread builds
			// the array before the disposer runs at the end of the method.
			return [.. extensions
				.Where(user => !string.IsNullOrEmpty(user.GetPropertyValue(nameof(Microsoft365EntityType.AZURE_AD_USER)))
								&& !string.IsNullOrEmpty(user.GetPropertyValue(nameof(Microsoft365EntityType.TEAMS_NUMBER)))
								&& !string.IsNullOrEmpty(user.GetPropertyValue(nameof(Microsoft365EntityType.AZURE_UPN))))
				.Select(user =>
				{
					string telephoneNumber =user.GetPropertyValue(nameof(Microsoft365EntityType.TEAMS_NUMBER));
					return (user.GetPropertyValue(nameof(Microsoft365EntityType.AZURE_UPN)), telephoneNumber, TeamsRegex().IsMatch(telephoneNumber));
				})];
		}
	}
}
