using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.Win32;
using Newtonsoft.Json;
using Obrotro.Diagnostics.Tracing;
using SessionRecording.Messages;
using SessionRecording.Utils;
using SessionRecordingAgent.Utils;
using Yove.Proxy;

namespace SessionRecording
{
    public partial class ObrotroStore
    {
        /// <summary>
        /// The engine program, found beside the agent.
        /// </summary>
        private static readonly string SRGraphicsEnginePath =
            Path.Combine(AppContext.BaseDirectory, "SRGraphicsEngine" + (OperatingSystem.IsWindows() ? ".exe" : ""));

        /// <summary>
        /// Set while this store's send loop (FlushAll) runs.
        /// </summary>
        private int m_sendLoopRunning = 0;

        /// <summary>
        /// Windows Server 2019 is build 17763 with the "Server" installation type.
        /// </summary>
        private bool IsWindowsServer2019()
        {
            return OperatingSystem.IsWindows() && Environment.OSVersion.Version.Build == 17763
                && Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType", null) as string == "Server";
        }

        #region Addresses

        /// <summary>
        /// On-premises stores are given the policy address; cloud stores name it among their
        /// endpoints.
        /// </summary>
        private Uri GetQueryPolicyUri()
        {
            return StoreType == C2S_StoreType.Cloud ? GetCloudEndpointUri("policy") : new Uri(SRPolicyAddress);
        }

        /// <summary>
        /// On-premises tickets are served beside the SR server's data address.
        /// </summary>
        private Uri GetQuerySTAUri()
        {
            return StoreType == C2S_StoreType.Cloud ? GetCloudEndpointUri(ProtocolConstants.STA) : new Uri(new Uri(SRServerAddress), ProtocolConstants.STA);
        }

        private Uri GetSRServerUri()
        {
            return StoreType == C2S_StoreType.Cloud ? GetCloudEndpointUri(ProtocolConstants.CGInfra) : new Uri(SRServerAddress);
        }

        private Uri GetCloudEndpointUri(string id)
        {
            var endpoint = SrCloudEndpoints?.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
            return endpoint?.Url == null ? null : new Uri(UriHelper.NormaliseHttpUrl(endpoint.Url));
        }

        #endregion

        #region Recording policy

        private void ExecuteRecordingPolicy(EndPointRecordPolicyResult policy) => ApplyRecordingPolicy(policy);

        /// <summary>
        /// A cloud store has no gateway of its own; the policy names it.
        /// </summary>
        private void ExecuteRecordingPolicyForCloudStore(EndPointRecordPolicyResult policy)
        {
            if (!string.IsNullOrWhiteSpace(policy?.GatewayUrl))
            {
                GatewayUrl = policy.GatewayUrl;
                NgsHost = new Uri(GatewayUrl).DnsSafeHost;
                NgsPort = new Uri(GatewayUrl).Port;
            }
            ApplyRecordingPolicy(policy);
        }

        private void ExecuteRecordingPolicyForCepStore(EndPointRecordPolicyResult policy) => ApplyRecordingPolicy(policy);

        public void ExecuteRecordingPolicyForHybridStore(EndPointRecordPolicyResult policy) => ApplyRecordingPolicy(policy);

        /// <summary>
        /// Keeps the policy and, when it says to record, applies it, starts the graphics engine
        /// for the store's session and the loop that sends its data.
        /// </summary>
        private void ApplyRecordingPolicy(EndPointRecordPolicyResult policy)
        {
            EndPointPolicy.retPolicy = policy;
            EndPointPolicy.returnCode = ReturnCode.Success;
            if (policy == null || !policy.ShouldRecord)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext),
                    $"Policy does not record: {policy?.RecordReason}");
                return;
            }

            TargetRecordingAppList = (policy.TargetAppList ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
            RolloverFileSizeInMB = policy.RolloverFileSizeInMB;
            RolloverTimeInHours = policy.RolloverTimeInHours;
            TlsThumbprint = policy.ServerCertThumbprint ?? TlsThumbprint;
            if (policy.UserAAName != null) UserAAName = policy.UserAAName;
            if (policy.GroupNames != null) GroupInfos = policy.GroupNames;
            if (policy.ServerBaseURL != null) ServerBaseUrl = policy.ServerBaseURL;
            if (policy.NotifyUser)
            {
                NotifyUserOfRecording(policy);
            }

            m_StoreStop = false;
            m_EndMetaDataAlreadySent = false;
            // One engine records a session; a policy applied again while it runs keeps it.
            if (!_sessionIndex.ContainsKey(SessionID))
            {
                LaunchSRGraphicsEngine(policy);
            }
            StartSendLoop();
        }

        /// <summary>
        /// Tells the user once for each target app that it is recorded.
        /// </summary>
        private void NotifyUserOfRecording(EndPointRecordPolicyResult policy)
        {
            var newApps = TargetRecordingAppList.Where(app => AppNotifiedCache.TryAdd(app, true)).ToList();
            if (newApps.Count == 0 && !(policy.EntireScreen && AppNotifiedCache.TryAdd("", true)))
            {
                return;
            }

            string title = policy.NotificationTitle ?? "Session recording";
            string message = string.IsNullOrWhiteSpace(policy.NotificationMessage) ? notificationMessage : policy.NotificationMessage;
            try
            {
                uint response = 0;
                TerminalServicesProxy.WTSSendMessage(TerminalServicesProxy.WTS_CURRENT_SERVER_HANDLE, (uint)SessionID, title, (uint)title.Length * 2,
                    message, (uint)message.Length * 2, TerminalServicesProxy.MessageBoxStyle.MB_OK | TerminalServicesProxy.MessageBoxStyle.MB_ICONASTERISK, 0, ref response, false);
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning(Log.CreateTC(m_logContext), $"User notification failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Starts the engine for the store's session with a configuration built from the policy,
        /// the store and the registry settings, and registers its process.
        /// </summary>
        private void LaunchSRGraphicsEngine(EndPointRecordPolicyResult policy)
        {
            var fileGuid = Guid.NewGuid();
            var captureObjs = TargetRecordingAppList.Select(app => new SrCaptureTarget { captureProcessName = app }).ToList();
            if (policy.EntireScreen)
            {
                captureObjs.Add(new SrCaptureTarget { captureScreenSeq = 0 });
            }
            var conf = new SrGraphicsConf
            {
                SRGraphicsX264IFI = RegistryConfiguration.EpAgent.SRGraphicsX264IFI,
                SRGraphicsX264Bitrate = RegistryConfiguration.EpAgent.SRGraphicsX264Bitrate,
                SRGraphicsEncFps = RegistryConfiguration.EpAgent.SRGraphicsEncFps,
                SRGraphicsCapTimeSpan = RegistryConfiguration.EpAgent.SRGraphicsCapTimeSpan,
                SRGraphicsWinCapMode = RegistryConfiguration.EpAgent.SRGraphicsWinCapMode,
                SRGraphicsGenLocalFile = RegistryConfiguration.EpAgent.SRGraphicsGenLocalFile,
                SRGraphicsPort = RegistryConfiguration.EpAgent.SRGraphicsPort,
                captureObjs = captureObjs.ToArray(),
                uuid = fileGuid.ToString(),
                UserName = UserName,
                UserDomain = UserAAName,
                GroupInfos = GroupInfos,
                Application = policy.TargetAppList,
                Client_name = Environment.MachineName,
                client_addr_family = LocalIPFamily,
                client_address = LocalIPAddress,
                os_version = Environment.OSVersion.VersionString,
                SessionID = SessionID
            };

            try
            {
                int pid;
                string confJson = JsonConvert.SerializeObject(conf);
                if (OperatingSystem.IsWindows())
                {
                    pid = StartSRGraphicsEngineInUserSession(confJson);
                }
                else
                {
                    var startInfo = new ProcessStartInfo(SRGraphicsEnginePath) { UseShellExecute = false };
                    startInfo.ArgumentList.Add(confJson);
                    using var process = Process.Start(startInfo);
                    pid = process.Id;
                }
                RegisterSession(SessionID, pid, fileGuid);
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext),
                    $"SRGraphicsEngine started (PID={pid}, SessionID={SessionID}, GUID={fileGuid})");
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError(Log.CreateTC(m_logContext), $"Failed to start SRGraphicsEngine {SRGraphicsEnginePath}: {ex.Message}");
                AOTSupport.WriteEventLog($"Failed to start SRGraphicsEngine (StoreId={StoreId}, SessionID={SessionID}): {ex.Message}", EventLogEntryType.Error, "SRGraphicsStart");
            }
        }

        /// <summary>
        /// Starts the engine on the interactive desktop of the store's session as that session's
        /// user, so that it records the user's screen and not session 0, and returns its PID.
        /// </summary>
        private int StartSRGraphicsEngineInUserSession(string confJson)
        {
            if (!TerminalServicesProxy.WTSQueryUserToken((uint)SessionID, out IntPtr userToken))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                var startupInfo = new TerminalServicesProxy.STARTUPINFO { lpDesktop = @"winsta0\default" };
                startupInfo.cb = Marshal.SizeOf(startupInfo);
                var commandLine = new StringBuilder(QuoteArgument(SRGraphicsEnginePath) + " " + QuoteArgument(confJson));
                if (!TerminalServicesProxy.CreateProcessAsUser(userToken, SRGraphicsEnginePath, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                        TerminalServicesProxy.CREATE_NO_WINDOW, IntPtr.Zero, AppContext.BaseDirectory, ref startupInfo, out var processInfo))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                TerminalServicesProxy.CloseHandle(processInfo.hThread);
                TerminalServicesProxy.CloseHandle(processInfo.hProcess);
                return processInfo.dwProcessId;
            }
            finally
            {
                TerminalServicesProxy.CloseHandle(userToken);
            }
        }

        /// <summary>
        /// Quotes one argument of a Windows command line: backslashes are doubled before a quote
        /// and at the end, and each quote is escaped.
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in argument)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            return quoted.Append('\\', backslashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// After a capture-fatal exit the engine is started again once the back-off allows it.
        /// </summary>
        internal void RelaunchSRGraphicsEngineAfterCaptureFailure()
        {
            Task.Run(async () =>
            {
                // A timer may fire a little early, so the time is checked again after each wait.
                while (true)
                {
                    TimeSpan wait;
                    lock (_captureFailLock)
                        wait = _captureFailNextAllowedUtc - DateTime.UtcNow;
                    if (wait <= TimeSpan.Zero)
                        break;
                    await Task.Delay(wait);
                }
                if (m_StoreStop || !IsCaptureRelaunchAllowed() || EndPointPolicy.retPolicy == null)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "SRGraphicsEngine is not relaunched.");
                    return;
                }
                LaunchSRGraphicsEngine(EndPointPolicy.retPolicy);
            });
        }

        #endregion

        #region Graphics engine control

        private IEnumerable<TcpClientWrapper> GraphicsClients()
        {
            return _sessions.Values.Select(s => s.TcpClientWrapperPerSession).Where(c => c != null).ToList();
        }

        private void StorePauseGatherData()
        {
            foreach (var client in GraphicsClients())
                client.PauseGatherData();
        }

        private void StoreResumeGatherData()
        {
            foreach (var client in GraphicsClients())
                client.ResumeGatherData();
        }

        /// <summary>
        /// Stops every engine of the store and forgets their sessions.
        /// </summary>
        private void StoreStopGatherData()
        {
            foreach (var session in _sessions.Values.ToList())
            {
                session.TcpClientWrapperPerSession?.StopGatherData();
                RemoveSession(session.InternalId);
            }
        }

        #endregion

        #region Data transfer

        /// <summary>
        /// Runs FlushData until the store stops, the Cep retry limit throws, or the failures in a
        /// row of another store type pass that limit.
        /// </summary>
        private void StartSendLoop()
        {
            if (Interlocked.Exchange(ref m_sendLoopRunning, 1) == 1)
            {
                return;
            }
            new Thread(FlushAll) { IsBackground = true, Name = "FlushAll " + StoreId }.Start();
        }

        private void FlushAll()
        {
            int currentRetryCount = 0;
            try
            {
                while (!m_StoreStop && currentRetryCount <= m_maxRetryCountInFlushData)
                {
                    FlushData(5000, false, ref currentRetryCount);
                }
            }
            catch (MaxRetryExceededException ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError(Log.CreateTC(m_logContext), $"FlushAll ends: {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref m_sendLoopRunning, 0);
            }
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext),
                $"FlushAll ends (StoreStop={m_StoreStop}, retries={currentRetryCount})");
        }

        /// <summary>
        /// Creates DataSender when there is none: HTTP for on-premises stores whose policy's
        /// TransferProtocol is not "sta", the message socket for the others, with tickets from
        /// QuerySTA. Cep and Hybrid stores whose tickets are spent ask the extension for new ones.
        /// A stopped store creates none unless forced.
        /// </summary>
        private void CreateDataTransferIfNeed(bool force, int retryCount)
        {
            if (DataSender != null || (m_StoreStop && !force))
            {
                return;
            }

            if (StoreType == C2S_StoreType.OnPremise && !string.Equals(EndPointPolicy.retPolicy?.TransferProtocol, "sta", StringComparison.OrdinalIgnoreCase))
            {
                DataSender = new DataTransfer(GetSRServerUri(), "ObrotroAuth " + CWA_DSAuth_2ndToken, NetworkType, CWA_NSC_AAAC, m_logContext);
                m_dataSenderEverCreated = true;
                return;
            }

            bool found = QuerySTA(out string ngsSta, out string srSta, out string srStaTimeStamp, out int lifetime);
            if (!found && (StoreType == C2S_StoreType.Cep || StoreType == C2S_StoreType.Hybrid) && RefreshStaWhenWsFailed(retryCount))
            {
                found = QuerySTA(out ngsSta, out srSta, out srStaTimeStamp, out lifetime);
            }
            if (!found)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning(Log.CreateTC(m_logContext), "CreateDataTransferIfNeed: no tickets, DataSender not created.");
                return;
            }

            string wsAddress = StoreType == C2S_StoreType.Cloud ? UriHelper.ConvertHttpToWebSocket(GetSRServerUri()?.ToString()) : SRWSServerAddress;
            var sender = new DataTransfer(new Uri(wsAddress), NetworkType, NgsHost, NgsPort, default(ProxyType), ngsSta, srSta, srStaTimeStamp,
                                          TlsThumbprint, lifetime, StoreType, m_detectedWebSocketNetworkMode, m_logContext);
            if (!sender.WSInitStatus)
            {
                sender.Dispose();
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning(Log.CreateTC(m_logContext), $"CreateDataTransferIfNeed: cannot connect to {wsAddress}.");
                return;
            }
            m_detectedWebSocketNetworkMode = sender.DetectedNetworkMode;
            DataSender = sender;
            m_dataSenderEverCreated = true;
        }

        /// <summary>
        /// Sends the end of the recording file, once per recording.
        /// </summary>
        private void SendEndMetaData()
        {
            if (m_EndMetaDataAlreadySent)
            {
                return;
            }
            m_EndMetaDataAlreadySent = true;

            var session = _sessions.Values.FirstOrDefault() ?? m_lastRemovedSession;
            long elapsedMs = session == null ? 0 : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - session.StartTime;
            CreateDataTransferIfNeed(true, 1);
            var result = DataSender?.SendData(BuildEndMetadataPiece(TimeSpan.FromMilliseconds(elapsedMs).Ticks));
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext),
                $"SendEndMetaData result: {(result == null ? "not sent" : result.ResultCode.ToString())}");
        }

        /// <summary>
        /// The first piece of a recording file: the file marker, the format version and
        /// attributes, the file's GUID and an empty capability list.
        /// </summary>
        internal static byte[] BuildFileHeadPiece(Guid fileGuid)
        {
            var head = new List<byte>(LogFileConstants.FileStartMarker)
            {
                LogFileConstants.FileMajorVersion,
                LogFileConstants.FileMinorVersion,
                LogFileConstants.AttributeFlag1,
                LogFileConstants.AttributeFlag2
            };
            head.AddRange(fileGuid.ToByteArray());
            head.AddRange(LogFileConstants.EmptyCapabilityList);
            return BuildPiece(MsgType.Filehead, head.ToArray());
        }

        /// <summary>
        /// The end metadata packet of a recording file, endTimeTicks after the file started.
        /// </summary>
        internal static byte[] BuildEndMetadataPiece(long endTimeTicks)
        {
            using MemoryStream soap = new EndMetadata().SerializeToSoap(endTimeTicks, DateTime.UtcNow.Ticks);
            var packet = new MetaDataBuffer(PacketType.EndMetadata, BitConverter.GetBytes(endTimeTicks),
                                            BitConverter.GetBytes((int)soap.Length), soap, new List<int>());
            var bytes = new byte[packet.Length()];
            packet.Write(bytes, 0);
            return BuildPiece(MsgType.Endmetadata, bytes);
        }

        private static byte[] BuildPiece(MsgType type, byte[] data)
        {
            var piece = new MetaDatasType();
            piece.MetaDatas.Add(new MetaDataType { Type = type, Data = ByteString.CopyFrom(data) });
            return piece.ToByteArray();
        }

        #endregion

        /// <summary>
        /// Keeps a Hybrid store's tickets fresh through the extension: asks again at half their
        /// lifetime, after a failure once the retry back-off has passed, and when their time is
        /// unknown after the fallback wait. Dispose cancels it; a new start replaces the old loop.
        /// </summary>
        public void StartHybridStaRefreshLoop()
        {
            var cts = new CancellationTokenSource();
            var token = cts.Token;
            CancellationTokenSource previous;
            lock (_hybridStaRefreshLock)
            {
                previous = _hybridStaRefreshCts;
                _hybridStaRefreshCts = cts;
            }
            try { previous?.Cancel(); }
            finally { previous?.Dispose(); }

            Task.Run(async () =>
            {
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        int waitMs = HybridStaRefreshFallbackWaitMs;
                        var tickets = StaTickets;
                        if (GetStaTicketTimeStamp(tickets, out DateTime issued))
                        {
                            int lifetime = tickets.staTicketstLifetime <= 0 ? 100 : tickets.staTicketstLifetime;
                            waitMs = (int)Math.Max(0, (issued.AddSeconds(lifetime / 2.0) - DateTime.UtcNow).TotalMilliseconds);
                        }
                        await Task.Delay(waitMs, token);
                        if (!RefreshStaWhenWsFailed(0))
                        {
                            await Task.Delay(HybridStaRefreshRetryBackoffMs, token);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "Hybrid STA refresh loop ends.");
            });
        }
    }
}
