/*
 * Builds and caches FXS gateway templates read from the "fxs" template subfolder, and answers
 * lookups by brand, by brand and model, or by user agent. The constructor subscribes to subfolder
 * changes, and a change only clears the ready flag. The next read through Fxs, FxsByBrand or any
 * lookup then rebuilds the arrays in PopulateList, under the same lock. TemplateFactory parses
 * each file and keeps only documents whose header type is fxs-template and that also have a header
 * name. The extension methods work on the interface and reach the cache only through Fxs,
 * FxsByBrand and GetFxsTemplate.
 */
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SOLLAVEX.Configuration.Templates;

/// <summary>
/// <para>Container: FXS template configuration files, mutually independent.</para>
/// <para>Template files are on-disk loaded <see cref="XDocument"/> instances of the files in subfolder "fxs".</para>
/// <para>Each FXS template is intended for FXS gateways.</para>
/// </summary>
public sealed class FxsTemplates : IDisposable, IFxsTemplates
{
	// Subfolder
	private const string SubfolderName = "fxs";

	// DI
	private readonly ITemplateFolders _templateFolders;
	private readonly ILogger<FxsTemplates> logger;

	// Cache
	private bool _isTemplateMapReady;
	/// <summary>
	/// Sorted by Name and replaced as a whole on each rebuild, so an array already handed to a
	/// caller is not changed by later rebuilds.
	/// </summary>
	private FxsTemplate[] _templates = Array.Empty<FxsTemplate>();
	/// <summary>
	/// Both brand maps are built from the same list, but FxsByBrand exposes this one while
	/// GetFxsTemplate reads the other.
	/// </summary>
	private ImmutableDictionary<string, FxsTemplate[]> _templatesByBrand = ImmutableDictionary<string, FxsTemplate[]>.Empty;
	private ImmutableDictionary<string, FxsTemplate[]> _unrestrictedTemplatesByBrand = ImmutableDictionary<string, FxsTemplate[]>.Empty;

	// Thread synchronization
	private readonly object _syncRoot = new object();

	public FxsTemplates(ITemplateFolders templateFolders, ILogger<FxsTemplates> logger)
	{
		_templateFolders = templateFolders;
		this.logger = logger;
		// Dispose removes this handler with the same subfolder name and method, so the two calls
		// must stay in step.
		_templateFolders.SubscribeToSubfolderChanges(SubfolderName, Cache_PhoneTemplateChange);
	}

	/// <summary>
	/// The file is opened read-only and closed before the static overload runs, and a missing file
	/// or malformed XML throws out of this method.
	/// </summary>
	private FxsTemplate? TemplateFactory(IPhoneSystem ps, IGatewayParameterStore parameters, string folder, string intFileName, bool isCustom)
	{
		XDocument doc;
		using (var fs = new FileStream(Path.Combine(folder, intFileName), FileMode.Open, FileAccess.Read))
		{
			doc = XDocument.Load(fs);
		}
		return TemplateFactory(logger, ps, doc, folder, intFileName, isCustom);
	}

	public static FxsTemplate? TemplateFactory(
		ILogger logger,
		IPhoneSystem ps,
		XDocument doc,
		string folder,
		string intFileName,
		bool isCustom)
	{
		// Both header/type and header/name must exist and the type must equal fxs-template
		// ignoring case; otherwise null is returned, and PopulateList's OfType drops that file.
		var node = doc.Root.SelectSingleNode("header/type");
		var nameNode = doc.Root.SelectSingleNode("header/name");
		if (node != null && nameNode != null && string.Equals(node.Value, "fxs-template", StringComparison.OrdinalIgnoreCase))
			return new FxsTemplate(logger, ps, intFileName, doc) { IsCustom = isCustom };
		return null;
	}

	/// <summary>
	/// List of <see cref="FxsTemplate"/> objects generated from enumerating the files of subfolder "fxs".
	/// </summary>
	/// <remarks>
	/// <see cref="FxsTemplate"/> list is sorted by name in ascending order.
	/// </remarks>
	public IEnumerable<FxsTemplate> Fxs
	{
		get
		{
			lock (_syncRoot)
			{
				// Rebuilds only after an invalidation; the array is returned under the lock, but
				// callers enumerate it after the lock is released.
				PopulateList();
				return _templates;
			}
		}
	}

	public IImmutableDictionary<string, FxsTemplate[]> FxsByBrand
	{
		get
		{
			lock (_syncRoot)
			{
				PopulateList();
				return _templatesByBrand;
			}
		}
	}

	private void Cache_PhoneTemplateChange()
	{
		lock (_syncRoot)
		{
			logger.LogTrace("Invalidate fxs template map");
			// Only clears the flag, so a burst of change notifications leads to a single rebuild
			// on the next read.
			_isTemplateMapReady = false;
		}
	}

	private void PopulateList()
	{
		// Callers must hold _syncRoot, and every caller in this class takes the lock first.
		if (_isTemplateMapReady)
			return;

		logger.LogTrace("Build fxs template map");
		// Ordering by Name makes Fxs sorted, and GroupBy keeps that order inside each brand array;
		// the default string comparer makes brand keys case-sensitive.
		var list = _templateFolders
			.EnumerateFiles<FxsTemplate>(SubfolderName, TemplateFactory)
			.OfType<FxsTemplate>()
			.OrderBy(x => x.Name)
			.ToArray();

		_templates = list;
		_templatesByBrand = _templates
			.GroupBy(t => t.GetBrandName())
			.ToImmutableDictionary(x => x.Key, x => x.ToArray());
		_unrestrictedTemplatesByBrand = list
			.GroupBy(t => t.GetBrandName())
			.ToImmutableDictionary(x => x.Key, x => x.ToArray());
		// Set last, so an exception while reading a file leaves the flag false and the next call
		// retries the whole build.
		_isTemplateMapReady = true;
	}

	public void Dispose()
	{
		lock (_syncRoot)
		{
			_templateFolders.UnsubscribeToSubfolderChanges(SubfolderName, Cache_PhoneTemplateChange);
		}
	}

	public FxsTemplate? GetFxsTemplate(string brand, string model)
	{
		lock (_syncRoot)
		{
			PopulateList();
			// An unknown brand gives an empty array and so a null result; otherwise the first
			// template in name order whose ModelMap has the model wins, so if two templates of one
			// brand list it, the one whose Name sorts first is returned.
			return (_unrestrictedTemplatesByBrand.TryGetValue(brand, out var unrestrictedTemps)
					? unrestrictedTemps
					: Array.Empty<FxsTemplate>())
				.FirstOrDefault(t => t.ModelMap.ContainsKey(model));
		}
	}

	/// <summary>
	/// The file name is not consulted; the call builds the cache and returns true.
	/// </summary>
	public bool IsFxsTemplateAllowed(string fileName)
	{
		lock (_syncRoot)
		{
			PopulateList();
			return true;
		}
	}

	public bool IsFxsUserAgentAllowed(FxsTemplate fxsTemplate, string model)
	{
		lock (_syncRoot)
		{
			PopulateList();
			// The result depends only on whether the template lists any allowed network configs;
			// the model argument is not read.
			return fxsTemplate.AllowedNetConfigs.Length > 0;
		}
	}
}

public static class FxsTemplatesExtensions
{
	private static readonly FxsTemplate[] Empty = Array.Empty<FxsTemplate>();

	/// <summary>
	/// Templates are tried in Fxs order and each template's RegexToUa pairs in their enumeration
	/// order; the first matching regex wins and its value becomes modelId, while no match gives
	/// null for both.
	/// </summary>
	public static FxsTemplate? SearchFxsByUserAgent(this IFxsTemplates templates, string useragent, out string? modelId)
	{
		foreach (var item in templates.Fxs)
			foreach (var kvp in item.RegexToUa)
				if (kvp.Key.IsMatch(useragent))
				{
					modelId = kvp.Value;
					return item;
				}

		modelId = null;
		return null;
	}

	public static FxsTemplate? GetFxsTemplate(this IFxsTemplates templates, MultiaccountDevice device)
	{
		return templates.GetFxsTemplate(device.Brand, device.Model);
	}

	/// <summary>
	/// Phone brands are obtained from the brand map of the FXS templates.
	/// </summary>
	/// <returns></returns>
	public static IEnumerable<string> GetFxsBrands(this IFxsTemplates templates)
	{
		// A brand appears only if at least one template reports it, and the keys come in no
		// guaranteed order.
		return templates.FxsByBrand.Keys;
	}

	/// <summary>
	/// Enumerates FXS templates from templates map based on brand name.
	/// </summary>
	/// <param name="brand">Phone brand name.</param>
	/// <returns></returns>
	public static IEnumerable<FxsTemplate> GetFxsList(this IFxsTemplates templates, string brand)
	{
		// An unknown brand returns a shared empty array rather than null.
		if (!templates.FxsByBrand.TryGetValue(brand, out var templateArr))
			return Empty;
		return templateArr;
	}
}
