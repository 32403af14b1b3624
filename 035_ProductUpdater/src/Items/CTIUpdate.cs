/*
 * Updates the client CTI plugin. It downloads the XML file from the update server, checks that it
 * is well formed and writes it to its local target path.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ProductUpdater.Exceptions;
using ProductUpdater.Services;
using ProductUpdater.Utilities;

namespace ProductUpdater.Items;

/// <summary>
/// Client CTI Plugin update
/// </summary>
internal sealed class CTIUpdate : UpdateSubject
{
	public CTIUpdate(ILogger<CTIUpdate> log, ISystemAccessor systemAccessor) : base(log)
	{
		TargetDirectory = Path.Combine(systemAccessor.AppDataPath, "Data", "Http", "Interface", "MyPhone");
	}

	public override async Task UpdateAsync(IUpdateHandler updater, CancellationToken cancellationToken)
	{
		string fileContent = await updater.LoadFileAsync(RelativeFilename, new MediaTypeWithQualityHeaderValue("text/xml"), cancellationToken).ConfigureAwait(false);

		// Validation happens before anything is written, so an invalid download leaves the
		// existing file and LocalVersion unchanged.
		if (!Utilities.Utilities.IsValidXml(fileContent))
			throw new UpdateException("The file '" + RelativeFilename + "' is not a valid xml file");

		string path = LocalTarget(updater.LocalTemplateDir);

		// Creates any missing parent folders so the write succeeds on a first install.
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, fileContent);

		LocalVersion = ServerVersion;
	}
}
