/*
 * Builds an immutable description of one provisioned desk phone from a PhoneDevice. MAC, vendor,
 * model, settings and network interface are copied from the device, and the phone templates decide
 * whether the model is RPS capable; ToString joins these into one line.
 */
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;

namespace _torreLin.OtherTasks;

internal record PhoneInfo
{
	public string MAC { get; }

	public string Vendor { get; }

	public string Model { get; }

	public string RouterSbcName { get; }

	public string Secret { get; init; }

	public bool RpsCapable { get; init; }

	public string Settings { get; init; }

	public string NetworkInterface { get; init; }

	internal PhoneInfo(PhoneDevice phoneDevice, IPhoneTemplates templates)
	{
		MAC = phoneDevice.MAC;
		var (vendor, model) = phoneDevice.GetVendorModel();
		Vendor = vendor;
		Model = model;
		Settings = phoneDevice.Settings;
		NetworkInterface = phoneDevice.Interface;
		RpsCapable = IsRpsCapable(phoneDevice, templates);
		// RouterSbcName is set only when the second tuple item is true and otherwise stays null,
		// while Secret is taken in both cases.
		var (sbcName, isSbc, secret) = SOLLAVEX.Configuration.Templates.LocalPhoneDevice.GetSbcName(phoneDevice);
		if (isSbc)
		{
			RouterSbcName = sbcName;
		}
		Secret = secret;
	}

	public override string ToString()
	{
		string text = $"{Vendor} {Model} {MAC} {NetworkInterface} {((RpsCapable) ? "[RPS]" : "")}";
		// A phone with a router SBC name gets " (Router)" appended.
		if (string.IsNullOrEmpty(RouterSbcName))
		{
			return text;
		}
		return text + " (Router)";
	}

	public static bool IsRpsCapable(PhoneDevice phoneDevice, IPhoneTemplates templates)
	{
		// The template is found by the device's template filename and model; a missing template
		// logs a warning and counts as not RPS capable.
		PhoneTemplate phoneTemplateByName = templates.GetPhoneTemplateByName(phoneDevice.TemplateFilename, phoneDevice.GetModel());
		if (phoneTemplateByName == null)
		{
			LoggerNet.Log.Warn($"PS Template {phoneDevice.TemplateFilename} not found for {phoneDevice.GetModel()} {phoneDevice.MAC}", new object[0]);
			return false;
		}
		return phoneTemplateByName.RpsEnabled;
	}
}
