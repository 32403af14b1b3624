/*
 * Links directory users to phone-system extensions and keeps them in step. Integration status
 * objects are stored as JSON in two phone-system parameters and read back with a shared default
 * whenever the value is missing or unreadable. GetMatchedExtension finds a user's extension by
 * stored identity, then UPN, then e-mail. UpdateExtension copies enabled flag, names, mail, UPN,
 * mobile, office number, licence flag and Teams number onto it and reports whether anything
 * changed. The property-name constants here are the keys those methods read and write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using ExtensionUtils;

using GenericUtilsNet;

using Integration.Microsoft365.Extensions;
using Integration.Microsoft365.Storing;

using Microsoft.Graph.Models;

using SOLLAVEX.Configuration;
using Extension = SOLLAVEX.Configuration.Extension;


namespace Integration.Microsoft365.Synchronization
{
	public static class Microsoft365SyncExtensions
	{
		/// <summary>
		/// Both status getters return this same instance for empty, null-deserialized or malformed
		/// JSON.
		/// </summary>
		private static readonly Microsoft365ExceptionStatus DefaultStatus = new Microsoft365ExceptionStatus ("");

		/// <summary>
		/// Defines extension that has exchange license
		/// </summary>
		public const string HasExchangeLicense = "HAS_EXCHANGE_LICENSE";

		/// <summary>
		/// Defines Teams number for Extensions (with Teams MDM and Direct Routing to PBX)
		/// </summary>
		public const string TeamsNumber = "TEAMS_NUMBER";

		/// <summary>
		/// Defines extension that is synchronized with Azure AD User
		/// </summary>
		public const string AzureADMark = "AZURE_AD_USER";

		/// <summary>
		/// Defines user principal name for extension
		/// </summary>
		public const string AzureUPN = "AZURE_UPN";

		/// <summary>
		/// Defines Azure identity for extension
		/// </summary>
		public const string AzureIdentity = "AZURE_USER_ID";

		/// <summary>
		/// Status of BRIVOLIA Office 365 integration
		/// </summary>
		private const string Microsoft365Status = "OFFICE365_STATUS";
		/// <summary>
		/// Parameter key for the extension-sync status, stored separately from the general status
		/// key above it.
		/// </summary>
		private const string Microsoft365ExtStatus = "OFFICE365_EXT_STATUS";


		public static Microsoft365ExceptionStatus GetMicrosoft365Status(this IPhoneSystem phoneSystem)
		{
			string jsonRepr = phoneSystem.GetParameterValue (Microsoft365Status);
			try
			{
				// Any deserialization exception falls back to DefaultStatus, so callers never see
				// a JSON error from this getter.
				return !string.IsNullOrEmpty (jsonRepr) ? JsonSerializer.Deserialize<Microsoft365ExceptionStatus> (jsonRepr) ?? DefaultStatus : DefaultStatus;
			} catch
			{
				return DefaultStatus;
			}
		}
		public static Microsoft365ExceptionStatus GetMicrosoft365ExtStatus(this IPhoneSystem phoneSystem)
		{
			string jsonRepr = phoneSystem.GetParameterValue (Microsoft365ExtStatus);
			try
			{
				return !string.IsNullOrEmpty (jsonRepr) ? JsonSerializer.Deserialize<Microsoft365ExceptionStatus> (jsonRepr) ?? DefaultStatus : DefaultStatus;
			} catch
			{
				return DefaultStatus;
			}
		}

		public static void SetMicrosoft365Status(this IPhoneSystem phoneSystem, Microsoft365ExceptionStatus status)
		{
			// Overwrites the whole parameter with the serialized status, which
			// GetMicrosoft365Status reads back.
			phoneSystem.SetParameter (Microsoft365Status, JsonSerializer.Serialize (status));
		}
		public static void SetMicrosoft365ExtStatus(this IPhoneSystem phoneSystem, Microsoft365ExceptionStatus status)
		{
			phoneSystem.SetParameter (Microsoft365ExtStatus, JsonSerializer.Serialize (status));
		}

		public static int CountAllMatchedExtensions(IPhoneSystem ps, IList<User> usersToCount)
		{
			int cnt = 0;
			using (IArrayDisposer<Extension> allExtensions = ps.GetExtensions ().GetDisposer ())
			{
				// An extension is counted once when its stored UPN exactly equals any listed
				// user's UPN, with case-sensitive comparison, even if several users share that
				// UPN.
				cnt = allExtensions.Where (x => usersToCount.Select (s => s.UserPrincipalName).Contains (x.GetPropertyValue (AzureUPN))).Count ();
			}
			return cnt;
		}

		/// <summary>
		/// Unlike the AzureDirectoryUser overload, this one only looks up and never writes the UPN
		/// property.
		/// </summary>
		public static Extension? GetMatchedExtension(this User user, IEnumerable<Extension> allExtensions)
		{
			// must be in this order:

			// 1. match by identity (high confidence), there cna be only one extension with this identity as it is unique Office 365 identity
			Extension? extension = allExtensions.FirstOrDefault (x => x.GetPropertyValue (AzureIdentity) == user.Id);
			if (extension is not null)
			{
				return extension;
			}

			// 2. UPN match as it is too exists a possibility that preferred SIP uri is UPN 
			// with same upn we can have other user having same upn just with empty AzureIdentity
			extension = allExtensions.FirstOrDefault (x => x.GetPropertyValue (AzureUPN) == user.UserPrincipalName && string.IsNullOrWhiteSpace (x.GetPropertyByName (AzureIdentity)?.Value));
			if (extension is not null)
			{
				return extension;
			}
			// 3. no match neither by UPN nor azureidentity - last chance, use emailaddress with check that azureidentity of current extension not already exists
			extension = allExtensions.FirstOrDefault (x => string.Equals (x.EmailAddress, user.Mail, StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace (x.GetPropertyByName (AzureIdentity)?.Value));

			// The e-mail step compares case-insensitively and, like the UPN step, skips extensions
			// that already carry an identity, so a bound extension is never reassigned by UPN or
			// e-mail. Null means all three steps missed.
			return extension;
		}

		public static Extension? GetMatchedExtension(this AzureDirectoryUser user, IEnumerable<Extension> allExtensions)
		{
			// must be in this order:

			// 1. match by identity (high confidence), there cna be only one extension with this identity as it is unique Office 365 identity
			Extension? extension = allExtensions.FirstOrDefault (x => x.GetPropertyValue (AzureIdentity) == user.Id);
			if (extension is not null)
			{
				// The UPN is filled in only when GetPropertyValue returns null, and a differing
				// stored UPN is left for UpdateExtension to correct.
				if (extension.GetPropertyValue (AzureUPN) is null)
				{
					extension.SetProperty (AzureUPN, user.UserPrincipalName);
				}
				return extension;
			}
			// 2. UPN match as it is too exists a possibility that preferred SIP uri is UPN 
			// with same upn we can have other user having same upn just with empty AzureIdentity
			extension = allExtensions.FirstOrDefault (x => x.GetPropertyValue (AzureUPN) == user.UserPrincipalName && string.IsNullOrWhiteSpace (x.GetPropertyByName (AzureIdentity)?.Value));
			if (extension is not null)
			{
				return extension;
			}
			// 3. no match neither by UPN nor azureidentity - last chance, use emailaddress with check that azureidentity of current extension not already exists
			extension = allExtensions.FirstOrDefault (x => string.Equals (x.EmailAddress, user.Mail, StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace (x.GetPropertyByName (AzureIdentity)?.Value));
			if (extension is not null)
			{
				// An e-mail match gets the user's UPN stored before it is returned.
				extension.SetProperty (AzureUPN, user.UserPrincipalName);
				return extension;
			}
			return null;
		}

		/// <summary>
		/// Returns true if any property was written; isSyncOfficePhone decides whether the first
		/// business phone overwrites OutboundCallerID.
		/// </summary>
		public static bool UpdateExtension(this ExtensionContext context, Extension dest, AzureDirectoryUser src, bool isSyncOfficePhone)
		{
			bool changed = false;
			// accountEnabled
			if (src.AccountEnabled.HasValue)
			{
				// Enabled stays as it is when AccountEnabled has no value.
				if (dest.Enabled != src.AccountEnabled.Value)
				{
					dest.Enabled = src.AccountEnabled.Value;
					changed = true;
				}
			}

			// givenName
			if (dest.FirstName != (src.GivenName ?? string.Empty))
			{
				dest.FirstName = src.GivenName;
				changed = true;
			}
			// surname
			if (dest.LastName != (src.Surname ?? string.Empty))
			{
				dest.LastName = src.Surname;
				changed = true;
			}
			// Friendly names are initialised only for extensions not yet stored (ID 0), using the
			// name sets gathered in the context.
			if (dest.ID == 0 && FriendlyNameGenerator.InitFriendlyNames (dest, context.WebmeetingNames, context.C2CNames))
			{
				changed = true;
			}
			// mail
			if (!(string.IsNullOrEmpty(src.Mail)))
			{
				// A null or empty Mail never clears an existing e-mail address.
				if (dest.EmailAddress != (src.Mail ?? string.Empty))
				{
					dest.EmailAddress = src.Mail;
					changed = true;
				}
			}
			if (dest.GetPropertyValue (Microsoft365SyncExtensions.AzureUPN) != (src.UserPrincipalName ?? string.Empty))
			{
				dest.SetProperty (Microsoft365SyncExtensions.AzureUPN, src.UserPrincipalName);
				changed = true;
			}

			// mobilePhone
			string sanitizedMobile = GenericValidators.InvalidPhoneNumberChars ().Replace (src.MobilePhone ?? string.Empty, string.Empty);
			// The mobile number is stripped of InvalidPhoneNumberChars before comparison, so a
			// difference in formatting alone counts as no change.
			if (dest.GetMobileNumber () != sanitizedMobile)
			{
				dest.SetMobileNumber (sanitizedMobile);
				changed = true;
			}

			// Every extension passed through here gets the AZURE_AD_USER mark set to "1".
			if (dest.GetPropertyValue (Microsoft365SyncExtensions.AzureADMark) != "1")
			{
				dest.SetProperty (Microsoft365SyncExtensions.AzureADMark, "1");
				changed = true;
			}
			// The identity is set only when blank and is never replaced afterwards, which keeps
			// the identity step of GetMatchedExtension pointing at this extension.
			if (string.IsNullOrWhiteSpace (dest.GetPropertyValue (Microsoft365SyncExtensions.AzureIdentity)))
			{
				dest.SetProperty (Microsoft365SyncExtensions.AzureIdentity, src.Id);
				changed = true;
			}

			// business phone 1 (Office phone)
			string cleanO365BusinessPhone1 = GenericValidators.InvalidDIDChars ().Replace (src.BusinessPhones.FirstOrDefault () ?? string.Empty, string.Empty);
			// The office number is cleaned with InvalidDIDChars, while the Teams number below
			// cleans the same first business phone with InvalidE164Chars, so the two results can
			// differ.
			if (isSyncOfficePhone && dest.OutboundCallerID != cleanO365BusinessPhone1)
			{
				dest.OutboundCallerID = cleanO365BusinessPhone1;
				changed = true;
			}

			// teams phone
			string cleanO365BusinessPhone = GenericValidators.InvalidE164Chars ().Replace (src.BusinessPhones.FirstOrDefault () ?? string.Empty, string.Empty);

			// An empty cleaned number is replaced by the literal NOT_E_164 before the Teams value
			// is built.
			if (string.IsNullOrEmpty (cleanO365BusinessPhone))
			{
				cleanO365BusinessPhone = "NOT_E_164";
			}
			if (!src.IsExchangeProvisioned)
			{
				// DeleteProperty's result tells whether a value was actually removed, so an
				// already absent licence flag does not count as a change.
				if (dest.DeleteProperty (HasExchangeLicense))
				{
					changed = true;
				}
			}
			else if (dest.GetPropertyValue (Microsoft365SyncExtensions.HasExchangeLicense) != "1")
			{
				dest.SetProperty (Microsoft365SyncExtensions.HasExchangeLicense, "1");
				changed = true;
			}
			// The Teams number is removed unless the user is Teams-provisioned and Teams sync is
			// enabled on the extension.
			if (!src.IsTeamsProvisioned || !dest.IsTeamsSyncEnabled ())
			{
				if (dest.DeleteProperty (TeamsNumber))
				{
					changed = true;
				}
			}
			else
			{
				// For example, a cleaned number "+4912345" and extension number 101 would give
				// "+4912345;ext=101".
				string fullTeamsPh = cleanO365BusinessPhone + ";ext=" + dest.Number;
				if (dest.GetPropertyValue (TeamsNumber) != fullTeamsPh)
				{
					dest.SetProperty (TeamsNumber, fullTeamsPh);
					changed = true;
				}
			}
			return changed;
		}
	}
}
