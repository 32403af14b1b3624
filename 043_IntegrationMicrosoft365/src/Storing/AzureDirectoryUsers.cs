/*
 * Groups directory users into ordinary, guest and shared mailbox sets, each empty by default.
 */
namespace Integration.Microsoft365.Storing;

public class AzureDirectoryUsers
{
    public AzureDirectoryUser[] OrdinaryUsers { get; init; } = [];
    public AzureDirectoryUser[] GuestUsers { get; init; } = [];
    public AzureDirectoryUser[] SharedMailboxUsers { get; init; } = [];
}
