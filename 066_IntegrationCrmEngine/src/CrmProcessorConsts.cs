namespace Integration.Crm.Engine
{
    /// <summary>
    /// Fixed scenario ids that select template scenarios, and a cap on contact-search size. The ids
    /// named as prefixes mark the start of an id, not the whole id.
    /// </summary>
    static class CrmProcessorConsts
    {
        public const string ReportCallScenarioId = "ReportCall";
        public const string ReportChatScenarioId = "ReportChat";
        public const string CreateContactScenarioId = "CreateContactRecord";
        public const string CreateContactFromClientScenarioId = "CreateContactRecordFromClient";
        public const string LookupFromCfdScenarioIdPrefix = "LookupFromCFD_";
        public const string LookupByEmailScenarioIdPrefix = "LookupByEmail";
        public const string SearchContactsScenarioIdPrefix = "SearchContacts";
        public const string GetAllContacts = "GetAllContacts";
        /// <summary>
        /// Upper bound on page size for contact searches, where the code applying it uses this
        /// constant.
        /// </summary>
        public const int MaxPageSizeForContactSearch = 10;
    }
}
