/*
 * Creates Graph clients, either for the configured tenant or for a tenant given by its id.
 */
using Microsoft.Graph;

namespace Graph.Access;

public interface IGraphServiceClientFactory
{
    /// <summary>
    /// client for organization admins to perform administrative tasks in their tenant.
    /// </summary>
    GraphServiceClient CreateClient();

    /// <summary>
    /// client for multitenancy configurations that are perform tasks for other tenants
    /// </summary>
    GraphServiceClient CreateClient(string tenantId);
}
