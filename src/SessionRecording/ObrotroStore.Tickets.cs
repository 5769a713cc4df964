/*
 * Fetches the gateway and recording-server STA tickets, with their timestamp and lifetime, in one
 * of three ways: an authenticated GET to an on-premises store, a GET to a cloud store, or a
 * request relayed through the CEP communicator for Cep and Hybrid stores. Each getter returns the
 * same five-value tuple (found flag, gateway tickets, server tickets, timestamp text, lifetime in
 * seconds), and callers should read the strings only when the flag is true. The CEP path shares
 * the StaTickets field: the relay fills it, the freshness check reads it, and SetSTAForCepStore
 * hands it out and clears it. Two helpers batch and then drop queued byte arrays from DataQueue.
 */
using Obrotro.Diagnostics.Tracing;
using Newtonsoft.Json;
using SessionRecording.Messages;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Linq;
using System.ServiceProcess;

namespace SessionRecording
{
    public partial class ObrotroStore
    {
        /// <summary>
        /// Uses the NSC_AAAC cookie together with the secondary DS token sent as an ObrotroAuth
        /// Authorization header. Any failure, including a thrown exception, returns the defaults:
        /// found false, empty strings and a lifetime of 100.
        /// </summary>
        private (bool, string, string, string, int) QuerySTAForOnPremStore()
        {
            string ngsSTA = "";
            string srSTA = "";
            string srSTATimeStamp = "";
            int srTTL = 100;
            bool bFind = false;
            // The token is read once here, so a refresh started below only helps the next call.
            string dsAuth = "ObrotroAuth " + CWA_DSAuth_2ndToken;
            Uri querySTAUri = GetQuerySTAUri();
            try
            {
                CookieContainer cookies = new System.Net.CookieContainer();
                // Adding a Normal Cookie
                string uriStr = querySTAUri.GetLeftPart(UriPartial.Authority);
                // The cookie is registered for scheme, host and port only, so it goes with any path
                // on that host.
                cookies.Add(new Uri(uriStr), new System.Net.Cookie("NSC_AAAC", CWA_NSC_AAAC));
                // The handler is handed to the HttpClient and disposed with it when the using
                // block ends.
                HttpClientHandler httpClientHandler = new HttpClientHandler();
                httpClientHandler.CookieContainer = cookies;

                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"QuerySTA querySTAUri {querySTAUri} NetworkType:{NetworkType}");
                using (var client = new System.Net.Http.HttpClient(httpClientHandler))
                {
                    client.BaseAddress = new Uri(uriStr);
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "QuerySTA BaseAddress " + uriStr);
                    // Only the path and query are sent, resolved against BaseAddress, so the
                    // request goes to the same authority the cookie was registered for.
                    var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, querySTAUri.PathAndQuery);
                    request.Headers.Add("Authorization", dsAuth);
                    // The extra header is added only when the store is reached through the
                    // external network path.
                    if(NetworkType == C2S_StoreReachabilityMode.External)
                    {
                        request.Headers.Add("X-Obrotro-SR", "1");
                    }
                    // Blocks the calling thread until the response arrives.
                    System.Net.Http.HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult();
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"QuerySTA response:{response.Content} statusCode:{response.StatusCode}");
                    if (response.IsSuccessStatusCode)
                    {
                        var STAResult = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"QuerySTA response length: {STAResult.Length}");
                        var staJson = JsonConvert.DeserializeObject<staTickets>(STAResult);
                        ngsSTA = staJson.gatewaySTATickets;
                        srSTA = staJson.srserverSTATickets;
                        srSTATimeStamp = staJson.srserverSTATicketsTimeStamp;
                        // The lifetime is copied exactly as returned, so a zero or missing value
                        // gives zero here, unlike the cloud path, which keeps 100.
                        srTTL = staJson.staTicketstLifetime;
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"ngsSTA present: {!string.IsNullOrEmpty(ngsSTA)} srSTA present: {!string.IsNullOrEmpty(srSTA)}, timestamp is {srSTATimeStamp},TicketstLifetime is {srTTL} ");
                        bFind = true;
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "QuerySTA:The secondary token is not available, try to renew it.");
                        AOTSupport.TraceInformation("QuerySTA:The secondary token is not available, try to renew it.");
                        // A 401 starts a token refresh, but this call still reports not found; the
                        // caller must query again to get the tickets.
                        RefreshDSAuth();
                    }
                    else
                    {
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"Error: {response.StatusCode}");
                        AOTSupport.TraceInformation($"Error: {response.StatusCode}");
                    }
                }
            }
            catch (JsonReaderException)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "Got Newtonsoft.Json.JsonReaderException exception when QuerySta");
            }
            catch(Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "Got exception when QuerySta");
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), ex.ToString());
            }
            return (bFind, ngsSTA, srSTA, srSTATimeStamp, srTTL);
        }

        /// <summary>
        /// Same tuple and defaults as the on-premises query, but sent to the full URI with no
        /// cookie, and the customer id is sent in two headers.
        /// </summary>
        private (bool, string, string, string, int) QuerySTAForCloudStore()
        {
            string ngsSTA = "";
            string srSTA = "";
            string srSTATimeStamp = "";
            int srTTL = 100;
            bool bFind = false;
            string dsAuth = $"ObrotroAuth " + CWA_DSAuth_2ndToken;
            Uri querySTAUri = GetQuerySTAUri();

            try
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"Start to query sta: {querySTAUri.ToString()}");

                    AOTSupport.TraceInformation($"Start to query sta: {querySTAUri.ToString()}");

                    // 创建请求消息
                    var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, querySTAUri);
                    
                    request.Headers.Add("Authorization", dsAuth);
                    request.Headers.Add("Obrotro-CustomerId", CustomerId);
                    request.Headers.Add("X-XD-CustomerId", CustomerId);
                    
                    // 打印完整的请求 URL（包括查询参数）
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"RequestUri: {request.RequestUri.ToString()}");
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"Final Absolute RequestUri: " + request.RequestUri.AbsoluteUri);
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "Authorization: ObrotroAuth <redacted>");
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"CustomerId: " + CustomerId);

                    // 发送请求
                    System.Net.Http.HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult();
                    
                    // 打印状态码和响应体
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"StatusCode: {response.StatusCode}");
                    // SendAsync buffers the whole body by default, so reading it here for the
                    // length log does not stop the second read below from returning the same text.
                    if (response.Content != null)
                    {
                        var responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"Response Body length: " + (responseBody?.Length ?? 0));
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        var STAResult = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"QuerySTA response length: {STAResult.Length}");
                        var staJson = JsonConvert.DeserializeObject<staTickets>(STAResult);
                        ngsSTA = staJson.gatewaySTATickets;
                        srSTA = staJson.srserverSTATickets;
                        srSTATimeStamp = staJson.srserverSTATicketsTimeStamp;
                        // A lifetime of zero or less keeps the default of 100 seconds; for
                        // example, a reply with 0 yields 100 and a reply with 300 yields 300.
                        srTTL = staJson.staTicketstLifetime > 0 ? staJson.staTicketstLifetime : srTTL;
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"ngsSTA present: {!string.IsNullOrEmpty(ngsSTA)} srSTA present: {!string.IsNullOrEmpty(srSTA)}, timestamp is {srSTATimeStamp},TicketstLifetime is {srTTL} ");
                        bFind = true;
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "The secondary token is not available, try to renew it.");
                        AOTSupport.TraceInformation("The secondary token is not available, try to renew it.");
                        // Before the refresh, the policy result is set to Failed and the token is
                        // marked unavailable, so other code reading these fields sees the failure
                        // while renewal is in progress.
                        EndPointPolicy.returnCode = ReturnCode.Failed;
                        DS2ndTokenAvailable = false;
                        RefreshDSAuth();
                    }
                    else
                    {
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"Error: {response.StatusCode}");
                        AOTSupport.TraceInformation($"Error: {response.StatusCode}");
                    }
                }
            }
            catch (JsonReaderException)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "Got Newtonsoft.Json.JsonReaderException exception when QuerySta for cloud store");
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "Got exception when QuerySta for cloud store");
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), ex.ToString());
            }
            return (bFind, ngsSTA, srSTA, srSTATimeStamp, srTTL);
        }

        /// <summary>
        /// Returns true only when the relayed tickets have a parseable timestamp, are still within
        /// their lifetime and contain both ticket strings. retryCount is only written to the trace.
        /// </summary>
        private bool RefreshStaWhenWsFailed(int retryCount)
        {
            // Any store type other than Cep or Hybrid is refused at once, with no request sent.
            if (StoreType != C2S_StoreType.Cep && StoreType != C2S_StoreType.Hybrid)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"RefreshStaForCepStore should only be called for Cep/Hybrid store, current store type is {StoreType}.");
                return false;
            }
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"RefreshStaForCepStore entering, retryCount: {retryCount}, storeType: {StoreType}");
            int DefaultTTL = 100; // 默认 TTL 100s

            // Cleared first, so that the non-default check below can succeed only if the relay
            // call refilled it.
            StaTickets = default;
            var lastStore = SRAgentService.CEP_Communicator.CurrentStore;
            try
            {
                // The communicator's current store is switched to this instance just for the
                // request, and the finally block puts the previous store back even if sending
                // throws.
                SRAgentService.CEP_Communicator.CurrentStore = this;
                SRAgentService.CEP_Communicator.SendRequestForGettingSRContext_SR2CEP(namedPipeClientID);
            }
            finally
            {
                SRAgentService.CEP_Communicator.CurrentStore = lastStore;
            }

            // The result is read from StaTickets after the send, so this path relies on the
            // tickets having been stored before SendRequestForGettingSRContext_SR2CEP returns.
            if (!StaTickets.Equals(default(staTickets)))
            {
                if (!GetStaTicketTimeStamp(StaTickets, out DateTime staTicketTimeStamp))
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "RefreshStaForCepStore: Failed to parse STA tickets timestamp.");
                    return false;
                }
                // Example: a lifetime of 0 becomes 100, so a ticket stamped 90 seconds ago passes
                // and one stamped 110 seconds ago is expired.
                int staTicketTimeStampLifetime = StaTickets.staTicketstLifetime <= 0 ? DefaultTTL : StaTickets.staTicketstLifetime;
                DateTime utcNow = DateTime.UtcNow;
                bool isStaTimeStampOutOfDate = (utcNow - staTicketTimeStamp).TotalSeconds > staTicketTimeStampLifetime;
                bool hasSrserverSTATickets = !string.IsNullOrWhiteSpace(StaTickets.srserverSTATickets);
                bool hasGatewaySTATickets = !string.IsNullOrWhiteSpace(StaTickets.gatewaySTATickets);

                if (isStaTimeStampOutOfDate || !hasSrserverSTATickets || !hasGatewaySTATickets)
                {
                    // The three placeholders hold the reasons that apply, each starting with ". ",
                    // so the trace lists only the checks that failed.
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "RefreshStaForCepStore: Failed to refresh STA tickets from the extension{0}{1}{2}.", isStaTimeStampOutOfDate ? $". STA tickets expired. Current time: {utcNow.ToString("yyyy-MM-dd HH:mm:ss")}, Ticket time: {staTicketTimeStamp.ToString("yyyy-MM-dd HH:mm:ss")}, Lifetime: {staTicketTimeStampLifetime}" : "", hasSrserverSTATickets ? "" : ". Missing SR server ticket", hasGatewaySTATickets ? "" : ". Missing GW server ticket");
                    return false;
                }

                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"RefreshStaForCepStore: Successfully refreshed STA tickets from the extension.");
                return true;
            }

            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"RefreshStaForCepStore: Failed to get valid STA tickets from the extension.");
            return false;
        }

        /// <summary>
        /// Returns false for a default struct, an empty or whitespace timestamp, or text that does
        /// not match the format exactly.
        /// </summary>
        private bool GetStaTicketTimeStamp(staTickets staTicket, out DateTime timestamp)
        {
            timestamp = default;
            if (staTicket.Equals(default(staTickets)))
            {
                return false;
            }

            var tsStr = staTicket.srserverSTATicketsTimeStamp;
            if (string.IsNullOrWhiteSpace(tsStr))
            {
                return false;
            }

            // Only the text before the first semicolon is parsed, so anything appended after it is
            // ignored; with no semicolon, the whole string is used.
            var separatorIndex = tsStr.IndexOf(';');
            var timeStampPart = separatorIndex >= 0 ? tsStr.Substring(0, separatorIndex) : tsStr;
            // The format needs exactly 14 digits, from year down to seconds. The two styles treat
            // the value as UTC and keep it as UTC, so it can be compared directly with
            // DateTime.UtcNow.
            return DateTime.TryParseExact(
                timeStampPart,
                "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out timestamp);
        }

        /// <summary>
        /// Hands out the tickets already stored in StaTickets, and only while they are fresh; it
        /// makes no request itself.
        /// </summary>
        private (bool, string, string, string, int) SetSTAForCepStore()
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"SetSTAForCepStore entering");
            string ngsSTA = "";
            string srSTA = "";
            string srSTATimeStamp = "";
            int srTTL = 100;
            bool bFind = false;
            int DefaultTTL = 100; // 默认 TTL 100s

            if (!GetStaTicketTimeStamp(StaTickets, out DateTime staTicketTimeStamp))
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "SetSTAForCepStore: Failed to get valid STA tickets from the extension.");
                return (bFind, ngsSTA, srSTA, srSTATimeStamp, srTTL);
            }
            int staTicketTimeStampLifetime = StaTickets.staTicketstLifetime <= 0 ? DefaultTTL : StaTickets.staTicketstLifetime;
            DateTime utcNow = DateTime.UtcNow;
            // An expired ticket returns not found but stays in StaTickets, whereas a successful
            // read clears it below.
            if ((utcNow - staTicketTimeStamp).TotalSeconds > staTicketTimeStampLifetime)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"SetSTAForCepStore: STA ticket has expired. Current time: {utcNow.ToString("yyyy-MM-dd HH:mm:ss")}, Ticket time: {staTicketTimeStamp.ToString("yyyy-MM-dd HH:mm:ss")}, Lifetime: {staTicketTimeStampLifetime}.");
                return (bFind, ngsSTA, srSTA, srSTATimeStamp, srTTL);
            }

            if (!StaTickets.Equals(default(staTickets)))
            {
                ngsSTA = StaTickets.gatewaySTATickets;
                srSTA = StaTickets.srserverSTATickets;
                srSTATimeStamp = StaTickets.srserverSTATicketsTimeStamp;
                srTTL = StaTickets.staTicketstLifetime <= 0 ? DefaultTTL : StaTickets.staTicketstLifetime;
                // Resetting the field consumes the tickets, so a second call without a new relay
                // fills nothing and returns not found.
                StaTickets = default;
                bFind = true;
            }

            return (bFind, ngsSTA, srSTA, srSTATimeStamp, srTTL);
        }

        /// <summary>
        /// Builds one byte array from the oldest queued items without removing them; the caller
        /// passes the returned outCount to RmDatas to drop exactly what was sent.
        /// </summary>
        private bool PeekDatas(out byte[] datas, ref int outCount)
        {
            int count = DataQueue.Count;
            // A negative outCount on input means take everything, and any other input value is
            // overwritten. Otherwise, for example, 80 queued items give 40, 30 give 20, and 15
            // give all 15.
            if (outCount < 0)
            {
                outCount = count;
            }
            else if (count > 50)
            {
                outCount = count / 2;
            }
            else if (count > 20)
            {
                outCount = 20;
            }
            else
            {
                outCount = count;
            }

            if (outCount <= 0)
            {
                datas = null;
                return false;
            }

            int allLen = 0;
            byte[][] arrays = new byte[outCount][];
            // ToArray takes a snapshot in FIFO order, so the first outCount entries are the oldest
            // and the output keeps them in queue order.
            Array.Copy(DataQueue.ToArray(), arrays, outCount);
            for (int i = 0; i < outCount; i++)
            {
                allLen += arrays[i].Length;
            }

            // First the total length is summed, then each array is copied in at its running
            // offset; for example, items of 3 and 5 bytes give an 8-byte array with the second
            // item starting at offset 3.
            datas = new byte[allLen];
            int offset = 0;
            for (int i = 0; i < outCount; i++)
            {
                Array.Copy(arrays[i], 0, datas, offset, arrays[i].Length);
                offset += arrays[i].Length;
            }

            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"datalength is {datas.Length}");
            return true;
        }

        /// <summary>
        /// Dequeues up to count items and returns their total size in bytes. If the queue runs out
        /// first, it stops removing items and returns what was counted.
        /// </summary>
        private int RmDatas(int count)
        {
            int allLen = 0;
            byte[] d;
            for (int i = 0; i < count; i++)
            {
                if (DataQueue.TryDequeue(out d))
                {
                    // A null entry is still removed but adds no bytes to the total.
                    if (d != null)
                    {
                        allLen += d.Length;
                    }
                }
            }

            return allLen;
        }
    }
}
