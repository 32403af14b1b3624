/*
 * Contract of a CRM processor: caller lookup by number or e-mail, contact search and creation,
 * call and chat reporting, call-flow lookups and contact paging, all asynchronous and cancellable.
 * Results come back as CrmSearchResult sequences or raw strings. A debugger can be attached to
 * observe scenario runs.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Integration.Crm.Engine
{
    public interface ICrmProcessor
    {
        /// <summary>
        /// Returns a processor built for another template and options storage.
        /// </summary>
        ICrmProcessor CreateKeepingAuth(CrmIntegrationTemplate crmTemplate, IOptionsStorage optionsStorage);
        Task<IEnumerable<CrmSearchResult>> GetContactInfo(string contactNumber, InteractionTypes interactionType, CancellationToken token = default);
        Task<IEnumerable<CrmSearchResult>> GetContactInfoByEmail(string email, CancellationToken token = default);
        Task<IEnumerable<CrmSearchResult>> SearchContacts(string searchText, int? maxContactCount, CancellationToken token = default);
        Task<IEnumerable<CrmSearchResult>> CreateContactFromClient(string firstName, string lastName, string company, string contactNumber, string email, CancellationToken token = default);
        /// <summary>
        /// Runs a scenario picked by name with the given parameters and returns its raw string
        /// result. The flag is passed through to the implementation.
        /// </summary>
        Task<string> ExecuteScenarioByName(string scenarioName, IEnumerable<KeyValuePair<string, object>> parameters, bool useNoAuthProvider, CancellationToken token = default);
        void AttachDebugger(ICrmProcessorDebugger debugger);
        Task<bool> ReportCall(CallEndedEvent callEndedEvent, CancellationToken token = default);
        Task<bool> ReportChat(ChatEndedEvent chatEndedEvent, CancellationToken token = default);
        Task<string> LookupFromCallFlowDesigner(EntityTypes entityType, CFDQueryTypes cfdQueryType, string data, CancellationToken token = default);
        /// <summary>
        /// Returns one page of contacts for the given page number and page size.
        /// </summary>
        Task<CrmContactsPage> GetCrmContactsPage(int page, int pageSize, CancellationToken token = default);
    }
}
