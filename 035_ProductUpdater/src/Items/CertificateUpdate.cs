/*
 * Keeps the Apple push certificate in the app data folder in step with the server. The local
 * version comes from version.txt beside the certificate, and the server version from the
 * category's version.txt. An update downloads the certificate bytes, writes the certificate, then
 * the version file, and then sets LocalVersion.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ProductUpdater.Services;
using ProductUpdater.Utilities;

namespace ProductUpdater.Items;

internal sealed class CertificateUpdate : UpdateSubject
{
	private const string VersionFile = "version.txt";

	private readonly ISystemAccessor _systemAccessor;
	private readonly IHttpClientFactory _httpClientFactory;

	public CertificateUpdate(ILogger<CertificateUpdate> log, ISystemAccessor systemAccessor, IHttpClientFactory httpClientFactory) : base(log)
	{
		_httpClientFactory = httpClientFactory;
		_systemAccessor = systemAccessor;

		Filename = "aps_production.pfx";
	}

	public override void ReadLocalVersion(string baseDir, string category, IUpdateHandler updateService)
	{
		string versionFile = Path.Combine(_systemAccessor.AppDataPath, "Bin", "Cert", "Apple", VersionFile);
		// With no version file, LocalVersion keeps whatever value it already had.
		if (File.Exists(versionFile))
			LocalVersion = File.ReadAllText(versionFile);
	}

	public override async Task ReadServerVersionAsync(IUpdateHandler updater, CancellationToken cancellationToken)
	{
		string version = await updater
			.LoadFileAsync(Category + "/" + VersionFile, new MediaTypeWithQualityHeaderValue("text/plain"), cancellationToken)
			.ConfigureAwait(false);

		ServerVersion = version;
	}

	public override async Task UpdateAsync(IUpdateHandler updater, CancellationToken cancellationToken)
	{
		string path = Path.Combine(_systemAccessor.AppDataPath, "Bin", "Cert", "Apple");
		Directory.CreateDirectory(path);

		using HttpClient client = _httpClientFactory.CreateClient();
		// The base address comes from the handler, so the relative category path resolves against
		// the update server.
		client.BaseAddress = updater.BaseAddress;

		byte[] result = await client.GetByteArrayAsync(Category + "/" + Filename, cancellationToken).ConfigureAwait(false);
		File.WriteAllBytes(Path.Combine(path, Filename), result);
		// The version file is written only after the certificate is saved, so a failed download
		// leaves the old version recorded.
		File.WriteAllText(Path.Combine(path, VersionFile), ServerVersion);

		LocalVersion = ServerVersion;
	}
}
