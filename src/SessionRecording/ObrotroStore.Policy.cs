/*
 * Runs recording for the current session. It starts or stops a graphics recording connection on a
 * Cep command, checks for that connection through two session dictionaries, fetches a recording
 * policy over HTTP and applies it, and returns STA values chosen by store type. Start and Stop
 * share m_StoreStop, _srGraphicsStartedEvent, _sessionIndex, _sessions and DataSender with the
 * rest of the class, and each reads a snapshot of the connection state before acting on it.
 * QueryPolicy records its outcome in EndPointPolicy.returnCode and in the AAACAvailable and
 * DS2ndTokenAvailable flags, and returns true only after a policy has been parsed and applied.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Obrotro.Diagnostics.Tracing;
using SessionRecording.Messages;
using SessionRecordingAgent.Utils;
using static Obrotro.Diagnostics.Tracing.AOTSupport;

namespace SessionRecording {
    public partial class ObrotroStore {
        /// <summary>
        /// Returns true when the command took effect; errorCode and errorMessage explain a false
        /// result. Start reuses a healthy connection, or disposes a stale one and builds a new one
        /// from the default policy, then waits for DataSender. Stop disposes and then checks that
        /// the connection is gone.
        /// </summary>
        public bool ExecuteCepRecordingCommand(CepRecordingCommandType command,
                                               List<string> defaultApps,
                                               int defaultRolloverSizeMB,
                                               int defaultRolloverTimeHour,
                                               out CepRecordingErrorCode errorCode,
                                               out string errorMessage)
        {
            // Both outputs are set before the switch so every path returns defined values; each
            // case then overwrites errorMessage with its own label.
            errorCode = CepRecordingErrorCode.None;
            errorMessage = string.Empty;
            RecordingSession session;
            bool success = false;
            // The connection state is read once here and reused by every branch below. session is
            // null when either dictionary lookup misses.
            bool hasSRGraphicsTcpConnection = HasSRGraphicsTcpConnection(out session);
            // The exception state means a TCP client exists while the store is flagged stopped.
            // For example, a Start that timed out sets m_StoreStop to true, and its connection may
            // later appear; the next Start then disposes it.
            bool isInException = hasSRGraphicsTcpConnection && m_StoreStop;
            switch (command)
            {
                case CepRecordingCommandType.Start:
                    errorMessage = StringEnumHelper.GetStringValue(CepMessageActionType.ManageRecording) + " - " + StringEnumHelper.GetStringValue(CepRecordingCommandType.Start);
                    if (isInException)
                    {
                        TC cb = this.m_logContext.CreateTC();
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning(cb, $"Found exception state (StoreStopped:{m_StoreStop}, SRGraphicsRunning:{hasSRGraphicsTcpConnection}) when executing Start command, dispose existing connection first.");
                        TraceWarning($"Found exception state (StoreStopped:{m_StoreStop}, SRGraphicsRunning:{hasSRGraphicsTcpConnection}) when executing Start command, dispose existing connection first.");
                        // Clearing the local flag after Dispose(false) sends control into the
                        // rebuild block below, as if no connection had existed.
                        Dispose(false);
                        hasSRGraphicsTcpConnection = false;
                    }
                    else if (hasSRGraphicsTcpConnection)
                    {
                        TC cb = this.m_logContext.CreateTC();
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"Already have SRGraphicsTcpConnection when executing Start command, the connection starts at :{session.StartTime}.");
                        session.TcpClientWrapperPerSession.BeginGatherData();
                        success = true;
                    }

                    if (!hasSRGraphicsTcpConnection)
                    {
                        // The flag is cleared before rebuilding so that a success leaves the store
                        // marked running; the timeout path sets it again below.
                        m_StoreStop = false;

                        // A fresh unsignaled event is created before the policy runs, and the Wait
                        // below observes this instance.
                        _srGraphicsStartedEvent = new ManualResetEventSlim(false);
                        // No remote query is made for Cep; the policy is built locally from the
                        // caller's defaults and TlsThumbprint.
                        EndPointRecordPolicyResult newPolicy = CreateRecordingPolicyQueryByDefault(defaultApps, defaultRolloverSizeMB, defaultRolloverTimeHour, TlsThumbprint);
                        ExecuteRecordingPolicyForCepStore(newPolicy);

                        // Block until at least one SRGraphics process has been registered (or wait times out).
                        hasSRGraphicsTcpConnection = _srGraphicsStartedEvent.Wait(SrGraphicsStartTimeoutMs);
                        // Interlocked.Exchange swaps the field to null before disposing the old
                        // event, so later readers of the field find null rather than a disposed
                        // event.
                        Interlocked.Exchange(ref _srGraphicsStartedEvent, null)?.Dispose();
                        // This fallback checks only that _sessionIndex holds SessionID, not that a
                        // TCP client exists. A registration that arrived just after the timeout
                        // still counts as started.
                        if (!hasSRGraphicsTcpConnection && _sessionIndex.ContainsKey(SessionID))
                        {
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                                m_logContext.CreateTC(),
                                "SRGraphics process was registered despite wait timeout (process created under heavy load). Continuing.");
                            TraceInformation("SRGraphics process was registered despite wait timeout. Continuing.");
                            hasSRGraphicsTcpConnection = true;
                        }

                        if (!hasSRGraphicsTcpConnection)
                        {
                            TC cb = this.m_logContext.CreateTC();
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"SRGraphics process start timed out or failed after {SrGraphicsStartTimeoutMs}ms.");
                            TraceInformation($"SRGraphics process start timed out or failed after {SrGraphicsStartTimeoutMs}ms.");
                        }

                        // On timeout, mark as stopped so a subsequent Start attempt
                        // enters the exception path and disposes the stale state.
                        m_StoreStop = !hasSRGraphicsTcpConnection;
                    }

                    {
                        // Wait a bit for the GetRecordDataConfig data comes to DataTransfer after executing the command
                        int attemptsLeft = 60; // wait up to 30s
                        // The first check happens before any sleep. Polling runs only while a
                        // connection exists, every 500 ms, up to 60 times. Example: if DataSender
                        // appears at about 1.2 s, the checks at 0.5 s and 1.0 s fail, the one at
                        // 1.5 s succeeds, attemptsLeft ends at 57 and the trace reports 3
                        // attempts.
                        bool hasDataSender = DataSender != null;
                        // With no connection the loop is skipped, so success becomes false without
                        // waiting.
                        while (hasSRGraphicsTcpConnection == true && hasDataSender == false && attemptsLeft > 0)
                        {
                            Thread.Sleep(500);
                            hasDataSender = DataSender != null;
                            attemptsLeft--;
                        }

                        // Start succeeds only when both the connection and DataSender exist. A
                        // reused connection whose DataSender never appears also fails.
                        success = hasSRGraphicsTcpConnection && hasDataSender;

                        TC cb = this.m_logContext.CreateTC();
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"SRGraphics is {(hasSRGraphicsTcpConnection ? "Running" : " not created")}, DataSender is {(hasDataSender ? "available" : "null")} after executing Start command after {60 - attemptsLeft} attempts.");
                    }
                    // On any failure, Dispose(false) releases whatever partial state was created,
                    // whether or not the graphics engine is running.
                    if (!success)
                    {
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning(m_logContext.CreateTC(), (hasSRGraphicsTcpConnection ? " Failed to create DataSender, but SRGraphicsEngine is running, so the existing connection must be released." : "Failed to create SRGraphicsEngine, possibly due to a timeout, so attempting to release the existing connection."));
                        Dispose(false);
                    }
                    // Only Start produces InternalError, and errorMessage gains the ": Internal
                    // error." suffix.
                    errorCode = success ? CepRecordingErrorCode.None : CepRecordingErrorCode.InternalError;
                    errorMessage = success ? errorMessage : errorMessage + ": Internal error.";
                    {
                        TC cb = this.m_logContext.CreateTC();
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, "Create SRGraphicsTcpConnection " + (success ? "successfully" : "failed") + " when executing Start command.");
                    }
                    TraceInformation("Create SRGraphicsTcpConnection " + (success ? "successfully" : "failed") + " when executing Start command.");
                    break;
                case CepRecordingCommandType.Stop:
                    errorMessage = StringEnumHelper.GetStringValue(CepMessageActionType.ManageRecording) + " - " + StringEnumHelper.GetStringValue(CepRecordingCommandType.Stop);
                    // The dispose branch runs unless there is no connection and the store is
                    // already flagged stopped. That one combination is treated as already stopped.
                    if (hasSRGraphicsTcpConnection || !m_StoreStop)
                    {
                        {
                            TC cb = this.m_logContext.CreateTC();
                            string info;
                            if (!isInException)
                                info = $"Found state (StoreStopped:{m_StoreStop}, SRGraphicsRunning:{hasSRGraphicsTcpConnection}) when executing Stop command, try to dispose existing connection.";
                            else
                                info = $"Found exception state (StoreStopped:{m_StoreStop}, SRGraphicsRunning:{hasSRGraphicsTcpConnection}) when executing Stop command, try to dispose existing connection anyway.";
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, info);
                        }
                        string TmpInfo;
                        if (!isInException)
                            TmpInfo = $"Found state (StoreStopped:{m_StoreStop}, SRGraphicsRunning:{hasSRGraphicsTcpConnection}) when executing Stop command, try to dispose existing connection.";
                        else
                            TmpInfo = $"Found exception state (StoreStopped:{m_StoreStop}, SRGraphicsRunning:{hasSRGraphicsTcpConnection}) when executing Stop command, try to dispose existing connection anyway.";
                        TraceInformation(TmpInfo);
                        Dispose(false);
                        RecordingSession dummySession;
                        // The result is verified by checking the connection again after
                        // Dispose(false); the returned session is discarded.
                        success = HasSRGraphicsTcpConnection(out dummySession) == false;
                        errorCode = success ? CepRecordingErrorCode.None : CepRecordingErrorCode.StopSRGraphicsFailed;
                        errorMessage = success ? errorMessage : errorMessage + ": Failed to stop SRGraphicsTcpConnection for Cep Recording Stop command.";
                        {
                            TC cb = this.m_logContext.CreateTC();
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, "Stop SRGraphicsTcpConnection " + (success ? "successfully" : "failed") + " when executing Stop command.");
                        }
                    }
                    else
                    {
                        {
                            TC cb = this.m_logContext.CreateTC();
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, "Don't have SRGraphicsTcpConnection when executing Stop command.");
                        }
                        TraceInformation("Don't have SRGraphicsTcpConnection when executing Stop command.");
                        // Stop on an already stopped store returns true with errorCode None.
                        success = true;     // We consider this is success
                    }
                    break;
                // Unknown commands replace the label message entirely and return InvalidCommand
                // without touching any connection.
                default:
                    {
                        TC cb = this.m_logContext.CreateTC();
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"Unknown ManageRecording command: {command}");
                    }
                    TraceInformation($"Unknown ManageRecording command: {command}");
                    errorCode = CepRecordingErrorCode.InvalidCommand;
                    errorMessage = "Unknown ManageRecording command.";
                    success = false;
                    break;
            }
            return success;
        }

        /// <summary>
        /// Builds a policy that always records and never notifies the user. The app names are
        /// joined with ';', so ["a.exe", "b.exe"] becomes "a.exe;b.exe", and an empty list gives an
        /// empty string. A null list makes string.Join throw. A null thumbprint becomes
        /// string.Empty.
        /// </summary>
        private static EndPointRecordPolicyResult CreateRecordingPolicyQueryByDefault(List<string> defaultApps, int defaultRolloverSizeMB, int defaultRolloverTimeHour, string tlsThumbprint)
        {
            EndPointRecordPolicyResult result = new EndPointRecordPolicyResult {
                ShouldRecord = true,
                NotifyUser = false,
                TargetAppList = string.Join(';', defaultApps),
                RolloverFileSizeInMB = defaultRolloverSizeMB,
                RolloverTimeInHours = defaultRolloverTimeHour,
                TransferProtocol = "sta",
                ServerCertThumbprint = tlsThumbprint ?? string.Empty
            };

            return result;
        }

        /// <summary>
        /// Retries the private check up to 8 times, sleeping 500 ms after each miss, including the
        /// last. A false result therefore takes about 4 s, while a hit returns at once.
        /// </summary>
        public bool HasSRGraphicsTcpConnection()
        {
            int attempts = 8;
            for(int i = 0; i < attempts; ++i)
            {
                if (HasSRGraphicsTcpConnection(out _))
                {
                    return true;
                }
                Thread.Sleep(500);
            }

            TC cb = m_logContext.CreateTC();
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, "Don't have SRGraphicsTcpConnection after multiple attempts.");
            TraceInformation("Don't have SRGraphicsTcpConnection after multiple attempts.");
            return false;
        }

        /// <summary>
        /// A connection counts only when the session is found and its wrapper's m_TcpClient is
        /// non-null; a null wrapper yields false through the ?. operator.
        /// </summary>
        private bool HasSRGraphicsTcpConnection(out RecordingSession recordingSession)
        {
            bool hasGraphicsTcpConnection = false;

            if(GetRecordingSessionForCurrentSession(out recordingSession))
            {
                hasGraphicsTcpConnection = recordingSession.TcpClientWrapperPerSession?.m_TcpClient != null;
            }

            return hasGraphicsTcpConnection;
        }

        /// <summary>
        /// Uses the SessionID of this store instance as the lookup key.
        /// </summary>
        private bool GetRecordingSessionForCurrentSession(out RecordingSession recordingSession)
        {
            return TryGetRecordingSessionBySessionId(SessionID, out recordingSession);
        }

        /// <summary>
        /// The lookup has two steps: _sessionIndex maps the session id to a key, and _sessions maps
        /// that key to the RecordingSession. Both must hit and the value must be non-null.
        /// recordingSession is null whenever false is returned.
        /// </summary>
        private bool TryGetRecordingSessionBySessionId(int sessionId, out RecordingSession recordingSession)
        {
            recordingSession = null;

            if(!_sessionIndex.TryGetValue(sessionId, out var sessionIdKey))
            {
                return false;
            }

            return _sessions.TryGetValue(sessionIdKey, out recordingSession) && recordingSession != null;
        }

        /// <summary>
        /// Runs the same check as the private overload for any session id, without retries or
        /// tracing.
        /// </summary>
        internal bool HasLiveGraphicsTcpConnectionForSessionId(int sessionId)
        {
            RecordingSession recordingSession;

            if(!TryGetRecordingSessionBySessionId(sessionId, out recordingSession))
            {
                return false;
            }

            return recordingSession.TcpClientWrapperPerSession?.m_TcpClient != null;
        }

        /// <summary>
        /// GETs the recording policy and applies it. OnPremise and Cloud use separate HTTP setups
        /// and separate apply methods. Any other StoreType makes no request and returns false
        /// without touching EndPointPolicy. On 401, the secondary token is marked unavailable and
        /// RefreshDSAuth is called, but this call still returns false.
        /// </summary>
        public bool QueryPolicy()
        {
            bool success = false;
            this.m_isWindowsServer2019 = this.IsWindowsServer2019();
            var uri = this.GetQueryPolicyUri();
            // Both store types send the same Authorization value, built from CWA_DSAuth_2ndToken.
            string authHeaderValue = "ObrotroAuth " + this.CWA_DSAuth_2ndToken;
            if (this.StoreType == C2S_StoreType.OnPremise)
            {
                try
                {
                    var cookies = new CookieContainer();
                    // The custom ConnectCallback resolves the host and uses the first returned
                    // address only to pick the socket's address family. It then connects and
                    // records which local address the OS chose.
                    var socketsHttpHandler = new SocketsHttpHandler
                    {
                        ConnectCallback = async (context, cancellationToken) =>
                        {
                            var ips = await Dns.GetHostEntryAsync(context.DnsEndPoint.Host);

                            // Use the first address.
                            IPAddress ipAddress = ips.AddressList[0];
                            var socket =
                                new Socket(ipAddress.AddressFamily,
                                           SocketType.Stream,
                                           ProtocolType.Tcp);
                            // Binding to any address of the socket's family and port 0 lets the OS
                            // pick the local endpoint. That endpoint is read right after connecting.
                            socket.Bind(new IPEndPoint(ipAddress.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
                            // The connect goes to the DnsEndPoint by host name, so the target may
                            // resolve again; the socket's family was fixed from the first address
                            // above.
                            await socket.ConnectAsync(context.DnsEndPoint, cancellationToken);
                            // LocalIPAddress is updated on every new connection on this path; the
                            // Cloud path never sets it.
                            this.LocalIPAddress = (socket.LocalEndPoint as System.Net.IPEndPoint).Address.ToString();
                            // Only InterNetwork, Ipx and NetBios get labels, so an IPv6 local
                            // endpoint is labeled "Unknown".
                            if(System.Net.Sockets.AddressFamily.InterNetwork == (socket.LocalEndPoint as System.Net.IPEndPoint).AddressFamily)
                            {
                                this.LocalIPFamily = "IP";
                            }
                            else if(System.Net.Sockets.AddressFamily.Ipx == (socket.LocalEndPoint as System.Net.IPEndPoint).AddressFamily)
                            {
                                this.LocalIPFamily = "IPX";
                            }
                            else if(System.Net.Sockets.AddressFamily.NetBios == (socket.LocalEndPoint as System.Net.IPEndPoint).AddressFamily)
                            {
                                this.LocalIPFamily = "NetBIOS";
                            }
                            else
                            {
                                this.LocalIPFamily = "Unknown";
                            }

                            // ownsSocket is true, so disposing the stream also closes the socket.
                            return new NetworkStream(socket, true);
                        },
                        CookieContainer = cookies,
                    };
                    // HttpClient built this way disposes its handler by default, so the handler
                    // and its ConnectCallback last only for this call.
                    using (var httpClient = new HttpClient(socketsHttpHandler))
                    {
                        {
                            TC cb = this.m_logContext.CreateTC();
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"Start to query policy: {uri}");
                        }
                        TraceInformation($"Start to query policy: {uri}");
                        // The base address holds scheme, host and port, so the request carries path
                        // and query.
                        var baseUri = uri.GetLeftPart(UriPartial.Authority);
                        httpClient.BaseAddress = new Uri(baseUri);
                        HttpRequestMessage httpMessage = new HttpRequestMessage(HttpMethod.Get, uri.PathAndQuery);
                        httpMessage.Headers.Add("Authorization", authHeaderValue);
                        // The extra header is added only when NetworkType is External.
                        if (this.NetworkType == C2S_StoreReachabilityMode.External)
                        {
                            httpMessage.Headers.Add("X-Obrotro-SR", "1");
                        }
                        // The cookie is added to the handler's container for the base URI, so the
                        // handler attaches it to this request; it must be added before SendAsync.
                        cookies.Add(new Uri(baseUri), new Cookie("NSC_AAAC", this.CWA_NSC_AAAC));
                        // The send blocks the calling thread until the whole response arrives.
                        HttpResponseMessage message = httpClient.SendAsync(httpMessage).GetAwaiter().GetResult();
                        if (message.IsSuccessStatusCode)
                        {
                            var bodyStr = message.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                            {
                                TC cb = this.m_logContext.CreateTC();
                                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, bodyStr);
                            }
                            // Malformed JSON makes Newtonsoft throw JsonReaderException, which the
                            // first catch below handles.
                            EndPointRecordPolicyResult remoteStorePolicy = JsonConvert.DeserializeObject<EndPointRecordPolicyResult>(bodyStr);
                            this.ExecuteRecordingPolicy(remoteStorePolicy);
                            success = true;
                            // Both availability flags are set true only after the policy has been
                            // applied without throwing.
                            this.AAACAvailable = true;
                            this.DS2ndTokenAvailable = true;
                        }
                        else if (message.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            {
                                TC cb = this.m_logContext.CreateTC();
                                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, "The secondary token is not available, try to renew it.");
                            }
                            TraceInformation("The secondary token is not available, try to renew it.");
                            // A 401 marks the policy failed, clears the token flag and starts
                            // renewal; AAACAvailable is left as it was.
                            this.EndPointPolicy.returnCode = ReturnCode.Failed;
                            this.DS2ndTokenAvailable = false;
                            this.RefreshDSAuth();
                        }
                        else
                        {
                            {
                                TC cb = this.m_logContext.CreateTC();
                                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"Error: {message.StatusCode}");
                            }
                            TraceInformation($"Error: {message.StatusCode}");
                            this.EndPointPolicy.returnCode = ReturnCode.Failed;
                        }
                    }
                }
                catch (JsonReaderException e)
                {
                    {
                        TC cb = this.m_logContext.CreateTC();
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"Got Newtonsoft.Json.JsonReaderException exception when QueryPolicy");
                    }
                    {
                        TC cb = this.m_logContext.CreateTC();
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"Assume this is aaac cookie expire");
                    }
                    // A JSON parse failure on this path is read as an expired AAAC cookie, so
                    // AAACAvailable is cleared while the token flag is kept.
                    this.EndPointPolicy.returnCode = ReturnCode.Failed;
                    this.AAACAvailable = false;
                }
                catch (Exception e)
                {
                    {
                        TC cb = this.m_logContext.CreateTC();
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"Got exception when QueryPolicy");
                    }
                    {
                        TC cb = this.m_logContext.CreateTC();
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"{e}");
                    }
                    // Any other failure, such as DNS, connect or send, marks the policy failed and
                    // leaves both availability flags unchanged.
                    this.EndPointPolicy.returnCode = ReturnCode.Failed;
                }
            }
            else if(this.StoreType == C2S_StoreType.Cloud)
            {
                try
                {
                    // Cloud uses a default HttpClient with the absolute URI, with no cookie
                    // container and no custom connect callback.
                    using (var httpClient = new HttpClient())
                    {
                        {
                            TC cb = this.m_logContext.CreateTC();
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"Start to query policy: {uri}");
                        }
                        TraceInformation($"Start to query policy: {uri}");
                        HttpRequestMessage httpMessage = new HttpRequestMessage(HttpMethod.Get, uri);
                        httpMessage.Headers.Add("Authorization", authHeaderValue);
                        // The same CustomerId is sent under two header names.
                        httpMessage.Headers.Add("Obrotro-CustomerId", this.CustomerId);
                        httpMessage.Headers.Add("X-XD-CustomerId", this.CustomerId);
                        {
                            TC cb = this.m_logContext.CreateTC();
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"RequestUri: {httpMessage.RequestUri}");
                        }
                        {
                            TC cb = this.m_logContext.CreateTC();
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"Final Absolute RequestUri: " + httpMessage.RequestUri.AbsoluteUri);
                        }
                        {
                            TC cb = this.m_logContext.CreateTC();
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"CustomerId: " + this.CustomerId);
                        }
                        HttpResponseMessage message = httpClient.SendAsync(httpMessage).GetAwaiter().GetResult();
                        {
                            TC cb = this.m_logContext.CreateTC();
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"StatusCode: {message.StatusCode}");
                        }
                        {
                            TC cb = this.m_logContext.CreateTC();
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"ReasonPhrase: {message.ReasonPhrase}");
                        }
                        {
                            TC cb = this.m_logContext.CreateTC();
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"Response Headers:");
                        }
                        if (message.Content != null)
                        {
                            var body = message.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                            {
                                TC cb = this.m_logContext.CreateTC();
                                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"Response Body: {body}");
                            }
                        }
                        if (message.IsSuccessStatusCode)
                        {
                            var bodyStr = message.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                            {
                                TC cb = this.m_logContext.CreateTC();
                                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, bodyStr);
                            }
                            EndPointRecordPolicyResult remoteStorePolicy = JsonConvert.DeserializeObject<EndPointRecordPolicyResult>(bodyStr);
                            // The Cloud variant of apply is used, and only DS2ndTokenAvailable is
                            // set; AAACAvailable is not used on this path.
                            this.ExecuteRecordingPolicyForCloudStore(remoteStorePolicy);
                            success = true;
                            this.DS2ndTokenAvailable = true;
                        }
                        else if (message.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            {
                                TC cb = this.m_logContext.CreateTC();
                                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, "The secondary token is not available, try to renew it.");
                            }
                            TraceInformation("The secondary token is not available, try to renew it.");
                            this.EndPointPolicy.returnCode = ReturnCode.Failed;
                            this.DS2ndTokenAvailable = false;
                            this.RefreshDSAuth();
                        }
                        else
                        {
                            {
                                TC cb = this.m_logContext.CreateTC();
                                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"Error: {message.StatusCode}");
                            }
                            TraceInformation($"Error: {message.StatusCode}");
                            this.EndPointPolicy.returnCode = ReturnCode.Failed;
                        }
                    }
                }
                catch (JsonReaderException e)
                {
                    {
                        TC cb = this.m_logContext.CreateTC();
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"Got Newtonsoft.Json.JsonReaderException exception when QueryPolicy");
                    }
                    // On Cloud, a JSON parse failure only marks the policy failed; no cookie flag
                    // is cleared.
                    this.EndPointPolicy.returnCode = ReturnCode.Failed;
                }
                catch (Exception e)
                {
                    {
                        TC cb = this.m_logContext.CreateTC();
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"Got exception when QueryPolicy");
                    }
                    {
                        TC cb = this.m_logContext.CreateTC();
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"{e}");
                    }
                    this.EndPointPolicy.returnCode = ReturnCode.Failed;
                }
            }
            return success;
        }

        #region StoreQuerySTA

        /// <summary>
        /// The defaults are overwritten by the tuple whenever the method returns. The switch
        /// expression has no default arm, so a StoreType outside the four listed throws
        /// SwitchExpressionException. Cep and Hybrid share one handler.
        /// </summary>
        public bool QuerySTA(out string ngsSTA, out string srSTA, out string srSTATimeStamp, out int staTicketstLifetime)
        {
            ngsSTA = "";
            srSTA = "";
            srSTATimeStamp = "";            
            staTicketstLifetime = 100;
            {
                TC cb = this.m_logContext.CreateTC();
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(cb, $"QuerySTA entering");
            }

            (bool staSuccess, string ngsStaValue, string srStaValue, string srStaStamp, int staLifetime) staResult = StoreType switch
            {
                C2S_StoreType.OnPremise => QuerySTAForOnPremStore(),
                C2S_StoreType.Cloud => QuerySTAForCloudStore(),
                C2S_StoreType.Cep => SetSTAForCepStore(),
                C2S_StoreType.Hybrid => SetSTAForCepStore(),
            };

            // Each out value comes from the single tuple, so all four always reflect the same
            // store query.
            ngsSTA = staResult.ngsStaValue;
            srSTA = staResult.srStaValue;
            srSTATimeStamp = staResult.srStaStamp;
            staTicketstLifetime = staResult.staLifetime;
            return staResult.staSuccess;
        }        
        #endregion
    }
}
