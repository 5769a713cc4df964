using System;
using System.Threading;
using Obrotro.Diagnostics.Tracing;
using SessionRecording.Messages;
using SessionRecording.Utils;


namespace SessionRecording
{
    public partial class ObrotroStore
    {
        /// <summary>
        /// This method should be called as soon as there is more data in the queu other then
        /// the meta data. It will call DataSender::SendData.
        /// </summary>
        private void FlushData(int sleepTimeSpan, bool isFlushAll, ref int currentRetryCount)
        {
            // RCA AUSPXYSVC-63: Check maximum retry count before attempting.
            // This prevents infinite retry loops when DataSender is uncreatable and StoreType is Cep,
            // which caused Store 2 to remain stuck at SEND status for 18 hours.
            // JIRA: AUXENG-6170
            if (currentRetryCount >= m_maxRetryCountInFlushData && StoreType == C2S_StoreType.Cep)
            {
                // The limit stops only Cep stores. For other store types currentRetryCount keeps
                // rising, and the caller's guard decides when to stop.
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError(
                    Log.CreateTC(m_logContext),
                    "FlushData: Maximum retry count exceeded ({0}/{1}). Throwing exception.",
                    currentRetryCount, m_maxRetryCountInFlushData);

                // The exception is thrown before the try block, so it goes to the caller instead
                // of the catch at the bottom of this method.
                throw new MaxRetryExceededException(currentRetryCount, m_maxRetryCountInFlushData);
            }

            // Only sleep on force flush.
            if (isFlushAll)
            {
                // The sleep comes before the peek, so on a forced flush the queue fills further
                // before a batch is taken.
                Thread.Sleep(sleepTimeSpan);
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                    Log.CreateTC(m_logContext),
                    "FlushData.SendData isFlushAll:{0}", isFlushAll);
            }
            // -1 asks PeekDatas to take everything queued; 0 lets it choose the count. Either way
            // PeekDatas overwrites sndCount with the number actually peeked, and that number
            // drives every RmDatas below.
            int sndCount = isFlushAll ? -1 : 0;
            // Cep, Hybrid and Cloud take the WebSocket result handling; every other store type
            // takes the HPD branch.
            bool isSentByWebSocket = (StoreType == C2S_StoreType.Cep || StoreType == C2S_StoreType.Hybrid || StoreType == C2S_StoreType.Cloud);
            try
            {

                byte[] datas;
                // See if there are anything that needs sending
                // use the peekDatas to check the queue items without deque

                if (PeekDatas(out datas, ref sndCount) && (!m_EndMetaDataAlreadySent))
                {
                    // Try to create a new dataTransfer only once (sessionRecording member variable)
                    // If fails, try once (previous behavior).
                    CreateDataTransferIfNeed(false, 10);

                    // CreateDataTransferIfNeed can leave DataSender null without throwing; every
                    // branch below returns without sending, and the data stays queued.
                    if (DataSender == null)
                    {
                        // m_dataSenderEverCreated == false means this is the initial creation attempt (first time).
                        // Retry up to 2 times; on all failures, abort recording by calling Dispose(true)
                        // so the Store status is set to FAIL instead of being left at CREATING.
                        if (!m_dataSenderEverCreated)
                        {
                            m_recreateRetryCount++;
                            // m_recreateRetryCount is a member, not the ref counter, so
                            // initial-creation failures add up across calls. The second failure
                            // aborts.
                            if (m_recreateRetryCount >= 2)
                            {
                                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError(
                                    Log.CreateTC(m_logContext),
                                    "FlushData: DataSender initial creation failed {0} times. Quitting recording.",
                                    m_recreateRetryCount);
                                AOTSupport.TraceError($"DataSender initial creation failed, quitting recording (StoreId={StoreId}, SessionID={SessionID}, StoreType={StoreType})");
                                AOTSupport.WriteEventLog($"DataSender initial creation failed, quitting recording (StoreId={StoreId}, SessionID={SessionID}, StoreType={StoreType})", System.Diagnostics.EventLogEntryType.Error);
                                // Dispose(true) ends the recording. The return stops this method
                                // from touching anything after the dispose.
                                Dispose(true); // Abort recording: Store status → FAIL
                                return;
                            }
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning(
                                Log.CreateTC(m_logContext),
                                "FlushData: DataSender initial creation failed (attempt {0}/{1}); will retry.",
                                m_recreateRetryCount, 2);
                            currentRetryCount++;
                            Thread.Sleep(sleepTimeSpan);
                            return;
                        }

                        // Re-creation path: DataSender was previously successful but creation now fails.
                        m_recreateRetryCount++;
                        if (StoreType == C2S_StoreType.Cep)
                        {
                            // For CEP store type, network is always available since C2 only allows or stops recording.
                            // Creation failures are usually caused by S2 account deletion → persistent.
                            // Track retry count to avoid infinite retries when DataTransfer source is uncreatable.
                            // RCA AUSPXYSVC-63 / JIRA: AUXENG-6170
                            currentRetryCount++;
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning(
                                Log.CreateTC(m_logContext),
                                "FlushData: CEP DataSender re-creation failed (attempt {0}, retryCount={1}/{2}).",
                                m_recreateRetryCount, currentRetryCount, m_maxRetryCountInFlushData);
                            // Only Cep counts toward m_maxRetryCountInFlushData, so a lasting
                            // creation failure ends in MaxRetryExceededException at the top of a
                            // later call.
                            Thread.Sleep(sleepTimeSpan);
                        }
                        else if (StoreType == C2S_StoreType.Cloud || StoreType == C2S_StoreType.Hybrid)
                        {
                            // For Cloud store type:
                            // We can handle the network issue to pause the transferring proactively by DSN/CWC channel,
                            // to avoid the recording data in graphics.
                            // For Hybrid store type: keep original network-dependent retry behavior (only sleep, DO NOT increment retry).
                            int creationSleepTime = (10 + 2 * m_recreateRetryCount) * 1000;
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning(
                                Log.CreateTC(m_logContext),
                                "FlushData: {0} DataSender re-creation failed (attempt {1}); sleeping {2}ms before next retry.",
                                StoreType, m_recreateRetryCount, creationSleepTime);
                            Thread.Sleep(creationSleepTime);
                        }
                        else
                        {
                            // Other store types.
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                                Log.CreateTC(m_logContext),
                                "FlushData: DataSender is null; skipping data flush.");
                            currentRetryCount++;
                            Thread.Sleep(sleepTimeSpan);
                        }
                        return;
                    }

                    //Send the data.
                    var dataTransferResult = DataSender.SendData(datas);
                    // SendData returns null only when the obv-socket is null (Network reset).
                    if (dataTransferResult == null)
                    {
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                            Log.CreateTC(m_logContext),
                            "FlushData: DataSender.SendData returned null; treating as network error and reset DataSender & WebSocketNetworkMode to unknown for next attempt.");
                        AOTSupport.TraceWarning($"DataSender destroyed due to network error (SendData returned null, StoreId={StoreId}, SessionID={SessionID}, StoreType={StoreType})");
                        AOTSupport.WriteEventLog($"DataSender destroyed due to network error (StoreId={StoreId}, SessionID={SessionID}, StoreType={StoreType})", System.Diagnostics.EventLogEntryType.Warning, "DataSenderNetworkError");
                        currentRetryCount++;
                        // The null-conditional is needed because DataSender can already be null
                        // here. The mode is reset to Unknown only for a WebSocket sender; for
                        // other transfer methods it is kept.
                        m_detectedWebSocketNetworkMode = DataSender?.TransferMethod == (int)TransferMethod.WebSocket ?
                                                                C2S_StoreReachabilityMode.Unknown : m_detectedWebSocketNetworkMode;
                        DataSender?.Dispose();
                        DataSender = null;
                        Thread.Sleep(sleepTimeSpan);
                        return;
                    }

                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                        Log.CreateTC(m_logContext),
                        "DataSender.SendData  retCode:{0}", dataTransferResult.ResultCode);
                    if (isSentByWebSocket)
                    {
                        if (dataTransferResult.ResultCode != 0)
                        {
                            // Retry only once.
                            int sleepTime = GetSleepTimeForResultCode(0, dataTransferResult.ResultCode);

                            // Items the server reported as transferred on the failed first attempt
                            // are dequeued now. This keeps them from being sent again by the retry
                            // or the next round.
                            SendDataPok(sndCount, dataTransferResult, false);
                            var retrydataTransferResult = ReSendDataByBackupSta(datas, dataTransferResult.ResultCode, sleepTime);

                            // The retry uses the same datas buffer, even though SendDataPok may
                            // already have removed part of it from the queue.
                            if (retrydataTransferResult is null || retrydataTransferResult.ResultCode != 0)
                            {
                                // Retry also failed, because retry is already once and the 10s waiting, just reset the DataSender and currentRetryCount. 
                                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning(
                                      Log.CreateTC(m_logContext),
                                      "FlushData: Retry also failed (" + (retrydataTransferResult is null ? "received null" : "ResultCode=" + retrydataTransferResult.ResultCode) + "), resetting DataSender.");
                                AOTSupport.TraceWarning($"FlushData: Retry also failed ({(retrydataTransferResult is null ? "received null" : "ResultCode=" + retrydataTransferResult.ResultCode)}), resetting DataSender (StoreId={StoreId}, SessionID={SessionID})");

                                // SendDataPok does nothing when the retry result is null or its
                                // code is below -2, so the queue is trimmed only when the server
                                // reported a count. The retry started at the same item as the
                                // first attempt, so only what it transferred beyond the count
                                // already dequeued is removed.
                                if (retrydataTransferResult is not null && dataTransferResult.ResultCode >= -2)
                                {
                                    retrydataTransferResult.TransferredMsgNum = Math.Max(0, retrydataTransferResult.TransferredMsgNum - dataTransferResult.TransferredMsgNum);
                                }
                                SendDataPok(sndCount, retrydataTransferResult, true);

                                // Burst-dequeue may have drained the queue. Count this attempt so the
                                // maxRetryCount loop guard in FlushAll/FlushEndMetaData can terminate
                                // the spin; otherwise a fresh CEP DataSender keeps being recreated and
                                // immediately re-fails (sessionRecordingId stays 0 on DataSender-B),
                                // and the loop in FlushAll only exits when Store.Stop() disposes us.
                                currentRetryCount++;

                                // The reason logged is the first attempt's code, not the retry's.
                                // After this DataSender is null, so the next round goes through
                                // CreateDataTransferIfNeed again.
                                ResetDataSender(currentRetryCount, dataTransferResult.ResultCode);

                                // The sleep uses the first code: -2 waits 20 s, -1 waits 30 s, and
                                // any other code waits sleepTimeSpan.
                                sleepTime = GetSleepTimeForResultCode(sleepTimeSpan, dataTransferResult.ResultCode);
                                Thread.Sleep(sleepTime);
                            }
                            else
                            {
                                //Send data OK;
                                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                                Log.CreateTC(m_logContext),
                                "FlushData: Retry succeeded, keeping DataSender.");
                                // Reset only after a successful send, so the Cep retry limit
                                // counts failures in a row.
                                currentRetryCount = 0;
                                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                                Log.CreateTC(m_logContext),
                                "sndCount/Total:{0}/{1} result.ResultCode :{2} result.TransferredMsgNum:{3}", sndCount, DataQueue.Count, dataTransferResult.ResultCode, dataTransferResult.TransferredMsgNum);

                                sleepTime = 10000;
                                // Both reads use the first attempt's result, not the retry's. A
                                // code below -2 means SendDataPok removed nothing, so all sndCount
                                // items are removed here.
                                var sentDataCount = dataTransferResult != null && dataTransferResult.ResultCode >= -2
                                    ? dataTransferResult.TransferredMsgNum
                                    : 0;
                                // Only the part of sndCount that the first SendDataPok call did
                                // not already dequeue is removed here; e.g. sndCount 8 with
                                // TransferredMsgNum 3 removes 5 more. Max keeps the count from
                                // going negative.
                                var removeDataCount = Math.Max(0, sndCount - sentDataCount);
                                m_QueueDataSize -= RmDatas(removeDataCount);

                                Thread.Sleep(sleepTime);
                            }

                        }
                        else
                        {
                            //Send data OK;
                            // reset currentRetryCount to 0 when DataSender.SendData is successful
                            currentRetryCount = 0;

                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                               Log.CreateTC(m_logContext),
                               "sndCount/Total:{0}/{1} result.ResultCode :{2} result.TransferredMsgNum:{3}", sndCount, DataQueue.Count, dataTransferResult.ResultCode, dataTransferResult.TransferredMsgNum);

                            // A result code of 0 is taken to mean the whole peeked batch was
                            // delivered, so TransferredMsgNum is ignored.
                            m_QueueDataSize -= RmDatas(sndCount);
                            Thread.Sleep(10000);
                        }
                    }
                    else // For HPD site
                    {
                        // Read again after RefreshDSAuth below, so a rebuilt sender gets the new
                        // token.
                        string DSAuth = "ObrotroAuth " + CWA_DSAuth_2ndToken;

                        if (-5 == dataTransferResult.ResultCode || -6 == dataTransferResult.ResultCode)
                        {
                            if (-6 == dataTransferResult.ResultCode)
                            {
                                if (AAACAvailable)
                                {
                                    AAACAvailable = false;
                                    // The time is stamped only on the first -6 after AAAC was
                                    // available, so the window counts from the start of the outage
                                    // and not from each failure.
                                    m_lastAAACUnAvailableTime = Environment.TickCount;
                                }

                                // The grace window is SRGraphicsDormantTimeInHours minus 10
                                // minutes, in milliseconds; e.g. 24 h gives (24*60-10)*60*1000 =
                                // 85,800,000 ms. The difference of TickCount values stays correct
                                // across the 32-bit wrap, as long as the gap is under about 24.8
                                // days.
                                if (Environment.TickCount - m_lastAAACUnAvailableTime > (RegistryConfiguration.EpAgent.SRGraphicsDormantTimeInHours * 60 - 10) * 60 * 1000)
                                {
                                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                                        Log.CreateTC(m_logContext),
                                        "DataSender.SendData  m_lastAAACUnAvailableTime:{0} now TickCount:{1} are too long, so clear local data.", m_lastAAACUnAvailableTime, Environment.TickCount);
                                    // The timer restarts so that data gathered later gets a full
                                    // window before the next clear.
                                    m_lastAAACUnAvailableTime = Environment.TickCount;

                                    StoreStopGatherData();

                                    // All queued data is dropped, so m_QueueDataSize has to be
                                    // zeroed with it to stay consistent with the queue.
                                    DataQueue.Clear();
                                    m_QueueDataSize = 0;
                                }
                            }

                            RefreshDSAuth();
                            Thread.Sleep(sleepTimeSpan);
                            DSAuth = "ObrotroAuth " + CWA_DSAuth_2ndToken;
                            DataSender?.Dispose();
                            DataSender = null;
                            // The new sender is built directly with the HPD constructor instead of
                            // CreateDataTransferIfNeed. Nothing is dequeued on this path, so the
                            // same data is sent again on the next call.
                            DataSender = new DataTransfer(GetSRServerUri(), DSAuth, NetworkType, CWA_NSC_AAAC, m_logContext);
                        }
                        else if (-4 == dataTransferResult.ResultCode)
                        {
                            DataSender?.Dispose();
                            DataSender = null;
                            DataSender = new DataTransfer(GetSRServerUri(), DSAuth, NetworkType, CWA_NSC_AAAC, m_logContext);
                        }
                        // HTTP session is limited (-3), no need to resend it.
                        else if (-3 == dataTransferResult.ResultCode)
                        {
                            Thread.Sleep(sleepTimeSpan);
                        }
                        else
                        {
                            if (!AAACAvailable)
                            {
                                AAACAvailable = true;
                            }

                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                              Log.CreateTC(m_logContext),
                              "sndCount/Total:{0}/{1} result.ResultCode :{2} result.TransferredMsgNum:{3}", sndCount, DataQueue.Count, dataTransferResult.ResultCode, dataTransferResult.TransferredMsgNum);

                            int sleeptime = 0;
                            int transmessageNum = dataTransferResult.TransferredMsgNum;

                            // SendData succeed, files are in the http dispositor, sessionhost doesn't need to save this files.
                            if (dataTransferResult.ResultCode == 0)
                            {
                                // On success the whole peeked batch is removed, whatever
                                // TransferredMsgNum reported.
                                transmessageNum = sndCount;
                                sleeptime = 10000;
                            }
                            // Server is temp unavailable, it may be network issue, or server down, retry to wait it back.
                            // Some data with status (graphicbuff/lostinfor) maybe successfully send out but those data in fes socket buff list, nobody write it down to files, 
                            // this means recording data losed. This is the icebox issue in http protocol to avoid.
                            else if (dataTransferResult.ResultCode == -2)
                            {
                                sleeptime = 20000;
                            }
                            // Server reject the AuthToken, or authodication service fails, retry to wait it back.
                            else if (dataTransferResult.ResultCode == -1)
                            {
                                sleeptime = 30000;
                            }

                            // Anyway, the data should be cleared from local memory.
                            m_QueueDataSize -= RmDatas(transmessageNum);

                            // Waiting for the next trying
                            Thread.Sleep(sleeptime);
                        }
                    }
                }
                else
                {
                    //Do not send any data this round, because either the queue is empty or user disabled initiating proactive recordings (CEM share session scenario).
                    Thread.Sleep(500);
                }

            }
            catch (Exception e)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                               Log.CreateTC(m_logContext),
                               "SendData exception: " + e.ToString());
                AOTSupport.TraceError($"DataSender destroyed due to FlushData exception (StoreId={StoreId}, SessionID={SessionID}, Error={e.Message})");
                AOTSupport.WriteEventLog($"DataSender destroyed due to FlushData exception (StoreId={StoreId}, SessionID={SessionID}, Error={e.Message})", System.Diagnostics.EventLogEntryType.Error, "FlushDataException");
                // currentRetryCount need to be increased to avoid infinite retry loop
                currentRetryCount++;
                DataSender?.Dispose();
                DataSender = null;
                Thread.Sleep(sleepTimeSpan);
            }

        }

        private void SendDataPok(int sndCount, DataTransferResult res, bool retry)
        {
            // Codes below -2 are failures with no reliable count of what was transferred, so
            // nothing is dequeued for them.
            if (res is null || res.ResultCode < -2)
            {
                return;
            }
            var transmessageNum = res.TransferredMsgNum;
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                          Log.CreateTC(m_logContext),
                          "DataSender {0}is pok: sndCount/Total:{1}/{2} result.ResultCode :{3} result.TransferredMsgNum:{4}", retry ? "after retry " : "", sndCount, DataQueue.Count, res.ResultCode, transmessageNum);
            m_QueueDataSize -= RmDatas(transmessageNum);
        }

        /// <summary>
        /// Only -1 and -2 change the wait; every other code returns sleepTimeSpan unchanged.
        /// </summary>
        private static int GetSleepTimeForResultCode(int sleepTimeSpan, int resultCode)
        {
            var sleepTime = sleepTimeSpan;
            if (resultCode == -2)
            {
                sleepTime = 20000;
            }
            else if (resultCode == -1)
            {
                sleepTime = 30000;
            }
            return sleepTime;
        }

        private DataTransferResult ReSendDataByBackupSta(byte[] datas, int errorCode, int sleepTime)
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                Log.CreateTC(m_logContext),
                "FlushData: ResultCode={0} for Cep/Hybrid, retrying SendData once before resetting DataSender.", errorCode);
            AOTSupport.TraceInformation($"FlushData: ResultCode={errorCode} retry once (StoreId={StoreId}, SessionID={SessionID})");
            Thread.Sleep(sleepTime);
            //Send the data.
            var dataTransferResult = DataSender.SendData(datas);

            if (dataTransferResult is null || dataTransferResult.ResultCode != 0)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning(
                    Log.CreateTC(m_logContext),
                    "FlushData: Retry also failed (" + (dataTransferResult is null ? "received null" : "ResultCode=" + dataTransferResult.ResultCode) + "), resetting DataSender.");
                AOTSupport.TraceWarning($"FlushData: Retry also failed ({(dataTransferResult is null ? "received null" : "ResultCode=" + dataTransferResult.ResultCode)}), resetting DataSender (StoreId={StoreId}, SessionID={SessionID})");
            }
            else
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                    Log.CreateTC(m_logContext),
                    "FlushData: Retry succeeded, keeping DataSender.");
            }
            return dataTransferResult;
        }

        private void ResetDataSender(int currentRetryCount, int resultCode)
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                 Log.CreateTC(m_logContext),
                 "FlushData: DataSender.SendData failed {0} times with retCode:{1}; reset DataSender & WebSocketNetworkMode to unknown for next attempt.",
                 currentRetryCount, resultCode);
            AOTSupport.TraceWarning($"DataSender reset after {currentRetryCount} failures (ResultCode={resultCode}, StoreId={StoreId}, SessionID={SessionID})");
            // Reset detected mode so the new DataTransfer probes H1 TLS(443)
            // instead of wss:443 once, and falls through to RETRY_GET_SR_SERVICE_MODE
            // if both H1 and wss fail.
            m_detectedWebSocketNetworkMode = DataSender?.TransferMethod == (int)TransferMethod.WebSocket ?
                                                C2S_StoreReachabilityMode.Unknown : m_detectedWebSocketNetworkMode;
            DataSender?.Dispose();
            DataSender = null;
        }

        /// <summary>
        /// To flush the meta data when disposing. Will be only called once
        /// </summary>
        private void FlushEndMetaData()
        {
            bool dequeueSuccessful = false;
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                                         Log.CreateTC(m_logContext),
                                         "FlushEndMetaData begins");
            // send out all datas, because there just little data leave in the queue
            int sndCount = -1;
            try
            {
                byte[] datas;
                dequeueSuccessful = PeekDatas(out datas, ref sndCount);

                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                                         Log.CreateTC(m_logContext), "dequeueSuccessful " + dequeueSuccessful.ToString());
                // Stop() does not call FlushAllLogs, so DataSender may still be null here.
                // Force-create a DataSender when there is pending data to flush. The data
                // path below remains best-effort: if send fails, we still emit EndMetaData.
                if (DataSender == null && datas is not null && datas.Length > 0)
                {
                    try
                    {
                        // The true argument forces creation here, unlike the normal flush path
                        // which passes false.
                        CreateDataTransferIfNeed(true, 10);
                    }
                    catch (Exception createEx)
                    {
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                            Log.CreateTC(m_logContext),
                            "FlushEndMetaData: failed to create DataSender (" + createEx.Message +
                            "); skipping data flush.");
                    }
                }
                // An empty queue goes straight to the end metadata; there is nothing to lose by
                // skipping SendData.
                if (datas == null || datas.Length == 0)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                        Log.CreateTC(m_logContext),
                        "No data to send (datas.Length is 0 or datas is null), skipping SendData.");
                    SendEndMetaData();
                }
                else
                {
                    if (DataSender == null)
                    {
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                            Log.CreateTC(m_logContext),
                            "FlushEndMetaData: DataSender is null; skipping data flush and sending EndMetaData best-effort.");
                        SendEndMetaData();
                        return;
                    }
                    var dataTransferResult = DataSender.SendData(datas);

                    if (dataTransferResult is null)
                    {
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                            Log.CreateTC(m_logContext),
                            "FlushEndMetaData: DataSender.SendData returned null; sending EndMetaData best-effort.");
                        SendEndMetaData();
                        return;
                    }

                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                        Log.CreateTC(m_logContext),
                        "DataSender.SendData  retCode:{0}", dataTransferResult.ResultCode);

                    if (dataTransferResult.ResultCode == 0)
                    {
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                         Log.CreateTC(m_logContext),
                         "sndCount/Total:{0}/{1} result.ResultCode :{2} result.TransferredMsgNum:{3}",
                         sndCount, DataQueue.Count, dataTransferResult.ResultCode, dataTransferResult.TransferredMsgNum);

                        // Everything is fine, lets send the meta data
                        SendEndMetaData();
                    }
                    else
                    {
                        // On a failure, we wont be sending our last meta data
                        // thus we wont set m_EndMetaDataAlreadySent
                        // this is a best effort.
                        throw new Exception("flush data fails before sending EndMetaData");
                    }

                }

            }
            catch (Exception e)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                               Log.CreateTC(m_logContext),
                               $"FlushEndMetaData exception: {e}");
                AOTSupport.TraceError($"FlushEndMetaData exception: {e.Message}");
                AOTSupport.WriteEventLog($"FlushEndMetaData exception: {e.Message}", System.Diagnostics.EventLogEntryType.Error);
            }
        }
    }
}
