/*
 * Runs a CRM lookup as one call-flow step. On start it takes its query text from an optional
 * handler or from the Data property, maps its own entity and query enums onto the CRM engine's
 * enums, awaits the CRM processor's lookup and stores the returned string in Result before moving
 * to the next component. The constructor used decides where the processor comes from: the static
 * CfdModule.Instance, or an injected factory's default wrapper. Every call event except
 * termination is ignored and also advances the flow.
 */
using Integration.Crm.Engine;
using Integration.Crm.Storing;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CallFlow.CFD
{
    public class CRMLookupComponent : AbsComponent
    {
        /// <summary>
        /// Optional; when set, its value replaces Data each time the component starts.
        /// </summary>
        StringExpressionHandler dataHandler;
        /// <summary>
        /// Null when the three-argument constructor runs before CfdModule.Instance is assigned;
        /// ExecuteStart then throws instead of looking anything up.
        /// </summary>
        readonly ICrmProcessor crmProcessor;

        public enum QueryTypes
        {
            LookupNumber,
            LookupID,
            LookupFreeQuery
        }

        public enum EntityTypes
        {
            Contacts,
            Leads,
            Accounts
        }

        /// <summary>
        /// Stays a free query unless the flow sets a number or ID lookup.
        /// </summary>
        public QueryTypes QueryType { get; set; } = QueryTypes.LookupFreeQuery;

        public string Data { get; set; } = string.Empty;

        /// <summary>
        /// Cleared at the start of every run, before the lookup is awaited, so a run that throws
        /// never leaves the previous run's value here.
        /// </summary>
        public string Result { get; private set; } = string.Empty;

        public CRMLookupComponent(string name, ICallflow callflow, ICall myCall, string logHeader) 
            : base(name, callflow, myCall, logHeader)
        {
            // Resolved once, at construction; a null Instance leaves crmProcessor null rather than
            // failing here.
            crmProcessor = CfdModule.Instance?.CrmProcessor;
        }

        public CRMLookupComponent(string name, ICallflow callflow, ICall myCall, string logHeader, ICrmProcessorFactory crmProcessorFactory) 
            : base(name, callflow, myCall, logHeader)
        {
            ICrmProcessorWrapper wrapper = crmProcessorFactory.Default;
            crmProcessor = wrapper.Processor;
        }

        public EntityTypes EntityType { get; set; }

        public StringExpressionHandler DataHandler
        {
            set { dataHandler = value; }
        }

        /// <summary>
        /// Any value other than Contacts or Leads falls through to Accounts.
        /// </summary>
        Integration.Crm.Engine.EntityTypes GetCrmEntityType()
        {
            if (EntityType == EntityTypes.Contacts)
                return Integration.Crm.Engine.EntityTypes.Contacts;
            if (EntityType == EntityTypes.Leads)
                return Integration.Crm.Engine.EntityTypes.Leads;

            return Integration.Crm.Engine.EntityTypes.Accounts;
        }

        /// <summary>
        /// Unmatched values, including the default LookupFreeQuery, map to the engine's free-query
        /// type.
        /// </summary>
        Integration.Crm.Engine.CFDQueryTypes GetCrmQueryType()
        {
            if (QueryType == QueryTypes.LookupNumber)
                return Integration.Crm.Engine.CFDQueryTypes.LookupByNumber;

            if (QueryType == QueryTypes.LookupID)
                return Integration.Crm.Engine.CFDQueryTypes.LookupID;

            return Integration.Crm.Engine.CFDQueryTypes.LookupFreeQuery;
        }

        #region private methods

        private async Task<EventResults> ExecuteStart()
        {
            Result = string.Empty;

            // The handler is called here, at run time, so Data holds the handler's value at this
            // moment rather than when the handler was assigned.
            if (dataHandler != null)
                Data = dataHandler();

            logFormatter.Trace("Start executing component with EntityType='" + EntityType + "' - QueryType='" + QueryType + "' - Data='" + Data + "'");

            if (crmProcessor is not null)
            {
                // CancellationToken.None is passed, so this await can't be cancelled from the
                // component; the flow only continues once the processor returns.
                Result = await crmProcessor.LookupFromCallFlowDesigner
                    (
                        GetCrmEntityType(),
                        GetCrmQueryType(), 
                        Data, 
                        CancellationToken.None
                    );
                logFormatter.Trace("End executing component with Result: " + Result);
                return EventResults.MoveToNextComponent;
            }
            else
                throw new Exception("CrmProcessor could not be initialized, CRM lookup can't be performed.");
        }

        #endregion

        public override async Task<EventResults> Start(Dictionary<string, Variable> variableMap)
        {
            return await ExecuteStart();
        }

        public override async Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            return await ExecuteStart();
        }

        public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
        {
            return IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            return IgnoreEventWithResult("OnPromptPlayed", EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            return IgnoreEventWithResult("OnTransferFailed", EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result)
        {
            return IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            // Unlike the other events, termination goes through ProcessEventWithResult rather than
            // an Ignore helper; either way the flow moves on.
            return ProcessEventWithResult("OnCallTerminated", EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state)
        {
            return IgnoreEventWithResult("OnTimeout", EventResults.MoveToNextComponent);
        }
    }
}
