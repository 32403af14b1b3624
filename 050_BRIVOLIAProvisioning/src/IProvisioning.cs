/*
 * Exposes path-checked file retrieval, retrieval for a known extension without path checks, and
 * the live file-to-item and file-to-device indexes.
 */
using System.Collections.Generic;
using SOLLAVEX.Configuration.Templates;

namespace _BRIVOLIA.Provisioning;

public interface IProvisioning
{
    IDictionary<string, MultiaccountDevice> FxsFiles { get; }

    (ProvisioningContent? provisioningContent, bool allowed, string? file) GetFile(string virtualPath, string ip);
    ProvisioningContent? GetFileTrusted(string file, string extNum, string ip);
    IDictionary<string, List<ProvItem>> GetProvisionFiles();
}
