/*
 * Holds the state shared while one batch of extensions is imported. This includes license and
 * tenant access, the configured extension number length, lookup collections taken from an
 * ExtensionsImportContext, a scratch dictionary and the ImportResult that collects the outcome.
 */
using ExtensionUtils.Tenants;
using System;
using System.Collections.Generic;
using SOLLAVEX.Configuration;
using QuareZa;

namespace XAPI.Services.ImportExport;

/// <summary>
/// Class that is reused when processing the extensions.
/// </summary>
public class ExtensionsImportRuntime
{
	/// <summary>
	/// The lookup collections come straight from the context, so every runtime built from one
	/// context sees the same DNs, names, MACs and routes.
	/// </summary>
	public ExtensionsImportRuntime(ILicenseService license, ITenant tenant, int extLength, ExtensionsImportContext context, ImportResult result)
	{
		ExtensionLength = extLength;
		LicenseService = license;
		Tenant = tenant;
		DNs = context.DNs;
		FriendlyNames = context.FriendlyNames;
		C2CIDs = context.C2CIDs;
		MACs = context.MACs;
		Routes = context.Routes;
		Data = new Dictionary<string, string>();
		Result = result;
	}

    public int ExtensionLength { get; }

    public ILicenseService LicenseService { get; }
	public ITenant Tenant { get; }

    public DN[] DNs { get; }

    public HashSet<string> FriendlyNames { get; }

    public HashSet<string> C2CIDs { get; }

    public HashSet<string> MACs { get; }

    public Dictionary<string, Tuple<ExternalLine, Extension>> Routes { get; }

    /// <summary>
    /// Starts empty. Column setters put first-phone-device values here under keys such as
    /// PD0Language instead of writing them to the extension.
    /// </summary>
    public Dictionary<string, string> Data { get; }

	public ImportResult Result { get; }
}
