/*
 * The provider's account: the numbers it holds, and a trunk made for chosen numbers.
 */
using Twilio.Rest.Api.V2010.Account;

namespace _BRIVOLIA.Integration.Trunks.Twilio;

public interface ITwilioTrunkService
{
    Task<IEnumerable<IncomingPhoneNumberResource>> GetPhoneNumbers(string accountSid, string apiKey);

    Task<CreatedTrunk> CreateTrunk(string trunkNumber, string accountSid, string apiKey, string name, TrunkNumberType[] numbers);
}
