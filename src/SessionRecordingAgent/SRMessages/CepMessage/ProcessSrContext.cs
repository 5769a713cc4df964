/*
 * Decodes a Base64-wrapped recording context and decides whether to trust it before deserializing
 * the inner JSON reply. DecodeSRContext accepts an unsigned context only when a hybrid-store
 * caller supplies an internal http/https server address. Otherwise it passes the decoded text,
 * signature and embedded certificate to VerifySignature. The certificate must pass
 * VerifyCertificate (validity window, online revocation, root CA name, subject organization)
 * before an RSA SHA-256 PKCS#1 check runs over the UTF-8 bytes. When the organization is not in
 * the fixed list, the certificate that the context's cloud URL presents over TLS, fetched through
 * HttpsClientWithCertificate, supplies the expected organization instead.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using SessionRecording.Messages;
using SessionRecordingAgent.Utils;
using Obrotro.Diagnostics.Tracing;
using SessionRecording;
using System.Net.WebSockets;
using Obrotro.Networking.WebSocket;

namespace SessionRecordingAgent.SRMessages.CepMessage
{
    /// <summary>
    /// Holds only static helpers and no per-call state; the three lists below are filled at type
    /// initialization and nothing here changes them afterwards.
    /// </summary>
    public class ProcessSrContext
    {
        /// <summary>
        /// Prefixed to every trace message written by this class, so its log lines can be filtered
        /// together.
        /// </summary>
        private static readonly string tracePrefix = "CEP:";

        // Organization names used for verifying certificate
        private static readonly List<string> OrganizationNames = new List<string>(new[]
        {
            "Obrotro Systems Inc",
            "Obrotro Systems, Inc.",
            "Obrotro Systems Inc.",
            "Obrotro Systems, Inc",
            "Cloud Software Group Inc",
            "Cloud Software Group, Inc.",
            "Cloud Software Group Inc.",
            "Cloud Software Group, Inc"
        });

        // SrCloud url used for verifying certificate
        private static readonly List<string> SrCloudUrlWhiteList = new List<string>(new[]
        {
            "https://recording-dev.example/",
            "https://recording-test.example/",
            "https://recording-stage.example/",
            "https://recording-us.example/",
            "https://recording-jp.example/",
            "https://recording-eu.example/",
            "https://recording-ap.example/"
        });

        // Trusted certificate authorities used for certificate chain validation
        private static readonly List<string> TrustedCertificateAuthorities = new List<string>(new[]
        {
            "DigiCert Global Root G2",
            "DigiCert Global Root CA",
            "DigiCert High Assurance EV Root CA"
        });

        /// <summary>
        /// Decodes the SR context and verifies its signature.
        /// </summary>
        /// <param name="srContextString">The SR context string.</param>
        /// <param name="messageId">The message ID.</param>
        /// <returns>The decoded SR context or null if verification fails.</returns>
        public static C2S_GetSRContextRealReply DecodeSRContext(string srContextString, string messageId, bool isHybridStore = false)
        {
            // Malformed Base64, bad JSON and any exception from the checks below land in the
            // catch, so callers only ever get a reply or null.
            try
            {
                // The outer string is a wrapper carrying the signed hash, certificate and URLs;
                // its InnerContext is Base64 again and holds the JSON text that is both signed and
                // finally returned.
                var srContext = srContextString.DeserializeFromBase64String<C2S_GetSRContextualReply>(tracePrefix);
                string decodedData = srContext.InnerContext.ConvertFromBase64ToString(tracePrefix);
                // Only presence flags are logged here, not the hash, certificate or URL values
                // themselves.
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} string.IsNullOrEmpty(srContext.SignedHash) = {string.IsNullOrEmpty(srContext.SignedHash)},string.IsNullOrEmpty(srContext.Certificate) = {string.IsNullOrEmpty(srContext.Certificate)}, string.IsNullOrEmpty(srContext.SRCloudURL) = {string.IsNullOrEmpty(srContext.SRCloudURL)}, string.IsNullOrEmpty(srContext.SRServerURL) = {string.IsNullOrEmpty(srContext.SRServerURL)}, isHybridStore = {isHybridStore}.");

                // On-prem hybrid store detection: cloud is absent entirely
                if (IsOnPremContext(srContext, isHybridStore, messageId))
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} OnPrem Hybrid store detected (SRServerURL: {srContext.SRServerURL}), skipping signature verification.");
                    // Unsigned path: the inner JSON is deserialized with no signature or
                    // certificate check, so acceptance rests entirely on the rules in
                    // IsOnPremContext.
                    return decodedData.DeserializeFromJsonString<C2S_GetSRContextRealReply>(tracePrefix);
                }

                // The signature must cover decodedData exactly as decoded from InnerContext; any
                // change in whitespace or encoding of that text makes verification fail.
                if (VerifySignature(decodedData, srContext.SignedHash, srContext.Certificate, srContext.SRCloudURL, messageId))
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} SR Context signature verification succeeded.");
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} Decoded SR Context: {decodedData}");
                    return decodedData.DeserializeFromJsonString<C2S_GetSRContextRealReply>(tracePrefix);
                }
                else
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} SR Context signature verification failed.");
                }
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} Exception occurred in DecryptSRContextIfNeeded : {ex.ToString()}");
            }
            // Reached both when verification fails and when any exception was caught; the two
            // cases are told apart only in the trace.
            return null;
        }

        /// <summary>
        /// Detects on-prem hybrid store scenario: cloud is absent, SRServerURL points to an on-prem internal address.
        /// </summary>
        private static bool IsOnPremContext(C2S_GetSRContextualReply srContext, bool isHybridStore, string messageId)
        {
            // All conditions must hold: the caller flagged a hybrid store, Certificate and
            // SignedHash are both empty, and SRServerURL is an absolute http or https URI that
            // UriHelper.IsInternalAddress accepts. If either the certificate or the hash is
            // present, the context goes through signature verification instead.
            if (!isHybridStore)
                return false;

            // Cloud is absent: Certificate and SignedHash are both empty
            if (!string.IsNullOrEmpty(srContext.Certificate) || !string.IsNullOrEmpty(srContext.SignedHash))
                return false;

            // SRServerURL must be present
            if (string.IsNullOrEmpty(srContext.SRServerURL))
                return false;

            // SRServerURL must be a valid absolute HTTP/HTTPS URI
            if (!Uri.TryCreate(srContext.SRServerURL, UriKind.Absolute, out var srServerUri))
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} SRServerURL is not a valid URI: {srContext.SRServerURL}");
                return false;
            }

            // Plain http is allowed here for the on-prem server, unlike the cloud URL, which
            // VerifySRCloudURL restricts to https.
            if (!string.Equals(srServerUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(srServerUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} SRServerURL must be http/https: {srContext.SRServerURL}");
                return false;
            }

            // SRServerURL must resolve to an internal (on-prem) address
            return UriHelper.IsInternalAddress(srServerUri);
        }

        /// <summary>
        /// Verifies the signature of the data with the public certificate.
        /// </summary>
        /// <param name="data">The data to verify.</param>
        /// <param name="signedHash">The signed hash.</param>
        /// <param name="base64PublicCert">The public certificate in Base64 format.</param>
        /// <param name="messageId">The message ID.</param>
        /// <returns>True if the signature is valid; otherwise, false.</returns>
        private static bool VerifySignature(string data, string signedHash, string base64PublicCert, string SRCloudURL, string messageId)
        {
            try
            {
                // Both Base64 decodes run before the certificate check, so a null or malformed
                // hash or certificate throws ArgumentNullException or FormatException into the
                // catch and yields false.
                byte[] hashBytes = Convert.FromBase64String(signedHash);
                // For a certificate without an RSA key, rsaAlg is null and the VerifyData call
                // throws; the catch turns that into false as well.
                using (var cert = new X509Certificate2(Convert.FromBase64String(base64PublicCert)))
                using (var rsaAlg = cert.GetRSAPublicKey())
                {
                    // Trust in the certificate is settled first, so a signature that verifies
                    // under an untrusted key is never accepted.
                    if (!VerifyCertificate(cert, SRCloudURL, messageId))
                    {
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} Invalid certificate");
                        return false;
                    }

                    // Convert data to byte array
                    byte[] dataBytes = Encoding.UTF8.GetBytes(data);

                    // Verify signature using RSA
                    return rsaAlg.VerifyData(dataBytes, hashBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} verification failed : {ex.ToString()}");
                return false;
            }
        }

        /// <summary>
        /// Verifies the certificate.
        /// </summary>
        /// <param name="certificate">The certificate to verify.</param>
        /// <param name="messageId">The message ID.</param>
        /// <returns>True if the certificate is valid; otherwise, false.</returns>
        public static bool VerifyCertificate(X509Certificate2 certificate, string SRCloudURL, string messageId)
        {
            // Verify certificate chain integrity
            if (!VerifyCertificateChain(certificate, messageId))
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} Certificate chain validation failed for the certificate provided in SR Context.");
                return false;
            }

            // Extract organization name from certificate
            string organizationName = ExtractOrganizationNameFromCertificate(certificate, messageId);

            // Verify organization name using pre-defined list
            if (VerifyOrganizationName(organizationName, messageId))
                return true;

            // Fallback: Get certificate from SRCloudService for additional verification, due to changes being rolled out for SrCloud certificates.
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} Organization name verification with pre-defined list failed. Try to retrieve certificate from SRCloudService for additional verification.");

            // Fallback path: the certificate served over TLS by the context's own cloud URL
            // becomes the reference. The embedded certificate's organization must then equal that
            // certificate's organization instead of matching an entry in the fixed list. Example:
            // embedded O "Example Corp" and served O "example corp" pass, because the comparison
            // ignores case.
            var tempCertificate = GetCertificateFromSrCloud(SRCloudURL, messageId);
            if (tempCertificate != null)
            {
                // The fetched certificate is only a reference and is disposed once the comparison
                // is done.
                using (tempCertificate)
                {
                    // Verify certificate chain integrity
                    if (!VerifyCertificateChain(tempCertificate, messageId))
                    {
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} Certificate chain validation failed for certificate retrieved from SRCloudService.");
                        return false;
                    }

                    string realOrganizationName = ExtractOrganizationNameFromCertificate(tempCertificate, messageId);
                    // The first argument is the embedded certificate's organization and the third
                    // is the fetched one. If the fetched organization is blank,
                    // VerifyOrganizationName falls back to the fixed list, which already failed
                    // above, so the result is false.
                    return VerifyOrganizationName(organizationName, messageId, realOrganizationName);
                }
            }
            // No certificate could be fetched, because the URL was rejected, the request failed or
            // no certificate was captured, so the embedded certificate is rejected.
            return false;
        }
        /// <summary>
        /// Retrieves the certificate from SRCloudService.
        /// </summary>
        /// <param name="SrCloudUrl">The url used to get the certificate.</param>
        /// <param name="messageId">The message ID.</param>
        /// <returns>The retrieved certificate, or null if retrieval fails.</returns>
        public static X509Certificate2 GetCertificateFromSrCloud(string SrCloudUrl, string messageId)
        {
            try
            {
                // Trimming happens before the whitelist check; a null URL stays null and is
                // rejected there.
                string url = SrCloudUrl?.Trim();

                // The whitelist check runs before any network request, so only listed https hosts
                // are ever contacted.
                if (!VerifySRCloudURL(url, messageId))
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} SRCloudURL verification failed, skip retrieving certificate from SRCloudService.");
                    return null;
                }

                using (var client = new HttpsClientWithCertificate())
                {
                    // Blocks the calling thread until the request completes. The certificate comes
                    // from the TLS validation callback, not from the response; the response status
                    // and body are never examined.
                    var (response, serverCertificate) = client.SendRequestAsync(url, HttpMethod.Get).GetAwaiter().GetResult();
                    using (response)
                    {
                        // Null when the validation callback never stored a certificate for this
                        // client.
                        if (serverCertificate == null)
                        {
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} No certificate retrieved from SRCloudService.");
                            return null;
                        }
                        // Ownership of the certificate passes to the caller, which disposes it;
                        // disposing the response does not affect it.
                        return serverCertificate;
                    }
                }
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} Exception occurred in GetCertificateFromSrCloud : {ex.ToString()}");
            }
            return null;
        }

        /// <summary>
        /// Extracts the organization name from the certificate subject.
        /// </summary>
        /// <param name="certificate">The certificate.</param>
        /// <param name="messageId">The message ID.</param>
        /// <returns>The organization name, or an empty string if extraction fails.</returns>
        public static string ExtractOrganizationNameFromCertificate(X509Certificate2 certificate, string messageId)
        {
            // The empty default means an extraction exception yields an empty string, which
            // VerifyOrganizationName rejects as blank.
            string organizationName = string.Empty;

            try
            {
                organizationName = certificate?.SubjectName == null
                    ? string.Empty
                    : new AsnEncodedData("2.5.4.10", certificate.SubjectName.RawData).Format(false);
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError(new TC { ["message-Id"] = messageId }, $"{tracePrefix} Certificate organization name extraction exception: {ex}");
            }

            return organizationName;
        }


        /// <summary>
        /// Works in two modes. With a non-blank realOrgName, the name must match that single value.
        /// Otherwise it must match an entry in OrganizationNames. Comparisons use invariant-culture
        /// ignore-case with no trimming, so a trailing space or a missing comma makes a name not
        /// match.
        /// </summary>
        public static bool VerifyOrganizationName(string orgName, string messageId, string realOrgName = "")
        {
            // Check if orgName is empty
            if (string.IsNullOrWhiteSpace(orgName))
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError(new TC { ["message-Id"] = messageId }, $"{tracePrefix} OrganizationName is empty in certificate.");
                return false;
            }

            // If real organization name is provided, make sure against it
            if (!string.IsNullOrWhiteSpace(realOrgName))
            {
                // Example: orgName "Acme, Inc." matches realOrgName "ACME, INC.", but does not
                // match "Acme Inc".
                if (string.Equals(orgName, realOrgName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }

                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError(new TC { ["message-Id"] = messageId }, $"{tracePrefix} Certificate validation failed. Invalid OrganizationName:{orgName}, expected:{realOrgName}");
                return false;
            }

            // Otherwise, check against predefined organization names list
            foreach (var expectedOrgName in OrganizationNames)
            {
                // Returns at the first match; several spelling variants are listed because no
                // normalization of punctuation happens here.
                if (string.Equals(orgName, expectedOrgName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError(new TC { ["message-Id"] = messageId }, $"{tracePrefix} Certificate validation by pre-defined OrganizationNames failed. Invalid OrganizationName:{orgName}");
            return false;
        }

        /// <summary>
        /// Verifies the certificate chain integrity by checking revocation and ensuring it is signed by a trusted root CA.
        /// </summary>
        /// <param name="certificate">The certificate to verify.</param>
        /// <param name="messageId">The message ID.</param>
        /// <returns>True if the certificate chain is valid; otherwise, false.</returns>
        public static bool VerifyCertificateChain(X509Certificate2 certificate, string messageId)
        {
            // Check certificate validity period
            var now = DateTime.UtcNow;
            // NotBefore and NotAfter are reported in local time, so both are converted before
            // being compared with UtcNow. Both bounds count as valid.
            var notBefore = certificate.NotBefore.ToUniversalTime();
            var notAfter = certificate.NotAfter.ToUniversalTime();
            if (now < notBefore || now > notAfter)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} The certificate has expired or has not yet been valid. Valid time is:  {certificate.NotBefore} - {certificate.NotAfter}");
                return false;
            }

            using (var chain = new X509Chain())
            {
                // Revocation is checked online for every element with a 5-second URL retrieval
                // timeout. With default verification flags, an unreachable revocation source
                // leaves the status unknown and Build returns false.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(5);

                // Build also requires the chain to end at a root the machine trusts;
                // VerifyTrustedCA then narrows the accepted roots to the configured names.
                if (!chain.Build(certificate))
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} Certificate chain validation failed.");
                    return false;
                }

                // Verify if the chain is anchored by a trusted CA (the last element in the chain)
                if (!VerifyTrustedCA(chain, messageId))
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} Certificate chain does not contain a trusted CA.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Verifies if the certificate chain is signed by a trusted root CA.
        /// </summary>
        private static bool VerifyTrustedCA(X509Chain chain, string messageId)
        {
            // Guards the index into ChainElements and the name extraction; any exception counts as
            // an untrusted root.
            try
            {
                // Get the root certificate (last element in the chain)
                var rootCert = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                // The root is taken as the last chain element. Its simple name is compared, so a
                // root whose name is not in TrustedCertificateAuthorities fails even if the
                // machine trusts it.
                var rootCertCN = ExtractCommonName(rootCert, messageId);

                if (string.IsNullOrWhiteSpace(rootCertCN))
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} Common Name is empty in root certificate.");
                    return false;
                }

                // Check if root certificate is in trusted list (case-insensitive)
                foreach (var trustedCA in TrustedCertificateAuthorities)
                {
                    // The match is case-insensitive ordinal; the full name must be equal, not
                    // merely contain a listed name.
                    if (string.Equals(rootCertCN, trustedCA, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} Invalid CA in root cert: {rootCertCN}");
                return false;
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError(new TC { ["message-Id"] = messageId }, $"{tracePrefix} Exception occurred while verifying trusted CA: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Extracts the Common Name (CN) from a certificate's subject.
        /// </summary>
        private static string ExtractCommonName(X509Certificate2 certificate, string messageId)
        {
            try
            {
                if (certificate != null)
                {
                    // Returns the subject's simple name, which is the CN when one is present; a
                    // null certificate or an exception yields an empty string.
                    return certificate.GetNameInfo(X509NameType.SimpleName, false);
                }
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError(new TC { ["message-Id"] = messageId }, $"{tracePrefix} Exception occurred while extracting common name: {ex}");
            }
            return String.Empty;
        }

        /// <summary>
        /// Requires a non-blank, absolute https URI that starts with a listed prefix. Example: a
        /// URL with a path appended to a listed prefix passes. A longer host name that merely
        /// shares a prefix does not, because each entry ends with a slash. The prefix test runs on
        /// the original string, not on the parsed Uri.
        /// </summary>
        public static bool VerifySRCloudURL(string SRCloudURL, string messageId)
        {
            if (string.IsNullOrWhiteSpace(SRCloudURL))
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} SRCloudURL is null or empty.");
                return false;
            }

            // Validate URI scheme and ensure HTTPS
            if (!Uri.TryCreate(SRCloudURL, UriKind.Absolute, out var uri))
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} SRCloudURL is not a valid absolute URI. SRCloudURL: {SRCloudURL}");
                return false;
            }

            // Scheme comparison ignores case, so an upper-case HTTPS scheme is accepted here and
            // the case-insensitive prefix match below still applies.
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} SRCloudURL must use HTTPS. SRCloudURL: {SRCloudURL}");
                return false;
            }

            // Check if the SRCloudURL is in the whitelist
            foreach (var whitelistUrl in SrCloudUrlWhiteList)
            {
                if (SRCloudURL.StartsWith(whitelistUrl, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC { ["message-Id"] = messageId }, $"{tracePrefix} SRCloudURL is not in the white list. SRCloudURL: {SRCloudURL}");
            return false;
        }
    }

    /// <summary>
    /// Wrapper class for HttpClient to support Server Certificate validation
    /// </summary>
    public class HttpsClientWithCertificate : IDisposable
    {
        /// <summary>
        /// Created once per instance with the validating handler; the handler's lifetime follows
        /// this client.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Set by the TLS callback during the handshake and read back after SendAsync completes; it
        /// holds the certificate from the last accepted handshake on this instance.
        /// </summary>
        private X509Certificate2 _serverCertificate;

        public HttpsClientWithCertificate()
        {
            // The custom callback replaces the default validation decision, so its return value
            // alone decides whether the connection proceeds.
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = ServerCertificateCustomValidation
            };
            _httpClient = new HttpClient(handler);
        }

        /// <summary>
        /// Accepts the connection only when the platform reported no policy errors. In that case it
        /// stores a new X509Certificate2 built from the presented certificate for SendRequestAsync
        /// to return.
        /// </summary>
        private bool ServerCertificateCustomValidation(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Returning false fails the handshake, which makes SendAsync throw;
            // GetCertificateFromSrCloud catches that and returns null.
            if (certificate != null && sslPolicyErrors == SslPolicyErrors.None)
            {
                _serverCertificate = new X509Certificate2(certificate);
                return true;
            }
            return false;
        }

        public async Task<(HttpResponseMessage response, X509Certificate2 serverCertificate)> SendRequestAsync(string url, HttpMethod method, HttpContent content = null)
        {
            // A content argument is attached only when one is given, so plain GET requests carry
            // no body.
            var request = new HttpRequestMessage(method, url);
            if (content != null)
            {
                request.Content = content;
            }

            // By the time SendAsync completes, the callback has run for any newly opened
            // connection, so the field reflects this request's server.
            var response = await _httpClient.SendAsync(request);
            return (response, _serverCertificate);
        }

        /// <summary>
        /// Disposing the HttpClient also disposes the handler it was created with; the stored
        /// certificate is left to whoever received it.
        /// </summary>
        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
