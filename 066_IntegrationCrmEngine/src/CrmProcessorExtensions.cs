/*
 * Exposes the CRM processor's operations as extension methods on ICrmProcessor, with optional
 * trailing arguments: an inbound-call interaction type and a default cancellation token. Each
 * method passes its arguments unchanged to the processor member of the same name and returns that
 * member's task, so results, errors and cancellation all come from the processor. Only contact
 * creation adds handling of its own.
 */
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;

namespace Integration.Crm.Engine
{
    public static class CrmProcessorExtensions
    {
        /// <summary>
        /// When interactionTypes is omitted, the lookup runs as InteractionTypes.InboundCall.
        /// </summary>
        public static Task<IEnumerable<CrmSearchResult>> GetContactInfo(this ICrmProcessor processor, string contactNumber, InteractionTypes interactionTypes = InteractionTypes.InboundCall, CancellationToken cancellationToken = default)
            => processor.GetContactInfo(contactNumber, interactionTypes, cancellationToken);

        public static Task<IEnumerable<CrmSearchResult>> GetContactInfoByEmail(this ICrmProcessor processor, string email, CancellationToken cancellationToken = default)
            => processor.GetContactInfoByEmail(email, cancellationToken);

        public static Task<IEnumerable<CrmSearchResult>> SearchContacts(this ICrmProcessor processor, string searchText, int? maxContactCount, CancellationToken cancellationToken = default)
            => processor.SearchContacts(searchText, maxContactCount, cancellationToken);

        public static Task<IEnumerable<CrmSearchResult>> CreateContactFromClient(this ICrmProcessor processor, string firstName, string lastName, string company, string contactNumber, string email, CancellationToken cancellationToken = default)
        {
            // Only an exception thrown while the call is being made is caught, and it yields a
            // completed task holding an empty array, so callers see no contacts instead of an
            // error; a returned task that later faults or is cancelled reaches the caller
            // unchanged.
            try
            {
                return processor.CreateContactFromClient(firstName, lastName, company, contactNumber, email, cancellationToken);
            }
            catch { return Task.FromResult<IEnumerable<CrmSearchResult>>(Array.Empty<CrmSearchResult>()); }
        }

        public static Task<bool> ReportCall(this ICrmProcessor processor, CallEndedEvent callEndedEvent, CancellationToken cancellationToken = default)
            => processor.ReportCall(callEndedEvent, cancellationToken);

        public static Task<bool> ReportChat(this ICrmProcessor processor, ChatEndedEvent chatEndedEvent, CancellationToken cancellationToken = default)
            => processor.ReportChat(chatEndedEvent, cancellationToken);

        public static Task<string> LookupFromCallFlowDesigner(this ICrmProcessor processor, EntityTypes entityType, CFDQueryTypes queryType, string data, CancellationToken cancellationToken = default)
            => processor.LookupFromCallFlowDesigner(entityType, queryType, data, cancellationToken);

        public static Task<CrmContactsPage> GetCrmContactsPage(this ICrmProcessor processor, int page, int pageSize, CancellationToken cancellationToken = default)
            => processor.GetCrmContactsPage(page, pageSize, cancellationToken);
    }
}
