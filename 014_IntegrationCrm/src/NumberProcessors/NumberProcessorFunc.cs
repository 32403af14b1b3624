/*
 * Steps of a lookup chain: each step gets whether the number is already served, the phonebook
 * entries found so far and the caller name and contact data, and hands them to the next step.
 * The last step reports the outcome of a call's lookup.
 */
using System.Collections.Generic;
using SOLLAVEX.Configuration;

namespace Integration.Crm.NumberProcessors;

public delegate void NumberProcessorFunc(bool processed, IEnumerable<PhoneBookEntry> localMatches, string name, string data);

public delegate void ContactLookupCompleteFunc(int callId, string name, string data);
