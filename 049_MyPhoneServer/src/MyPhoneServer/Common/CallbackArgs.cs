/*
 * Carries a request's client, transport context, UTC arrival time, trace id and cancellation
 * token.
 */
using MyPhoneServer.Http;
using System;
using System.Threading;

namespace MyPhoneServer.Common;

public record CallbackArgs(IClient Client, RequestContext Transport, DateTime DtUtcArrived, string TraceId, CancellationToken CancellationToken);
