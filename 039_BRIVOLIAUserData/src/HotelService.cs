/*
 * Manages hotel-guest state on phone extensions. Wake-up calls live in statistics records named
 * S_WAKEUPCALLS, keyed by extension number, with the schedule stored as Unix seconds. Check-in
 * (AssignAsync) overwrites guest details, stamps a start time, saves and reprovisions the phone.
 * Check-out (ClearAsync) clears data and reprovisions. Both write audit records from finally
 * blocks, so a record is attempted even when a step throws. Every extension returned by
 * FindExtension is disposed through using.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using _BRIVOLIA.AuditLog;
using ExtensionUtils;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;

namespace _BRIVOLIA.UserData
{
	using Extension = SOLLAVEX.Configuration.Extension;
	/// <summary>
	/// A null field means the value was not supplied. IsNull is true only when all four fields are
	/// null.
	/// </summary>
	public struct AssignInfo
	{
		public string? FirstName;
		public string? LastName;
		public string? MobileNumber;
		public string? Email;
		public static bool IsNull(AssignInfo i) => i.FirstName == null && i.LastName == null && i.MobileNumber == null && i.Email == null;
	};

	public class HotelService : IHotelService
	{
		public const string CallStatsName = "S_WAKEUPCALLS";
		private static readonly DateTime UNIX_EPOCH = new(1970, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);
		private readonly IUserDataService extensionFuncs;
		private readonly ITemplatesFactory templatesFactory;
		private readonly IPhoneSystem phoneSystem;
		private readonly ILogger<HotelService> logger;
		private readonly IAuditLog auditLog;

		public HotelService(IUserDataService extensionFuncs, ITemplatesFactory templatesFactory, IAuditLog auditLog, IPhoneSystem phoneSystem, ILogger<HotelService> logger)
		{
			this.extensionFuncs = extensionFuncs;
			this.templatesFactory = templatesFactory;
			this.phoneSystem = phoneSystem;
			this.logger = logger;
			this.auditLog = auditLog;
			// Runs before any CreateStatistics call under this name made by SetWakeupCall or
			// GetWakeupCall.
			phoneSystem.InitializeStatistics(CallStatsName);
		}

		public void DeleteWakeupCall(string number) => extensionFuncs.DeleteWakeupCall(number);

		public bool SetWakeupCall(string number, DateTime utc, bool fromPms)
		{
			using var ext = phoneSystem.FindExtension(number);
			if (ext == null)
				return false;
			logger.LogTrace("Set wake-up for extension {Ext} at {Time} UTC", number, utc);
			try
			{
				using var stats = phoneSystem.CreateStatistics(CallStatsName, number);
				stats["status"] = "scheduled";
				stats["type"] = fromPms ? "pms_wakeup" : "0";
				// ToUniversalTime treats an Unspecified-kind value as local time. For example,
				// 1970-01-01 00:02:00 UTC is stored as "120".
				stats["schedule"] = ToUnixTimestamp(utc.ToUniversalTime()).ToString();
				stats.update();
				return true;
			}
			catch (Exception exc)
			{
				logger.LogError(exc, nameof(SetWakeupCall));
				return false;
			}
		}

		/// <summary>
		/// Returns null when the record is missing, when the schedule does not parse, or when an
		/// exception is thrown. Status is still updated whenever the record exists.
		/// </summary>
		public DateTime? GetWakeupCall(string number, ref string status)
		{
			try
			{
				using var stats = phoneSystem.CreateStatistics(CallStatsName, number);
				if (stats != null)
				{
					status = stats["status"];
					if (long.TryParse(stats["schedule"], out long time))
						return FromUnixTimestamp(time);
				}
			}
			catch (Exception exc)
			{
				logger.LogError(exc, nameof(GetWakeupCall));
			}
			return null;
		}

		/// <summary>
		/// These synchronous wrappers block on Wait, so failures surface as AggregateException.
		/// </summary>
		public void Assign(string number, string? firstName, string? lastName, bool nameOnly, string performedBy, string ipAddress) => AssignAsync(number, new AssignInfo { FirstName = firstName, LastName = lastName }, nameOnly, performedBy, ipAddress).Wait();

		public void Clear(string number, string performedBy, string ipAddress) => ClearAsync(number, performedBy, ipAddress).Wait();

		public async Task AssignAsync(string number, AssignInfo assignInfo, bool nameOnly, string performedBy, string ipAddress)
		{
			using Extension? ext = phoneSystem.FindExtension(number);
			if (ext == null)
				return;
			// The old names are captured up front. The old mobile and email are read only when new
			// values are supplied; otherwise they stay null, and the audit sees no change for
			// them.
			var (fname, lname, mobile, email) = (ext.FirstName, ext.LastName, (string?)null, (string?)null);
			try
			{
				string? img = ext.ContactImage;
				// Captured before ClearMandatoryData and Save change the extension, then passed
				// with the image to ClearOptionalData.
				int id = ((IOMSnapshot)ext).GetHashCode();
				if (nameOnly)
				{
					logger.LogTrace("Name change for extension: {Number}", number);
				}
				else
				{
					logger.LogTrace("Check in for extension {Number}", number);
					// A full check-in clears mandatory data first. A name-only change skips both
					// this step and the optional cleanup.
					await extensionFuncs.ClearMandatoryData(ext, false);
				}

				// Names are always overwritten, even with null, whereas email and mobile change
				// only when supplied.
				ext.FirstName = assignInfo.FirstName;
				ext.LastName = assignInfo.LastName;
				if (assignInfo.Email != null)
				{
					email = ext.EmailAddress;
					ext.EmailAddress = assignInfo.Email;
				}
				if (assignInfo.MobileNumber != null)
				{
					mobile = ext.GetMobileNumber();
					((DN)ext).SetProperty("MOBILENUMBER", assignInfo.MobileNumber);
				}
				((DN)ext).SetProperty("STARTTIME", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", new CultureInfo("en-US")), PropertyType.String, "Start time for the check in extension, expressed in UTC timezone");

				ext.Internal = false;
				ext.SetRequiredWelcomeEmail();

				// The extension is saved before reprovisioning, and optional data is cleared only
				// after both steps.
				ext.Save();
				Reprovision(ext);

				if (!nameOnly)
				{
					await Task.WhenAll(extensionFuncs.ClearOptionalData(number, id, img));
				}
			}
			finally
			{
				if (auditLog.IsEnabled())
				{
					var oldValues = new AssignInfo();
					var newValues = new AssignInfo();
					(oldValues.FirstName, newValues.FirstName) = NewOrNull(fname, assignInfo.FirstName);
					(oldValues.LastName, newValues.LastName) = NewOrNull(lname, assignInfo.LastName);
					(oldValues.MobileNumber, newValues.MobileNumber) = NewOrNull(mobile, assignInfo.MobileNumber);
					(oldValues.Email, newValues.Email) = NewOrNull(email, assignInfo.Email);

					var action = nameOnly ? AuditActionType.UpdateConfiguration : AuditActionType.CheckinGuest;
					// Unchanged fields are blanked by NewOrNull, and the record is skipped if
					// nothing differs. For example, a rename from Ann to Ann with no email or
					// mobile writes nothing.
					if (!(AssignInfo.IsNull(oldValues) && AssignInfo.IsNull(newValues)))
						auditLog.Record(performedBy, ipAddress, action, AuditCategory.User, ext.Stringify(), AuditLogService.StructToJson(oldValues), AuditLogService.StructToJson(newValues));
				}
			}
		}

		public async Task ClearAsync(string number, string performedBy, string ipAddress)
		{
			using var ext = phoneSystem.FindExtension(number);
			if (ext == null)
				return;
			try
			{
				string? img = ext.ContactImage;
				int id = ((IOMSnapshot)ext).GetHashCode();
				await extensionFuncs.ClearMandatoryData(ext, true);
				Reprovision(ext);
				await Task.WhenAll(extensionFuncs.ClearOptionalData(number, id, img));
			}
			finally
			{
				if (auditLog.IsEnabled())
				{
					// Check-out logs only the number, with no old or new values, and is written
					// even if clearing throws.
					auditLog.Record(performedBy, ipAddress, AuditActionType.CheckoutGuest, AuditCategory.User, number, null, null);
				}
			}
		}

		/// <summary>
		/// ("Ann","Bob") returns ("Ann","Bob"), while ("Ann","Ann") returns (null,null).
		/// </summary>
		public static (string?, string?) NewOrNull(string? oldValue, string? newValue) => oldValue != newValue ? (oldValue, newValue) : (null, null);

		/// <summary>
		/// The predicate accepts every candidate.
		/// </summary>
		public void Reprovision(Extension ext) => templatesFactory.Reprovision(ext, x => true);

		/// <summary>
		/// The cast truncates fractional seconds toward zero.
		/// </summary>
		public static long ToUnixTimestamp(DateTime date) => (long)(date - UNIX_EPOCH).TotalSeconds;

		public static DateTime FromUnixTimestamp(long time) => UNIX_EPOCH.AddSeconds(time);
	}

	internal static class PhoneSystemExtensions
	{
		/// <summary>
		/// Returns the DN only when it is an Extension, and the caller then owns and disposes it.
		/// Any other DN is disposed here.
		/// </summary>
		public static Extension? FindExtension(this IPhoneSystem phoneSystem, string number)
		{
			var dn = phoneSystem.GetDNByNumber(number);
			if (dn is Extension ext)
				return ext;
			// DN can be IDisposable, no need to leak it
			dn?.Dispose();
			return null;
		}
	}
}
