/*
 * Applies an edited queue model onto a stored queue. ToPhoneSystem first passes the queue and
 * model to the shared converter and the route service. It then copies each remaining field only
 * when the model carries a value, so a model with only some fields set leaves the rest of the
 * queue as it was. Agent and manager lists are matched against current members by DN number. A
 * number with no extension in the tenant adds a "not found" warning on that element's own state,
 * and the rest of the save continues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVEX.Configuration;
using ConfigurationManagementModel;
using Microsoft.OData.Edm;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Validators;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using static GenericUtilsNet.ParameterDefinitions;
using static ConfigurationManagementModel.QueueExtension;
using static ConfigurationManagementModel.DNExtension;
using XAPI.Services;
namespace XAPI.Wizards
{
    class QueuesWriterService : IWriterService<Queue, XQueue>
    {
        private readonly ITenant _tenant;
        private readonly IDestinationWriter _destinationWriter;
        private readonly IModelConverter<Queue, XQueue> _conv;
        private readonly IPhoneSystem _phoneSystem;
        private readonly MembershipService _membershipService;
        private readonly RouteService routeService;

        public QueuesWriterService(
            ITenant tenant,
            IDestinationWriter destWriter,
            IModelConverter<Queue, XQueue> writer,
            IPhoneSystem phoneSystem,
            MembershipService membershipService,
            RouteService routeService)
        {
            _tenant = tenant;
            _destinationWriter = destWriter;
            _conv = writer;
            _phoneSystem = phoneSystem;
            _membershipService = membershipService;
            this.routeService = routeService;
        }


        /// <summary>
        /// Steps run in a fixed order: converter, routes, single fields, then member lists and
        /// schedule. A failed lookup adds a model error to the state and does not stop the
        /// remaining steps. The method always returns null.
        /// </summary>
        public Action ToPhoneSystem(ModelStack state, Queue queue, XQueue model)
        {
            _conv.ToPhoneSystem(queue, model);
            routeService.ToPhoneSystem(state, queue, model);

            // Prompt file names from the model are stored as paths relative to the tenant's
            // prompts via RelPromptPath; the intro and greeting files below are handled the same
            // way.
            if (model.OnHoldFile is string onHoldFile)
                queue.OnHoldFile = _tenant.RelPromptPath(_phoneSystem, onHoldFile);

            if (model.IntroFile is string introFile)
                queue.IntroFile = _tenant.RelPromptPath(_phoneSystem, introFile);

            if (model.GreetingFile is string greetingFile)
                queue.SetProperty(QueueGreeting, _tenant.RelPromptPath(_phoneSystem, greetingFile));

            if (model.NotifyCodes is QueueNotifyCode[] qncs)
                queue.SetNotifyCodes(qncs);

            if (model.Recording is XQueueRecording abilityOptOutRecording)
                queue.SetAbilityOptOutRecording((int)abilityOptOutRecording);

            if (model.CallbackEnableTime is int callbackEnableTime)
                queue.SetCallbackEnableTime(callbackEnableTime);

            if (model.CallbackPrefix is string callbackPrefix)
                queue.SetCallbackPrefix(callbackPrefix);

            if (model.TypeOfChatOwnershipType is TypeOfChatOwnershipType typeOfChatOwnershipType)
                queue.SetTypeOfChatOwnership(typeOfChatOwnershipType);

            if (model.PlayFullPrompt is bool playFullIntroPrompt)
                queue.SetPlayFullIntroPrompt(playFullIntroPrompt);

            if (model.SLATime is int sLATime)
                queue.SetSLATime(sLATime);

            if (model.WrapUpTime is int wrapUpTime)
                queue.SetWrapUpTime(wrapUpTime);

            if (model.MaxCallersInQueue is int maxCallersInQueue)
                queue.SetMaxCallersInQueue(maxCallersInQueue);

            if (model.PriorityQueue is bool priorityQueue)
                queue.SetPriorityQueue(priorityQueue);

            // Unlike the other string fields, an empty prompt set is skipped, so sending "" leaves
            // the queue's prompt set unchanged.
            if (model.PromptSet is string promptSet && !string.IsNullOrEmpty(promptSet))
                queue.SetPromptSet(promptSet);

            // Nested parts get their own child state from state.Next, so any errors they add are
            // attached under that field's name.
            if (model.ForwardNoAnswer is XDestination fna)
                _destinationWriter.ToPhoneSystem(state.Next("ForwardNoAnswer"), queue, queue.ForwardNoAnswer, fna);

            if (model.Managers is XQueueManager[] managers)
                ManagersToPhoneSystem(state.Next("Managers"), queue, managers);

            if (model.Agents is XQueueAgent[] agents)
                AgentsToPhoneSystem(state.Next("Agents"), queue, agents);

            if (model.Groups is XUserGroup[] groups)
                _membershipService.ToPhoneSystem(state.Next("Groups"), queue, groups);

            if (model.ResetStatisticsScheduleEnabled is bool resetStatisticsScheduleEnabled)
                queue.SetResetStatisticsScheduleEnabled(resetStatisticsScheduleEnabled);

            if (model.ResetQueueStatisticsSchedule is XResetQueueStatisticsSchedule resetQueueStatisticsSchedule)
                ResetQueueStatisticsScheduleToPhoneSystem(queue, resetQueueStatisticsSchedule);

            if (model.AgentAvailabilityMode is bool agentAvailabilityMode)
                queue.SetAgentAvailabilityMode(agentAvailabilityMode);

            if (model.TranscriptionMode is XTranscriptionType transcriptionMode)
                queue.SetTranscriptionMode((GenericUtilsNet.TranscribeLevel)transcriptionMode);

            model.SetCallUsProperties(queue);

            return null;
        }


        /// <summary>
        /// Only the skill group is copied, and only when given. The same QueueAgent object is
        /// returned, so the caller can add it straight to the new list.
        /// </summary>
        static QueueAgent AgentToPhoneSystem(QueueAgent queueAgent, XQueueAgent agent)
        {
            if (agent.SkillGroup is string skillGroup)
                queueAgent.SkillGroup = skillGroup;

            return queueAgent;
        }


        /// <summary>
        /// Rebuilds the whole agent list in the order of the model array and assigns it at the end.
        /// Current agents whose number is missing from the model are therefore dropped. Example:
        /// current 101,102 and model 102,103 keeps the 102 object, creates 103 from its extension
        /// and removes 101.
        /// </summary>
        void AgentsToPhoneSystem(ModelStack state, Queue queue, XQueueAgent[] agents)
        {
            // Keyed by DN number; ToDictionary throws ArgumentException if two current agents
            // share a number.
            var currentAgents = queue.QueueAgents.ToDictionary(item => item.DN.Number);
            var newAgents = new List<QueueAgent>(agents.Length);

            int idx = 0;
            foreach (var x in agents)
            {
                // The state is indexed by position in the model array, so a warning points at the
                // exact entry.
                var s = state.Next(idx);
                if (currentAgents.TryGetValue(x.Number, out var current))
                {
                    newAgents.Add(AgentToPhoneSystem(current, x));
                }
                else
                {
                    if (_tenant.GetPeerByNumber(x.Number) is Extension extension)
                    {
                        var queueAgent = queue.CreateAgent(extension);
                        newAgents.Add(AgentToPhoneSystem(queueAgent, x));
                    }
                    else
                    {
                        // The entry is not added to the new list, while the other agents are still
                        // saved.
                        s.AddModelError("Number", "WARNINGS.XAPI.NOT_FOUND");
                    }
                }
                ++idx;
            }

            queue.QueueAgents = newAgents.ToArray();
        }


        /// <summary>
        /// Managers are not reassigned as one array. Current managers missing from the model are
        /// passed to DeleteOnSave, managers already present are left untouched, and new numbers get
        /// a manager created from their extension, passed to AttachOnSave.
        /// </summary>
        void ManagersToPhoneSystem(ModelStack state, Queue queue, XQueueManager[] managers)
        {
            // A duplicate number in the model makes ToDictionary throw before anything is passed
            // to the queue.
            var newManagers = managers.ToDictionary(x => x.Number);
            var currentManagers = queue.QueueManagers.ToDictionary(item => item.DN.Number);

            // Example: current 201,202 and model 202,203 sends 201 here, leaves 202 and attaches a
            // new 203.
            queue.DeleteOnSave((from current in queue.QueueManagers
                                where !newManagers.ContainsKey(current.DN.Number)
                                select current));

            int idx = 0;
            foreach (var x in managers)
            {
                var s = state.Next(idx++);
                // Only numbers that are not yet managers need work, so the found manager itself is
                // discarded.
                if (!currentManagers.TryGetValue(x.Number, out var _))
                {
                    if (_tenant.GetPeerByNumber(x.Number) is Extension extension)
                    {
                        queue.AttachOnSave(new IOMSnapshot[] { queue.CreateManager(extension) });
                    }
                    else
                    {
                        s.AddModelError("Number", "WARNINGS.XAPI.NOT_FOUND");
                    }
                }
            }
        }


        /// <summary>
        /// Reads the queue's current schedule, overwrites only the parts the model sets and writes
        /// the whole schedule back. Example: a model with only Time set keeps the stored frequency
        /// and day and changes just the reset time.
        /// </summary>
        static void ResetQueueStatisticsScheduleToPhoneSystem(Queue queue, XResetQueueStatisticsSchedule resetQueueStatisticsSchedule)
        {
            var configSchedule = queue.GetResetStatisticsSchedule();

            if (resetQueueStatisticsSchedule.Frequency is ResetQueueStatisticsFrequency frequency)
                configSchedule.Frequency = frequency;

            if (resetQueueStatisticsSchedule.Time is TimeOfDay time)
                configSchedule.TimeAt = time;

            if (resetQueueStatisticsSchedule.Day is DayOfWeek day)
                configSchedule.Day = day;

            queue.SetResetStatisticsSchedule(configSchedule);
        }
    }
}
