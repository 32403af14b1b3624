/*
 * Reads Microsoft 365 users through Microsoft Graph and maps them to XExternalAccount records
 * holding mail, principal name and display name. GetUsersAsync returns one filtered and searched
 * page together with a next-link token that the caller passes back to get the next page.
 * GetUsersByPrincipalNamesAsync fetches named users in one batch request and returns them in input
 * order.
 */
using Microsoft.Graph;
using Microsoft.Graph.Models;
using XAPI.Models.Microsoft365;

namespace XAPI.Services.Microsoft365
{
	internal class Microsoft365IntegrationService : IMicrosoft365IntegrationService
	{
		private readonly GraphServiceClient _client;

		public Microsoft365IntegrationService(GraphServiceClient client)
		{
			_client = client;
		}

		#region acquiring informaion from Azure
		public async Task<(XExternalAccount[], string?)> GetUsersAsync(string? nextPageToken, 
																			int count, 
																			string? search, 
																			XTypeOfUser userMode,
																			CancellationToken token)
		{
			// Clauses are joined with "and", each inside its own parentheses, so an "or" inside
			// one clause stays in it: ["a", "b or c"] becomes "(a) and (b or c)".
			List<string> filter = [];

			if (userMode == XTypeOfUser.SharedMailboxes)
			{
				filter.AddRange(["givenName eq null", "surname eq null", "mail ne null"]);
			}
			else if (userMode == XTypeOfUser.LicensedUsers)
			{
				filter.AddRange(["accountEnabled eq true", "userType eq 'Member'", "assignedPlans/any(s:s/service eq 'exchange' and s/capabilityStatus eq 'enabled') or assignedPlans/any(s:s/service eq 'exchange' and s/capabilityStatus eq 'warning')"]);
			}
			else
			{
				// The second clause is the exact negation of the shared-mailbox test, so this mode
				// excludes shared mailboxes.
				filter.AddRange(["accountEnabled eq true", "givenName ne null or surname ne null or mail eq null"]);
			}

			if (!string.IsNullOrEmpty(search))
			{
				// Doubling single quotes escapes them inside the OData string literal: O'Neil
				// becomes O''Neil.
				var sp = search.Replace("'", "''");
				filter.Add($"startsWith(mail,'{sp}') or startsWith(displayName,'{sp}') or startsWith(givenName,'{sp}') or startsWith(surname,'{sp}') or startsWith(userPrincipalName,'{sp}')");
			}

			var response = string.IsNullOrEmpty(nextPageToken)
				? await _client.Users.GetAsync(requestConfiguration =>
					{
						// Graph needs eventual consistency and $count for advanced filters such as
						// null comparisons and the assignedPlans lambda.
						requestConfiguration.Headers.Add("ConsistencyLevel", "eventual");
						requestConfiguration.QueryParameters.Top = count;

						requestConfiguration.QueryParameters.Select = ["mail", "displayName", "userPrincipalName"];
						requestConfiguration.QueryParameters.Filter = '(' + string.Join(") and (", filter) + ')';
						requestConfiguration.QueryParameters.Orderby = ["userPrincipalName"];
						requestConfiguration.QueryParameters.Count = true;
					}, token)
				: await _client.Users.WithUrl(nextPageToken).GetAsync(null, token);

			var res = response?.Value;
			// A missing response or value returns an empty page and a null token, which ends
			// paging.
			return res is null
						? ([], null)
						: ([.. res.Select(user => new XExternalAccount()
						{
							Email = user.Mail,
							Id = user.UserPrincipalName,
							Name = user.DisplayName
						})], response!.OdataNextLink);
		}

		public async Task<XExternalAccount[]> GetUsersByPrincipalNamesAsync(string[] principalNames, CancellationToken token)
		{
			var count = principalNames.Length;
			if (count == 0)
				return [];

			var batchRequestContent = new BatchRequestContentCollection(_client);
			var ids = new string[count];
			var index = 0;

			foreach (var id in principalNames
						.Select(upn => _client.Users[upn.Replace("#", "%23")]
												.ToGetRequestInformation(requestConfig => requestConfig.QueryParameters.Select = ["mail", "displayName"])))
				ids[index++] = (await batchRequestContent.AddBatchRequestStepAsync(id));


			var response = await _client.Batch.PostAsync(batchRequestContent, token);
			var result = new XExternalAccount[count];

			index = 0;
			foreach (var upn in principalNames)
			{
				User user;
				try
				{
					user = await response.GetResponseByIdAsync<User>(ids[index]);
				}
				catch { user = new() { UserPrincipalName = upn}; }

				result[index] = new()
				{
					Email = user.Mail,
					Id = upn,
					Name = user.DisplayName
				};

				index++;
			}
			return result;
		}
		#endregion
	}
}
