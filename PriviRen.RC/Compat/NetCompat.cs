// Compat: networking members of newer .NET that .NET Framework 4.8 lacks, named exactly as the
// API they stand for.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace System.Net.Security
{
    /// <summary>The options of a client-side TLS handshake.</summary>
    internal sealed class SslClientAuthenticationOptions
    {
        public string? TargetHost { get; set; }
        public SslProtocols EnabledSslProtocols { get; set; }
        public X509CertificateCollection? ClientCertificates { get; set; }
        public bool CheckCertificateRevocation { get; set; }
    }
}

namespace PriviRen.RC.Compat
{
    internal static class NetCompat
    {
        extension(Dns)
        {
            /// <summary>Resolve <paramref name="hostNameOrAddress"/>; a cancel abandons the wait.</summary>
            public static async Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress, CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Task<IPAddress[]> lookup = Dns.GetHostAddressesAsync(hostNameOrAddress);
                var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                using (cancellationToken.Register(() => cancelled.TrySetResult(true)))
                {
                    if (await Task.WhenAny(lookup, cancelled.Task).ConfigureAwait(false) != lookup)
                        throw new OperationCanceledException(cancellationToken);
                }
                return await lookup.ConfigureAwait(false);
            }
        }

        extension(SslStream ssl)
        {
            /// <summary>Client handshake with <paramref name="options"/>; a cancel closes the stream.</summary>
            public async Task AuthenticateAsClientAsync(SslClientAuthenticationOptions options, CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using (cancellationToken.Register(ssl.Dispose))
                {
                    try
                    {
                        await ssl.AuthenticateAsClientAsync(options.TargetHost ?? "", options.ClientCertificates,
                                                            options.EnabledSslProtocols, options.CheckCertificateRevocation).ConfigureAwait(false);
                    }
                    catch (Exception) when (cancellationToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(cancellationToken);
                    }
                }
            }
        }

        extension(SocketOptionName)
        {
            /// <summary>TCP_KEEPALIVE: seconds of idle before the first keepalive probe.</summary>
            public static SocketOptionName TcpKeepAliveTime => (SocketOptionName)3;
            /// <summary>TCP_KEEPCNT: unanswered probes before the connection drops.</summary>
            public static SocketOptionName TcpKeepAliveRetryCount => (SocketOptionName)16;
            /// <summary>TCP_KEEPINTVL: seconds between keepalive probes.</summary>
            public static SocketOptionName TcpKeepAliveInterval => (SocketOptionName)17;
        }

        extension(TcpListener listener)
        {
            /// <summary>Accept one client; a cancel stops the listener's wait.</summary>
            public async ValueTask<TcpClient> AcceptTcpClientAsync(CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using (cancellationToken.Register(listener.Stop))
                {
                    try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                    catch (Exception) when (cancellationToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(cancellationToken);
                    }
                }
            }
        }
    }
}
