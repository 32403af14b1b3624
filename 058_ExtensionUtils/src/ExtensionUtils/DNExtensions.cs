/*
 * Extension methods on DN for hiding numbers from lists and for reading and writing typed
 * per-number properties. Parameter definitions supply each property's name, encoding and
 * description. Transcription mode is layered: a number may hold Inherit, meaning its primary
 * group's setting applies, and the runtime getter resolves that to a concrete level.
 */
using ExtensionUtils.Ivr;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace ExtensionUtils;

public static class DNExtensions
{
  /// <summary>
  /// Hidden when the number is a system number, a hidden group, or a hidden or holiday IVR. Every
  /// other type is listed.
  /// </summary>
  public static bool IsListHiddenPeer(this DN dn)
  {
    if (dn.SystemDN)
      return true;

    if (dn is Group g)
      return g.IsHidden();

    if (dn is IVR ivr)
      return ivr.IsHiddenIVR() || ivr.IsHolidayIvr();

    return false;
  }

  public static void SetProperty(this DN dn, string propName, string value, string description = "")
  {
    // Plain string values are always stored as user-settings properties.
    dn.SetProperty(propName, value, PropertyType.UserSettings, description);
  }
  public static void SetProperty<TValue>(this DN dn, ParameterObj<TValue> propertyInfo, TValue value)
  {
    dn.SetProperty(propertyInfo.Name, propertyInfo.Encode(value), propertyInfo.Description);
  }
  public static void DeleteProperty(this DN dn, IParameterObj propertyInfo)
  {
    dn.DeleteProperty(propertyInfo.Name);
  }

  public static TValue GetProperty<TValue>(this DN dn, ParameterObj<TValue> propertyInfo)
  {
    // A missing or undecodable value yields the definition's default.
    return propertyInfo.DecodeOrDefault(dn.GetPropertyValue(propertyInfo.Name));
  }

  /// <summary>
  /// Separate string overload, because a reference type cannot use the Nullable form below. Returns
  /// null when decoding fails.
  /// </summary>
  public static string GetPropertyWithoutDefault(this DN dn, ParameterObj<string> propertyInfo)
  {
    return propertyInfo.TryDecode(dn.GetPropertyValue(propertyInfo.Name), out var value)
        ? value
        : null;
  }
  public static TValue? GetPropertyWithoutDefault<TValue>(this DN dn, ParameterObj<TValue> propertyInfo) where TValue : struct
  {
    return propertyInfo.TryDecode(dn.GetPropertyValue(propertyInfo.Name), out var value)
        ? value
        : null;
  }

  public static bool IsPropertyEmpty(this DN dn, IParameterObj propertyInfo)
  {
    return dn.IsPropertyEmpty(propertyInfo.Name);
  }

  public static bool IsPropertyEmpty(this DN dn, string propName)
  {
    return string.IsNullOrEmpty(dn.GetPropertyValue(propName));
  }

  public static void SetTranscriptionMode(this DN dn, GenericUtilsNet.TranscribeLevel mode)
  {
    // Inherit is stored by deleting the property on non-groups. For a group, Inherit leaves the
    // current value untouched.
    if (mode == GenericUtilsNet.TranscribeLevel.Inherit)
    {
      if (dn is not Group)
        dn.DeleteProperty(GenericUtilsNet.ParameterDefinitions.DNTranscriptionMode);
    }
    else
      dn.SetProperty(GenericUtilsNet.ParameterDefinitions.DNTranscriptionMode, mode);
  }

  /// <summary>
  /// Local value
  /// </summary>
  public static GenericUtilsNet.TranscribeLevel GetTranscriptionMode(this DN dn)
  {
    // A null number reads as Nothing.
    return dn == null
        ? GenericUtilsNet.TranscribeLevel.Nothing
        : dn.GetProperty(GenericUtilsNet.ParameterDefinitions.DNTranscriptionMode);
  }

  /// <summary>
  /// Value depend on inheritance
  /// </summary>
  public static GenericUtilsNet.TranscribeLevel GetRuntimeTranscriptionMode(this DN dn)
  {
    // One level of inheritance: an extension holding Inherit takes its primary group's level. If
    // that is also Inherit, the result is Nothing.
    var mode = dn.GetTranscriptionMode();
    if (mode == GenericUtilsNet.TranscribeLevel.Inherit && dn is not Group)
      mode = dn.GetPrimaryGroup().GetTranscriptionMode();
    if (mode == GenericUtilsNet.TranscribeLevel.Inherit)
      mode = GenericUtilsNet.TranscribeLevel.Nothing;

    return mode;
  }
}
