/*
 * Exposes two Version values; SIPDevice passes this service to the client-info lookup.
 */
using System;

namespace ConfigurationManagementModel
{
	public interface IVersionService
	{
		Version Version { get; }

		Version FileVersion { get; }
	}
}
