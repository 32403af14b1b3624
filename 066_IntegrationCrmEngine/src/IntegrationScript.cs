/*
 * A script with no methods: HasMethod always reports false and Execute always throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using SolbeTor;

namespace Integration.Crm.Engine;

class IntegrationScript : ICustomScript
{
    public bool HasMethod(string methodName) => false;
    public object Execute(string methodName, IEnumerable<object> argValues) => throw new NotSupportedException();
}
