/*
 * Makes sure each external number is looked up by only one CRM job at a time. BuildProcessors
 * returns a chain for the first connection with a given number and registers that number with its
 * connection set. Later connections for the same number are added to that set and get null, so the
 * running job attaches its result to them as well. The clean-up step at the end of the chain
 * unregisters the number and reports the name and data through onContactLookupComplete.
 */
using System.Collections.Concurrent;
using Integration.Crm.Engine;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace Integration.Crm.NumberProcessors;

using System.Collections.Generic;
using System.Threading.Tasks;

internal class ProcessorChainFactory
{
    private ILogger<ProcessorChainFactory> logger;
    private readonly CrmProcessorQueue _queue;
    private readonly Dictionary<string, ConcurrentDictionary<int, ActiveConnection>> _processingNumbers;
    
    public ProcessorChainFactory(ILogger<ProcessorChainFactory> logger, CrmProcessorQueue queue)
    {
        this.logger = logger;
        _queue = queue;
        _processingNumbers = new Dictionary<string, ConcurrentDictionary<int, ActiveConnection>>();
    }

    public static string GetNumberFromConnection(ActiveConnection connection)
        => connection.ExternalParty;

    private static DN GetDNFromConnection(ActiveConnection connection)
        => connection.InternalParty;

    public Task Complete() => _queue.Stop();

    public NumberProcessorFunc BuildProcessors(
        ActiveConnection connection, ContactLookupCompleteFunc onContactLookupComplete)
    {
        int callId = connection.CallID;
        var number = GetNumberFromConnection(connection);
        ConcurrentDictionary<int, ActiveConnection> connections;
        // _processingNumbers is a plain Dictionary, so every access to it happens under this lock.
        lock (_processingNumbers)
        {
            if (_processingNumbers.TryGetValue(number, out connections))
            {
                logger.LogDebug("CRM: Already processing. Number={Number}, connection={ID}, state={Status}",
                    number, connection.ID, connection.Status);
                logger.LogInformation("CRM: processing of {Number} is in progress already", number);
                // Keyed by connection ID, so adding the same connection again replaces it instead
                // of duplicating it.
                connections[connection.ID] = connection;
                return null;
            }

            logger.LogDebug("CRM: Not processed. Number={Number}, connection={ID}, state={Status}",
                number, connection.ID, connection.Status);
            connections = new ConcurrentDictionary<int, ActiveConnection>();
            connections[connection.ID] = connection;
        }
        
        // Runs as the last step of the chain. Removing the number lets a later call for it start a
        // new lookup. callId belongs to the first connection, so only that call is reported.
        NumberProcessorFunc cleanUp = (processed, localMatches, name, data) =>
        {
            lock (_processingNumbers)
            {
                _processingNumbers.Remove(number);
                logger.LogDebug("CRM: Removed from processing. Number={Number}", number);
            }

            onContactLookupComplete(callId, name, data);
            logger.LogInformation("CRM: processing of {Number} has been finished", number);
        };

        var processingTask = new ProcessingTask(
            number, 
            connection.HistoryIDOfTheCall,
            connection.IsInbound ? InteractionTypes.Inbound : InteractionTypes.Outbound,
            connections);

        var synchronizationqueue = _queue.Create(processingTask, GetDNFromConnection(connection), cleanUp);
        // Create returns cleanUp unchanged when no CRM processor exists. In that case nothing is
        // registered and null is returned.
        if (synchronizationqueue != cleanUp)
        {
            logger.LogDebug("CRM: Add to processing. Number={Number}, connection={ID}, state={Status}",
                number, connection.ID, connection.Status);

            lock (_processingNumbers)
            {
                // Another connection with the number may have registered since the check above:
                // this one then joins its set, as in the check.
                if (!_processingNumbers.TryAdd(number, connections))
                {
                    _processingNumbers[number][connection.ID] = connection;
                    return null;
                }
            }

            return synchronizationqueue;
        }

        return null;
    }
}
