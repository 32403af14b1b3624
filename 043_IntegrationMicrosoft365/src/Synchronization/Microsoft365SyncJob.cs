/*
 * Runs one synchronization pass each time Quartz fires the job, and the attribute keeps two passes
 * from overlapping. Execute first builds a fresh directory loader for the run. It then tests
 * whether change subscriptions can be created, sorts the existing subscriptions and deletes
 * duplicates. After that it syncs directory users into extensions and finally syncs shared-mailbox
 * company contacts. Both the user path and the shared-mailbox path read the same cached directory
 * result, so a successful run fetches the directory at most once. TrySubscription must run before
 * the later steps, because the flag it sets decides whether they create or renew subscriptions.
 */
using GenericUtilsNet;
using Integration.Microsoft365.Notifications;
using Integration.Microsoft365.Storing;
using Graph.Access.Configuration;
using Integration.Microsoft365.Extensions;
using Nito.AsyncEx;
using Microsoft.Graph.Models;
using Microsoft.Extensions.Logging;
using Quartz;
using SOLLAVEX.Configuration;
using QuareZa;

namespace Integration.Microsoft365.Synchronization;

[DisallowConcurrentExecution]
public class Microsoft365SyncJob : IJob
{
    private readonly IMicrosoft365DirectoryReader _microsoft365DirectoryReader;
    private readonly IMicrosoft365SubscriptionManager _microsoft365SubscriptionManager;
    private readonly ILogger<Microsoft365SyncJob> _logger;
    private readonly IUserSync _userSynchronizer;
    private readonly IPhoneSystem _phoneSystem;
    /// <summary>
    /// Users chosen for synchronization, keyed by UserPrincipalName. It is replaced only in runs
    /// where directory-user sync is enabled.
    /// </summary>
    private IDictionary<string, AzureDirectoryUser> _usersToSynchronizeAdUsersByID = new Dictionary<string, AzureDirectoryUser>();
    /// <summary>
    /// If the PBX is an on-prem installation, only synchronize contacts and not the company phone book or personal phone books
    /// </summary>
    private readonly bool _isProfessional;
    
    private readonly Microsoft365Configuration _configuration;
    /// <summary>
    /// False until TrySubscription succeeds. Execute and RefreshSharedMailboxSubscriptions both
    /// read it.
    /// </summary>
    private bool _subscriptionSupported;
    
    private AsyncLazy<AzureDirectoryUsers> _users;

    public Microsoft365SyncJob(IMicrosoft365DirectoryReader directoryReader, IMicrosoft365SubscriptionManager
        subscriptionManager, ILogger<Microsoft365SyncJob> logger, IUserSync userSync, ILicenseService licenseService,
        IMicrosoft365ConfigurationRepository configurationRepository, IPhoneSystem phoneSystem)
    {
        _microsoft365DirectoryReader = directoryReader;
        _microsoft365SubscriptionManager = subscriptionManager;
        _logger = logger;
        _userSynchronizer = userSync;
        _phoneSystem = phoneSystem;
        _isProfessional = licenseService.IsProfessional;
        _configuration = configurationRepository.ReadConfig();
        // Until Execute assigns a real loader, awaiting the users throws
        // InvalidOperationException.
        _users = new AsyncLazy<AzureDirectoryUsers>(() => throw new InvalidOperationException());
    }


    private async Task TrySubscription()
    {
        try
        {
            // The test uses CancellationToken.None, so job cancellation does not stop it. Any
            // exception, cancellation included, only logs a warning and leaves the flag unchanged.
            await _microsoft365SubscriptionManager.TestSubscriptionAsync(CancellationToken.None);
            _subscriptionSupported = true;
        }
        catch
        {
            _logger.LogWarning("Test subscription failed, subscriptions disabled for this sync");
        }
        
    }

    /// <summary>
    ///     Lets go
    /// </summary>
    public async Task Execute(IJobExecutionContext context)
    {
        var token = context.CancellationToken;
        // A new AsyncLazy per run makes each run read the directory afresh. RetryOnFailure makes
        // the next await retry a failed read instead of returning the cached failure.
        _users = new AsyncLazy<AzureDirectoryUsers>(() =>
                _microsoft365DirectoryReader.GetAzureDirectoryUsersAsync(token),
            AsyncLazyFlags.RetryOnFailure);
        var publicConf = _configuration.Public;
        // Disposed when Execute returns, including the early return for missing configuration.
        using var allExtensions = _phoneSystem.GetExtensions().GetDisposer();

        try
        {
            if (!_configuration.IsConfigured())
                return;
            
            //test subscription. if failed - _subscriptionSupported field stays false
            await TrySubscription();
            
            // Holds subscription updates that are started without being awaited, so they run
            // alongside the user sync. They are awaited together near the end of the run.
            var additionalTasksToComplete = new List<Task>();
            
             //Set up subscription container
            var subscriptions = await Subscriptions.CreateSubscriptionsAsync(_logger, _subscriptionSupported,
                _microsoft365SubscriptionManager, token);
            
            //get rid of duplications
            if(subscriptions.AnyDuplicatedSubscriptions.Count > 0)
                await _microsoft365SubscriptionManager.DeleteSubscriptionsAsync(subscriptions.AnyDuplicatedSubscriptions,
                    token);
            
            // If ADUsers are synced
            if (publicConf.ADUsers.IsEnabled)
            {
                // The renewal is started only when the test subscription succeeded.
                if (_subscriptionSupported)
                    additionalTasksToComplete.Add(_microsoft365SubscriptionManager.UpdateAzureADUsersSubscriptionAsync(subscriptions.UsersSubscription.Values, token));
                var ad = publicConf.ADUsers.SyncGuestUsers;
                var adconf = publicConf.ADUsers;
                // With SyncGuestUsers true, the list is the ordinary users followed by the guest
                // users; otherwise it holds ordinary users only.
                var d = await GetAllDirecoryUsers(ad);
                _usersToSynchronizeAdUsersByID =
                    adconf.GetUsersToSynchronize(d.ToIgnoreNonUniqueDictionary(x => x.UserPrincipalName), true)!;
                // The subscription container is passed on, so the user sync works with the
                // subscriptions sorted above.
                await _userSynchronizer.SynchronizeUsersAsync(_usersToSynchronizeAdUsersByID, subscriptions,
                    publicConf.ADUsers, allExtensions, context.CancellationToken);
            }
            else
            {
                // With directory-user sync disabled, the extension status is reset to an empty
                // status.
                _phoneSystem.SetMicrosoft365ExtStatus(new Microsoft365ExceptionStatus()); //Clear status
            }
            
            

            // Company contacts from shared mailboxes are synced only while the Exchange company
            // contact integration is not configured.
            if (!Microsoft365Utils.IsExchangeContactSyncConfigured(_phoneSystem))
            {
                await SynchronizeShared365OfficeContacts(subscriptions.SharedContactSubscriptions, token);
            }
            else
            {
                _logger.LogWarning("Office365 company contacts integration disabled because Exchange company contact integration enabled");
            }

            // Waits for the subscription renewals started earlier before the overall status is
            // reset.
            await Task.WhenAll(additionalTasksToComplete);
            _phoneSystem.SetMicrosoft365Status(new Microsoft365ExceptionStatus()); //Clear status
        }
        catch (TaskCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Only the message is logged. A TaskCanceledException ends the run without any log
            // entry.
            _logger.LogError("Error running Office365 synchronization: {Message}", ex.Message);
            _phoneSystem.SetMicrosoft365Status(new Microsoft365ExceptionStatus(ex.Message));
        }
        
    }

    private Task<AzureDirectoryUsers> GetUsersCached()
    {
        // Every caller awaits the same task, so the user path and the shared-mailbox path share
        // one directory read.
        return _users.Task;
    }

    private async Task<AzureDirectoryUser[]> GetSharedMailboxDirectoryUsers()
    {
        var users = await GetUsersCached();

        return users.SharedMailboxUsers;
    }

    private async Task<List<AzureDirectoryUser>> GetAllDirecoryUsers(bool isGuestUsersAllowed)
    {
        var users = await GetUsersCached();
        // Copies into a new list, so adding the guest users does not change the cached result.
        var r = users.OrdinaryUsers.ToList();
        if (isGuestUsersAllowed)
            r.AddRange(users.GuestUsers);
        return r;
    }

    /// <summary>
    /// Refreshes the subscriptions we have for the shared mailboxes. Creates new, refreshes existing and removes non needed
    /// </summary>
    private async Task RefreshSharedMailboxSubscriptions(
        IDictionary<string, AzureDirectoryUser> mailboxes,
        IDictionary<string, MySubscription> subscriptions,
        string resource, 
        CancellationToken token)
    {
        //We try this to see if we are supported to not try to create every time
        if (_subscriptionSupported)
            await mailboxes.Keys.AsyncParallelForEach(upn =>
            {
                // Lowercased because the subscription keys are compared against lowercased mailbox
                // names in the deletion step below.
                upn = upn.ToLowerInvariant();

                // When no subscription is known for that mailbox, x stays null and that null is
                // passed on.
                subscriptions.TryGetValue(upn, out var x);

                return _microsoft365SubscriptionManager.UpdateUserResourceSubscriptionAsync(upn, resource, x, token);
            }, 10);
        
        // Runs even when subscriptions are unsupported. Any known subscription whose key is not a
        // lowercased selected mailbox is deleted. Example: with mailboxes {Sales@x} and keys
        // {sales@x, old@x}, only old@x is deleted.
        await _microsoft365SubscriptionManager.DeleteSubscriptionsAsync(subscriptions.Where(x => !mailboxes.Select(e => e.Key.ToLowerInvariant()).Contains(x.Key)).Select(x => x.Value),
            token);
    }

    /// <summary>
    ///     Updates PBX phone book with entries from Microsoft 365
    /// </summary>
    private async Task SynchronizeShared365OfficeContacts(
        IDictionary<string, MySubscription> subscriptions,
        CancellationToken token)
    {
        var syncsConf = _configuration.Public.SharedMailboxesSync;

        if (syncsConf.IsEnabled && _isProfessional)
        {
            // Shared mailboxes come from the same cached directory snapshot used for the ordinary
            // users.
            var sharedMailboxesToSynchronize = syncsConf.GetUsersToSynchronize((await GetSharedMailboxDirectoryUsers())
                .ToIgnoreNonUniqueDictionary(x => x.UserPrincipalName), false)!;


            await SynchronizeSharedMailboxes(sharedMailboxesToSynchronize, token);

            // Contacts are synced before the subscriptions are refreshed, so a failure in the
            // refresh does not block the contact update.
            await RefreshSharedMailboxSubscriptions(sharedMailboxesToSynchronize, subscriptions, "contacts", token);
        }
    }

    private async Task SynchronizeSharedMailboxes(IDictionary<string, AzureDirectoryUser> mailboxes, CancellationToken token)
    {
        using var tenant = _phoneSystem.GetTenant();
        IEnumerable<string> knownSharedMailboxes;

        var phoneBook = tenant.GetPhoneBookEntries();
        // Builds the distinct, lowercased shared-mailbox names that already own company entries.
        // The query is only enumerated by the cleanup loop at the end.
        knownSharedMailboxes = phoneBook.Where(x => x.IsMicrosoft365CompanyEntry())
            .Select(t => t.GetMicrosoft365SharedMailbox()).OfType<string>()
            .GroupBy(x => x)
            .Select(x => x.Key.ToLowerInvariant());

        try
        {
            // Fetches each mailbox's contacts and writes them as company contacts, with up to ten
            // mailboxes handled at once.
            await mailboxes.Keys.AsyncParallelForEach(async mailbox => Microsoft365SyncCompanyContacts.SynchronizeCompanyContacts(
                _logger, _phoneSystem, mailbox, await _microsoft365DirectoryReader.GetContactsAsync(mailbox, token)),
                10);
        }
        catch (Exception e)
        {
            // An exception from the parallel loop is logged here, so the cleanup below still runs.
            _logger.LogError("Error while running Task SynchronizeSharedMailboxesContacts for sharedMailbox, Exception: " +
                             "{Message}", e.Message);
        }
                
        // Delete contacts of non needed shared mailboxes
        foreach (var s in knownSharedMailboxes)
            if (!mailboxes.Keys.Select(x => x.ToLowerInvariant()).Contains(s))
                Microsoft365SyncCompanyContacts.DeleteContacts(_logger, _phoneSystem, s);
    }
}
