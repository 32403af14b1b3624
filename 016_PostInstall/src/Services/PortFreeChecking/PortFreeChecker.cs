/*
 * Decides whether a TCP port is free on this machine by probing the loopback address. On Linux,
 * the probe depends on the port number. On other systems, the port must be absent from the active
 * TCP listener table and must also be bindable.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PostInstall.Services.PortFreeChecking;

internal sealed class PortFreeChecker : IPortFreeChecker
{
    private readonly ILogger<PortFreeChecker> _logger;

    public PortFreeChecker(ILogger<PortFreeChecker> logger)
    {
        _logger = logger;
        LocalHost = IPAddress.Parse("127.0.0.1");
    }

    public bool IsFree(ushort port)
    {
        _logger.LogInformation("Checking a port = {Value}", port);

        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
        {
            // для портов 0 - 1023 доступ запрещен на linux
            // на linux порты доступны для чтения но не для записи поэтому проверяем используя TcpClient
            // порты 0-1023 проверяем через TcpClient а остальные порты через TcpListener
            if (port < 1024)
            {
                return CheckPortUsingTcpClient(port);
            }

            return CheckPortUsingTcpListener(port);
        }

        // The && short-circuits, so no listener is opened when the table already shows the port.
        var result = CheckPortUsingNetworkInformation(port) && CheckPortUsingTcpListener(port);

        _logger.LogInformation("IsFree = {IsFree}", result);
        return result;
    }

    private bool CheckPortUsingTcpClient(ushort port)
    {
        _logger.LogInformation("Check using tcp client");
        try
        {
            using (var client = new TcpClient(AddressFamily.InterNetwork))
            {
                // Wait wraps a refused connection in AggregateException, which the catch below
                // treats as free. Only a completed connect means something is listening.
                client.ConnectAsync(LocalHost, port).Wait();
                _logger.LogInformation("Successfully connected to the port. The port is busy");
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "Error connecting to the port. The port is free");
        }

        return true;
    }

    private bool CheckPortUsingTcpListener(ushort port)
    {
        _logger.LogInformation("Check using tcp listener");
        try
        {
            // The listener binds only 127.0.0.1. Start throws SocketException when the bind fails,
            // and other exception types are not caught here.
            var tcpListener = new TcpListener(LocalHost, port);
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                tcpListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
            }

            tcpListener.Start();
            // Stopping right away releases the port, so the check leaves nothing bound.
            tcpListener.Stop();
        }
        catch (SocketException ex)
        {
            _logger.LogInformation(ex, "Can't open tcp listener. The port is busy");
            return false;
        }

        return true;
    }

    private bool CheckPortUsingNetworkInformation(ushort port)
    {
        _logger.LogInformation("Check using network information");
        try
        {
            var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            // This matches on the port number alone, so a listener on any local address counts as
            // busy.
            var endpoint = ipGlobalProperties.GetActiveTcpListeners()?.FirstOrDefault(e => e.Port == port);
            if (null != endpoint)
            {
                _logger.LogInformation("Port in use: endpoint = `{Value}`", endpoint);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "Can't determine port status");
        }

        // on error fallback to possibly invalid result
        return true;
    }

    /// <summary>
    /// The loopback IPv4 address shared by the connect probe and the listen probe.
    /// </summary>
    private IPAddress LocalHost { get; }
}
