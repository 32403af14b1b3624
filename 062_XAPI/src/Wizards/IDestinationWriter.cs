/*
 * Writes an API destination model into the phone system for the current DN, either into an
 * existing destination or as a new destination struct that is returned.
 */
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Validators;

namespace XAPI.Wizards
{
	public interface IDestinationWriter
	{
		void ToPhoneSystem(ModelStack state, DN current, Destination dest, XDestination model);
		DestinationStruct ToPhoneSystem(ModelStack state, DN current, XDestination model);
	}
}
