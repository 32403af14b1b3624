/*
 * Maps telephone-system parameters named with a fixed prefix plus an upper-cased MAC address to
 * device records, each stored as one XML string. Reads go through a concurrent cache that parses
 * each parameter's XML once and hands out copies. Saves and deletes drop the cache entry and write
 * through to the phone system. Phone-system update and delete notifications for matching
 * parameters also evict the cache entry and are re-raised as this repository's own events,
 * carrying the parsed device. The subscription starts in the constructor and ends in Dispose.
 */
using GenericUtilsNet;
using System.Collections.Concurrent;
using System.Xml.Linq;

namespace SOLLAVEX.Configuration.Templates;

/// <summary>
/// Must be disposed to detach from the phone system's events; until then the phone system's handler
/// lists keep this instance reachable and keep invoking it.
/// </summary>
public sealed class MultiaccountDeviceRepository : IMultiaccountDeviceRepository, IDisposable
{
  /// <summary>
  /// Marks which phone-system parameters belong to this repository; GetAll, the notification filter
  /// and FormatName all rely on it, so changing it hides every device already stored.
  /// </summary>
  private const string ParamPrefix = "MLTACC_";

  /// <summary>
  /// Raised when the phone system reports a change to a prefixed parameter, carrying a device
  /// freshly parsed from the notified value rather than the cached one.
  /// </summary>
  public event EventHandler<MultiaccountDeviceNotificationEventArgs>? Updated;

  /// <summary>
  /// Raised for prefixed parameters the phone system reports as deleted, with the device parsed
  /// from the parameter's value in the notification.
  /// </summary>
  public event EventHandler<MultiaccountDeviceNotificationEventArgs>? Deleted;

  public MultiaccountDeviceRepository(IPhoneSystem phoneSystem)
  {
    _phoneSystem = phoneSystem;
    _phoneSystem.Updated += PhoneSystem_Updated;
    _phoneSystem.Deleted += PhoneSystem_Deleted;
  }

  public void Dispose()
  {
    _phoneSystem.Updated -= PhoneSystem_Updated;
    _phoneSystem.Deleted -= PhoneSystem_Deleted;
  }

  public static string FormatName(string macAddress)
  {
    // Upper-casing makes lookups case-insensitive: "00:11:22:aa:bb:cc" and "00:11:22:AA:BB:CC"
    // both become "MLTACC_00:11:22:AA:BB:CC", while the prefix itself is matched ordinally
    // elsewhere.
    return ParamPrefix + macAddress.ToUpperInvariant();
  }

  /// <summary>
  /// Return all <see cref="MultiaccountDevice"/>s.
  /// </summary>
  /// <returns>All <see cref="MultiaccountDevice"/> objects.</returns>
  public IEnumerable<MultiaccountDevice> GetAll()
  {
    // Because this method is an iterator, nothing is fetched until enumeration starts, and the
    // disposer is held until enumeration completes or the enumerator is disposed.
    using var parameters = _phoneSystem.GetParameters().GetDisposer();
    var variableNames = parameters
      .Where(prop => prop.Name.StartsWith(ParamPrefix, StringComparison.Ordinal))
      .Select(p => p.Name);

    foreach (var name in variableNames)
    {
      // Each name is loaded through the cache, so a parameter whose XML has not been parsed yet is
      // read and parsed here.
      yield return GetOrAdd(name);
    }
  }

  /// <summary>
  /// Finds a <see cref="MultiaccountDevice"/> object by MAC address and returns it.
  /// </summary>
  /// <param name="macAddress">HEX MAC, in "00:11:22:AA:BB:CC" format.</param>
  /// <returns>
  /// If Multiaccount Template with specified MAC address found, return corresponding
  /// <see cref="MultiaccountDevice"/> object; else return <c>null</c>
  /// </returns>
  public MultiaccountDevice? Find(string macAddress)
  {
    var name = FormatName(macAddress);
    var value = _phoneSystem.GetParameterValue(name);
    // A missing or empty value means no device; only a non-empty value goes on to the cache, which
    // parses it on first use.
    if (string.IsNullOrEmpty(value))
      return null;

    return GetOrAdd(name);
  }

  /// <summary>
  /// Deletes specified <paramref name="device"/>.
  /// </summary>
  /// <param name="device">The <see cref="MultiaccountDevice"/> object to delete.</param>
  /// <returns>
  /// <c>true</c> if operation succeeded; <c>false</c> if there were pending updates from other clients.
  /// </returns>
  public bool Remove(MultiaccountDevice device)
  {
    // Uses the MAC the device was loaded with, not its possibly edited MacAddress, and passes no
    // deleter, so the cache entry is dropped at once.
    return Remove(device.OriginalMacAddress);
  }

  /// <summary>
  /// Delete specified Multiaccount Template.
  /// </summary>
  /// <param name="macAddress">MAC address to remove.</param>
  /// <param name="deleter">
  /// Optional object that identifies client that removed the object. If set to <c>null</c>,
  /// object is removed immediately and its change notification reaches all clients.
  /// If <paramref name="deleter"/> is specified, the object is not removed, and notification
  /// is also sent only to <paramref name="deleter"/>. The caller must then call update the
  /// table using regular object update sequence; that ensures that all <see cref="Save"/>
  /// and <see cref="Remove(string, IOMSnapshot?)"/> methods act on the object in the same manner.
  /// </param>
  /// <returns>
  /// <c>true</c> if operation succeeded; <c>false</c> if there were pending updates from other clients.
  /// </returns>
  public bool Remove(string macAddress, IOMSnapshot deleter = null!)
  {
    var name = FormatName(macAddress);
    // With a deleter the stored parameter stays, as the contract above describes, so the cached
    // device is kept; only an immediate delete evicts it.
    if (deleter == null)
      _devices.TryRemove(name, out _);

    // The result comes straight from the phone system: false when other clients have pending
    // updates.
    return _phoneSystem.DeleteParameter(name, deleter);
  }

  /// <summary>
  /// Save supplied <paramref name="device"/>.
  /// </summary>
  /// <param name="device">Device to save.</param>
  /// <remarks>
  /// If any other client updated the device being saved, this <c>save</c>-call will fail
  /// with <see cref="InvalidOperationException"/> exception. In this case you should reload
  /// the device and redo the changes.
  /// 
  /// You should not keep business logic in <c>Save</c> call, since the business logic can
  /// be re-invoked on object re-load in the last statement above.
  /// </remarks>
  public void Save(MultiaccountDevice device)
  {
    var originalMacAddress = device.OriginalMacAddress;
    // When the MAC was edited, the parameter under the old MAC is deleted first so the device does
    // not remain stored under both names.
    if (originalMacAddress != device.MacAddress)
    {
      Remove(originalMacAddress);
    }

    var name = FormatName(device.MacAddress);
    // Evicting rather than caching the saved device means the next read parses the XML actually
    // stored, so the cached and stored forms cannot drift apart.
    _ = _devices.TryRemove(name, out _);

    _phoneSystem.SetParameter(name, ToXml(device));
  }

  private static string ToXml(MultiaccountDevice device)
  {
    var doc = new XDocument(
      new XElement(XmlNode,
        new XAttribute(XmlGroupAttr, device.Group ?? string.Empty),
        new XAttribute(XmlMacAddressAttr, device.MacAddress),
        new XAttribute(XmlNameAttr, device.Name),
        new XAttribute(XmlBrandAttr, device.Brand),
        new XAttribute(XmlModelAttr, device.Model),
        new XAttribute(XmlModelNameAttr, device.ModelName),
        new XAttribute(XmlFxsLineCountAttr, device.FxsLineCount),
        new XAttribute(XmlLanguageAttr, device.Language ?? string.Empty),
        new XAttribute(XmlTimeZoneAttr, device.TimeZone ?? string.Empty),
        new XAttribute(XmlPasswordAttr, device.Password ?? string.Empty),
        new XAttribute(XmlSecretAttr, device.Secret ?? string.Empty),
        new XAttribute(XmlRpsKeyAttr, device.RpsKey ?? string.Empty),
        new XAttribute(XmlRpsExpiresAttr, device.RpsExpires ?? string.Empty),
        ToXmlProvisioning(device.Provisioning),
        ToXmlVariables(device.VariableChoices),
        ToXmlCodecs(device.Codecs),
        ToXmlLines(device.FxsLines)
        ));
    // Null optional strings are written as empty attributes, and DisableFormatting yields a single
    // line of XML with no indentation.
    return doc.ToString(SaveOptions.DisableFormatting);
  }

  private static XElement ToXmlProvisioning(MultiaccountDeviceProvisioning provisioning) => new(
    XmlProvisioningNode,
    new XAttribute(XmlProvisioningMethodAttr, (int)(provisioning.Method + 1)),
    new XAttribute(XmlProvisioningLocalInterfaceAttr, provisioning.LocalInterface ?? string.Empty),
    new XAttribute(XmlProvisioningLocalSipPortAttr, provisioning.LocalSipPort),
    new XAttribute(XmlProvisioningLocalAudioPortStartAttr, provisioning.LocalAudioPortStart),
    new XAttribute(XmlProvisioningLocalAudioPortEndAttr, provisioning.LocalAudioPortEnd),
    new XAttribute(XmlProvisioningRemoteFQDNAttr, provisioning.RemoteFQDN ?? string.Empty),
    new XAttribute(XmlProvisioningRemotePortAttr, provisioning.RemotePort),
    new XAttribute(XmlProvisioningSbcNameAttr, provisioning.SbcName ?? string.Empty));

  private static XElement ToXmlVariables(Dictionary<string, string> variableChoices) => new(XmlVariablesNode,
      variableChoices.Select(variable =>
      new XElement(XmlVariableNode,
          new XAttribute(XmlVariableName, variable.Key),
          new XAttribute(XmlVariableValue, variable.Value))));

  private static XElement ToXmlCodecs(string[] codecs) => new(XmlCodecsNode,
      codecs.Select((codec, index) =>
      new XElement(XmlCodecNode,
          new XAttribute(XmlCodecPriority, index + 1),
          new XText(codec))));

  private static XElement ToXmlLines(MultiaccountDeviceLine[] fxsLines) => new(XmlLinesNode,
      fxsLines
      .Where(line => !line.IsEmpty)
      .Select(line =>
      new XElement(XmlFxsLineNode,
          new XAttribute(XmlLineIndex, line.Key),
          new XAttribute(XmlLineNumber, line.Number))));

  private MultiaccountDevice FromXml(string xml)
  {
    var doc = SafeXDocument.Parse(xml);
    var root = doc.Root;
    if (root != null)
    {
      var macAddress = root.GetAttribute(XmlMacAddressAttr);
      // The MAC read from the root is passed to the constructor and also assigned to MacAddress.
      return new(macAddress)
      {
        Group = root.GetAttribute(XmlGroupAttr) ?? string.Empty,
        MacAddress = macAddress,
        Name = root.GetAttribute(XmlNameAttr),
        Brand = root.GetAttribute(XmlBrandAttr),
        Model = root.GetAttribute(XmlModelAttr),
        ModelName = root.GetAttribute(XmlModelNameAttr),
        Language = root.GetAttribute(XmlLanguageAttr),
        TimeZone = root.GetAttribute(XmlTimeZoneAttr),
        Password = root.GetAttribute(XmlPasswordAttr),
        Secret = root.GetAttribute(XmlSecretAttr),
        RpsKey = root.GetAttribute(XmlRpsKeyAttr),
        RpsExpires = root.GetAttribute(XmlRpsExpiresAttr),
        FxsLineCount = int.TryParse(root.GetAttribute(XmlFxsLineCountAttr), out var res) ? res : 0,
        VariableChoices = FromXmlVariables(root),
        Provisioning = FromXmlProvisioning(root),
        Codecs = FromXmlCodecs(root),
        FxsLines = FromXmlLines(root),
      };
    }
    else return new() { Secret = LocalPhoneDevice.GenerateSecret(_phoneSystem) };
  }

  private static Dictionary<string, string> FromXmlVariables(XElement root)
  {
    var variableNameValues = new Dictionary<string, string>();

    var variables = root.SelectNodes(XmlVariablesNode, XmlVariableNode);
    if (variables != null)
    {
      foreach (var variable in variables)
      {
        // Dictionary.Add throws ArgumentException when two Variable elements share a name.
        variableNameValues.Add(variable.GetAttribute(XmlVariableName), variable.GetAttribute(XmlVariableValue));
      }
    }

    return variableNameValues;
  }

  private static string[] FromXmlCodecs(XElement root)
  {
    var prioritizedCodecs = new List<Tuple<int, string>>();

    var codecs = root.SelectNodes(XmlCodecsNode, XmlCodecNode);
    if (codecs != null)
    {
      foreach (var codec in codecs)
      {
        // int.Parse throws FormatException when a Priority attribute isn't numeric.
        prioritizedCodecs.Add(new Tuple<int, string>(int.Parse(codec.GetAttribute(XmlCodecPriority)), codec.Value));
      }
    }

    return prioritizedCodecs.Select(c => c.Item2).ToArray();
  }

  private static MultiaccountDeviceLine[] FromXmlLines(XElement root)
  {
    var list = new List<MultiaccountDeviceLine>();

    var lines = root.SelectNodes(XmlLinesNode, XmlFxsLineNode);
    if (lines != null)
    {
      foreach (var line in lines)
      {
        list.Add(new MultiaccountDeviceLine
        {
          Key = int.Parse(line.GetAttribute(XmlLineIndex)),
          Number = line.GetAttribute(XmlLineNumber),
        });
      }
    }

    return list.ToArray();
  }

  private static MultiaccountDeviceProvisioning FromXmlProvisioning(XElement root)
  {
    var provisioning = root.SelectSingleNode(XmlProvisioningNode);

    if (provisioning == null)
    {
      // Without a Provisioning element the record's own defaults are used.
      return new();
    }

    var method = int.Parse(provisioning.GetAttribute(XmlProvisioningMethodAttr));

    // A stored method of 0 is treated like 1 so the subtraction below never yields -1; any other
    // value maps to method minus one.
    if (method == 0)
    {
      method = 1;
    }

    return new()
    {
      Method = (ProvType)(method - 1),
      LocalInterface = provisioning.GetAttribute(XmlProvisioningLocalInterfaceAttr),
      LocalSipPort = int.Parse(provisioning.GetAttribute(XmlProvisioningLocalSipPortAttr)),
      LocalAudioPortStart = int.Parse(provisioning.GetAttribute(XmlProvisioningLocalAudioPortStartAttr)),
      LocalAudioPortEnd = int.Parse(provisioning.GetAttribute(XmlProvisioningLocalAudioPortEndAttr)),
      RemoteFQDN = provisioning.GetAttribute(XmlProvisioningRemoteFQDNAttr),
      RemotePort = int.Parse(provisioning.GetAttribute(XmlProvisioningRemotePortAttr)),
      SbcName = provisioning.GetAttribute(XmlProvisioningSbcNameAttr),
    };
  }

  private MultiaccountDevice GetOrAdd(string key)
  {
    // The factory runs only when the name isn't cached, reading the stored XML from the phone
    // system; under concurrent first access ConcurrentDictionary may run it more than once but
    // keeps a single result.
    var device = _devices.GetOrAdd(key, _ => FromXml(_phoneSystem.GetRequiredParameterValue(key)));
    // Lines, the variable dictionary and provisioning are copied so that a caller editing them
    // does not change the cached instance shared by later reads.
    return device with
    {
      FxsLines = device.FxsLines.Select(line => new MultiaccountDeviceLine { Key = line.Key, Number = line.Number }).ToArray(),
      VariableChoices = new(device.VariableChoices),
      Provisioning = device.Provisioning with { }
    };
  }

  private void PhoneSystem_Updated(object? sender, NotificationEventArgs e)
  {
    var device = ParseNotificationEvent(e);
    if (device != null)
    {
      Updated?.Invoke(this, new(device));
    }
  }

  private void PhoneSystem_Deleted(object? sender, NotificationEventArgs e)
  {
    var device = ParseNotificationEvent(e);
    if (device != null)
    {
      Deleted?.Invoke(this, new(device));
    }
  }

  private MultiaccountDevice? ParseNotificationEvent(NotificationEventArgs e)
  {
    // Only parameter notifications are handled; other entity kinds and non-prefixed parameters
    // yield null, and then no event is raised.
    if (e.EntityName == "PARAMETER")
    {
      var parameter = (Parameter)e.ConfObject;
      if (parameter.Name.StartsWith(ParamPrefix, StringComparison.Ordinal))
      {
        // Evicting makes the next Find or GetAll re-read the parameter instead of returning the
        // version cached before the change.
        _ = _devices.TryRemove(parameter.Name, out _);
        return FromXml(parameter.Value);
      }
    }

    return null;
  }

  /// <summary>
  /// Parsed devices keyed by full parameter name (prefix plus upper-cased MAC); entries are not
  /// returned directly, only the copies GetOrAdd makes.
  /// </summary>
  private readonly ConcurrentDictionary<string, MultiaccountDevice> _devices = new ConcurrentDictionary<string, MultiaccountDevice>();
  private readonly IPhoneSystem _phoneSystem;

  /// <summary>
  /// Element and attribute names of the stored XML, shared by ToXml and FromXml; renaming one makes
  /// that part of already stored devices unreadable.
  /// </summary>
  private const string XmlNode = "MultiaccountDevice";
  private const string XmlMacAddressAttr = "MacAddress";
  private const string XmlNameAttr = "Name";
  private const string XmlGroupAttr = "Group";
  private const string XmlBrandAttr = "Brand";
  private const string XmlModelAttr = "Model";
  private const string XmlModelNameAttr = "ModelName";
  private const string XmlFxsLineCountAttr = "FxsLineCount";
  private const string XmlLanguageAttr = "Language";
  private const string XmlTimeZoneAttr = "TimeZone";
  private const string XmlPasswordAttr = "Password";
  private const string XmlSecretAttr = "Secret";
  private const string XmlRpsKeyAttr = "RpsKey";
  private const string XmlRpsExpiresAttr = "RpsExpires";
  private const string XmlVariablesNode = "Variables";
  private const string XmlVariableNode = "Variable";
  private const string XmlVariableName = "Name";
  private const string XmlVariableValue = "Value";
  private const string XmlCodecsNode = "CodecsPriority";
  private const string XmlCodecNode = "Codec";
  private const string XmlCodecPriority = "Priority";
  private const string XmlLinesNode = "Lines";
  private const string XmlFxsLineNode = "FxsLine";
  private const string XmlLineIndex = "Index";
  private const string XmlLineNumber = "Number";
  private const string XmlProvisioningNode = "Provisioning";
  private const string XmlProvisioningMethodAttr = "Method";
  private const string XmlProvisioningLocalInterfaceAttr = "LocalInterface";
  private const string XmlProvisioningLocalSipPortAttr = "LocalSipPort";
  private const string XmlProvisioningLocalAudioPortStartAttr = "LocalAudioPortStart";
  private const string XmlProvisioningLocalAudioPortEndAttr = "LocalAudioPortEnd";
  private const string XmlProvisioningRemoteFQDNAttr = "RemoteFQDN";
  private const string XmlProvisioningRemotePortAttr = "RemotePort";
  private const string XmlProvisioningSbcNameAttr = "SbcName";
}
