/*
 * Turns the tenant's call queues into API models. ToXAPI reads most settings through the queue's
 * getters and properties. It takes group membership from MembershipService, the office,
 * out-of-office, break and holiday routes from RouteService, and the no-answer destination from
 * the destination reader. It then hands the prefilled model, with the queue, to the queue
 * converter. Agents and managers are built only when the request expands them, and small private
 * helpers map the recording option, agent and manager entries and the statistics reset schedule.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using ConfigurationManagementModel;
using GenericUtilsNet;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Patterns;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using SOLLAVEX.Configuration;
using Queue = SOLLAVEX.Configuration.Queue;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Validators;
using XAPI.Services;
using ConfigurationManagementModel.Extensions;

namespace XAPI.Wizards;

internal class QueuesReaderService : IReaderService<Queue,XQueue>
{
    private readonly ITenant _tenant;
    private readonly IReaderService<Destination, XDestination> _destinationReader;
    private readonly IModelConverter<Queue, XQueue> _conv;
    private readonly MembershipService _membershipService;
    private readonly RouteService routeService;

    public QueuesReaderService(
        ITenant tenant, 
        IReaderService<Destination, XDestination> destinationReader,
        IModelConverter<Queue, XQueue> conv,
        MembershipService membershipService,
        RouteService routeService)
    {
        _tenant = tenant;
        _destinationReader = destinationReader;
        _conv = conv;
        _membershipService = membershipService;
        this.routeService = routeService;
    }

    public IEnumerable<XQueue> Get(ODataQueryOptions<XQueue> queryOptions)
    {
        return _tenant.GetAll<Queue>().Select(queue => ToXAPI(queue));
    }

    public XQueue ToXAPI(Queue queue, SelectExpandClause? selectExpand = null)
    {
        // File fields expose only the file name, and Path.GetFileName passes null through. An
        // on-hold source starting with \\.\pipe is a named pipe path and is kept whole. Agents and
        // Managers stay null when a query leaves them out of its expansion; with no query (the
        // Agents and Managers reads) they are built.
        return _conv.ToXAPI(new XQueue
        {
            IsRegistered = queue.IsRegistered,
            Recording = GetRecording(queue),
            CallbackEnableTime = queue.GetCallbackEnableTime(),
            CallbackPrefix = queue.GetCallbackPrefix(),
            TypeOfChatOwnershipType = queue.GetTypeOfChatOwnershipType(),
            PromptSet = queue.GetPromptSetFolder(),
            PlayFullPrompt = queue.GetPlayFullIntroPrompt(),
            IntroFile = Path.GetFileName(queue.IntroFile),
            OnHoldFile = queue.OnHoldFile?.StartsWith(@"\\.\pipe", StringComparison.Ordinal) == true
                ? queue.OnHoldFile
                : Path.GetFileName(queue.OnHoldFile),
            GreetingFile = Path.GetFileName(queue.GetProperty(ParameterDefinitions.QueueGreeting)),
            Groups = _membershipService.ToXAPI(queue),
            NotifyCodes = queue.GetNotifyCodes(),
            SLATime = queue.GetSLATime(),
            WrapUpTime = queue.GetWrapUpTime(),
            MaxCallersInQueue = queue.GetMaxCallersInQueue(),
            
            OfficeRoute = routeService.OfficeHoursToXAPI(queue),
            OutOfOfficeRoute = routeService.OutOfOfficeHoursToXAPI(queue),
            BreakRoute = routeService.BreakTimeToXAPI(queue),
            HolidaysRoute = routeService.HolidaysToXAPI(queue),
            
            PriorityQueue = queue.GetPriorityQueue(),
            CallUsRequirement = queue.GetLiveChatAuthenthication(),
            CallUsEnablePhone = queue.GetProperty(ConfigurationManagementModel.DNExtension.DnCallUsEnablePhone),
            CallUsEnableChat = queue.GetProperty(ConfigurationManagementModel.DNExtension.DnCallUsEnableChat),
            CallUsEnableVideo = queue.GetProperty(ConfigurationManagementModel.DNExtension.DnCallUsEnableVideo),
            ClickToCallId = queue.GetProperty(ConfigurationManagementModel.DNExtension.DnCallUsFriendlyName),
            ForwardNoAnswer = _destinationReader.ToXAPI(queue.ForwardNoAnswer),
            Agents = selectExpand.IsNavigationPropExpanded("Agents") ? queue.QueueAgents.Select(ToXAPI).ToArray() : null,
            Managers = selectExpand.IsNavigationPropExpanded("Managers") ? queue.QueueManagers.Select(ToXAPI).ToArray() : null,
            ResetStatisticsScheduleEnabled = queue.GetResetStatisticsScheduleEnabled(),
            ResetQueueStatisticsSchedule = ToXAPIResetQueueStatisticsSchedule(queue),
            AgentAvailabilityMode = queue.GetAgentAvailabilityMode(),
            TranscriptionMode = (XTranscriptionType)queue.GetTranscriptionMode(),
        }, queue);
    }

    /// <summary>
    /// Maps the stored opt-out value: 1 allows callers to opt out, 2 asks them to opt in, and any
    /// other value, 0 included, gives Disabled.
    /// </summary>
    private static XQueueRecording GetRecording(Queue queue)
    {
        var recording = queue.GetAbilityOptOutRecording();
        return recording switch
        {
            1 => XQueueRecording.AllowToOptOut,
            2 => XQueueRecording.AskToOptIn,
            _ => XQueueRecording.Disabled,
        };
    }

    /// <summary>
    /// Agent entries carry the agent record's ID plus the name, number and skill group from its DN;
    /// manager entries below have the same shape without a skill group.
    /// </summary>
    private XQueueAgent ToXAPI(QueueAgent agent)
    {
        return new XQueueAgent
        {
            Id = agent.ID,
            Name = agent.DN.ToName(),
            SkillGroup = agent.SkillGroup,
            Number = agent.DN.Number,
        };
    }
    
    private XQueueManager ToXAPI(QueueManager agent)
    {
        return new XQueueManager
        {
            Id = agent.ID,
            Name = agent.DN.ToName(),
            Number = agent.DN.Number,
        };
    }

    /// <summary>
    /// Copies day and frequency unchanged and casts TimeAt to the OData TimeOfDay type used by the
    /// API model.
    /// </summary>
    private static XResetQueueStatisticsSchedule ToXAPIResetQueueStatisticsSchedule(Queue queue)
    {
        var schedule = queue.GetResetStatisticsSchedule();
        return new XResetQueueStatisticsSchedule
        {
            Day = schedule.Day,
            Frequency = schedule.Frequency,
            Time = (TimeOfDay)schedule.TimeAt,
        };
    }
}
