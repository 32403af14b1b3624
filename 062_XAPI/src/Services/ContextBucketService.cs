/*
 * Stores a single untyped value; readers must cast Model themselves.
 */
namespace XAPI.Services;

/// <summary>
/// Service used to share objects between middleware and controllers.
/// </summary>
public class ContextBucketService : IContextBucketService
{
    public object Model { get; set; }
}
