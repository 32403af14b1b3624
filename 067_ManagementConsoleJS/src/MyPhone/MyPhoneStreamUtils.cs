/*
 * Runs one notification stream request from start to end. It checks its inputs and creates a
 * channel with a MyPhoneAsyncHandler writing into it. It then attaches that handler to the
 * existing client for the session id, but only if the password is accepted. Every failure logs,
 * calls ProcessWrongAttempt for the address and queues NOT AUTH on a completed writer. The
 * session's channel-closed cleanup runs in finally.
 */
using _BRIVOLIA.Authorization.Extensions;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MyPhoneServer;
using MyPhoneServer.Http;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using static LoggerNet.Log;
using static System.Net.WebRequestMethods;
using ChannelAsync = System.Threading.Channels.Channel;
using MyPhoneHttpClient = MyPhoneServer.Http.HttpClient;

namespace ManagementConsoleJS.MyPhone;

public static class MyPhoneStreamUtils
{
    public static async Task ProcessMyPhoneStream(ILogger logger, IBlackListManager blackListManager, HttpContext context, string sessionId, string password, Func<ChannelReader<object>, MyPhoneSession?, Task> receiveFunc)
    {
        if (string.IsNullOrEmpty(sessionId))
        {
            throw new ArgumentException(nameof(sessionId));
        }

        if (string.IsNullOrEmpty(password))
        {
            throw new ArgumentException(nameof(password));
        }

        if (context == null)
        {
            throw new ArgumentException(nameof(context));
        }

        // call get user host address from context, can't return null/empty, still checking
        var remoteIp = context.GetRemoteIp();
        if (string.IsNullOrEmpty(remoteIp))
        {
            throw new ArgumentException(nameof(remoteIp));
        }

        var userAgent = context.Request.Headers.UserAgent.ToString();

        // The channel is unbounded, so the handler's TryWrite only returns false once the writer
        // has been completed; SingleReader matches the one receive loop.
        var channel = ChannelAsync.CreateUnbounded<object>(new UnboundedChannelOptions
        {
            AllowSynchronousContinuations = false,
            SingleReader = true,
            SingleWriter = false,
        });

        var asyncClient = new MyPhoneAsyncHandler(channel);
        MyPhoneSession? session = null;

        // A blocked address returns before the receive callback runs, so the response gets no body
        // and no session cleanup runs.
        if (blackListManager.IsIpBlocked(remoteIp)) // is blacklisted self declines
        {
            return;
        }
        else
        {
            var loggedSessionId = sessionId.Truncate4Log();
            // The type pattern also rejects a client of any other IClient type and treats it like
            // a missing one.
            if (HttpClientFactory.GetClient(sessionId) is not MyPhoneHttpClient client) // session is empty
            {
                logger.LogWarning("ProcessMyPhoneStream() detects hack attempt, reason: Cannot find client with SessionId: {SessionId}, IP: {Ip}", loggedSessionId, remoteIp);
                                 
                HttpClientFactory.ProcessWrongAttempt(remoteIp, userAgent);
                asyncClient.SendStop();
            }
            else
            {
                // Holding the client's monitor keeps reading Session and attaching the handler
                // together for any code that locks the same object.
                lock (client)
                {
                    session = client.Session as MyPhoneSession;
                    if (session == null) // session is null
                    {
                        logger.LogWarning("ProcessMyPhoneStream() detects hack attempt, reason: Session is null. SessionId: {SessionId}, IP: {Ip}", loggedSessionId, remoteIp);

                        HttpClientFactory.ProcessWrongAttempt(remoteIp, userAgent);
                        asyncClient.SendStop();
                    }
                    else
                    {
                        // validates the client session using session ID and password                        
                        if (!client.NotificationHandlerConnected(asyncClient, password)) // is not connected
                        {
                            // Session is cleared below, so a rejected password does not lead the
                            // finally block to abandon that session.
                            logger.LogWarning("ProcessMyPhoneStream() detects hack attempt, reason: password is wrong. SessionId: {SessionId}, IP: {Ip}, ClientInfo: {ClientInfo}, Type: {ClientType}", loggedSessionId, remoteIp, session.ClientInfo, session.ClientType);
                            HttpClientFactory.ProcessWrongAttempt(remoteIp, userAgent);
                            asyncClient.SendStop();
                            session = null;
                        }
                    }
                }
            }
        }
        

        try
        {
            // After a failed check, the channel already holds NOT AUTH and is completed, so the
            // callback writes one line and returns.
            await receiveFunc.Invoke(channel, session);
        }
        catch
        {
        }
        finally
        {
            // Exceptions from receiving, including cancellation on shutdown or disconnect, are
            // swallowed above, so this logging and cleanup always run.
            Debug("MyPhone Client {0} closed notification channel", sessionId.Truncate4Log());
            // Starts the asynchronous abandon, which removes the session from the cache and raises
            // Closed.
            session?.NotificationChannelClosed();
        }
    }
}
