/*
 * Holds one recording store's state and recording sessions. It keeps lock-guarded connection and
 * policy settings, a byte queue whose running size pauses and resumes data gathering, and a budget
 * that limits engine relaunches after capture-fatal exits. Sessions are kept by GUID, with two
 * secondary indexes that map a process id and a session id back to that GUID. An incoming TCP
 * connection is matched through the pid index to a session already registered, then wrapped,
 * attached and started. Dispose flushes end metadata, stops gathering, clears the queue, cancels
 * the hybrid refresh source and disposes DataSender.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Obrotro.Diagnostics.Tracing;
using System.Threading;
using System.Text.Json;
using System.Net.Sockets;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using Obrotro.Networking.WebSocket;
using System.Timers;

using System.Diagnostics;
using SessionRecording.Messages;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.RuntimeHelpers;

namespace SessionRecording
{
    public partial class ObrotroStore
    {
        /// <summary>
        /// Passed to every Log.CreateTC call in this class, together with the method name and a
        /// numeric id, to identify where the trace came from.
        /// </summary>
        private const string SourceFilePath = @"c:\jenkins\workspace\XD_Auditor-SRAgent_release-2607\src\SessionRecordingAgent\ObrotroStore\ObrotroStore.cs";

        /// <summary>
        /// Guards the backing fields of the public properties and the writes made through
        /// AddOrUpdateLogContext. For the list and dictionary properties the lock covers only
        /// reading or replacing the reference, so callers that change the returned collection do so
        /// outside this lock.
        /// </summary>
        private readonly object _property_lock = new();
        /// <summary>
        /// Taken by TryUpdateSessionForRollover so its remove-then-add of a session is serialized
        /// with other holders of this lock. RegisterSession and RemoveSession do not take it and
        /// rely on each ConcurrentDictionary call being atomic by itself.
        /// </summary>
        private readonly object _sessionRegistryLock = new();

        /// <summary>
        /// Created once in the constructor. Dispose cancels it only when its cancelSource argument
        /// is true, so _cancelToken stays uncancelled through a plain Dispose.
        /// </summary>
        private CancellationTokenSource _cancelSource;
        private CancellationToken _cancelToken;
        /// <summary>
        /// Dispose swaps this to null under _hybridStaRefreshLock and then cancels and disposes the
        /// old instance outside that lock.
        /// </summary>
        private CancellationTokenSource? _hybridStaRefreshCts;
        private readonly object _hybridStaRefreshLock = new();
        /// <summary>
        /// Set to true by both Dispose and StopRecordingForAutoExit. It is also written into the
        /// disconnect trace in HandleIncomingConnection.
        /// </summary>
        private bool m_StoreStop = false;

        // ---- capture-fail backoff ---------------------------------------
        // Repeated capture-fatal exits are capped at CaptureFailMaxAttempts, with a
        // cool-down from CaptureFailBackoffSecs between relaunches. Once the cap is
        // reached _captureFailGaveUp stays true until a good frame resets the budget.
        private readonly object _captureFailLock = new();
        /// <summary>
        /// Counts capture-fatal exits since the last good frame. It is reset only by
        /// ResetCaptureFailureBackoff.
        /// </summary>
        private int _captureFailAttempts = 0;
        private bool _captureFailGaveUp = false;
        /// <summary>
        /// DateTime.MinValue means no cool-down is pending, so IsCaptureRelaunchAllowed passes its
        /// time check at once.
        /// </summary>
        private DateTime _captureFailNextAllowedUtc = DateTime.MinValue;
        private const int CaptureFailMaxAttempts = 5;
        /// <summary>
        /// Indexed by attempt minus one and clamped to the last entry. The delays are 2 s after the
        /// first exit, 4 s after the second and 8 s after the third and every later exit, until the
        /// cap applies.
        /// </summary>
        private static readonly int[] CaptureFailBackoffSecs = { 2, 4, 8 };

        /// <summary>
        /// Records one capture-fatal exit under _captureFailLock. It either starts a cool-down or,
        /// on reaching the cap, marks the budget as spent.
        /// </summary>
        public void NotifyCaptureFailureForBackoff()
        {
            lock (_captureFailLock)
            {
                _captureFailAttempts++;
                // On the fifth call, attempts becomes 5, which is at least the cap. The gave-up
                // flag is set and no new next-allowed time is computed, so relaunch stays refused
                // whatever the clock says.
                if (_captureFailAttempts >= CaptureFailMaxAttempts)
                {
                    _captureFailGaveUp = true;
                    TraceModuleEx<SREndPointTraceModuleInstaller>
                        .TraceWarning(Log.CreateTC(m_logContext, 1030, "NotifyCaptureFailureForBackoff",
                            SourceFilePath),
                            $"Capture-fatal exit #{_captureFailAttempts}: reached cap of {CaptureFailMaxAttempts} attempts; stopping SRGraphicsEngine relaunch for this session (StoreId={StoreId}, SessionID={SessionID}).");
                    AOTSupport.TraceWarning(
                        $"SRGraphicsEngine capture-fatal: gave up after {CaptureFailMaxAttempts} attempts (StoreId={StoreId}, SessionID={SessionID})");
                    AOTSupport.WriteEventLog(
                        $"SRGraphicsEngine capture-fatal: gave up after {CaptureFailMaxAttempts} attempts (StoreId={StoreId}, SessionID={SessionID})",
                        EventLogEntryType.Information,
                        null);
                    return;
                }

                // Example: on the fourth exit the index is Math.Min(3, 2) = 2, giving 8 s. On the
                // second exit the index is 1, giving 4 s, so _captureFailNextAllowedUtc becomes
                // now plus 4 s.
                int backoffSecs = CaptureFailBackoffSecs[Math.Min(_captureFailAttempts - 1, CaptureFailBackoffSecs.Length - 1)];
                _captureFailNextAllowedUtc = DateTime.UtcNow.AddSeconds(backoffSecs);
                TraceModuleEx<SREndPointTraceModuleInstaller>
                    .TraceWarning(Log.CreateTC(m_logContext, 1039, "NotifyCaptureFailureForBackoff",
                        SourceFilePath),
                        $"Capture-fatal exit #{_captureFailAttempts}/{CaptureFailMaxAttempts}: backing off {backoffSecs}s before relaunching SRGraphicsEngine (StoreId={StoreId}, SessionID={SessionID}).");
                AOTSupport.TraceWarning(
                    $"SRGraphicsEngine capture-fatal: backoff {backoffSecs}s (attempt {_captureFailAttempts}/{CaptureFailMaxAttempts}, StoreId={StoreId}, SessionID={SessionID})");
            }
        }

        /// <summary>
        /// Called when a good frame arrives. It returns the budget to its starting state so that
        /// later capture-fatal exits begin again at the 2 s delay.
        /// </summary>
        public void ResetCaptureFailureBackoff()
        {
            // Fast path: skip the lock when there is nothing to reset.
            if (_captureFailAttempts == 0 && !_captureFailGaveUp && _captureFailNextAllowedUtc == DateTime.MinValue)
                return;

            lock (_captureFailLock)
            {
                // Checked again under the lock because the unlocked check above can race with
                // NotifyCaptureFailureForBackoff. Only the trace depends on this check; the fields
                // are cleared either way.
                if (_captureFailAttempts != 0 || _captureFailGaveUp || _captureFailNextAllowedUtc != DateTime.MinValue)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>
                        .TraceInformation(Log.CreateTC(m_logContext, 1060, "ResetCaptureFailureBackoff",
                            SourceFilePath),
                            $"Good frame received; clearing capture-failure backoff (was attempts={_captureFailAttempts}, gaveUp={_captureFailGaveUp}, StoreId={StoreId}, SessionID={SessionID}).");
                }

                // All three fields go back to their initial values together. A reader holding the
                // lock never sees a cleared count with a stale gave-up flag.
                _captureFailAttempts = 0;
                _captureFailNextAllowedUtc = DateTime.MinValue;
                _captureFailGaveUp = false;
            }
        }

        // Returns false once we've gone past the cap or are still inside
        // the cool-down window.
        private bool IsCaptureRelaunchAllowed()
        {
            lock (_captureFailLock)
            {
                // The gave-up flag takes precedence over the time window, because the capping path
                // in NotifyCaptureFailureForBackoff leaves _captureFailNextAllowedUtc at its
                // earlier value.
                if (_captureFailGaveUp)
                    return false;
                // After a reset the field is DateTime.MinValue, so this comparison is always true
                // and relaunch is allowed at once.
                return DateTime.UtcNow >= _captureFailNextAllowedUtc;
            }
        }

        private bool m_isWindowsServer2019 = false;
        private const int SrGraphicsStartTimeoutMs = 15000;
        /// <summary>
        /// Volatile because HandleIncomingConnection reads it on the connection path. That read
        /// tolerates both null and an event that has already been disposed.
        /// </summary>
        private volatile ManualResetEventSlim? _srGraphicsStartedEvent;

        private string m_storeId = "";
        /// <summary>
        /// Returns the live dictionary rather than a copy, so callers see later changes made
        /// through AddOrUpdateLogContext.
        /// </summary>
        public ConcurrentDictionary<string, string> LogContext
        {
            get
            {
                lock (_property_lock)
                    return m_logContext;
            }
        }
        /// <summary>
        /// A plain auto-property, not wrapped in _property_lock like the properties below.
        /// </summary>
        public int SessionID { get; set; } = 0;
        private string m_aaacCWA = "";
        private string m_ds2ndTokenCWA = "";
        private string m_srServerAddress = "";
        private string m_srPolicyAddress = "";
        private string m_gatewayUrl = "";
        private string m_customerId = "";
        private string m_ngsHost = "";
        private int m_ngsPort = 443;
        private string m_srWSServerAddress = "";
        private string m_storeUrl = "";
        private C2S_StoreType m_storeType;
        private C2S_StoreReachabilityMode m_networkType;
        private C2S_StoreReachabilityMode m_detectedWebSocketNetworkMode;
        private RequestRecordPolicyResult m_endPointPolicy;
        private bool m_aaacAvailable = false;
        private int m_lastAAACUnAvailableTime = 0;
        private bool m_ds2ndTokenAvailable = false;
        private bool m_transferAble = false;
        public List<string> TargetRecordingAppList { get; set; } = new List<string>();
        /// <summary>
        /// An auto-property despite its field-style name. It backs the CEPWindowHandlers property.
        /// </summary>
        List<int> m_cepWindowHandlers { get; set; } = new List<int>();
        private string m_userName = "";
        private string m_localIPAddress = "";
        private string m_localIPFamily = "IP";
        private string m_userAAName = "";
        private string m_groupInfos = "";
        /// <summary>
        /// Starting rollover values: one hour and 50 MB. Both can be replaced through the
        /// RolloverTimeInHours and RolloverFileSizeInMB properties.
        /// </summary>
        private int m_rolloverTimeInHours = 1;
        private int m_rolloverFileSizeInMB = 50;
        /// <summary>
        /// The main session registry, keyed by the GUID given at registration or by rollover.
        /// </summary>
        private ConcurrentDictionary<Guid, RecordingSession> _sessions = new();
        /// <summary>
        /// Maps an engine process id to its session GUID. HandleIncomingConnection finds the
        /// session through this index, so a pid missing from it gets its connection closed.
        /// </summary>
        private ConcurrentDictionary<int, Guid> _pidIndex = new();
        private ConcurrentDictionary<int, Guid> _sessionIndex = new();
        // The session removed last: a file whose engine ended by itself still gets its end time.
        private RecordingSession m_lastRemovedSession;

        // Cloud endpoint list
        private List<SrCloudEndpoint> m_SrCloudEndpoints = new List<SrCloudEndpoint>();

        // Cache for apps that have already been notified
        public ConcurrentDictionary<string, bool> AppNotifiedCache { get; set; } = new ConcurrentDictionary<string, bool>();

        // Reusable notification message
        private string notificationMessage = "As required by your system administrator, your activity with the app(s) you recently started is being recorded. Closing the apps will stop the recording";

        /// <summary>
        /// Chunks waiting to be sent. Its byte total is tracked separately in m_QueueDataSize.
        /// </summary>
        public ConcurrentQueue<byte[]> DataQueue { get; set; } = new ConcurrentQueue<byte[]>();

        /// <summary>
        /// Enqueues a chunk and applies the upper threshold of a pause and resume pair. Gathering
        /// pauses at 10485760 bytes (10 × 1024 × 1024). The timer set up in the constructor resumes
        /// it once the total drops below 5242880 bytes.
        /// </summary>
        public void AddDataToStoreQueue(byte[] data)
        {
            // m_QueueDataSize is a running byte total that is not updated atomically. Whatever
            // dequeues from DataQueue must subtract the same lengths, or the pause and resume
            // thresholds drift.
            m_QueueDataSize += data.Length;
            DataQueue.Enqueue(data);

            // Example: with 10,300,000 bytes queued, a 200,000-byte chunk brings the total to
            // 10,500,000. That is at least 10485760, so gathering pauses and the 10 s check timer
            // starts. Each further chunk added while above the threshold repeats both calls.
            if (m_QueueDataSize >= 10485760L)
            {
                StorePauseGatherData();
                m_waitForDataTimer.Start();
            }
        }
        private string m_tlsThumbprint = "";
        private string m_namedPipeClientID = string.Empty;
        private string m_serverBaseUrl = "";
        private bool m_EndMetaDataAlreadySent = false;

        /// <summary>
        /// The shared logging context handed to every Log.CreateTC call in this class.
        /// </summary>
        private ConcurrentDictionary<string, string> m_logContext = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Polls every 10 s while running. It is started only from AddDataToStoreQueue and stopped
        /// only from its own Elapsed handler.
        /// </summary>
        private System.Timers.Timer m_waitForDataTimer;

        private int m_maxRetryCountInFlushData = 12;
        /// <summary>
        /// Nullable, so the StaTickets getter can return a default value before anything has been
        /// assigned.
        /// </summary>
        private staTickets? m_staTickets;
        /// <summary>
        /// Disposed and set to null in Dispose. Code using it after teardown must expect null.
        /// </summary>
        public DataTransfer? DataSender;

        // True once DataSender has been started at least once for this store instance.
        private bool m_dataSenderEverCreated = false;

        // Counter for in-place DataSender recreation attempts.
        private int m_recreateRetryCount = 0;

        /// <summary>
        /// A running byte total: AddDataToStoreQueue adds to it, and the timer handler compares it
        /// with the resume threshold.
        /// </summary>
        private long m_QueueDataSize = 0;
        private const int HybridStaRefreshRetryBackoffMs = 30000;
        private const int HybridStaRefreshFallbackWaitMs = 30000;
        private const int MaxConsecutiveCepRetries = 2;

        /// <summary>
        /// This property and every property down to StaTickets follow one pattern: get and set each
        /// take _property_lock around a single backing field.
        /// </summary>
        public string StoreId
        {
            get
            {
                lock (_property_lock)
                    return m_storeId;
            }
            set
            {
                lock (_property_lock)
                    m_storeId = value;
            }
        }
        public string CWA_NSC_AAAC
        {
            get
            {
                lock (_property_lock)
                    return m_aaacCWA;
            }
            set
            {
                lock (_property_lock)
                    m_aaacCWA = value;
            }
        }
        public string CWA_DSAuth_2ndToken
        {
            get
            {
                lock (_property_lock)
                    return m_ds2ndTokenCWA;
            }
            set
            {
                lock (_property_lock)
                    m_ds2ndTokenCWA = value;
            }
        }
        public string CustomerId
        {
            get
            {
                lock (_property_lock)
                    return m_customerId;
            }
            set
            {
                lock (_property_lock)
                    m_customerId = value;
            }
        }
        public string SRServerAddress
        {
            get
            {
                lock (_property_lock)
                    return m_srServerAddress;
            }
            set
            {
                lock (_property_lock)
                    m_srServerAddress = value;
            }
        }

        /// <summary>
        /// The getter returns the stored list itself, so callers share it with this store.
        /// </summary>
        public List<SessionRecording.Messages.SrCloudEndpoint> SrCloudEndpoints
        {
            get { lock (_property_lock) return m_SrCloudEndpoints; }
            set { lock (_property_lock) m_SrCloudEndpoints = value; }
        }

        public string SRPolicyAddress
        {
            get
            {
                lock (_property_lock)
                    return m_srPolicyAddress;
            }
            set
            {
                lock (_property_lock)
                    m_srPolicyAddress = value;
            }
        }
        public string GatewayUrl
        {
            get
            {
                lock (_property_lock)
                    return m_gatewayUrl;
            }
            set
            {
                lock (_property_lock)
                    m_gatewayUrl = value;
            }
        }
        public string NgsHost
        {
            get
            {
                lock (_property_lock)
                    return m_ngsHost;
            }
            set
            {
                lock (_property_lock)
                    m_ngsHost = value;
            }
        }
        public int NgsPort
        {
            get
            {
                lock (_property_lock)
                    return m_ngsPort;
            }
            set
            {
                lock (_property_lock)
                    m_ngsPort = value;
            }
        }
        public string SRWSServerAddress
        {
            get
            {
                lock (_property_lock)
                    return m_srWSServerAddress;
            }
            set
            {
                lock (_property_lock)
                    m_srWSServerAddress = value;
            }
        }
        public string StoreUrl
        {
            get
            {
                lock (_property_lock)
                    return m_storeUrl;
            }
            set
            {
                lock (_property_lock)
                    m_storeUrl = value;
            }
        }
        public C2S_StoreType StoreType
        {
            get
            {
                lock (_property_lock)
                    return m_storeType;
            }
            set
            {
                lock (_property_lock)
                    m_storeType = value;
            }
        }
        /// <summary>
        /// As with SrCloudEndpoints, the list reference is shared with the caller, not copied.
        /// </summary>
        public List<int> CEPWindowHandlers
        {
            get
            {
                lock (_property_lock)
                    return m_cepWindowHandlers;
            }
            set
            {
                lock (_property_lock)
                    m_cepWindowHandlers = value;
            }
        }
        public bool AAACAvailable
        {
            get
            {
                lock (_property_lock)
                    return m_aaacAvailable;
            }
            set
            {
                lock (_property_lock)
                    m_aaacAvailable = value;
            }
        }
        public bool DS2ndTokenAvailable
        {
            get
            {
                lock (_property_lock)
                    return m_ds2ndTokenAvailable;
            }
            set
            {
                lock (_property_lock)
                    m_ds2ndTokenAvailable = value;
            }
        }
        public bool TransferAble
        {
            get
            {
                lock (_property_lock)
                    return m_transferAble;
            }
            set
            {
                lock (_property_lock)
                    m_transferAble = value;
            }
        }
        public RequestRecordPolicyResult EndPointPolicy
        {
            get
            {
                lock (_property_lock)
                    return m_endPointPolicy;
            }
            set
            {
                lock (_property_lock)
                    m_endPointPolicy = value;
            }
        }
        public C2S_StoreReachabilityMode NetworkType
        {
            get
            {
                lock (_property_lock)
                    return m_networkType;
            }
            set
            {
                lock (_property_lock)
                    m_networkType = value;
            }
        }
        public string UserName
        {
            get
            {
                lock (_property_lock)
                    return m_userName;
            }
            set
            {
                lock (_property_lock)
                    m_userName = value;
            }
        }
        public string LocalIPAddress
        {
            get
            {
                lock (_property_lock)
                    return m_localIPAddress;
            }
            set
            {
                lock (_property_lock)
                    m_localIPAddress = value;
            }
        }

        public string LocalIPFamily
        {
            get
            {
                lock (_property_lock)
                    return m_localIPFamily;
            }
            set
            {
                lock (_property_lock)
                    m_localIPFamily = value;
            }
        }
        public string UserAAName
        {
            get
            {
                lock (_property_lock)
                    return m_userAAName;
            }
            set
            {
                lock (_property_lock)
                    m_userAAName = value;
            }
        }
        public string GroupInfos
        {
            get
            {
                lock (_property_lock)
                    return m_groupInfos;
            }
            set
            {
                lock (_property_lock)
                    m_groupInfos = value;
            }
        }
        public int RolloverFileSizeInMB
        {
            get
            {
                lock (_property_lock)
                    return m_rolloverFileSizeInMB;
            }
            set
            {
                lock (_property_lock)
                    m_rolloverFileSizeInMB = value;
            }
        }
        public int RolloverTimeInHours
        {
            get
            {
                lock (_property_lock)
                    return m_rolloverTimeInHours;
            }
            set
            {
                lock (_property_lock)
                    m_rolloverTimeInHours = value;
            }
        }
        public string TlsThumbprint
        {
            get
            {
                lock (_property_lock)
                    return m_tlsThumbprint;
            }
            set
            {
                lock (_property_lock)
                    m_tlsThumbprint = value;
            }
        }

        public string namedPipeClientID
        {
            get
            {
                lock (_property_lock)
                    return m_namedPipeClientID;
            }
            set
            {
                lock (_property_lock)
                    m_namedPipeClientID = value;
            }
        }
        public string ServerBaseUrl
        {
            get
            {
                lock (_property_lock)
                    return m_serverBaseUrl;
            }
            set
            {
                lock (_property_lock)
                    m_serverBaseUrl = value;
            }
        }
        /// <summary>
        /// GetValueOrDefault turns a never-set ticket into the struct's default value instead of
        /// throwing.
        /// </summary>
        public staTickets StaTickets
        {
            get
            {
                lock (_property_lock)
                    return m_staTickets.GetValueOrDefault();
            }
            set
            {
                lock (_property_lock)
                    m_staTickets = value;
            }
        }
        /// <summary>
        /// Writes under _property_lock, even though the dictionary is concurrent, so updates are
        /// serialized with the LogContext getter.
        /// </summary>
        public void AddOrUpdateLogContext(string key, string value)
        {
            lock (_property_lock)
                m_logContext[key] = value;
        }

        /// <summary>
        /// The constructor creates the cancellation source, sets up the queue-drain timer without
        /// starting it, and looks up a local IPv4 address.
        /// </summary>
        public ObrotroStore()
        {
            EndPointPolicy = new RequestRecordPolicyResult();
            _cancelSource = new CancellationTokenSource();
            _cancelToken = _cancelSource.Token;
            // AutoReset is true, so the timer keeps firing every 10 s until the handler sees the
            // queue below the resume threshold.
            m_waitForDataTimer = new System.Timers.Timer(TimeSpan.FromSeconds(10).TotalMilliseconds);
            m_waitForDataTimer.AutoReset = true;
            m_waitForDataTimer.Elapsed += new ElapsedEventHandler((sender, e) =>
            {
                // Resumes only below 5242880 bytes, half the pause threshold. This gap keeps
                // gathering from flipping between pause and resume around a single value.
                if (m_QueueDataSize < 5242880L)
                {
                    // The timer is stopped before resuming. The next time the pause threshold is
                    // crossed, AddDataToStoreQueue starts it again.
                    m_waitForDataTimer.Stop();
                    StoreResumeGatherData();
                }
            });
            // Takes the first IPv4 address of the local host. If there is none, m_localIPAddress
            // stays empty. A failure of the DNS lookup is not caught here, so it escapes the
            // constructor.
            IPAddress[] host;
            host = Dns.GetHostAddresses(Dns.GetHostName());
            foreach (IPAddress? ip in host)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    m_localIPAddress = ip.ToString();
                    break;
                }
                ;
            }
        }


        /// <summary>
        /// Returns at once for Cep and Hybrid stores. For other store types it blocks the calling
        /// thread for 5 s and then sends a get-store-information request with StoreUrl and
        /// namedPipeClientID.
        /// </summary>
        private void RefreshDSAuth()
        {
            if (StoreType == C2S_StoreType.Cep || StoreType == C2S_StoreType.Hybrid)
            {
                return;
            }
            Thread.Sleep(5000);
            SRAgentService.CWA_Communicator.SendGetStoreInformation_SR2CWA(StoreUrl, namedPipeClientID);
        }
        /// <summary>
        /// Teardown order matters: the stop flag and FlushEndMetaData run first, before the queue
        /// is cleared and DataSender is disposed. An exception from the flush is only traced, and
        /// the finally block still runs the rest of the teardown.
        /// </summary>
        public void Dispose(bool cancelSource = false)
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                Log.CreateTC(m_logContext, 948, "Dispose", SourceFilePath),
                $"Dispose: Store disposing (StoreId={StoreId}, SessionID={SessionID}, cancelSource={cancelSource})");
            AOTSupport.TraceInformation(
                $"Store disposing (StoreId={StoreId}, SessionID={SessionID}, cancelSource={cancelSource})");
            AOTSupport.WriteEventLog(
                $"Store disposing (StoreId={StoreId}, SessionID={SessionID}, cancelSource={cancelSource})",
                EventLogEntryType.Information,
                null);
            try
            {
                m_StoreStop = true;
                FlushEndMetaData();
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>
                    .TraceInformation(Log.CreateTC(m_logContext, 959, "Dispose", SourceFilePath),
                        $"store Dispose exception: {ex}");
            }
            finally
            {
                // Gathering is stopped before the queue is cleared, so buffered data is discarded
                // only after gathering has been asked to stop.
                StoreStopGatherData();
                // Clearing the queue discards any unsent buffered chunks, and m_QueueDataSize is not
                // reset here.
                if (DataQueue != null)
                    DataQueue.Clear();
                // The store's shared token is cancelled only when the caller passes cancelSource =
                // true.
                if (cancelSource && _cancelSource != null)
                    _cancelSource.Cancel();

                // Stop the hybrid fresh-STA refresh. Only takes the refresh lock briefly.
                CancellationTokenSource? pollCtsToCancel = null;
                // The source is swapped to null under the lock, then cancelled outside it.
                // Callbacks registered on the token therefore never run while
                // _hybridStaRefreshLock is held, and a second Dispose finds null and does nothing
                // here.
                lock (_hybridStaRefreshLock)
                {
                    pollCtsToCancel = _hybridStaRefreshCts;
                    _hybridStaRefreshCts = null;
                }
                // Placing Dispose in a finally releases the source even if Cancel throws from a
                // registered callback.
                try { pollCtsToCancel?.Cancel(); }
                finally { pollCtsToCancel?.Dispose(); }

                if (DataSender != null)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>
                        .TraceInformation(
                            Log.CreateTC(m_logContext, 992, "Dispose", SourceFilePath),
                            $"Dispose: Destroying DataSender (StoreId={StoreId}, SessionID={SessionID})");
                    AOTSupport.TraceInformation(
                        $"DataSender destroyed during Dispose (StoreId={StoreId}, SessionID={SessionID})");
                    AOTSupport.WriteEventLog(
                        $"DataSender destroyed during Dispose (StoreId={StoreId}, SessionID={SessionID})",
                        EventLogEntryType.Information,
                        null);
                    DataSender.Dispose();
                }

                // The field is cleared whether or not it was set, so a repeated Dispose skips
                // disposing DataSender again.
                DataSender = null;
            }
        }


        /// <summary>
        /// Stops recording when SRGraphics auto-exits.
        /// </summary>
        public void StopRecordingForAutoExit()
        {
            // Only traces and sets m_StoreStop. It does not flush end metadata, remove sessions or
            // dispose the sender the way Dispose does.
            TraceModuleEx<SREndPointTraceModuleInstaller>
                .TraceInformation(Log.CreateTC(m_logContext, 1003, "StopRecordingForAutoExit", SourceFilePath),
                    "StopRecordingForAutoExit: Stopping recording due to SRGraphics auto-exit");
            AOTSupport.TraceInformation(
                $"SRGraphicsEngine stopped due to auto-exit (StoreId={StoreId}, SessionID={SessionID})");
            AOTSupport.WriteEventLog(
                $"SRGraphicsEngine stopped due to auto-exit (StoreId={StoreId}, SessionID={SessionID})",
                EventLogEntryType.Information,
                null);

            try
            {
                // Stop the store.
                m_StoreStop = true;
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>
                    .TraceError(Log.CreateTC(m_logContext, 1013, "StopRecordingForAutoExit", SourceFilePath),
                        $"StopRecordingForAutoExit exception: {ex}");
            }
        }

        /// <summary>
        /// Registers a new recording session when SRGraphics connects.
        /// </summary>
        private void RegisterSession(int sessionId, int pid, Guid guid)
        {
            // StartTime here is Unix milliseconds at registration. AttachClientToSession later
            // replaces it with the client's capture start time.
            var session = new RecordingSession
            {
                InternalId = guid,
                ProcessId = pid,
                SessionId = sessionId,
                StartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                FileOffset = 0,
                TcpClientWrapperPerSession = null
            };

            // If the GUID is already registered, the new object is dropped and no index or
            // store-holder mapping is added.
            if (_sessions.TryAdd(guid, session))
            {
                // TryAdd does not overwrite, so a pid or session id that is already indexed keeps
                // pointing to its earlier GUID.
                _pidIndex.TryAdd(pid, guid);
                _sessionIndex.TryAdd(sessionId, guid);

                // Register PID→Store mapping
                SRAgentService.StoreHolder.TryAddStoreTosrGEnginePidMap(pid, this);
                
            }

        }


        /// <summary>
        /// Rotates the registry keys for an existing session to a new GUID without tearing it down.
        /// </summary>
        internal bool TryUpdateSessionForRollover(Guid previousGuid, Guid nextGuid)
        {
            // Guid.Empty on either side is rejected before the registry lock is taken.
            if (previousGuid == Guid.Empty || nextGuid == Guid.Empty)
                return false;

            lock (_sessionRegistryLock)
            {
                if (!_sessions.TryGetValue(previousGuid, out var session) || session == null)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>
                        .TraceWarning(Log.CreateTC(m_logContext, 770, "TryUpdateSessionForRollover",
                                SourceFilePath),
                            $"Rollover update skipped: session not found for previousGuid={previousGuid}");
                    return false;
                }

                // Refusing an existing nextGuid keeps another session from being overwritten by
                // the rotated one.
                if (_sessions.ContainsKey(nextGuid))
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>
                        .TraceWarning(Log.CreateTC(m_logContext, 776, "TryUpdateSessionForRollover",
                                SourceFilePath),
                            $"Rollover update skipped: nextGuid already exists in registry (prev={previousGuid}, next={nextGuid})");
                    return false;
                }

                // The session is removed and added again under a new key because a
                // ConcurrentDictionary key cannot be changed in place.
                if (!_sessions.TryRemove(previousGuid, out var removed) || removed == null)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>
                        .TraceWarning(Log.CreateTC(m_logContext, 783, "TryUpdateSessionForRollover",
                                SourceFilePath),
                            $"Rollover update skipped: failed to remove previousGuid={previousGuid}");
                    return false;
                }

                // The same object is reused, so its process id, session id and attached client
                // stay as they were. Only the key, file offset and start time start over.
                removed.InternalId = nextGuid;
                removed.FileOffset = 0;
                removed.StartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Keep PID and Session index the same.
                if (!_sessions.TryAdd(nextGuid, removed))
                {
                    // Best-effort rollback to avoid leaving this session unregistered.
                    removed.InternalId = previousGuid;
                    // Puts the session back under its old GUID so it is not left out of the
                    // registry. The pid and session-id indexes have not been touched yet at this
                    // point.
                    _sessions.TryAdd(previousGuid, removed);
                    TraceModuleEx<SREndPointTraceModuleInstaller>
                        .TraceWarning(Log.CreateTC(m_logContext, 799, "TryUpdateSessionForRollover",
                                SourceFilePath),
                            $"Rollover update failed: could not register nextGuid={nextGuid} (prev={previousGuid})");
                    return false;
                }

                // Repoints both indexes to the new GUID, and adds the entry if it is missing.
                // Example: pid 4321 mapped to GUID A. After rollover from A to B, _sessions holds
                // only B and _pidIndex[4321] is B.
                _pidIndex.AddOrUpdate(removed.ProcessId, nextGuid, (_, __) => nextGuid);
                _sessionIndex.AddOrUpdate(removed.SessionId, nextGuid, (_, __) => nextGuid);

                TraceModuleEx<SREndPointTraceModuleInstaller>
                    .TraceInformation(Log.CreateTC(m_logContext, 807, "TryUpdateSessionForRollover",
                            SourceFilePath),
                        $"Rollover updated store registry (pid={removed.ProcessId}, sessionId={removed.SessionId}, prev={previousGuid}, next={nextGuid})");
                return true;
            }
        }

        /// <summary>
        /// Returns the removed session, or null if the GUID was not registered. The removed session
        /// is kept in m_lastRemovedSession, so that field holds only the most recent removal.
        /// </summary>
        public RecordingSession? RemoveSession(Guid guid)
        {
            if (_sessions.TryRemove(guid, out var session))
            {
                m_lastRemovedSession = session;
                // Index entries are removed by pid and session id alone, so whatever GUID those
                // keys map to at this moment is dropped.
                _pidIndex.TryRemove(session.ProcessId, out _);
                _sessionIndex.TryRemove(session.SessionId, out _);

                // Also remove from SR agent's per-session map
                SRAgentService.StoreHolder.TryRemoveFromSrGEnginePidMap(session.ProcessId);

                TraceModuleEx<SREndPointTraceModuleInstaller>
                    .TraceInformation(Log.CreateTC(m_logContext, 821, "RemoveSession", SourceFilePath),
                        $"SRGraphicsEngine session removed (PID={session.ProcessId}, SessionID={session.SessionId}, GUID={guid}, StoreId={StoreId})");
                AOTSupport.TraceInformation(
                    $"SRGraphicsEngine session removed (PID={session.ProcessId}, SessionID={session.SessionId}, GUID={guid}, StoreId={StoreId})");
                AOTSupport.WriteEventLog(
                    $"SRGraphicsEngine session removed (PID={session.ProcessId}, SessionID={session.SessionId}, StoreId={StoreId})",
                    EventLogEntryType.Information,
                    null);
                return session;
            }

            return null;
        }

        /// <summary>
        /// A client for an unknown GUID is closed instead of attached. For a known GUID, the
        /// session's start time becomes the client's capture start time.
        /// </summary>
        public void AttachClientToSession(Guid guid, TcpClientWrapper client)
        {
            if (_sessions.TryGetValue(guid, out var session))
            {
                session.TcpClientWrapperPerSession = client;
                session.StartTime = client.m_captureStartTime;
            }
            else
            {
                client.Close();
            }
        }

        /// <summary>
        /// Looks up the GUID by pid and then the session by GUID. If either lookup fails, for
        /// example because the session was removed in between, the connection is closed.
        /// </summary>
        public void HandleIncomingConnection(int pid, TcpClient client)
        {
            if (_pidIndex.TryGetValue(pid, out var guid) && _sessions.TryGetValue(guid, out var session))
            {
                // The wrapper gets this store and the session, then is attached through
                // AttachClientToSession, which also sets the session's start time.
                var wrapper = new TcpClientWrapper(client, session, this);
                AttachClientToSession(guid, wrapper);

                // Subscribe to client disconnected event to handle explicit stop requests
                wrapper.OnClientDisconnected += (sender, args) =>
                {
                    // Runs when the wrapper raises its disconnect event. Only Cep and Hybrid
                    // stores act on it beyond this trace, and StoreType is read at event time, not
                    // at subscription time.
                    TraceModuleEx<SREndPointTraceModuleInstaller>
                        .TraceInformation(
                            Log.CreateTC(m_logContext, 857, "HandleIncomingConnection", SourceFilePath),
                            $"ClientDisconnected event triggered! Status: {args.Status}, Message: {args.Message}, m_StoreStop:{m_StoreStop}, m_EndMetaDataAlreadySent:{m_EndMetaDataAlreadySent}, IsAutoExit: {args.IsAutoExit}");
                    // Use StoreType to determine if this is a CEP store (re-check at event time)
                    if (StoreType == C2S_StoreType.Cep || StoreType == C2S_StoreType.Hybrid)
                    {
                        // Notify CEP about recording status, reporting from this store.
                        var previousCepCurrentStore = SRAgentService.CEP_Communicator.CurrentStore;
                        // The shared communicator reports on its CurrentStore, so it is pointed at
                        // this store for the send. The finally block restores the previous store
                        // even if the send throws.
                        try
                        {
                            SRAgentService.CEP_Communicator.CurrentStore = this;
                            SRAgentService.CEP_Communicator.SendRecordingStatus_SR2CEP(args, namedPipeClientID);
                        }
                        finally
                        {
                            SRAgentService.CEP_Communicator.CurrentStore = previousCepCurrentStore;
                        }

                        // On auto-exit, remove the store.
                        if (args.IsAutoExit)
                        {
                            // On auto-exit the store is removed at once, with
                            // enableStoreCreationForSession set to false.
                            TraceModuleEx<SREndPointTraceModuleInstaller>
                                .TraceInformation(
                                    Log.CreateTC(m_logContext, 874, "HandleIncomingConnection",
                                        SourceFilePath),
                                    "Auto-exit detected for store " + StoreId +
                                    ". Removing store immediately (not starting monitoring).");
                            // Immediately remove store without starting monitor thread
                            SRAgentService.StoreHolder.TryRemoveStore(this, enableStoreCreationForSession: false);
                        }
                    }
                };

                // The handler is subscribed before the started event is set and before the client
                // loop starts, so a disconnect raised by the loop reaches it. Setting the event
                // tolerates a null field and an event already disposed during teardown.
                TraceModuleEx<SREndPointTraceModuleInstaller>
                                        .TraceInformation(Log.CreateTC(m_logContext, 880, "HandleIncomingConnection", SourceFilePath),
                    "ClientDisconnected Subscription complete. Starting Async Loop.");

                // Signal that SR Graphics Engine has connected
                try { _srGraphicsStartedEvent?.Set(); }
                catch (ObjectDisposedException) { /* event already disposed during store tear-down. */ }

                // Start async loop
                wrapper.HandleClientAsync();

                TraceModuleEx<SREndPointTraceModuleInstaller>
                                        .TraceInformation(Log.CreateTC(m_logContext, 890, "HandleIncomingConnection", SourceFilePath),
                    $"Attached Process {pid} to Session {guid}");
            }
            else
            {
                // Reached when no registered session matches the pid, so RegisterSession or a
                // rollover must have indexed the pid before the engine connects.
                TraceModuleEx<SREndPointTraceModuleInstaller>
                                        .TraceWarning(Log.CreateTC(m_logContext, 896, "HandleIncomingConnection", SourceFilePath),
                    $"Received connection from PID {pid} but no Session found. Closing.");
                client.Close();
            }
        }
    }
}
