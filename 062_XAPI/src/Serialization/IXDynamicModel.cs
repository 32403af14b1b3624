/*
 * Contract for models that carry a free-form set of named variables keyed by string.
 */
using System.Collections.Generic;

namespace XAPI.Serialization
{
	public interface IXDynamicModel
	{
		IDictionary<string, object> Variables { get; set; }
	}
}
