/*
 * Synchronizes one phone-system group with its Microsoft 365 tenant as a Quartz job. Execute reads
 * the group id from merged job data, loads the group and parses its tenant settings; only when a
 * tenant is set does Synchronize build a Graph client, wrap it in a directory reader and fetch
 * users alongside the group's extensions.
 */
using Graph.Access;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Quartz;
using System.Text.Json;
using SOLLAVEX.Configuration;

namespace Integration.Microsoft365.Startup;

internal class TenantSyncJob : IJob
{
    /// <summary>
    /// Key under which the scheduler stores the integer group id.
    /// </summary>
    public const string GroupId = nameof(GroupId);

    private readonly IPhoneSystem _phoneSystem;
    private readonly ILogger<TenantSyncJob> _logger;
    private readonly IGraphServiceClientFactory _clientFactory;
    private readonly Func<GraphServiceClient, IMicrosoft365DirectoryReader> _readerFactory;

    public TenantSyncJob(IPhoneSystem phoneSystem, ILogger<TenantSyncJob> logger, IGraphServiceClientFactory clientFactory, Func<GraphServiceClient, IMicrosoft365DirectoryReader> readerFactory)
    {
        _phoneSystem = phoneSystem;
        _logger = logger;
        _clientFactory = clientFactory;
        _readerFactory = readerFactory;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        // A missing or non-integer value ends the run with a warning.
        if (!context.MergedJobDataMap.TryGetInt(GroupId, out var id))
        {
            _logger.LogWarning("GroupId not found");
            return;
        }
        _logger.LogInformation("Started group synchronization for group with id {Id}", id);
        // The group is disposed only when Execute returns, after Synchronize completes.
        using var group = _phoneSystem.GetByID<Group>(id);
        if (group == null)
        {
            _logger.LogWarning("Group with specified id not found");
            return;
        }
        try
        {
            // Absent settings become an empty string, which the serializer rejects with an
            // exception, reported by the catch below.
            var config = JsonSerializer.Deserialize<Microsoft365TenantConfiguration>(group.GetTenantConfiguration() ?? string.Empty) ?? new Microsoft365TenantConfiguration();
            if (string.IsNullOrEmpty(config.Tenant))
            {
                _logger.LogWarning("Group sync is disabled");
                return;
            }
            await Synchronize(group, config, context.CancellationToken);
        }
        catch
        {
            // Any exception, including one from Synchronize, ends here and is not rethrown.
            _logger.LogWarning("Can't read group configuration");
        }
    }

    private async Task Synchronize(Group group, Microsoft365TenantConfiguration config, CancellationToken token)
    {
        var client = _clientFactory.CreateClient(config.Tenant);
        var reader = _readerFactory(client);
        var azureUsers = await reader.GetAzureDirectoryUsersAsync(token);
        // Keeps only members whose DN is an Extension.
        var sollavexExtensions = group.GroupMembers.Select(member => member.DN).OfType<Extension>();
    }
}
