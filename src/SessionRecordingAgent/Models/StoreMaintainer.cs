/*
 * Keeps stores in two concurrent dictionaries, one keyed by StoreId and one by an integer pid, and
 * adds, finds and removes them. A store passed to StartMonitoringDisconnectedStore goes onto a
 * monitoring list with its own timeout, and a single background loop wakes once per check
 * interval. On each wake, the loop drops entries whose store has left StoresDic and removes and
 * disposes stores whose timeout has passed. StopMonitoringStore takes a store off the list before
 * that happens. The loop ends itself when the list is empty, and the next monitoring call starts a
 * new one; _storeLock orders the two. Dispose cancels the loop and disposes the stores.
 */
using Obrotro.Diagnostics.Tracing;
using SessionRecording;
using SessionRecording.Messages;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SessionRecordingAgent.Models
{
    public class StoreMaintainer
    {
       /// <summary>
       /// Main store table keyed by StoreId; monitoring and removal both check membership here.
       /// </summary>
       public ConcurrentDictionary<string,ObrotroStore> StoresDic { get; set; } = new ConcurrentDictionary<string, ObrotroStore>();
        /// <summary>
        /// Maps an integer pid to its store; entries are added and removed only through the two
        /// pid-map methods, independently of StoresDic.
        /// </summary>
        public ConcurrentDictionary<int, ObrotroStore> srGEnginePidtoStoreDic { get; set; } = new ConcurrentDictionary<int, ObrotroStore>();

        // 监控断开连接的CEP存储列表 - CEP恢复机制
        private ConcurrentDictionary<string, StoreMonitorInfo> _monitoredStores { get; set; } = new();
        /// <summary>
        /// Null or completed means no loop is running; EnsureMonitoringLoopStarted sets it, and the
        /// loop sets it back to null when it stops because the list is empty.
        /// </summary>
        private Task? _monitoringTask;  // 统一的监控任务
        private CancellationTokenSource? _monitoringCts;  // 统一的取消令牌源
        /// <summary>
        /// Overwritten only when a new loop starts, so an interval passed while a loop is already
        /// running has no effect.
        /// </summary>
        private int _checkIntervalSeconds = 10;  // 默认检查间隔（秒）- 时间精度为：10秒

        /// <summary>
        /// Within this class it guards only the starting and ending of the monitoring loop, not the
        /// dictionaries.
        /// </summary>
        public readonly object _storeLock = new object();

        public StoreMaintainer()
        {
        }

        /// <summary>
        /// Returns null when the id is absent. The lookup and the read are one step, so a removal
        /// at the same time cannot make it throw.
        /// </summary>
        public ObrotroStore TryGetStore(string storeId) {
            if(StoresDic.TryGetValue(storeId, out ObrotroStore store)) {
                return store;
            } else {
                return null;
            }
        }


        public void TryAddStore(ObrotroStore store , bool isCWA = false, bool isNeedQueryPolicy = false)
        {
            // For an id already present, the passed store is not added; only the existing one may
            // re-query its policy, and only when its last policy return code was not Success and
            // the caller asked for a query.
            if (StoresDic.ContainsKey(store.StoreId))
            {
                ObrotroStore tmpStore;
                StoresDic.TryGetValue(store.StoreId, out tmpStore);

                if (tmpStore != null
                    && tmpStore.EndPointPolicy.returnCode != ReturnCode.Success
                    && isNeedQueryPolicy)
                {
                    tmpStore.QueryPolicy();
                }
            }
            else
            {
                Log.TInfo(store.LogContext, $"Add store (id = {store.StoreId}) for {(isCWA ? "CWA" : "CEP")}");
                AOTSupport.TraceInformation($"Add store (id = {store.StoreId}) for {(isCWA ? "CWA" : "CEP")}");
                StoresDic.TryAdd(store.StoreId, store);

                // The policy query runs after the store is in StoresDic, so lookups can already
                // find it while the query is in progress.
                if (isNeedQueryPolicy)
                {
                    store.QueryPolicy();
                }
            }
        }

        public void TryRemoveStore(ObrotroStore store, bool isCWA = false, bool enableStoreCreationForSession = true)
        {
            if (store == null || string.IsNullOrEmpty(store.StoreId))
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation("TryRemoveStore called with null store or empty StoreId");
                return;
            }

            // The store that gets cleaned is the one held in the dictionary under this id, not
            // necessarily the instance the caller passed.
            if (StoresDic.TryGetValue(store.StoreId, out var existingStore) && existingStore != null)
            {
                // Clear cloud context before removal to prevent state leakage to next store with same StoreId
                existingStore.CWA_NSC_AAAC = "";
                existingStore.CWA_DSAuth_2ndToken = "";

                try
                {
                    // Dispose runs only when this call's TryRemove succeeded, so two callers
                    // removing the same id at once do not both dispose it here.
                    if (StoresDic.TryRemove(store.StoreId, out var removedStore))
                    {
                        existingStore.Dispose(false);
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Remove store {store.StoreId} from storeDic");
                        AOTSupport.TraceInformation($"Remove store {store.StoreId} from storeDic");
                    }
                }
                catch (Exception ex)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"send end-metadata TryRemoveStore: {ex.Message}");
                    // Rethrown with the original stack after logging, so callers such as
                    // CheckMonitoredStores see the failure.
                    throw;
                }
            }
            else
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Store with ID {store.StoreId} not found or is null");
            }
        } 

        public void TryRemoveAllCWAStore()
        {
            try
            {
                // ToList takes a snapshot so removing entries does not disturb the enumeration;
                // every store in StoresDic is removed, each with isCWA set to true.
                foreach (var store in StoresDic.Values.ToList())
                {
                    TryRemoveStore(store, true);
                }
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation("Got exception when TryRemoveAllCWAStore");
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(ex.ToString());
                throw ex;
            }
        }

        public ObrotroStore GetStoreByClientPid(int clientPid)
        {
            // Returns null when the pid has no mapped store.
            if (srGEnginePidtoStoreDic.ContainsKey(clientPid))
            {
                return srGEnginePidtoStoreDic[clientPid];
            }
            else
            {
                return null;
            }
        }

        public void TryAddStoreTosrGEnginePidMap(int srGEnginePid, ObrotroStore store)
        {
            // TryAdd keeps the first store registered for a pid; a later add with the same pid
            // leaves the mapping unchanged.
            srGEnginePidtoStoreDic.TryAdd(srGEnginePid, store);
        }

        public void TryRemoveFromSrGEnginePidMap(int srGEnginePid)
        {
            srGEnginePidtoStoreDic.TryRemove(srGEnginePid, out _);
        }

        public Boolean TryExecuteCepRecordingCommand(ObrotroStore store, CepRecordingCommandType command, List<string> defaultApps, int defaultRolloverSizeMB, int defaultRolloverTimeHour, out CepRecordingErrorCode errorCode, out string? errorMessage)
        {
            // Delegates directly to the store; the error code and message come back unchanged
            // through the out parameters.
            return store.ExecuteCepRecordingCommand(command, defaultApps, defaultRolloverSizeMB, defaultRolloverTimeHour, out errorCode, out errorMessage);
        }

        // 监控断开的CEP存储
        public void StartMonitoringDisconnectedStore(ObrotroStore store, int timeoutMinutes, int checkIntervalSeconds)
        {

            // A null store is ignored without logging.
            if (store == null) return;

            var storeId = store.StoreId;

            // 如果已经在监控中，不重复添加
            if (_monitoredStores.ContainsKey(storeId))
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Store {storeId} is already being monitored");
                return;
            }

            // DisconnectedTime is taken when monitoring begins, so the timeout counts from this
            // call, not from when the connection dropped.
            var monitorInfo = new StoreMonitorInfo
            {
                Store = store,
                DisconnectedTime = DateTime.UtcNow,
                TimeoutMinutes = timeoutMinutes
            };

            // TryAdd settles a race between two callers for the same id; only the winner logs and
            // makes sure the loop is running.
            if (_monitoredStores.TryAdd(storeId, monitorInfo))
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Added store {storeId} to monitoring list with {timeoutMinutes}-minute timeout");
                AOTSupport.TraceInformation($"Added store {storeId} to monitoring list with {timeoutMinutes}-minute timeout");

                EnsureMonitoringLoopStarted(checkIntervalSeconds);
            }
        }

        private void EnsureMonitoringLoopStarted(int checkIntervalSeconds)
        {
            // Lock-free fast path for the common case of a loop already running; the check is
            // repeated under the lock because another thread may start a loop in between.
            if (_monitoringTask != null && !_monitoringTask.IsCompleted)
            {
                return;
            }

            lock (_storeLock)
            {
                if (_monitoringTask != null && !_monitoringTask.IsCompleted)
                {
                    return;
                }

                _checkIntervalSeconds = checkIntervalSeconds;
                // A previous source still left over is cancelled and disposed before a new one
                // replaces it, so only one token drives the loop.
                _monitoringCts?.Cancel();
                _monitoringCts?.Dispose();
                _monitoringCts = new CancellationTokenSource();

                _monitoringTask = Task.Run(async () =>
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Started unified CEP store monitoring loop, checking every {_checkIntervalSeconds} seconds");
                    AOTSupport.TraceInformation($"Started unified CEP store monitoring loop, checking every {_checkIntervalSeconds} seconds");
                    try
                    {
                        while (!_monitoringCts.Token.IsCancellationRequested)
                        {
                            // The interval is in seconds and becomes milliseconds here, for
                            // example 10 gives a 10000 ms wait; cancelling the token ends the wait
                            // with OperationCanceledException.
                            await Task.Delay(_checkIntervalSeconds * 1000, _monitoringCts.Token);

                            // The loop ends once the list is empty, and the next
                            // StartMonitoringDisconnectedStore starts a fresh one. The check and
                            // the end are made under the lock, so a store added meanwhile either
                            // is seen here or finds no loop and starts one.
                            lock (_storeLock)
                            {
                                if (_monitoredStores.IsEmpty)
                                {
                                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation("No stores to monitor, stopping monitoring loop");
                                    _monitoringTask = null;
                                    break;
                                }
                            }

                            // Runs outside the lock, so StartMonitoringDisconnectedStore and
                            // StopMonitoringStore can change the list while a check is under way.
                            CheckMonitoredStores();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation("Monitoring loop was cancelled");
                    }
                    catch (Exception ex)
                    {
                        // Any other exception, including one rethrown by TryRemoveStore, ends the
                        // loop; _monitoringTask is then completed but not null, which lets the
                        // next EnsureMonitoringLoopStarted start a fresh loop.
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError($"Error in monitoring loop: {ex}");
                    }
                    finally
                    {
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation("Stopped unified CEP store monitoring loop");
                        AOTSupport.TraceInformation("Stopped unified CEP store monitoring loop");
                    }
                }, _monitoringCts.Token);
            }
        }

        /// <summary>
        /// Collects ids first and removes them after the scan; enumerating the ConcurrentDictionary
        /// does not throw when other threads change it.
        /// </summary>
        private void CheckMonitoredStores()
        {
            var now = DateTime.UtcNow;
            var storesToRemove = new List<string>();

            foreach (var kvp in _monitoredStores)
            {
                var storeId = kvp.Key;
                var monitorInfo = kvp.Value;

                // A store that already left StoresDic by another path is only dropped from the
                // list here and is not disposed a second time.
                if (!StoresDic.ContainsKey(storeId))
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Store {storeId} was removed from StoresDic, removing from monitoring list");
                    storesToRemove.Add(storeId);
                    continue;
                }

                var elapsedMinutes = (now - monitorInfo.DisconnectedTime).TotalMinutes;
                // For example, with a 5-minute timeout, a store added 303 seconds ago gives
                // ElapsedMinutes 5.05, which reaches the timeout; with a 10-second interval,
                // removal happens at most one interval after the timeout passes.
                var isTimeout = elapsedMinutes >= monitorInfo.TimeoutMinutes;

                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Store {storeId} monitoring check: ElapsedMinutes={elapsedMinutes:F1}, Timeout={isTimeout}");

                if (isTimeout)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Store {storeId} timeout after {monitorInfo.TimeoutMinutes} minutes without revival message, marking for removal");
                    AOTSupport.TraceInformation($"Store {storeId} timeout after {monitorInfo.TimeoutMinutes} minutes without revival message, marking for removal");
                    storesToRemove.Add(storeId);
                }
            }

            foreach (var storeId in storesToRemove)
            {
                // The entry must still be on the list at removal time, so a store that
                // StopMonitoringStore took off after the scan is kept in StoresDic.
                if (_monitoredStores.TryRemove(storeId, out var removedInfo))
                {
                    TryRemoveStore(removedInfo.Store, false);
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Removed store {storeId} from monitoring list and StoresDic");
                }
            }
        }

        public void StopMonitoringStore(string storeId)
        {
            // Only takes the store off the monitoring list; the store stays in StoresDic. An id
            // that is not being monitored is ignored.
            if (_monitoredStores.TryRemove(storeId, out _))
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Removed store {storeId} from monitoring list (revival message received)");
                AOTSupport.TraceInformation($"Removed store {storeId} from monitoring list (revival message received)");
            }
        }

        public bool IsStoreBeingMonitored(string storeId)
        {
            return _monitoredStores.ContainsKey(storeId);
        }

        public void UpdateMonitoredStoresClientId(string newClientId)
        {
            try
            {
                // Only Cep or Hybrid stores that are both in StoresDic and on the monitoring list
                // are changed; other monitored stores keep their client id.
                var monitoredCepStores = StoresDic.Values
                    .Where(s => (s.StoreType == C2S_StoreType.Cep || s.StoreType == C2S_StoreType.Hybrid) && _monitoredStores.ContainsKey(s.StoreId))
                    .ToList();

                if (monitoredCepStores.Count > 0)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                        $"Found {monitoredCepStores.Count} monitored store(s), updating their clientId to maintain available connection")
                        .AddTagValue("client-Id", newClientId);

                    foreach (var store in monitoredCepStores)
                    {
                        var oldClientId = store.namedPipeClientID;
                        store.namedPipeClientID = newClientId;

                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                            $"Updated monitored store {store.StoreId} clientId from '{oldClientId}' to '{newClientId}' (still waiting for revival message)")
                            .AddTagValue("client-Id", newClientId)
                            .AddTagValue("store-Id", store.StoreId);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError($"Error in UpdateMonitoredStoresClientId: {ex}")
                    .AddTagValue("client-Id", newClientId);
            }
        }

        public void Dispose()
        {
            try
            {
                // Cancelling ends the loop's pending delay; clearing the list keeps a timed-out
                // store from being removed later.
                _monitoringCts?.Cancel();
                _monitoringCts?.Dispose();
                _monitoredStores.Clear();

                // Stores are disposed but left in StoresDic.
                foreach (var store in StoresDic.Values)
                {
                    store.Dispose(false);
                }
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation("Got exception when Dispose StoreMaintainer");
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(ex.ToString());
            }
        }

        /// <summary>
        /// One entry per monitored store: the store itself, when monitoring began, and how many
        /// minutes it may stay before removal.
        /// </summary>
        private class StoreMonitorInfo
        {
            public ObrotroStore Store { get; set; }
            public DateTime DisconnectedTime { get; set; }
            public int TimeoutMinutes { get; set; }
        }
    }
}
