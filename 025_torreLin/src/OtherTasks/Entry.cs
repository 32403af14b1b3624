/*
 * Declares a record pairing an entity name with a UTC timestamp.
 */
using System;

namespace _torreLin.OtherTasks
{
    internal record Entry(string entity, DateTime utc);
}
