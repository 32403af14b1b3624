/*
 * Serves the admin office-hours resource. Get builds a snapshot from phone-system parameters and
 * the tenant. Patch applies a partial update: it snapshots the current state for the audit entry,
 * validates, and applies time zone and language. Only then does it write hours, break time and
 * holidays in one tenant save. A time zone that cannot be resolved stops the request before any
 * tenant data is saved.
 */
using ConfigurationManagementModel;
using ExtensionUtils;
using GenericUtilsNet;
using GenericUtilsNet.Directories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Validators;
using XAPI.Wizards;
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Mail;


namespace XAPI {
	[ElectronCorsPolicy]
	[ApiExplorerSettings(IgnoreApi = true)]
	[Authorize(Policy = TAuth.P.X.Admin)]
	public class OfficeHoursController : ODataController {

		readonly IPhoneTemplates _templatesFactory;
		readonly IPhoneSystem _phoneSystem;
		readonly IModelConverter<OfficeHoliday, XHoliday> _holidayConv;
		readonly IRequestAudit _auditLog;

		public OfficeHoursController(IPhoneTemplates templatesFactory, IPhoneSystem phoneSystem, IRequestAudit auditLog, IModelConverter<OfficeHoliday, XHoliday> holidayConv) {
			_templatesFactory = templatesFactory;
			_phoneSystem = phoneSystem;
			_holidayConv = holidayConv;
			_auditLog = auditLog;
		}


		/// <summary>
		/// Pipe paths are kept whole; any other prompt path is cut to its file name, so
		/// "C:\prompts\xmas.wav" becomes "xmas.wav". A null prompt falls to the file-name branch
		/// and stays null.
		/// </summary>
		private XHoliday ToXAPI(OfficeHoliday officeHoliday) {
			return _holidayConv.ToXAPI(new XHoliday() {
				HolidayPrompt = officeHoliday.HolidayPrompt?.StartsWith("\\\\.\\pipe\\", StringComparison.Ordinal) ?? false
					? officeHoliday.HolidayPrompt
					: Path.GetFileName(officeHoliday.HolidayPrompt)
			}, officeHoliday);
		}

		/// <summary>
		/// Acts only on Linux, and only when the zone name matches a file under
		/// /usr/share/zoneinfo. The helper runs through sudo, and the method blocks until it exits.
		/// </summary>
		private static void SetOSTimezone(Timezone timezone) {
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
				return;
			if (!string.IsNullOrEmpty(timezone.LinuxTimezone) && System.IO.File.Exists(Path.Combine("/usr", "share", "zoneinfo", timezone.LinuxTimezone))) {
				const string osSudoSetter = "/usr/sbin/BRIVOLIASetTimezone";
				using (Process process = Process.Start("/usr/bin/sudo", new[] { osSudoSetter, timezone.LinuxTimezone })) {
					process.WaitForExit();
				}
			}
		}

		private void SetTimeZoneAndLanguage(ModelStack stack, XOfficeHours model) {
			string timeZoneId = model.TimeZoneId;
			// Skipped when no id is sent or it equals the stored one, so resending the current
			// zone touches neither the templates nor the OS clock.
			if (timeZoneId != null && !string.Equals(_phoneSystem.GetParameter<string>(GenericUtilsNet.ParameterDefinitions.PsDefaultTimeZoneId), timeZoneId, StringComparison.Ordinal)) {
				Timezone timezone = Timezones.GetTimezone(timeZoneId);
				if (timezone != null) {
					_phoneSystem.SetProperty<string>(GenericUtilsNet.ParameterDefinitions.PsDefaultTimeZoneId, timezone.Id);
					_phoneSystem.SetProperty<string>(GenericUtilsNet.ParameterDefinitions.PsDefaultTimeZoneOffset, timezone.Offset);
					_templatesFactory.SetTimezone(_phoneSystem, timezone.Id, timezone.Offset);
					SetOSTimezone(timezone);
				}
				else {
					// Returning here also skips the language update; Patch then sees the invalid
					// ModelState and saves no tenant data.
					stack.AddModelError("TimeZoneId", "WARNINGS.XAPI.NOT_FOUND");
					return;
				}
			}
			if (model.SystemLanguage != null) {
				_phoneSystem.SetProperty<string>(GenericUtilsNet.ParameterDefinitions.SystemLanguageOverride, model.SystemLanguage);
			}
		}

		private void HolidaysToPhoneSystem(XHoliday[] newHolidays, Tenant tenant) {
			// Replaces rather than merges: every stored holiday is marked for deletion, so an
			// empty array clears them all. The deletes and attaches take effect on the caller's
			// Save.
			tenant.DeleteOnSave(tenant.OfficeHolidays);
			foreach (var item in newHolidays) {
				OfficeHoliday newHoliday = tenant.CreateOfficeHoliday();
				_holidayConv.ToPhoneSystem(newHoliday, item);
				tenant.AttachOnSave(newHoliday);
			}
		}

		private XOfficeHours GetOriginal() {
			using (var tenant = _phoneSystem.GetTenant()) {
				return new XOfficeHours() {
					SystemLanguage = _phoneSystem.GetMyCulture2Letters(),
					TimeZoneId = _phoneSystem.GetParameter<string>(GenericUtilsNet.ParameterDefinitions.PsDefaultTimeZoneId),
					Hours = tenant.Hours.ToXAPI(),
					BreakTime = tenant.BreakTime.ToXAPI(),
					OfficeHolidays = tenant.OfficeHolidays.Select(ToXAPI).ToArray(),
				};
			}
		}

		private void SetSerializedOfficeHours(XOfficeHours model) {
			using (var tenant = _phoneSystem.GetTenant()) {
				var newHours = model.Hours;
				// A null section was left out of the patch and keeps its stored value.
				if (newHours != null) {
					tenant.Hours = newHours.ToPhoneSystem();
				}
				var newBreak = model.BreakTime;
				if (newBreak != null) {
					tenant.BreakTime = newBreak.ToPhoneSystem();
				}
				var newHolidays = model.OfficeHolidays;
				if (newHolidays != null) {
					HolidaysToPhoneSystem(newHolidays, tenant);
				}
				tenant.Save();
			}
		}

		[EnableQuery]
		public IActionResult Get() {
			return Ok(GetOriginal());
		}

		public IActionResult Patch([FromBody][Required] Delta<XOfficeHours> delta) {
			if (delta == null || !ModelState.IsValid) {
				return BadRequest(ModelState);
			}
			// Captured before any change so the audit entry can compare old and new values.
			XOfficeHours original = GetOriginal();
			XOfficeHours model = delta.GetInstance();
			if (!TryValidateModel(model)) {
				return BadRequest(ModelState);
			}
			// Runs before the tenant save, so a failed time zone lookup ends the request with
			// hours, breaks and holidays unchanged.
			SetTimeZoneAndLanguage(new ModelStack(ModelState, string.Empty), model);
			if (!ModelState.IsValid) {
				return BadRequest(ModelState);
			}
			SetSerializedOfficeHours(model);
			_auditLog.AuditUpdate(ExtensionUtils.CfgItemType.OfficeHours, null, original, model, null);
			return NoContent();
		}

	}
}
