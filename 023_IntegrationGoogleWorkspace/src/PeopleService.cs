/*
 * Streams every connection in a given user's contact list, one page at a time, through a People
 * API client that the injected factory builds for that user's email. The client is disposed once
 * enumeration ends or the caller stops early.
 */
using Google.Apis.PeopleService.v1.Data;

namespace Integration.Google.Workspace
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using global::Google.Apis.PeopleService.v1;

    internal sealed class PeopleService : IPeopleService
    {
        /// <summary>
        /// Maps a user email to a new client, which GetContactsAsync owns and disposes.
        /// </summary>
        private readonly Func<string, PeopleServiceService> peopleServiceFactory;
        private const int PageSize = 100;

        public PeopleService(Func<string, PeopleServiceService> peopleServiceFactory) => this.peopleServiceFactory = peopleServiceFactory;

        /// <summary>
        /// Each page asks for up to 100 connections with names, phones, emails, organizations and
        /// photos, so callers see one flat sequence. If the caller stops early, no more pages are
        /// requested.
        /// </summary>
        public async IAsyncEnumerable<Person> GetContactsAsync(
            string userEmail,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            using var service = peopleServiceFactory(userEmail);
            var request = service.People.Connections.List("people/me");
            request.PageSize = PageSize;
            request.PersonFields = "names,phoneNumbers,emailAddresses,organizations,photos";

            ListConnectionsResponse response;
            do
            {
                var r = await request.ExecuteAsync(cancellationToken);
                response = r;
                // A page with no connections yields nothing, but paging still continues.
                if (response.Connections != null)
                {
                    foreach (var connection in response.Connections)
                        yield return connection;
                }

                // The loop ends only when a response carries no next-page token.
                request.PageToken = response.NextPageToken;
            } while (request.PageToken != null);
        }
    }
}
