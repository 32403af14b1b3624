/*
 * Holds a directory notification's channel token, resource state, and the changed user's id and
 * primary email.
 */
namespace Integration.Google.Workspace.DirectorySync;

public sealed class Notification
{
	public required string ChannelToken { get; init; }
	public required string ResourseState { get; init; }
	public required NotificationBody Body { get; init; }
}

public sealed class NotificationBody
{
	public required string Id { get; init; }
	public required string PrimaryEmail { get; init; }
}
