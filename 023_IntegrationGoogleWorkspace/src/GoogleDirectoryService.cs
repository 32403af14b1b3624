/*
 * Reads users from the directory API. Each public method creates its own DirectoryService from the
 * factory and disposes it when the call or the enumeration ends. The single-user lookups return
 * null for blank input or for any exception, which they log. The two listing methods page through
 * the configured customer's users 100 at a time, following the next-page token until none is
 * returned.
 */
using System.Runtime.CompilerServices;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Microsoft.Extensions.Logging;

namespace Integration.Google.Workspace;

internal sealed class GoogleDirectoryService : IGoogleDirectoryService
{
	private const int PageSize = 100;

	/// <summary>
	/// Each call yields a service that the calling method owns and disposes.
	/// </summary>
	private readonly Func<DirectoryService> _serviceFactory;
	private readonly IGoogleConfigurationRepository _configurationRepository;
	private readonly ILogger<GoogleDirectoryService> _logger;

	public GoogleDirectoryService(Func<DirectoryService> serviceProvider, IGoogleConfigurationRepository configurationRepository, ILogger<GoogleDirectoryService> logger)
	{
		_serviceFactory = serviceProvider;
		_configurationRepository = configurationRepository;
		_logger = logger;
	}

	public async Task<GoogleUser?> GetUserByUserIdAsync(string userId, CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace(userId))
			return null;

		using var service = _serviceFactory();

		try
		{
			var result = await service.Users.Get(userId)
				.ExecuteAsync(cancellationToken);

			return GoogleUser.From(result);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Can not get user by id `{Id}`", userId);

			return null;
		}
	}

	public async Task<GoogleUser?> GetUserByEmailAsync(string email, CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace(email))
			return null;

		using var service = _serviceFactory();

		try
		{
			// Users.Get accepts an e-mail address as the user key, so this is the same request as
			// the ID lookup.
			var result = await service.Users.Get(email)
				.ExecuteAsync(cancellationToken);

			return GoogleUser.From(result);
		}
		catch (Exception ex)
		{
			_logger.LogInformation(ex, "Can not get user by email `{Email}`", email);

			return null;
		}
	}

	public async IAsyncEnumerable<string> GetEmailsAsync([EnumeratorCancellation] CancellationToken cancellationToken)
	{
		// In an async iterator this runs on the first MoveNextAsync, and disposal happens when
		// enumeration completes or the consumer disposes the enumerator early.
		using var service = _serviceFactory();

		// The configuration is read once per enumeration, so the customer stays fixed across all
		// pages.
		var configuration = _configurationRepository.Configuration;

		var request = service.Users.List();

		request.Customer = configuration.CustomerId;
		request.MaxResults = PageSize;

		do
		{
			var response = await request.ExecuteAsync(cancellationToken);

			foreach (var user in response.UsersValue ?? Array.Empty<User>())
			{
				yield return user.PrimaryEmail;
			}

			// A null token ends the loop. For example, 250 users take three requests returning
			// 100, 100 and 50.
			request.PageToken = response.NextPageToken;
		}
		while (request.PageToken != null);
	}

	public async IAsyncEnumerable<GoogleUser> GetUsersAsync([EnumeratorCancellation] CancellationToken cancellationToken)
	{
		using var service = _serviceFactory();

		var configuration = _configurationRepository.Configuration;

		var request = service.Users.List();

		request.Customer = configuration.CustomerId;
		request.MaxResults = PageSize;

		do
		{
			var response = await request.ExecuteAsync(cancellationToken);

			foreach (var user in response.UsersValue ?? Array.Empty<User>())
			{
				yield return GoogleUser.From(user);
			}

			request.PageToken = response.NextPageToken;
		}
		while (request.PageToken != null);
	}
}
