using System.Net;
using System.Net.Sockets;
using Obrotro.Diagnostics.Tracing;
using SessionRecording;
using static SessionRecording.SREndPointTraceModuleInstaller;

namespace SessionRecordingAgent.Utils
{
    /// <summary>
    /// Turns server addresses into normalised http(s) or ws(s) endpoints and checks whether a host
    /// resolves to a private or local address. Failures are traced and return empty or false rather
    /// than throwing.
    /// </summary>
    internal class UriHelper
    {
        // Parses an address into an absolute http/https URI, defaulting the scheme to
        // https when the input carries none (e.g. "capture.example"). Inputs that
        // already include http/https are kept as-is.
        private static Uri? TryNormaliseHttpUri(string serverAddress)
        {
            if (string.IsNullOrWhiteSpace(serverAddress))
                return null;

            string candidate = serverAddress.Trim();
            if (!candidate.Contains("://", StringComparison.Ordinal))
                candidate = "https://" + candidate;

            return Uri.TryCreate(candidate, UriKind.Absolute, out Uri? uri) ? uri : null;
        }

        // Ensures the DDC/gateway address always carries a scheme. Without one, a bare
        // Uri("capture.example") is built whose .Scheme is "" — the SDK
        // and everything else downstream then hit a null Authority ("Value cannot be
        // null. (Parameter 'Authority')"). Defaults to https when no scheme is present.
        public static string NormaliseHttpUrl(string serverAddress)
        {
            if (string.IsNullOrWhiteSpace(serverAddress))
                return string.Empty;

            Uri? uri = TryNormaliseHttpUri(serverAddress);
            if (uri == null)
            {
                // Unparseable input (e.g. spaces) — hand it back unchanged and let the
                // existing error paths report it.
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                    $"NormaliseHttpUrl: could not parse '{serverAddress}', returning input unchanged.");
                return serverAddress;
            }

            // Uri.AbsoluteUri adds a trailing slash to host-only addresses
            // (https://example.com -> https://example.com/); callers rely on the
            // address surviving unchanged, so strip only a slash that was not there.
            string normalised = uri.AbsoluteUri;
            if (normalised.EndsWith("/", StringComparison.Ordinal)
                && !serverAddress.TrimEnd().EndsWith("/", StringComparison.Ordinal))
                normalised = normalised.TrimEnd('/');

            return normalised;
        }

        public static string ConvertHttpToWebSocket(string httpUrl)
        {
            try
            {
                Uri? uri = TryNormaliseHttpUri(httpUrl);
                if (uri == null)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"ConvertHttpToWebSocket: invalid input '{httpUrl}'");
                    return string.Empty;
                }

                // Validate scheme
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"ConvertHttpToWebSocket: unsupported scheme '{uri.Scheme}' in '{httpUrl}'");
                    return string.Empty;
                }

                // Map to WebSocket scheme only
                string wsScheme = uri.Scheme == Uri.UriSchemeHttp ? "ws" : "wss";

                var builder = new UriBuilder(uri.GetLeftPart(UriPartial.Path))
                {
                    Scheme = wsScheme,
                    Port = uri.IsDefaultPort ? -1 : uri.Port
                };

                return builder.ToString();
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"ConvertHttpToWebSocket exception for '{httpUrl}': {ex.Message}");
                return string.Empty;
            }
        }

        public static string BuildWebSocketUrl(string httpUrl)
        {
            try
            {
                Uri? uri = TryNormaliseHttpUri(httpUrl);
                if (uri == null)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"BuildWebSocketUrl: invalid input '{httpUrl}'");
                    return string.Empty;
                }

                // Validate scheme
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"BuildWebSocketUrl: unsupported scheme '{uri.Scheme}' in '{httpUrl}'");
                    return string.Empty;
                }

                // Determine WebSocket scheme
                string wsScheme = uri.Scheme == Uri.UriSchemeHttp ? "ws" : "wss";

                // Build URL with scheme + host + optional port (skip default ports) + path, which
                // the endpoint follows after a slash
                var builder = new UriBuilder(uri.GetLeftPart(UriPartial.Path))
                {
                    Scheme = wsScheme,
                    Port = uri.IsDefaultPort ? -1 : uri.Port
                };

                return builder.ToString().TrimEnd('/') + "/SREndpointDataApiServiceDsAuth/api/mqdata3";
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"BuildWebSocketUrl exception for '{httpUrl}': {ex.Message}");
                return string.Empty;
            }
        }

        public static bool IsInternalAddress(Uri uri)
        {
            try
            {
                // For a relative Uri, reading Host throws InvalidOperationException, and the catch
                // below turns that into false.
                if (uri == null || string.IsNullOrWhiteSpace(uri.Host))
                    return false;

                // Check if the host is the local machine name or localhost
                string host = uri.Host;
                // These names count as internal without a DNS lookup.
                if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || 
                    host.Equals("127.0.0.1") ||
                    host.Equals(System.Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Resolve the host to IP addresses
                IPAddress[] addresses = Dns.GetHostAddresses(host);

                // Check if any of the resolved addresses are private/internal
                foreach (var address in addresses)
                {
                    // One private address among all the resolved ones is enough. A DNS failure
                    // throws SocketException, which returns false through the catch.
                    if (IsPrivateIP(address))
                        return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"IsInternalAddress exception for {uri}: {ex.Message}");
                return false;
            }
        }

        // Helper method to check if an IP is private/internal
        private static bool IsPrivateIP(IPAddress ip)
        {
            // Loopback (127.0.0.0/8, ::1) is local in both families; otherwise only IPv4 ranges are
            // checked, so every other IPv6 address counts as not private.
            if (IPAddress.IsLoopback(ip))
                return true;
            if (ip.AddressFamily != AddressFamily.InterNetwork)
                return false;

            byte[] bytes = ip.GetAddressBytes();

            // Check private IP ranges
            // 10.0.0.0 - 10.255.255.255
            if (bytes[0] == 10)
                return true;

            // 172.16.0.0 - 172.31.255.255
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                return true;

            // 192.168.0.0 - 192.168.255.255
            if (bytes[0] == 192 && bytes[1] == 168)
                return true;

            // 169.254.0.0 - 169.254.255.255 (link-local)
            if (bytes[0] == 169 && bytes[1] == 254)
                return true;

            return false;
        }



    }
}
