/*
 * Builds the fixed column map that turns each spreadsheet row into changes on a phone system
 * extension, and turns an extension back into a row. The constructor fills Columns once. Each
 * column has a name, a header and a position, plus either a named target or its own get, set and
 * validate delegates. On import, validators return null to accept a value and a string to reject
 * it. Setters then write to the extension, or store device values in the import runtime's Data
 * dictionary under PD0 keys, while getters read the extension, its properties, its first phone
 * device or the export runtime's InboundRules.
 */
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using System;
using System.Linq;
using System.Collections.Generic;
using XAPI.Validators;
using ConfigurationManagementModel;
using SOLLAVEX.Configuration.Templates;

namespace XAPI.Services.ImportExport;

public class FullCsvColumns : ICsvColumns
{
  /// <summary>
  /// Filled only in the constructor. The positions given as the third argument do not follow list
  /// order (PhoneSettings at 66 is added before 59) and skip some numbers, so a column's place in
  /// this list is not its place in the row.
  /// </summary>
  public List<CsvColumn> Columns { get; } = new();

  private readonly IPhoneSystem _phoneSystemAccessor;

  /// <summary>
  /// Consulted by ValidateFunction_MacAddress to reject a MAC address that the repository already
  /// finds as a multi-account device.
  /// </summary>
  private readonly IMultiaccountDeviceRepository _multiaccountDeviceRepository;

  /// <summary>
  /// Read once in the constructor. While it is set, the password and AuthID validators accept every
  /// value, and a later change to the setting reaches only instances built afterwards.
  /// </summary>
  private readonly bool SkipPasswordValidationDebug;

  public FullCsvColumns(IMultiaccountDeviceRepository multiaccountDeviceRepository, IPhoneSystem phoneSystemAccessor)
  {
    _phoneSystemAccessor = phoneSystemAccessor;

    _multiaccountDeviceRepository = multiaccountDeviceRepository;

    SkipPasswordValidationDebug = CustomProperties.DisableValidations(_phoneSystemAccessor);

    // The first argument is the column name, the second the header text and the third its position
    // in the row. Extension and DnProperty columns name their target in the fifth argument, while
    // Function columns attach delegates instead.
    Columns.Add(new("Number", "Extension Number", 0, ObjectType.Extension, "Number"));
    Columns.Add(new("FirstName", "First Name", 1, ObjectType.Extension, "FirstName"));
    Columns.Add(new("LastName", "Last Name", 2, ObjectType.Extension, "LastName"));
    // Email goes through its own validator and setter, so the stored address is trimmed and
    // lower-cased and an address used by another extension is reported.
    Columns.Add(new("EmailAddress", "Email address", 3, ObjectType.Function, "EmailAddress", false, false) { SetFunction = SetEmail, GetFunction = GetEmail, ValidateFunction = ValidateFunction_EMail });
    Columns.Add(new("MobileNumber", "Mobile Number", 4, ObjectType.DnProperty, "MOBILENUMBER") { ValidateFunction = ValidateFunction_MobileNumber });
    Columns.Add(new("AuthID", "User ID", 5, ObjectType.Extension, "AuthID") { ValidateFunction = ValidateFunction_AuthID });
    // The same strict password check guards DeskphoneWebPass, whereas SrvcAccessPwd uses the
    // variant that lets an empty cell through.
    Columns.Add(new("AuthPassword", "User Password", 6, ObjectType.Extension, "AuthPassword") { ValidateFunction = ValidateFunction_Password });
    Columns.Add(new("EnableVoicemail", "Enable Voicemail 0=unchecked 1=checked", 7, ObjectType.Extension, "VMEnabled"));
    Columns.Add(new("VMNoPin", "Disable Voicemail PIN Auth 0 = unchecked 1 = checked", 8, ObjectType.DnProperty, "VOICEMAILPINAUTH"));
    Columns.Add(new("VMPlayCallerID", "Play caller Id  0 unchecked 1 checked", 9, ObjectType.Extension, "VMPlayCallerID"));
    Columns.Add(new("PIN", "PIN", 10, ObjectType.Function, "VMPIN") { ValidateFunction = ValidateFunction_VMPin, SetFunction = SetVMPIN, GetFunction = GetVMPIN });
    Columns.Add(new("VMPlayMsgDateTime", "Read date and time (0-2)", 11, ObjectType.Extension, "VMPlayMsgDateTime"));
    Columns.Add(new("VMEmailOptions", "Email options (0-3)", 12, ObjectType.Extension, "VMEmailOptions"));
    Columns.Add(new("NoAnswerTimeout", "No Answer Timeout Numeric value in seconds", 13, ObjectType.Extension, "NoAnswerTimeout", true, true));
    Columns.Add(new("BusyDetection", "Use Phone Status - 0 = uncheked 1=checked", 14, ObjectType.Extension, "BusyDetection", true, true));
    Columns.Add(new("RingMyMobile", "Ring my mobile simulataneously 0=unchecked 1=checked", 15, ObjectType.Unknown, "", true, true));
    Columns.Add(new("CurrentProfile", "User status (0-4) 0=available 1=away 2=out of office 3=Available 2 4=Out of office 2", 16, ObjectType.Unknown, "", true, true));
    Columns.Add(new("QueueStatus", "Queue status 0=logged out 1=logged in", 17, ObjectType.Extension, "QueueStatus"));
    Columns.Add(new("OutboundCallerID", "Outbound CID", 18, ObjectType.Extension, "OutboundCallerID"));
    Columns.Add(new("SIPID", "Sip ID", 19, ObjectType.Extension, "SIPID"));
    Columns.Add(new("DeliverAudio", "PBX delivers audio", 20, ObjectType.Extension, "DeliverAudio"));
    Columns.Add(new("SupportReinvite", "Supports Reinvites", 21, ObjectType.Extension, "SupportReinvite"));
    Columns.Add(new("SupportReplaces", "Supports replaces", 22, ObjectType.Extension, "SupportReplaces"));
    // Only the MyPhone RTP mode is written to the file; the setter also derives SRTPMode from it.
    Columns.Add(new("EnableSRTP", "RTPMode 0=normal 1=allow secure 2 only secure", 23, ObjectType.Function, "EnableSRTP") { SetFunction = SetSRTP, GetFunction = GetSRTP });
    // Although the header speaks of 0 and 1, the setter and getter use 0 to 3, spreading three
    // access levels over two properties.
    Columns.Add(new("ManagementAccess", "Management Console Access 0=unchecked 1=checked", 24, ObjectType.Function, "PHONESYSUSER_ACCESS") { SetFunction = SetExtRights, GetFunction = GetExtRights });
    Columns.Add(new("ReporterAccess", "Web Reports Access 0=unchecked 1=checked", 25, ObjectType.DnProperty, "REPORTER_ACCESS"));
    Columns.Add(new("WallboardAccess", "Wallboard Access 0=unchecked 1=checked", 26, ObjectType.DnProperty, "WALLBOARD_ACCESS"));
    Columns.Add(new("TurnOffMyPhone", "Turn Off MyPhone 0=unchecked 1=checked", 27, ObjectType.DnProperty, "TURNOFFMYPHONE"));
    Columns.Add(new("HideExtension", "Do not show extension in BRIVOLIA  MyPhone 0=unchecked 1=checked", 28, ObjectType.DnProperty, "HIDEEXTENSION", true, true));
    Columns.Add(new("HideFWrules", "Hide FW rules Tab in BRIVOLIA MyPhone 0=unchecked 1=checked", 29, ObjectType.DnProperty, "HIDEFORWARDRULESTAB"));
    Columns.Add(new("HideExtensionDetails", "Hide Extension Details Tab in BRIVOLIA MyPhone 0=unchecked 1=checked", 30, ObjectType.DnProperty, "HIDEEXTENSIONDETAILSTAB", true, true));
    Columns.Add(new("HideCallerID", "Hide Caller ID Information in BRIVOLIA MyPhone 0=unchecked 1=checked", 31, ObjectType.DnProperty, "HIDECALLERID", true, true));
    Columns.Add(new("CanSeeRecordings", "Can see Recordings in BRIVOLIA MyPhone 0=unchecked 1=checked", 32, ObjectType.DnProperty, "SEERECORDING"));
    Columns.Add(new("CanDeleteRecordings", "Can Delete recordings in BRIVOLIA MyPhone 0=unchecked 1=checked", 33, ObjectType.DnProperty, "DELETERECORDING"));
    Columns.Add(new("RecordCalls", "Record all calls 0=unchecked 1=checked", 34, ObjectType.Extension, "RecordCalls"));
    Columns.Add(new("CallScreening", "Call screening on 0=unchecked 1=checked", 35, ObjectType.DnProperty, "REBOUNDSCREENING"));
    Columns.Add(new("EmailMissedCalls", "Send email notification on missed call 0=unchecked 1=checked", 36, ObjectType.DnProperty, "EMAILMISSEDCALL"));
    Columns.Add(new("Disabled", "Disable extension 0=unchecked 1=checked", 37, ObjectType.Function, "Enabled") { SetFunction = SetEnabled, GetFunction = GetEnabled }); // NOTA BENE: disabled == NOT enabled
    Columns.Add(new("DisableExternalCalls", "Disable External Calls 0=unchecked 1=checked", 38, ObjectType.Extension, "Internal"));
    Columns.Add(new("AllowLanOnly", "Disallow use of extension outside the LAN 0=unchecked 1=checked", 39, ObjectType.DnProperty, "ALLOW_LAN_ONLY"));
    Columns.Add(new("BlockRemoteTunnel", "Block remote tunnel connections 0=unchecked 1=checked", 40, ObjectType.DnProperty, "BLOCKREMOTETUNNEL"));
    // One cell carries both the on/off flag and the timeout: 0 or a non-number turns protection
    // off, and any other integer turns it on and becomes the timeout.
    Columns.Add(new("PinProtect", "Pin protect = 0 disabled any other numeric value will enable option and populate the value in the seconds field automatically", 41, ObjectType.Function, "") { SetFunction = SetPinProtect, GetFunction = GetPinProtect });
    // The device columns all target PhoneDevices[0]: on export they read the first device, and on
    // import they only record values in the runtime's Data dictionary.
    Columns.Add(new("MAC_0", "MAC Address - Enter the Mac Address of the phone in the format shown in the example", 42, ObjectType.Function, "PhoneDevices[0]") { SetFunction = SetMacAddress, GetFunction = GetMacAddress, ValidateFunction = ValidateFunction_MacAddress });
    Columns.Add(new("PhoneModel_0", "Phone Model (exact model tag name) - Open the template and look in the Models Tag", 43, ObjectType.Function, "PhoneDevices[0]", false, true) { SetFunction = SetModel, GetFunction = GetModel });
    Columns.Add(new("InterfaceIP_0", "Interface IP (exact ip address on the server)", 44, ObjectType.Function, "PhoneDevices[0]") { SetFunction = SetInterface, GetFunction = GetInterface });
    Columns.Add(new("UseTunnel", "Use Tunnel 0 = unchecked 1 = checked. This will create the provisioning phones for BRIVOLIA Phone to use TUNNEL for remote connections", 45, ObjectType.DnProperty, "USETUNNEL"));
    Columns.Add(new("DND", "DND Status off=0 on=1", 46, ObjectType.Extension, "UserStatus"));
    Columns.Add(new("UseCTI", "empty string - means delete property 1 - Use CTI 0 - use SIP", 47, ObjectType.Function, "USECTI") { SetFunction = SetUseCti, GetFunction = GetUseCti });
    Columns.Add(new("StartupScreen", "Default startup (0 -Dial Pad  1 - Presence)", 48, ObjectType.DnProperty, "STARTUPSCREEN"));
    Columns.Add(new("HotelModuleAccess", "Allow BRIVOLIA Hotel Module Access (0- off 1 - on)", 49, ObjectType.DnProperty, "HOTELMODULE_ACCESS"));
    Columns.Add(new("DontShowExtInPHBK", "Do not show extension in BRIVOLIA company phonebook", 50, ObjectType.DnProperty, "DONT_SHOW_EXT_IN_PHBK"));
    Columns.Add(new("DeskphoneWebPass", "Password for Web access to the device", 51, ObjectType.DnProperty, "DESKPHONE_PASSWORD") { ValidateFunction = ValidateFunction_Password });
    Columns.Add(new("SrvcAccessPwd", "", 52, ObjectType.DnProperty, "SERVICES_ACCESS_PASSWORD") { ValidateFunction = ValidateFunction_Password_Allow_Empty });
    Columns.Add(new("VoipAdmin", "Voip Trunk Administrator", 53, ObjectType.DnProperty, "EXT_MC_ACCESS_GATEWAYS"));
    Columns.Add(new("SysAdmin", "System Administrator", 54, ObjectType.DnProperty, "EXT_MC_ACCESS_SYSTEM"));
    Columns.Add(new("SecureSIP", "SIP Transport: 0=udp 1=tcp 2=tls", 55, ObjectType.Function, "SECURESIP") { SetFunction = SetSIPTransport, GetFunction = GetSIPTransport });
    Columns.Add(new("PhoneModel14", "Phone Model", 56, ObjectType.Function, "PhoneDevices[0]") { SetFunction = SetModel14, GetFunction = GetModel14 });
    Columns.Add(new("PhoneTemplate14", "Phone Template", 57, ObjectType.Function, "PhoneDevices[0]") { SetFunction = SetTemplate14, GetFunction = GetTemplate14 });
    Columns.Add(new("CustomTemplate", "Phone Template 1=is custom, 0=default", 58, ObjectType.Function, "PhoneDevices[0]") { SetFunction = SetCustomTemplate, GetFunction = GetCustomTemplate });
    // Position 66 is out of sequence with its neighbours, so this cell sits after the positions
    // added below it.
    Columns.Add(new("PhoneSettings", "Phone Settings", 66, ObjectType.Function, "PhoneDevices[0]") { SetFunction = SetPhoneSettings, GetFunction = GetPhoneSettings, ValidateFunction = ValidateFunction_PhoneSettings });
    Columns.Add(new("AllowAllRecordings", "", 59, ObjectType.DnProperty, "REPORTER_SEE_RECORDINGS"));
    Columns.Add(new("PushExtension", "", 60, ObjectType.DnProperty, "PUSH_EXTENSION"));
    Columns.Add(new("Integration", "", 64, ObjectType.DnProperty, "INTEGRATION_NAME"));
    Columns.Add(new CsvColumn("AllowOwnRecordings", string.Empty, 67, ObjectType.Function, string.Empty)
    {
      GetFunction = (_, ext, __) => ext.GetAllowOwnRecordings() ? "1" : "0",
      SetFunction = (_, ext, val, data) =>
      {
        // Without an enterprise license the result is always true, so a cell of "0" has no effect;
        // with one, only "1" grants the right and anything else, empty included, clears it.
        var allowOwnRecordings = val == "1" || !data.LicenseService.IsEnterprise;
        ext.SetAllowOwnRecordings(allowOwnRecordings);
      }
    });
    Columns.Add(new("RecordExternalCallsOnly", "", 68, ObjectType.DnProperty, "RECORD_EXTERNAL_CALLS_ONLY"));
    // DIDs are written as a colon-separated list such as 100:200, and the setter binds each one to
    // a route already loaded in the runtime's Routes.
    Columns.Add(new("DID", "DID list of extension", 69, ObjectType.Function, string.Empty) { SetFunction = SetDID, GetFunction = GetDID });

    Columns.Add(new("SMS", "SMS Provider", 70, ObjectType.Function, string.Empty, true, true));
    Columns.Add(new("PhoneSysAdmin", "Phone System Administrator", 71, ObjectType.DnProperty, "EXT_MC_PHONE_SYSTEM_ADMIN"));
    Columns.Add(new("SrvcAccessHash", "", 72, ObjectType.DnProperty, "SERVICES_ACCESS_HASH"));
    Columns.Add(new("Department", string.Empty, 73, ObjectType.Unknown, string.Empty));
  }

  #region Column functions

  /// <summary>
  /// Delegates to PinNumberAttribute and passes its ErrorMessage through as the rejection text;
  /// null means the PIN is accepted.
  /// </summary>
  public static string ValidateFunction_VMPin(CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data)
  {
    PinNumberAttribute validator = new PinNumberAttribute();

    if (!validator.IsValid(value))
    {
      return validator.ErrorMessage;
    }

    return null;
  }

  /// <summary>
  /// Empty is accepted, so the mobile number stays optional. An invalid number is rejected with a
  /// single space, a non-null result that carries no message text.
  /// </summary>
  public static string ValidateFunction_MobileNumber(CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data)
  {
    if (string.IsNullOrEmpty(value))
    {
      return null;
    }

    if (!GenericValidators.IsValidPhone(value)) return " ";
    return null;
  }

  /// <summary>
  /// Used for SrvcAccessPwd: an empty cell passes without checks, and anything else must meet the
  /// full password rule, which is itself skipped while validations are disabled.
  /// </summary>
  string ValidateFunction_Password_Allow_Empty(CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data)
  {
    if (string.IsNullOrEmpty(value))
    {
      return null;
    }

    return ValidateFunction_Password(col, ext, value, data);
  }

  /// <summary>
  /// An instance method because it reads SkipPasswordValidationDebug; otherwise PasswordAttribute
  /// decides, and its ErrorMessage becomes the rejection.
  /// </summary>
  string ValidateFunction_Password(CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data)
  {
    if (SkipPasswordValidationDebug)
    {
      return null;
    }

    var validator = new PasswordAttribute();

    if (!validator.IsValid(value))
    {
      return validator.ErrorMessage;
    }

    return null;
  }

  /// <summary>
  /// Rejects only a double quote in the user ID, returning a message key; no check runs while
  /// validations are disabled.
  /// </summary>
  string ValidateFunction_AuthID(CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data)
  {
    if (SkipPasswordValidationDebug)
    {
      return null;
    }

    if (value.Contains('"'))
    {
      return "WARNINGS.DOUBLE_QUOTES_NOT_ALLOWED";
    }

    return null;
  }

  /// <summary>
  /// An empty cell passes. Otherwise the settings must parse as XML through SafeXDocument, and any
  /// exception from the parse becomes the generic invalid key instead of propagating.
  /// </summary>
  static string ValidateFunction_PhoneSettings(CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data)
  {
    if (string.IsNullOrEmpty(value))
    {
      return null;
    }

    try
    {
      SafeXDocument.Parse(value);
      return null;
    }
    catch
    {
      return "WARNINGS.XAPI.INVALID";
    }
  }

  /// <summary>
  /// An empty address is accepted. A non-empty one must pass the format check with a 254 character
  /// limit and must not be the address of another extension in data.DNs; the extension with the
  /// same Number is skipped, so a row that repeats its own address is not reported as a duplicate.
  /// </summary>
  public static string ValidateFunction_EMail(CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data)
  {
    if (string.IsNullOrEmpty(value))
    {
      return null;
    }

    if (!GenericValidators.IsValidEmail(value, 254))
    {
      return "WARNINGS.XAPI.INVALID";
    }

    if (data.DNs.OfType<Extension>().Any(ex => ex.Number != ext.Number && string.Equals(ex.EmailAddress, value, StringComparison.OrdinalIgnoreCase)))
    {
      return "WARNINGS.XAPI.DUPLICATE";
    }
    return null;
  }

  /// <summary>
  /// Three rejections, each returned as a single space: a malformed MAC, a MAC the multi-account
  /// repository finds, and, only when ext.ID is 0, a MAC already in data.MACs. Extensions with a
  /// nonzero ID skip that last check.
  /// </summary>
  public string ValidateFunction_MacAddress(CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data)
  {
    if (string.IsNullOrEmpty(value))
    {
      return null;
    }

    if (!GenericValidators.IsValidMAC(value))
    {
      return " ";
    }

    if (_multiaccountDeviceRepository.Find(value) != null)
    {
      return " ";
    }

    if (ext.ID == 0 && data.MACs.Contains(value))
    {
      return " ";
    }

    return null;
  }

  public static string GetVMPIN(CsvColumn col, Extension e, ExtensionsExportRuntime data)
  {
    return e.VMPIN;
  }

  public static void SetVMPIN(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
  {
    // An empty cell does not clear the PIN, because PasswordGenerator.Pin supplies a fresh one; a
    // row imported with a blank PIN therefore ends up with a new PIN.
    e.VMPIN = string.IsNullOrEmpty(value) ? PasswordGenerator.Pin() : value;
  }

  // EMAIL

  public static void SetEmail(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
  {
    e.EmailAddress = value.Trim().ToLowerInvariant();
  }

  public static string GetEmail(CsvColumn col, Extension e, ExtensionsExportRuntime data)
  {
    return e.EmailAddress;
  }

  // SRTP

  public static void SetSRTP(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
  {
    // Enum.TryParse accepts either a member name or its numeric value, so "1" works as well as a
    // name. Anything unparseable, empty included, falls back to Normal.
    if (!Enum.TryParse<MyPhoneRtpModeType>(value, out var type))
    {
      type = MyPhoneRtpModeType.Normal;
    }

    // Any mode other than Normal maps to AllowSecure in SRTPMode, so the finer choice survives
    // only in the MyPhone RTP mode that GetSRTP reads back.
    e.SetMyPhoneRtpMode(type);

    // normalize value for smooth extension edit
    e.SRTPMode = type == MyPhoneRtpModeType.Normal ? SRTPModeType.Disabled : SRTPModeType.AllowSecure;
  }

  public static string GetSRTP(CsvColumn col, Extension e, ExtensionsExportRuntime data)
  {
    // Exported as the enum's numeric value, which SetSRTP parses back to the same member.
    return ((int)e.GetMyPhoneRtpMode()).ToString();
  }

  static void SetSIPTransport(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
  {
    // A numeric string or a member name both parse; unparseable input, empty included, falls back
    // to Udp.
    if (!Enum.TryParse<MyPhoneSipTransportType>(value, out var type))
    {
      type = MyPhoneSipTransportType.Udp;
    }

    // SetSequreSIP receives true only for TLS, so both TCP and UDP clear it.
    e.SetMyPhoneSipTransport(type);

    // normalize value for smooth extension edit

    e.SetSequreSIP(type == MyPhoneSipTransportType.TLS);
  }

  static string GetSIPTransport(CsvColumn col, Extension e, ExtensionsExportRuntime data)
  {
    return ((int)e.GetMyPhoneSipTransport()).ToString();
  }

  /// <summary>
  /// 1, 2 and 3 turn access on with EXT_MC_ACCESS_TYPE 4, 3 and 2 respectively. Any other value,
  /// empty included, only switches access off and leaves the previous access type stored.
  /// </summary>
  static void SetExtRights(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
  {
    if (value == "1")
    {
      e.SetProperty("PHONESYSUSER_ACCESS", "1", PropertyType.String, "Management Console Access 0=unchecked 1=checked");
      e.SetProperty("EXT_MC_ACCESS_TYPE", "4", PropertyType.String, "4-own ext., 3-group admin, 2-all exts");
    }
    else if (value == "2")
    {
      e.SetProperty("PHONESYSUSER_ACCESS", "1", PropertyType.String, "Management Console Access 0=unchecked 1=checked");
      e.SetProperty("EXT_MC_ACCESS_TYPE", "3", PropertyType.String, "4-own ext., 3-group admin, 2-all exts");
    }
    else if (value == "3")
    {
      e.SetProperty("PHONESYSUSER_ACCESS", "1", PropertyType.String, "Management Console Access 0=unchecked 1=checked");
      e.SetProperty("EXT_MC_ACCESS_TYPE", "2", PropertyType.String, "4-own ext., 3-group admin, 2-all exts");
    }
    else
      e.SetProperty("PHONESYSUSER_ACCESS", "0", PropertyType.String, "Management Console Access 0=unchecked 1=checked");
  }

  /// <summary>
  /// Inverse of SetExtRights: access off gives 0, type 4 or a missing type gives 1, 3 gives 2 and 2
  /// gives 3, and any other stored type gives 0. For example, PHONESYSUSER_ACCESS 1 with
  /// EXT_MC_ACCESS_TYPE 3 exports 2, which SetExtRights turns back into type 3.
  /// </summary>
  static string GetExtRights(CsvColumn col, Extension e, ExtensionsExportRuntime data)
  {
    var propVal = e.GetPropertyValue("PHONESYSUSER_ACCESS");
    if (propVal == null || propVal != "1")
      return "0";

    propVal = e.GetPropertyValue("EXT_MC_ACCESS_TYPE");
    if (propVal == null || propVal == "4")
      return "1";

    if (propVal == "3")
      return "2";

    if (propVal == "2")
      return "3";

    return "0";
  }

  /// <summary>
  /// An empty cell changes nothing. Each DID must already be a key in data.Routes, and a free route
  /// is claimed by storing this extension as Item2, so the first extension in processing order wins
  /// and later ones only add a warning line. For "100::200" the empty segment is dropped and two
  /// DIDs are tried.
  /// </summary>
  public static void SetDID(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
  {
    if (string.IsNullOrEmpty(value)) return;

    var dids = value.Split(':', StringSplitOptions.RemoveEmptyEntries);

    foreach (var did in dids)
    {
      if (data.Routes.TryGetValue(did, out var route))
      {
        if (route.Item2 == null)
        {
          // A new tuple is stored because Tuple items are read-only; Item1 is carried over
          // unchanged.
          data.Routes[did] = Tuple.Create(route.Item1, e);
        }
        else
        {
          data.Result.WarningLines.Add(new($"Extension {e.Number}: skipping duplicate DID {did} (already bound to {route.Item2.Number})"));
        }
      }
      else
      {
        data.Result.WarningLines.Add(new($"Extension {e.Number}: skipping DID {did} (no line found)"));
      }
    }
  }

  public static string GetDID(CsvColumn col, Extension e, ExtensionsExportRuntime data)
  {
    // An extension without inbound rules exports an empty cell; otherwise its DIDs are joined with
    // the same colon SetDID splits on.
    if (!data.InboundRules.TryGetValue(e, out var dids)) return string.Empty;

    return string.Join(':', dids);
  }

  static void SetUseCti(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
  {
    // Null is stored as an empty string, which the property description says means deleting the
    // property.
    e.SetProperty("USECTI", value ?? "", PropertyType.String, "empty string - means delete property 1 - Use CTI 0 - use SIP");
  }

  static string GetUseCti(CsvColumn col, Extension e, ExtensionsExportRuntime data)
  {
    return e.GetPropertyValue("USECTI") ?? "";
  }

  /// <summary>
  /// Because the column means disabled, the extension is enabled only for an empty cell, "0" or
  /// "false" in any case; "1", "true" or any other text disables it.
  /// </summary>
  public static void SetEnabled(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
  {
    e.Enabled = string.IsNullOrEmpty(value) || value.Equals("0") || value.Equals("false", StringComparison.OrdinalIgnoreCase);
  }

  public static string GetEnabled(CsvColumn col, Extension e, ExtensionsExportRuntime data)
  {
    // Inverted again on export, so an enabled extension writes 0.
    if (e.Enabled) return "0";
    return "1";
  }

  /// <summary>
  /// For example, "30" sets the timeout property to 30 and PINProtect to 1, while "0" or "abc" sets
  /// PINProtect to 0 and leaves the old timeout stored.
  /// </summary>
  static void SetPinProtect(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
  {
    if (!value.Equals("0") && Int32.TryParse(value, out var _))
    {
      e.SetProperty(ParameterDefinitions.PINProtectTimeout.Name, value, PropertyType.String, ParameterDefinitions.PINProtectTimeout.Description);
      e.SetProperty(ParameterDefinitions.PINProtect.Name, "1", PropertyType.String, ParameterDefinitions.PINProtect.Description);
    }
    else
    {
      e.SetProperty(ParameterDefinitions.PINProtect.Name, "0", PropertyType.String, ParameterDefinitions.PINProtect.Description);
    }
  }

  /// <summary>
  /// Exports the timeout only while PINProtect is 1, and 0 if the timeout property is missing, so
  /// the single cell carries the same meaning SetPinProtect reads.
  /// </summary>
  static string GetPinProtect(CsvColumn col, Extension e, ExtensionsExportRuntime data)
  {
    if (e.GetPropertyValue(ParameterDefinitions.PINProtect.Name) == "1")
    {
      return e.GetPropertyValue(ParameterDefinitions.PINProtectTimeout.Name) ?? "0";
    }
    else
      return "0";
  }

  /// <summary>
  /// Records the MAC in data.Data under PD0MAC instead of changing the extension; an empty cell
  /// writes nothing.
  /// </summary>
  public static void SetMacAddress(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
  {
    if (!string.IsNullOrEmpty(value))
      data.Data["PD0MAC"] = value;
  }

  public static string GetMacAddress(CsvColumn col, Extension e, ExtensionsExportRuntime data)
  {
    // Only the first device is exported, and an extension without devices gives an empty cell.
    var devices = e.PhoneDevices;
    return devices.Length > 0 ? devices[0].MAC : "";
  }

  static void SetModel(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
  {
    if (!string.IsNullOrEmpty(value))
      data.Data["PD0Model"] = value;
  }

  /// <summary>
  /// Always exports an empty cell; on import the value goes to PD0Model instead.
  /// </summary>
  static string GetModel(CsvColumn col, Extension e, ExtensionsExportRuntime data)
  {
    return "";
  }

  public static void SetModel14(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
  {
    if (!string.IsNullOrEmpty(value))
      data.Data["PD0Model14"] = value;
  }

  /// <summary>
  /// Exports the first device's ProvisioningFilename2 as the model, while the import stores the
  /// cell under PD0Model14.
  /// </summary>
  public static string GetModel14(CsvColumn col, Extension e, ExtensionsExportRuntime data)
  {
    var devices = e.PhoneDevices;

    return devices.Length > 0 ? devices[0].ProvisioningFilename2 : "";
  }

  public static void SetTemplate14(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
  {
    if (!string.IsNullOrEmpty(value))
      data.Data["PD0Template14"] = value;
  }

  /// <summary>
  /// Exports the first device's TemplateFilename; the import keeps the cell under PD0Template14.
  /// </summary>
  public static string GetTemplate14(CsvColumn col, Extension e, ExtensionsExportRuntime data)
  {
    var devices = e.PhoneDevices;

    return devices.Length > 0 ? devices[0].TemplateFilename : "";
  }

  static void SetCustomTemplate(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
  {
    if (!string.IsNullOrEmpty(value))
      data.Data["PD0CustomTemplate"] = value;
  }

  /// <summary>
  /// Exports the first device's ProvisioningFilename; the import keeps the cell under
  /// PD0CustomTemplate.
  /// </summary>
  static string GetCustomTemplate(CsvColumn col, Extension e, ExtensionsExportRuntime data)
  {
    var devices = e.PhoneDevices;
    return devices.Length > 0 ? devices[0].ProvisioningFilename : "";
  }

  static void SetInterface(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
  {
    // Like the other device setters, stores the value under a PD0 key in data.Data and skips empty
    // cells.
    if (!string.IsNullOrEmpty(value))
      data.Data["PD0IP"] = value;
  }

  static string GetInterface(CsvColumn col, Extension e, ExtensionsExportRuntime data)
  {
    var devices = e.PhoneDevices;
    return devices.Length > 0 ? devices[0].Interface : "";
  }

  static void SetPhoneSettings(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
  {
    if (!string.IsNullOrEmpty(value))
      data.Data["PD0PhoneSettings"] = value;
  }

  /// <summary>
  /// Newlines are replaced with spaces so the settings fit on one row. A null Settings or no device
  /// gives an empty cell, and only Environment.NewLine is matched, so which line breaks are
  /// replaced depends on the host.
  /// </summary>
  static string GetPhoneSettings(CsvColumn col, Extension e, ExtensionsExportRuntime data)
  {
    var devices = e.PhoneDevices;
    return devices.Length > 0 ? devices[0].Settings?.Replace(Environment.NewLine, " ") ?? "" : "";
  }

  /// <summary>
  /// Stores a non-empty value under PD0SBC, following the same pattern as the other device setters.
  /// </summary>
  public static void SetRouter(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
  {
    if (!string.IsNullOrEmpty(value))
      data.Data["PD0SBC"] = value;
  }

  #endregion
}
