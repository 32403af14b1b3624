/*
 * Exposes a sequence of possibly null values that can be aggregated.
 */
using System.Collections.Generic;

namespace SolbeTor;
/// <summary>
/// Supports aggregating with values collection
/// </summary>
public interface IAggregatable
{
    IEnumerable<object?> Values { get; }
}
