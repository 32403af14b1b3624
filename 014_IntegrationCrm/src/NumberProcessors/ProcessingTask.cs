/*
 * Holds what one CRM lookup needs: the external number, the call history id, the call direction
 * and the connections that share the lookup. The dictionary is shared with ProcessorChainFactory,
 * which keeps adding connections for the same number. Connections copies the dictionary's current
 * values on each read.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Integration.Crm.Engine;
using SOLLAVEX.Configuration;

namespace Integration.Crm.NumberProcessors;

internal class ProcessingTask
{
    private readonly ConcurrentDictionary<int, ActiveConnection> _connections;

    public ProcessingTask(string number, string callHistId, InteractionTypes interactionType, ConcurrentDictionary<int, ActiveConnection> connections)
    {
        Number = number;
        CallHistId = callHistId;
        InteractionType = interactionType;
        _connections = connections;
    }

    public string Number { get; }
    public string CallHistId { get; }
        
    public InteractionTypes InteractionType { get; }
    public IEnumerable<ActiveConnection> Connections => [.. _connections.Values];
}
