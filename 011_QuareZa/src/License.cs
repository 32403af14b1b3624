/*
 * The licence of this system. LoadLicense reads the record kept in the configuration parameter
 * LICENSE_RECORD; a record loads only when the licence server's client confirms its seal, so an
 * edited or made-up record licenses nothing. Activate, RefreshLicense and
 * ReplaceAndActivateLicenseKey ask the licence server and, when it accepts, store the record it
 * issues and load it; QueryLicenseKeyInfo only reads the server's answer into Response. A refusal
 * leaves the configuration as it was and sets LastError, Error (the server's text) and
 * ExtraErrorInfo (the request or parameter that failed). Until a record loads, no edition, feature,
 * functionality or module is licensed, and Response has no expiration date, which callers read as
 * expired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using LicenseServer;
using SOLLAVEX.Configuration;

namespace QuareZa
{
  public sealed class License : IDisposable
  {
    private const string RecordParameter = "LICENSE_RECORD";
    /// <summary>
    /// licfeat_LicenseLevel of the enterprise edition (0 standard, 1 professional, 2 enterprise).
    /// </summary>
    private const int EnterpriseLevel = 2;
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { IncludeFields = true };

    private readonly IPhoneSystem _phoneSystem;
    private Record _record;

    /// <summary>
    /// Fields, so that callers can set single members of the structs in place.
    /// </summary>
    public RequestInfo Request;
    public ResponseInfo Response;

    public License(IPhoneSystem phoneSystem)
    {
      _phoneSystem = phoneSystem;
    }

    public string LicenseKey { get; set; }
    public ErrorType LastError { get; private set; }
    public string Error { get; private set; }
    public string ExtraErrorInfo { get; private set; }

    /// <summary>
    /// True while a record whose seal checked is loaded.
    /// </summary>
    public bool IsValid => _record != null;

    public bool LoadLicense()
    {
      ClearError();
      _record = null;
      Response = default;
      var stored = _phoneSystem.GetParameterValue(RecordParameter);
      if (string.IsNullOrEmpty(stored))
        return Fail(ErrorType.NoLicenseRecord, "No licence record is stored.", RecordParameter);
      var record = Open(stored, RecordParameter);
      if (record == null)
        return false;
      _record = record;
      LicenseKey = record.LicenseKey;
      Request = record.Request;
      Response = record.Response;
      return true;
    }

    public bool Activate() => Store(Ask("activate", LicenseKey));

    public bool RefreshLicense() => Store(Ask("refresh", LicenseKey));

    /// <summary>
    /// Asks the server to move this licence to newLicenseKey; on acceptance the stored record and
    /// LicenseKey are those of the new key.
    /// </summary>
    public bool ReplaceAndActivateLicenseKey(string newLicenseKey) => Store(Ask("replace", newLicenseKey, replacedKey: LicenseKey));

    /// <summary>
    /// Reads what the server holds for licenseKey into Response; nothing is stored or loaded.
    /// </summary>
    public bool QueryLicenseKeyInfo(string licenseKey, string trustedStorage)
    {
      var answer = Ask("query", licenseKey, trustedStorage);
      var record = answer == null ? null : Open(answer.Record, "query");
      if (record == null)
        return false;
      Response = record.Response;
      return true;
    }

    public bool IsProfessional() => GetLicensedFeatureAmount(LicenseFeature.licfeat_IsProfessional) != 0;

    public bool IsEnterprise() => IsProfessional() && GetLicensedFeatureAmount(LicenseFeature.licfeat_LicenseLevel) >= EnterpriseLevel;

    public int GetLicensedFeatureAmount(LicenseFeature licenseFeature) =>
      _record?.Features?.GetValueOrDefault(licenseFeature) ?? 0;

    public bool IsFunctionalityEnabled(Functionality feat) => _record != null && (_record.Functionality & feat) == feat;

    /// <summary>
    /// Null for a module the loaded record doesn't list, and for every module while none is loaded.
    /// </summary>
    public ModuleInfo GetModuleInfo(ModuleId mod_id) =>
      _record?.Modules != null && _record.Modules.TryGetValue(mod_id, out var expires)
        ? new ModuleInfo { Expired = DateTimeOffset.Now > expires }
        : null;

    /// <summary>
    /// Callers dispose each License when done with it; it holds nothing that needs releasing.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Sends the request with the key and Request's details; the answer when the server accepts,
    /// otherwise null with the refusal in LastError and Error.
    /// </summary>
    private LicenseServerAnswer Ask(string request, string licenseKey, string trustedStorage = null, string replacedKey = null)
    {
      ClearError();
      var version = Request.Version;
      var fields = new Dictionary<RequestParam, string>
      {
        [RequestParam.rqpLicenseKey] = licenseKey,
        [RequestParam.rqpVersion] = $"{version.Major}.{version.Minor}.{version.Build}.{version.SP}",
        [RequestParam.rqpCompanyName] = Request.CompanyName,
        [RequestParam.rqpContactName] = Request.ContactName,
        [RequestParam.rqpTelephone] = Request.Telephone,
        [RequestParam.rqpEMail] = Request.EMail,
        [RequestParam.rqpCountryID] = Request.Country,
        [RequestParam.rqpAdminEMail] = Request.AdminEMail,
        [RequestParam.rqpResellerName] = Request.ResellerId,
        [RequestParam.rqpInstallMode] = Request.InstallationMode.ToString(),
        [RequestParam.rqpCustomData] = replacedKey,
      };
      var answer = LicenseServerClient.Send(request, fields.ToDictionary(f => f.Key.ToString(), f => f.Value),
        trustedStorage ?? _phoneSystem.GetParameterValue("TRUSTED_STORAGE"));
      if (answer.Accepted)
        return answer;
      Fail(Enum.TryParse(answer.Error, out ErrorType error) ? error : ErrorType.ErpServerError, answer.Message, request);
      return null;
    }

    /// <summary>
    /// Stores the record of an accepted answer and loads it.
    /// </summary>
    private bool Store(LicenseServerAnswer answer)
    {
      if (answer == null)
        return false;
      _phoneSystem.SetParameter(RecordParameter, answer.Record);
      return LoadLicense();
    }

    private Record Open(string sealedRecord, string source)
    {
      if (LicenseServerClient.TryOpenRecord(sealedRecord, out var content))
        return JsonSerializer.Deserialize<Record>(content, JsonOptions);
      Fail(ErrorType.InvalidEncryption1, "The licence record's seal does not check.", source);
      return null;
    }

    private void ClearError()
    {
      LastError = ErrorType.NoError;
      Error = null;
      ExtraErrorInfo = null;
    }

    private bool Fail(ErrorType error, string message, string extra)
    {
      LastError = error;
      Error = message;
      ExtraErrorInfo = extra;
      return false;
    }

    /// <summary>
    /// What a sealed record holds: the key and request it was issued for, the server's response,
    /// and what it licenses (feature amounts, module expiry dates, functionality flags).
    /// </summary>
    private sealed class Record
    {
      public string LicenseKey;
      public RequestInfo Request;
      public ResponseInfo Response;
      public Dictionary<LicenseFeature, int> Features;
      public Dictionary<ModuleId, DateTimeOffset> Modules;
      public Functionality Functionality;
    }
  }
}
