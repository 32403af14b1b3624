/*
 * Enumerations for MCU requests: the state of a request and the operation it performs, create or
 * delete.
 */
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Models.Enums;
using XAPI.Wizards;
using static System.Net.Mime.MediaTypeNames;

namespace XAPI.Services.MCU
{
	public enum McuReqState
	{
		Pending,
		Success,
		/// <summary>
		/// Set explicitly to 3, so no member has value 2; Pending is 0 and Success is 1.
		/// </summary>
		Failure = 3
	}

	public enum McuOperation
	{
		Create,
		Delete
	}
}
