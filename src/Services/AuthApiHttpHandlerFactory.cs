/*
 * Builds the HTTP handler for the authentication API so that requests keep their logical host name
 * for TLS while the TCP connection can be aimed at a chosen address. Create sets the TLS target
 * host from the logical host. When a connect address is given, it installs a connect callback that
 * opens the socket itself. Otherwise it leaves name resolution to the handler.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace RestaurantPosMAUI.Services;

/// <summary>
/// Handler de red para la API de autenticación.
/// Permite mantener la URL lógica del API y fijar el destino TCP por IP.
/// </summary>
public static class AuthApiHttpHandlerFactory
{
    public static HttpMessageHandler Create(string logicalHost, string connectIp, bool allowInvalidCertificates)
    {
        // The trimmed logical host becomes the TLS target host, so server name indication and
        // certificate name checks use it even when the socket goes to a different address.
        var targetHost = logicalHost.Trim();
        var handler = new SocketsHttpHandler
        {
            SslOptions = new SslClientAuthenticationOptions
            {
                TargetHost = targetHost,
                RemoteCertificateValidationCallback = null
            }
        };

        // A blank or whitespace connect address leaves the default connect behaviour, which
        // resolves the request's own host.
        if (string.IsNullOrWhiteSpace(connectIp))
        {
            return handler;
        }

        handler.ConnectCallback = async (context, cancellationToken) =>
        {
            // The connect address may be a literal IP or a host name; a name is resolved on every
            // connection attempt.
            if (!IPAddress.TryParse(connectIp, out var address))
            {
                var addresses = await Dns.GetHostAddressesAsync(connectIp, cancellationToken);
                // Only the first IPv4 result is used; if resolution returns no IPv4 address, First
                // throws and the request fails.
                address = addresses.First(a => a.AddressFamily == AddressFamily.InterNetwork);
            }

            // NoDelay disables Nagle batching so small request writes are sent at once.
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true
            };

            try
            {
                // The port still comes from the request URL, so only the address is overridden.
                await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), cancellationToken);
                // Because the stream owns the socket, disposing the connection stream also closes
                // the socket.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                // On a failed or cancelled connect the socket is released before the exception
                // reaches the handler.
                socket.Dispose();
                throw;
            }
        };

        return handler;
    }
}
