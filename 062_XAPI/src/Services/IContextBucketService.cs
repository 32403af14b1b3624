/*
 * Holds one untyped model object that is read and written through Model.
 */
using System.Collections.Concurrent;

namespace XAPI.Services
{
	public interface IContextBucketService
	{
		object Model { get; set; }
	}
}
