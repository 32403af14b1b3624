/*
 * Roles of the callers that provision the Workspace integration; the management console names the
 * role that may call its provisioning endpoints after a member of this enumeration.
 */
namespace Integration.Google.Workspace.Models;

public enum SubscriberRole
{
    GoogleWorkspace
}
