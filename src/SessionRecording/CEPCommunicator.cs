/*
 * Connects a named-pipe server to the store holder. Pipe events drive message dispatch, store
 * lookup or creation, and replies, and outgoing requests travel the other way. BindServer hooks
 * the pipe's connect, message and disconnect events. ClientMessageHandler parses each JSON message
 * and either dispatches it by its Action through a static map, or, when only an Id is present,
 * completes a pending request in the request tracker. Handlers build a store id from the
 * connection's SessionID and payload fields, resolve it into the shared CurrentStore field, change
 * stores under the store holder's _storeLock, and answer with a reply that carries the request's
 * Id. A disconnect puts the client's stores under timed monitoring until a later message rebinds
 * them.
 */
using Obrotro.Diagnostics.Tracing;
using Newtonsoft.Json;
using SessionRecording;
using SessionRecording.Messages;
using SessionRecording.NamedPipe.Interfaces;
using SessionRecording.NamedPipe.Server;
using SessionRecordingAgent.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SessionRecording
{
    /// <summary>
    /// CurrentStore is shared state. GetValidStore and GetValidHybridStore overwrite it on every
    /// lookup, disconnects and logoffs clear it, and the outgoing-request methods copy it into a
    /// local before they block on a reply.
    /// </summary>
    public class CEPCommunicator
    {
        /// <summary>
        /// Every reply and outgoing request goes through this server, addressed by pipe client id.
        /// </summary>
        private PipeServer _pipeServer;
        /// <summary>
        /// Created by BindServer after Start. It pairs outgoing requests with replies by message
        /// Id: SendAsync registers and waits, and HandleResponseFromCEP removes and completes.
        /// </summary>
        private RequestTracker _requestTracker;
        /// <summary>
        /// Maps an inbound Action to its handler. Each handler receives the raw JSON, the pipe
        /// client id and the message Id, and parses the JSON again into its own payload type.
        /// Actions not in the map are logged and dropped without a reply.
        /// </summary>
        private static Dictionary<CepMessageActionType, Action<string, string, Guid>> messageHandler;
        /// <summary>
        /// Prefixed to every log line here and also given to the request tracker.
        /// </summary>
        private string tracePrefix = "CEP:";
        /// <summary>
        /// Null until a lookup finds a store or a handler creates one, and set back to null by a
        /// disconnect, a Hybrid logoff or a lookup that finds nothing.
        /// </summary>
        public ObrotroStore CurrentStore;

        /// <summary>
        /// Given to SendAsync as 10 * 1000 = 10000 at both FetchSRContext call sites.
        /// </summary>
        private const int DEFAULT_TIMEOUT_SECONDS = 10;
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<string>> _pendingRequests = new ConcurrentDictionary<Guid, TaskCompletionSource<string>>();
        /// <summary>
        /// Application list passed with every ManageRecording command. Cep stores get no per-store
        /// list from this class.
        /// </summary>
        private readonly List<string> DEFAULT_RECORDING_APPS = new List<string>() { "chrome.exe" };
        /// <summary>
        /// The two rollover constants go with each ManageRecording command. Hybrid stores instead
        /// take their rollover values from the endpoint policy in SetHybridStoreBasicInfo.
        /// </summary>
        private const int DEFAULT_ROLLOVER_FILE_SIZE_MB = 50;
        private const int DEFAULT_ROLLOVER_TIME_HOUR = 1;
        /// <summary>
        /// Lifetime and polling interval passed to StartMonitoringDisconnectedStore for each Cep or
        /// Hybrid store of a disconnected client. A later message for that store calls
        /// StopMonitoringStore.
        /// </summary>
        private const int DISCONNECTED_STORE_LIFETIME_MINUTES = 30;
        private const int DISCONNECTED_STORE_CHECK_INTERVAL_SECONDS = 10;

        /// <summary>
        /// Set by the latest client connection. It is the first segment of every store id built
        /// here, the Hybrid cps session id, and the value copied into stores by the two
        /// Set…BasicInfo methods.
        /// </summary>
        public int SessionID { get; set; }

        public CEPCommunicator()
        {
            // The map is built in the constructor, so it exists before BindServer can deliver any
            // message.
            BuildMessageHandlerMap();
        }

        /// <summary>
        /// Handlers are attached before Start so that no connect or message event fires without
        /// them. The request tracker is created only after Start, so a reply that arrives before
        /// that assignment would hit a null tracker; the exception is caught in
        /// HandleResponseFromCEP and only logged.
        /// </summary>
        public void BindServer(PipeServer pipeServer)
        {
            _pipeServer = pipeServer;
            _pipeServer.ClientConnectedEvent += ClientConnectedHandler;
            _pipeServer.MessageReceivedEvent += ClientMessageHandler;
            _pipeServer.ClientDisconnectedEvent += ClientDisconnectedHandler;
            _pipeServer.Start();
            _requestTracker = new RequestTracker(_pipeServer, tracePrefix);
        }

        private void BuildMessageHandlerMap()
        {
            messageHandler = new Dictionary<CepMessageActionType, Action<string, string, Guid>>
            {
                { CepMessageActionType.UpdateSRAgent, HandleUpdateSRAgent_CEP2SR },
                { CepMessageActionType.ManageRecording, HandleManageRecording_CEP2SR },
                { CepMessageActionType.SendEventToSRAgent, HandleEventFromCEP_CEP2SR },
                { CepMessageActionType.NotifySRAgent, HandleNotifySRAgent_CEP2SR },
            };
        }

        public void ClientConnectedHandler(object sender, ClientConnectedEventArgs args)
        {
            // The connecting client's session id replaces any earlier value, so store ids built
            // after this point use it.
            SessionID = args.ClientSessionID;
            Log.LOG_TRACE(tracePrefix + " " + args.ClientId + " connected to " + (sender as PipeServer)?.ServerId);
            // Passes the new client id to the store holder. The reconnect branches in the handlers
            // also set namedPipeClientID on the store they resolve.
            SRAgentService.StoreHolder.UpdateMonitoredStoresClientId(args.ClientId);
        }

        public void ClientDisconnectedHandler(object sender, ClientDisconnectedEventArgs args)
        {
            Log.LOG_TRACE(tracePrefix + " " + args.ClientId + " disconnect");
            Log.Write(tracePrefix + " " + args.ClientId + " disconnect");

            // All store bookkeeping for the disconnect happens in HandleDisconnection, which
            // catches and logs its own exceptions, so the pipe server's event never receives one
            // from here.
            HandleDisconnection(args.ClientId);
        }

        /// <summary>
        /// Handles CEP disconnection by opening a monitoring window for every store of the disconnected client
        /// </summary>
        private void HandleDisconnection(string clientId)
        {
            // An exception from any single store, such as a failing monitor start, stops the loop
            // for the remaining stores and skips clearing CurrentStore. It is only logged.
            try
            {
                // Find ALL CEP/Hybrid stores connected to this client (not just the single CurrentStore)
                // This ensures we handle multiple stores sharing the same named pipe connection
                var cepStoresForClient = SRAgentService.StoreHolder.StoresDic.Values
                    .Where(s => (s.StoreType == C2S_StoreType.Cep || s.StoreType == C2S_StoreType.Hybrid)
                                && s.namedPipeClientID == clientId)
                    .ToList();

                Log.LOG_TRACE($"{tracePrefix} Found {cepStoresForClient.Count} CEP/Hybrid store(s) for client {clientId} after disconnection",
                              new ConcurrentDictionary<string, string> { [Log.TC_ClientId] = clientId });
                Log.Write($"{tracePrefix} Found {cepStoresForClient.Count} CEP/Hybrid store(s) for client {clientId} after disconnection");

                foreach (var store in cepStoresForClient)
                {
                    // This value only feeds the log text. Monitoring is started for every matching
                    // store whether or not it is already monitored, and a repeated start is left
                    // to StartMonitoringDisconnectedStore.
                    bool alreadyMonitored = SRAgentService.StoreHolder.IsStoreBeingMonitored(store.StoreId);

                    // The TCP state is logged but does not change the decision: a store that is
                    // still recording is monitored like any other.
                    string tcpConnectionState = store.HasSRGraphicsTcpConnection()
                        ? "has active SRGraphics TCP connection (still recording after CEP disconnect)"
                        : "has no active SRGraphics TCP connection";

                    string clientIdDecision = alreadyMonitored
                        ? "already being monitored (clientId was updated from previous disconnection)"
                        : "not yet monitored";

                    Log.LOG_TRACE($"{tracePrefix} Store {store.StoreId} {tcpConnectionState}, {clientIdDecision}, starting {DISCONNECTED_STORE_LIFETIME_MINUTES}-minute monitoring",
                                  new ConcurrentDictionary<string, string> { [Log.TC_ClientId] = clientId, [Log.TC_StoreId] = store.StoreId });
                    Log.Write($"{tracePrefix} Store {store.StoreId} {tcpConnectionState}, {clientIdDecision}, starting {DISCONNECTED_STORE_LIFETIME_MINUTES}-minute monitoring");

                    // Example: a client with two Hybrid stores and one Cep store gets three
                    // monitors, each with a 30-minute lifetime checked every 10 seconds.
                    SRAgentService.StoreHolder.StartMonitoringDisconnectedStore(store, DISCONNECTED_STORE_LIFETIME_MINUTES, DISCONNECTED_STORE_CHECK_INTERVAL_SECONDS);
                }

                    // Cleared so that the next inbound message has to resolve its store again
                    // through GetValidStore or GetValidHybridStore.
                    CurrentStore = null;
            }
            catch (Exception ex)
            {
                Log.LOG_ERROR($"{tracePrefix} Error in HandleDisconnection: {ex}",
                              new ConcurrentDictionary<string, string> { [Log.TC_ClientId] = clientId });
            }
        }

        public void ClientMessageHandler(object sender, MessageReceivedEventArgs args)
        {
            string message = args.Message;
            // Each message gets a fresh log context: the client id goes in first, and the message
            // Id is added once it has been parsed.
            var _logcontext = new ConcurrentDictionary<string, string>();
            _logcontext.TryAdd(Log.TC_ClientId, args.ClientId);

            Log.LOG_TRACE($"{tracePrefix} ClientMessageHandler {message} from {args.ClientId}", _logcontext);

            // Starts as Guid.Empty so the catch blocks can tell whether parsing got far enough to
            // read an Id.
            Guid msgId = Guid.Empty;
            try
            {
                // Only the common envelope is parsed here. The handlers deserialize the same raw
                // string again into their own payload types.
                var cepMsg = JsonConvert.DeserializeObject<Cep2S_MessageBase>(message);
                var messageType = cepMsg.Action;
                msgId = cepMsg.Id;
                _logcontext.TryAdd(Log.TC_MessageId, msgId.ToString());
                // Dispatch rule. An Action means an inbound request. No Action but a non-empty Id
                // means a reply to a request sent from this side. Neither means the message is
                // logged and dropped with no reply.
                if (messageType.HasValue)
                {
                    if (messageHandler.ContainsKey(messageType.Value))
                    {
                        // The handler runs synchronously on the thread that raised the event and
                        // catches its own exceptions, so the catches below mostly see failures in
                        // the envelope parse.
                        messageHandler[messageType.Value].Invoke(message, args.ClientId, msgId);
                    }
                    else
                    {
                        Log.LOG_TRACE($"{tracePrefix} OnMessageReceived. No handler for message Action {cepMsg.Action}, ignore it", _logcontext);
                    }
                }
                else if (msgId != Guid.Empty)
                {
                    // Receive a response to the previously sent message
                    HandleResponseFromCEP(msgId, message, args.ClientId);
                }
                else
                {
                    Log.LOG_TRACE(tracePrefix + " OnMessageReceived. Received unknown message, no action specified and no message Id provided, ignore it", _logcontext);
                }
            }
            catch (JsonSerializationException jsonEx)
            {
                // With no parsed Id a new Guid is generated, so the error reply carries an Id that
                // matches nothing CEP sent.
                msgId = msgId == Guid.Empty ? Guid.NewGuid() : msgId;
                _logcontext.TryAdd(Log.TC_MessageId, msgId.ToString());
                Log.LOG_ERROR($"{tracePrefix} OnMessageReceived exception error: {jsonEx}", _logcontext);

                string path = jsonEx.Path;
                // Takes the quoted text after the word value in the serializer's message and puts
                // it, with the JSON path, in the reply. When nothing matches, the group's Value is
                // empty and the reply shows empty quotes.
                string value = Regex.Match(jsonEx.Message, "value\\s+\"(?<val>.*?)\"").Groups["val"].Value;
                string msgError = $"Field \"{path}\" received invalid value \"{value}\"";

                SendReplyToCep(msgId, args.ClientId, false, CepRecordingErrorCode.InvalidCepMessage, $"SRAgent received invalid message from Cep: {msgError}");
            }
            catch (Exception ex)
            {
                // Every other failure, including malformed JSON that raises JsonReaderException,
                // gets an InvalidCepMessage reply with the raw exception message.
                msgId = msgId == Guid.Empty ? Guid.NewGuid() : msgId;
                _logcontext.TryAdd(Log.TC_MessageId, msgId.ToString());
                Log.LOG_TRACE(tracePrefix + " OnMessageReceived Exception occurred : " + ex.ToString(), _logcontext);
                SendReplyToCep(msgId, args.ClientId, false, CepRecordingErrorCode.InvalidCepMessage, ex.Message);
            }
        }

        #region Message Handlers From CEP
        public void HandleResponseFromCEP(Guid id, string message, string clientId)
        {
            string messageId = id.ToString();
            var _logcontext = new ConcurrentDictionary<string, string>();
            _logcontext.TryAdd(Log.TC_MessageId, messageId);
            _logcontext.TryAdd(Log.TC_ClientId, clientId);
            try
            {
                // The entry is removed before it is completed, so a duplicate reply with the same
                // Id finds nothing and only logs a warning. TrySetResult hands the raw JSON to the
                // code waiting on SendAsync, such as SendRequestForGettingSRContext_SR2CEP.
                if (_requestTracker.TryRemoveRequest(id, out TaskCompletionSource<string> tcs))
                {
                    // Matched, return response
                    tcs.TrySetResult(message);
                    Log.LOG_TRACE(tracePrefix + " Successfully matched response with tracked request Id", _logcontext);
                }
                else
                {
                    // Replies to untracked sends end up here, such as replies to the status
                    // notifications from SendRecordingStatus_SR2CEP, along with duplicate replies.
                    Log.LOG_WARNING(tracePrefix + " No tracing request matching the message ID was found.", _logcontext);
                }
            }
            catch (Exception ex)
            {
                Log.LOG_ERROR(tracePrefix + " Exception occurred in HandleResponseFromCEP : " + ex.ToString(), _logcontext);
            }
        }

        public void HandleUpdateSRAgent_CEP2SR(string message, string clientId, Guid messageId)
        {

            // Declared outside the try because HandleSrContextReply writes it through an out
            // parameter before it throws, and the catches pass the code on. Example: a
            // disabled-recording SrContext leaves RecordingNotEnabled here, and the
            // InvalidOperationException reaches HandleGeneralExceptionInHandler, which keeps that
            // code instead of UnknownError.
            CepRecordingErrorCode errorCode = CepRecordingErrorCode.None;
            try
            {
                Log.LOG_TRACE(tracePrefix + " Enter HandleUpdateSRAgent_CEP2SR", new ConcurrentDictionary<string, string> { [Log.TC_MessageId] = messageId.ToString() });
                Log.Write(tracePrefix + " Enter HandleUpdateSRAgent_CEP2SR");

                var outerMessage = JsonConvert.DeserializeObject<Cep2S_ClientMessage<C2S_UpdateSRAgentPayload>>(message);
                if (outerMessage == null)
                {
                    throw new JsonSerializationException("Invalid message: null deserialized result.");
                }
                var cepSessionId = outerMessage.Payload?.SessionID;
                string email = outerMessage.Payload?.EMail;
                string customerID = outerMessage.Payload?.CustomerID;

                // This lookup also replaces CurrentStore with the found store or null. storeId is
                // SessionID/session Guid/email in lower case, and it is built even when payload
                // fields are missing.
                bool isStoreExist = GetValidStore(email, cepSessionId, messageId.ToString(), out string storeId);

                // Fallbacks for the out parameters. If HandleSrContextReply throws partway, only
                // the outs assigned before the throw change, so an existing store keeps these
                // payload values for the fields the parse never reached.
                Guid? _cepSessionId = cepSessionId;
                string _email = email;
                string _customerId = customerID;
                UserContextInfo userContext = null;
                staTickets? sta = null;

                if (isStoreExist)
                {
                    CurrentStore.AddOrUpdateLogContext(Log.TC_MessageId, messageId.ToString());
                    Log.LOG_TRACE(tracePrefix + " Store " + storeId + " already exists, SRContext is optional",
                                  CurrentStore.LogContext);

                    // For an existing store, a missing or undecodable SrContext is tolerated. Only
                    // ArgumentException is caught, so a disabled-recording
                    // InvalidOperationException still aborts the request with RecordingNotEnabled.
                    try
                    {
                        // checkEmail is false, so the payload email is not compared with the
                        // SrContext email for a store that already exists.
                        HandleSrContextReply(message, C2S_Action.CEP2SR_UpdateSRAgent.ToString(), false, messageId, out _cepSessionId, out _email, out _customerId, out userContext, out sta, out errorCode);
                        Log.LOG_TRACE(tracePrefix + " Successfully parsed SRContext for existing store", CurrentStore.LogContext);
                    }
                    catch (ArgumentException contextEx)
                    {
                        Log.LOG_TRACE(tracePrefix + " SRContext parsing failed for existing store (this is acceptable): " + contextEx.Message, CurrentStore.LogContext);
                        Log.Write(tracePrefix + " SRContext parsing failed for existing store, will use existing store info");
                        // Falls back to the store's current tickets, so SetCepStoreBasicInfo,
                        // which reads sta.Value, receives the tickets the store already holds.
                        sta = CurrentStore?.StaTickets;
                    }
                }
                else
                {
                    Log.LOG_TRACE(tracePrefix + " Store " + storeId + " doesn't exist, SRContext is required",
                                  new ConcurrentDictionary<string, string> { [Log.TC_MessageId] = messageId.ToString() });
                    // A new store requires a decodable SrContext with recording enabled, a ticket,
                    // and an email that matches the payload's ignoring case. Any failure throws
                    // before the lock, so no store is created.
                    HandleSrContextReply(message, C2S_Action.CEP2SR_UpdateSRAgent.ToString(), true, messageId, out _cepSessionId, out _email, out _customerId, out userContext, out sta, out errorCode);
                }

                // The lock covers creation, rebinding and TryAddStore, so code that also takes
                // _storeLock never sees a half-updated store. Returning inside the lock still
                // releases it.
                lock (SRAgentService.StoreHolder._storeLock)
                {
                    if (!isStoreExist)
                    {
                        // init a new store
                        CurrentStore = new ObrotroStore();
                        // A new store gets its customer, store and message ids in the log context
                        // before any field is set.
                        CurrentStore.AddOrUpdateLogContext(Log.TC_CustomerId, _customerId);
                        CurrentStore.AddOrUpdateLogContext(Log.TC_StoreId, storeId);
                        CurrentStore.AddOrUpdateLogContext(Log.TC_MessageId, messageId.ToString());
                    }
                    else
                    {
                        Log.LOG_TRACE(tracePrefix + " CEP reconnected for store " + storeId + ", stopping monitoring if active", CurrentStore.LogContext);
                        Log.Write(tracePrefix + " CEP reconnected for store " + storeId + ", stopping monitoring if active");
                        // Monitoring left over from an earlier disconnect is stopped first, before
                        // the store is reused for the reconnected client.
                        SRAgentService.StoreHolder.StopMonitoringStore(storeId);

                        // Preserve recording state when SRGraphics TCP connection still exists
                        if (CurrentStore.HasSRGraphicsTcpConnection())
                        {
                            Log.LOG_TRACE(tracePrefix + " Store " + storeId + " still has active SRGraphics TCP connection after CEP reconnect, preserving recording state to avoid fileID reset", CurrentStore.LogContext);
                            Log.Write(tracePrefix + " Store " + storeId + " still has active SRGraphics TCP connection after CEP reconnect, preserving recording state to avoid fileID reset");
                            CurrentStore.namedPipeClientID = clientId; // Update pipe client ID to new connection
                            // The early reply is identical to the full-path success reply, so CEP
                            // cannot tell whether the store fields were refreshed.
                            SendReplyToCep(messageId, clientId, true, CepRecordingErrorCode.None, StringEnumHelper.GetStringValue(CepMessageActionType.UpdateSRAgent));
                            return; // Keep isInCepRecording=true and current recording state (no fileID reset)
                        }

                        Log.LOG_TRACE(tracePrefix + " Store " + storeId + " has no SRGraphics TCP connection after CEP reconnect, will update store information", CurrentStore.LogContext);
                        Log.Write(tracePrefix + " Store " + storeId + " has no SRGraphics TCP connection after CEP reconnect, will update store information");
                    }

                    // Overwrites every Cep field of CurrentStore, new or existing, with the values
                    // gathered above, including StoreType and the pipe client id.
                    SetCepStoreBasicInfo(storeId, _customerId, _email, sta, clientId);

                    // Called for existing stores as well. What happens to a store already in
                    // StoresDic is decided by the store holder.
                    SRAgentService.StoreHolder.TryAddStore(CurrentStore);
                    Log.LOG_TRACE(tracePrefix + $" successfully to {(isStoreExist ? "update the store" : "add a new store")}: {storeId}",
                                 Log.CreateTC(CurrentStore.LogContext));

                    SendReplyToCep(messageId, clientId, true, CepRecordingErrorCode.None, StringEnumHelper.GetStringValue(CepMessageActionType.UpdateSRAgent));
                }
            }
            catch (JsonSerializationException jsonEx)
            {
                // Exception routing shared by all handlers. Serialization errors report the bad
                // field. Argument errors keep a code set during validation or fall back to
                // InvalidCepMessage. Anything else keeps such a code or falls back to
                // UnknownError.
                HandleSerializationExceptionInHandler(clientId, messageId, jsonEx, StringEnumHelper.GetStringValue(CepMessageActionType.UpdateSRAgent));
            }
            catch (ArgumentException argEx)
            {
                HandleArgumentExceptionInHandler(clientId, messageId, ref errorCode, argEx, StringEnumHelper.GetStringValue(CepMessageActionType.UpdateSRAgent));
            }
            catch (Exception ex)
            {
                HandleGeneralExceptionInHandler(clientId, messageId, errorCode, ex, StringEnumHelper.GetStringValue(CepMessageActionType.UpdateSRAgent));
            }
        }

        public void HandleNotifySRAgent_CEP2SR(string message, string clientId, Guid messageId)
        {
            CepRecordingErrorCode errorCode = CepRecordingErrorCode.None;
            try
            {
                Log.LOG_TRACE(tracePrefix + " Enter HandleNotifySRAgent_CEP2SR", new ConcurrentDictionary<string, string> { [Log.TC_MessageId] = messageId.ToString() });
                Log.Write(tracePrefix + " Enter HandleNotifySRAgent_CEP2SR");

                var outerMessage = JsonConvert.DeserializeObject<Cep2S_ClientMessage<C2S_NotifySRAgentPayload>>(message);
                if (outerMessage == null)
                {
                    throw new JsonSerializationException("Invalid message: null deserialized result.");
                }

                // The cps session id comes from the pipe connection, not from the payload, so the
                // Hybrid store id is SessionID/customer/display name.
                int cpsSessionId = SessionID;
                string userDisplayName = outerMessage.Payload?.UserDisplayName;
                string customerID = outerMessage.Payload?.CustomerID;
                string srContextString = outerMessage.Payload?.SrContext;

                // Example: SessionID 3, customer "CUST" and display name "Desk One" give the store
                // id "3/cust/desk one". The lookup also replaces CurrentStore.
                bool isStoreExist = GetValidHybridStore(userDisplayName, cpsSessionId, customerID, messageId.ToString(), out var storeId);

                // These play the same fallback role as in HandleUpdateSRAgent_CEP2SR.
                // recordPolicyResult stays null unless the parse or the existing store supplies
                // one.
                int defaultCpsSessionId = cpsSessionId;
                string defaultUserDisplayName = userDisplayName;
                string defaultCustomerId = customerID;

                UserContextInfo userContext = null;
                staTickets? sta = null;
                EndPointRecordPolicyResult recordPolicyResult = null;

                // Empty SrContext = CEP logoff/stop signal, only relevant for Hybrid store
                if (string.IsNullOrEmpty(srContextString))
                {
                    Log.LOG_TRACE($"{tracePrefix} NotifySRAgent received with empty SrContext (logoff signal) for user '{userDisplayName}', store {(isStoreExist ? "exists - will dispose" : "does not exist - no-op")}",
                                  new ConcurrentDictionary<string, string> { ["message-Id"] = messageId.ToString() });
                    Log.Write($"{tracePrefix} NotifySRAgent received with empty SrContext (logoff signal) for user '{userDisplayName}', store {(isStoreExist ? "exists - will dispose" : "does not exist - no-op")}");

                    // A logoff for a store that is not held still gets a success reply, so a
                    // repeated logoff also succeeds.
                    if (isStoreExist)
                    {
                        lock (SRAgentService.StoreHolder._storeLock)
                        {
                            // Monitoring is stopped before removal so no monitor is left for a
                            // store the holder no longer keeps. CurrentStore is cleared because it
                            // pointed at the removed store.
                            SRAgentService.StoreHolder.StopMonitoringStore(storeId);
                            SRAgentService.StoreHolder.TryRemoveStore(CurrentStore);
                            CurrentStore = null;
                        }
                        Log.LOG_TRACE(tracePrefix + " Disposed Hybrid store " + storeId + " on logoff",
                                      new ConcurrentDictionary<string, string> { ["message-Id"] = messageId.ToString() });
                        Log.Write(tracePrefix + " Disposed Hybrid store " + storeId + " on logoff");
                    }

                    SendReplyToCep(messageId, clientId, true, CepRecordingErrorCode.None,
                                   StringEnumHelper.GetStringValue(CepMessageActionType.NotifySRAgent));
                    return;
                }

                if (isStoreExist)
                {
                    CurrentStore.AddOrUpdateLogContext(Log.TC_MessageId, messageId.ToString());
                    Log.LOG_TRACE(tracePrefix + " Store " + storeId + " already exists, SRContext is optional",
                                  CurrentStore.LogContext);
                    Log.Write(tracePrefix + " Store " + storeId + " already exists, SRContext is optional");

                    try
                    {
                        HandleHybridSrContextReply(message, C2S_Action.CEP2SR_NotifySRAgent.ToString(), messageId, out defaultCpsSessionId, out defaultUserDisplayName, out defaultCustomerId, out userContext, out sta, out recordPolicyResult, out errorCode);
                        Log.LOG_TRACE(tracePrefix + " Successfully parsed SRContext for existing store", CurrentStore.LogContext);
                    }
                    catch (ArgumentException contextEx)
                    {
                        Log.LOG_TRACE(tracePrefix + " SRContext parsing failed for existing store (this is acceptable): " + contextEx.Message, CurrentStore.LogContext);
                        Log.Write(tracePrefix + " SRContext parsing failed for existing store, will use existing store info");
                        // The store's own tickets and policy are used on this path.
                        sta = CurrentStore?.StaTickets;
                        recordPolicyResult = CurrentStore?.EndPointPolicy?.retPolicy;
                    }
                }
                else
                {
                    Log.LOG_TRACE($"{tracePrefix} Store {storeId} doesn't exist, SRContext is required",
                                  new ConcurrentDictionary<string, string> { [Log.TC_MessageId] = messageId.ToString() });

                    // A new Hybrid store requires a decodable SrContext with recording enabled, a
                    // ticket and a non-blank display name. This path has no email cross-check.
                    HandleHybridSrContextReply(message, C2S_Action.CEP2SR_NotifySRAgent.ToString(), messageId, out defaultCpsSessionId, out defaultUserDisplayName, out defaultCustomerId, out userContext, out sta, out recordPolicyResult, out errorCode);
                }

                // For existing stores: preserve recording state when SRGraphics TCP connection is active and skip creating new store; For new stores: create new ObrotroStore and continue setup below
                lock (SRAgentService.StoreHolder._storeLock)
                {
                    if (!isStoreExist)
                    {
                        CurrentStore = new ObrotroStore();
                        CurrentStore.AddOrUpdateLogContext(Log.TC_StoreId, storeId);
                        CurrentStore.AddOrUpdateLogContext(Log.TC_MessageId, messageId.ToString());
                    }
                    else
                    {
                        Log.LOG_TRACE(tracePrefix + " Hybrid reconnected for store " + storeId + ", stopping monitoring if active", CurrentStore.LogContext);
                        Log.Write(tracePrefix + " hybrid reconnected for store " + storeId + ", stopping monitoring if active");
                        // As on the Cep path, monitoring from an earlier disconnect is stopped
                        // before the store is reused.
                        SRAgentService.StoreHolder.StopMonitoringStore(storeId);

                        // Preserve recording state when SRGraphics TCP connection still exists
                        if (CurrentStore.HasSRGraphicsTcpConnection())
                        {
                            Log.LOG_TRACE(tracePrefix + " Store " + storeId + " still has active SRGraphics TCP connection after CEP reconnect, preserving recording state to avoid fileID reset", CurrentStore.LogContext);
                            Log.Write(tracePrefix + " Store " + storeId + " still has active SRGraphics TCP connection after CEP reconnect, preserving recording state to avoid fileID reset");
                            CurrentStore.namedPipeClientID = clientId; // Update pipe client ID to new connection
                            SendReplyToCep(messageId, clientId, true, CepRecordingErrorCode.None, StringEnumHelper.GetStringValue(CepMessageActionType.NotifySRAgent));
                            return; // Keep existing recording state (no fileID reset)
                        }

                        Log.LOG_TRACE(tracePrefix + " Store " + storeId + " has no SRGraphics TCP connection after CEP reconnect, will update store information", CurrentStore.LogContext);
                        Log.Write(tracePrefix + " Store " + storeId + " has no SRGraphics TCP connection after CEP reconnect, will update store information");
                    }

                    // Besides writing the fields, this applies the record policy and starts the
                    // STA refresh loop on the store.
                    SetHybridStoreBasicInfo(storeId, defaultCustomerId, defaultUserDisplayName, sta, recordPolicyResult, clientId);

                    SRAgentService.StoreHolder.TryAddStore(CurrentStore);
                    Log.LOG_TRACE(tracePrefix + $" successfully to {(isStoreExist ? "update the store" : "add a new store")}: {storeId}",
                                 Log.CreateTC(CurrentStore.LogContext));
                    SendReplyToCep(messageId, clientId, true, CepRecordingErrorCode.None, StringEnumHelper.GetStringValue(CepMessageActionType.NotifySRAgent));
                }
            }
            catch (JsonSerializationException jsonEx)
            {
                HandleSerializationExceptionInHandler(clientId, messageId, jsonEx, StringEnumHelper.GetStringValue(CepMessageActionType.NotifySRAgent));
            }
            catch (ArgumentException argEx)
            {
                HandleArgumentExceptionInHandler(clientId, messageId, ref errorCode, argEx, StringEnumHelper.GetStringValue(CepMessageActionType.NotifySRAgent));
            }
            catch (Exception ex)
            {
                HandleGeneralExceptionInHandler(clientId, messageId, errorCode, ex, StringEnumHelper.GetStringValue(CepMessageActionType.NotifySRAgent));
            }
        }

        /// <summary>
        /// Parses an UpdateSRAgent-shaped envelope, decodes its SrContext and validates it. Values
        /// come back through out parameters, and the method throws on the first failed check with
        /// errorCode already set. The checks run in this order: non-empty SrContext, decode,
        /// session Guid and email present, email match when checkEmail is true, recording enabled,
        /// non-default ticket. Only the not-enabled case throws InvalidOperationException; the
        /// others throw ArgumentException, which the existing-store paths tolerate.
        /// </summary>
        private void HandleSrContextReply(string message, string messageName, bool checkEmail, Guid msgId, out Guid? cepSessionId, out string email, out string customerId, out UserContextInfo userContext, out staTickets? sta, out CepRecordingErrorCode errorCode, bool isHybridStore = false)
        {
            errorCode = CepRecordingErrorCode.None;
            // The message is deserialized here even though handlers have already done so, because
            // this method is also given reply JSON returned by SendAsync.
            var outerMessage = JsonConvert.DeserializeObject<Cep2S_ClientMessage<C2S_UpdateSRAgentPayload>>(message)
                ?? throw new JsonSerializationException("Invalid message: null deserialized result.");
            cepSessionId = outerMessage.Payload?.SessionID;
            var srContextString = outerMessage.Payload?.SrContext;
            customerId = outerMessage.Payload?.CustomerID;

            if (string.IsNullOrEmpty(srContextString))
            {
                errorCode = CepRecordingErrorCode.InvalidSrContext;
                throw new ArgumentException($"Invalid {messageName} message(srContextString is empty)");
            }
            C2S_GetSRContextRealReply reply = null;
            try
            {
                // Any decode failure becomes ArgumentException with InvalidSrContext, and the
                // original exception is not kept.
                reply = SessionRecordingAgent.SRMessages.CepMessage.ProcessSrContext.DecodeSRContext(srContextString, msgId.ToString(), isHybridStore);
            }
            catch (Exception)
            {
                errorCode = CepRecordingErrorCode.InvalidSrContext;
                throw new ArgumentException($"Invalid {messageName} message(failed to decode srContextString)");
            }
            userContext = reply?.UserContext;
            // A missing reply, missing session info or missing Enabled flag all count as disabled.
            bool isRecordingEnabled = reply?.SessionRecordingInfo?.Enabled ?? false;
            sta = reply?.SessionRecordingInfo?.StaTicket;

            email = outerMessage.Payload?.EMail;
            string emailInSrContext = userContext?.User?.Email;

            if (!IsMessageValid(email, cepSessionId, messageName, msgId.ToString()))
            {
                errorCode = CepRecordingErrorCode.InvalidCepMessage;
                throw new ArgumentException("SessionId or email is not specified");
            }
            // Compared ignoring case under the invariant culture. Two nulls would compare equal,
            // but a null payload email has already failed IsMessageValid above.
            if (checkEmail && !string.Equals(email, emailInSrContext, StringComparison.InvariantCultureIgnoreCase))
            {
                errorCode = CepRecordingErrorCode.InvalidCepMessage;
                throw new ArgumentException($"Invalid {messageName} message(Email in SrContext does not match the one in payload)");
            }
            if (!isRecordingEnabled)
            {
                errorCode = CepRecordingErrorCode.RecordingNotEnabled;
                throw new InvalidOperationException($"Invalid {messageName} message(Session recording is not enabled for {email})");
            }
            // A ticket equal to default(staTickets) is rejected like a missing one, so a caller
            // that gets past this method can use sta.Value.
            if (!sta.HasValue || sta.Equals(default(staTickets)))
            {
                errorCode = CepRecordingErrorCode.InvalidSrContext;
                throw new ArgumentException($"Invalid {messageName} message(No STATicket in SrContext)");
            }
        }

        /// <summary>
        /// Hybrid counterpart of HandleSrContextReply. It reads a NotifySRAgent envelope, always
        /// decodes with the Hybrid flag, takes the cps session id from SessionID, and also returns
        /// the endpoint recording policy. It checks a non-blank display name, then recording
        /// enabled, then a non-default ticket; the policy itself is not checked.
        /// </summary>
        private void HandleHybridSrContextReply(string message, string messageName, Guid msgId, out int cpsSessionId, out string userDisplayName, out string customerId, out UserContextInfo userContext, out staTickets? sta, out EndPointRecordPolicyResult recordPolicyResult, out CepRecordingErrorCode errorCode)
        {
            errorCode = CepRecordingErrorCode.None;
            var outerMessage = JsonConvert.DeserializeObject<Cep2S_ClientMessage<C2S_NotifySRAgentPayload>>(message)
                ?? throw new JsonSerializationException("Invalid message: null deserialized result.");
            cpsSessionId = SessionID;
            var srContextString = outerMessage.Payload?.SrContext;
            customerId = outerMessage.Payload?.CustomerID;

            if (string.IsNullOrEmpty(srContextString))
            {
                errorCode = CepRecordingErrorCode.InvalidSrContext;
                throw new ArgumentException($"Invalid {messageName} message(srContextString is empty)");
            }
            C2S_GetSRContextRealReply reply = null;
            try
            {
                reply = SessionRecordingAgent.SRMessages.CepMessage.ProcessSrContext.DecodeSRContext(srContextString, msgId.ToString(), true);
            }
            catch (Exception)
            {
                errorCode = CepRecordingErrorCode.InvalidSrContext;
                throw new ArgumentException($"Invalid {messageName} message(failed to decode srContextString)");
            }
            userContext = reply?.UserContext;
            bool isRecordingEnabled = reply?.SessionRecordingInfo?.Enabled ?? false;
            sta = reply?.SessionRecordingInfo?.StaTicket;
            recordPolicyResult = reply?.SessionRecordingInfo?.EndpointRecordingPolicy;

            userDisplayName = outerMessage.Payload?.UserDisplayName;

            if (!IsHybridMessageValid(userDisplayName, cpsSessionId, messageName, msgId.ToString()))
            {
                errorCode = CepRecordingErrorCode.InvalidCepMessage;
                throw new ArgumentException("cpsSessionId or userName is not specified");
            }
            if (!isRecordingEnabled)
            {
                errorCode = CepRecordingErrorCode.RecordingNotEnabled;
                throw new InvalidOperationException($"Invalid {messageName} message(Session recording is not enabled for {userDisplayName})");
            }
            if (!sta.HasValue || sta.Equals(default(staTickets)))
            {
                errorCode = CepRecordingErrorCode.InvalidSrContext;
                throw new ArgumentException($"Invalid {messageName} message(No STATicket in SrContext)");
            }
        }

        private void SendReplyToCep(Guid msgId, string clientId, bool success, CepRecordingErrorCode errorcode, string msg = "")
        {

            // Action is null and the Id echoes the request's. A success reply carries only a
            // description and a failure only an error code and message. Example: msg set to the
            // action's string value gives that value followed by " completed successfully.".
            var responseMessage = new S2Cep_ServerMessage<S2C_ResponsePayload>(null, msgId)
            {
                Payload = success ?
                                        new S2C_ResponsePayload
                                        {
                                            Success = success,
                                            Description = msg + " completed successfully."
                                        } :
                                        new S2C_ResponsePayload
                                        {
                                            Success = success,
                                            Error = new ErrorInfo
                                            {
                                                Code = errorcode,
                                                ErrorMessage = msg
                                            }
                                        }
            };
            // Runs on the caller's thread. Exceptions from SendMessage are not caught here, so
            // they surface in the calling method.
            _pipeServer.SendMessage(JsonConvert.SerializeObject(responseMessage), clientId);
        }

        /// <summary>
        /// handle recording preference from Cep.
        /// </summary>
        public void HandleManageRecording_CEP2SR(string message, string clientId, Guid messageId)
        {
            CepRecordingErrorCode errorCode = CepRecordingErrorCode.None;
            string errorExplanation = string.Empty;
            try
            {
                Log.LOG_TRACE(tracePrefix + " Enter HandleManageRecording_CEP2SR", new ConcurrentDictionary<string, string> { [Log.TC_MessageId] = messageId.ToString() });
                Log.Write(tracePrefix + " Enter HandleManageRecording_CEP2SR");

                var outerMessage = JsonConvert.DeserializeObject<Cep2S_ClientMessage<C2S_ManageRecordingPayload>>(message);
                if (outerMessage == null)
                {
                    throw new ArgumentException("Invalid message: null deserialized result.");
                }
                var command = outerMessage?.Payload?.Command;
                var email = outerMessage?.Payload?.Email;
                var sessionId = outerMessage?.Payload?.SessionID;

                // A missing email or session Guid throws with errorCode still None, which
                // HandleArgumentExceptionInHandler turns into InvalidCepMessage.
                if (!IsMessageValid(email, sessionId, C2S_Action.CEP2SR_ManageRecording.ToString(), messageId.ToString()))
                {
                    throw new ArgumentException("No valid store");
                }
                // The store must already exist, which the log text ties to an earlier
                // UpdateSRAgent for the same session and email. The lookup also replaces
                // CurrentStore.
                if(!GetValidStore(email, sessionId, messageId.ToString(), out string storeId))
                {
                    Log.LOG_ERROR($"{tracePrefix} {C2S_Action.CEP2SR_ManageRecording} error: " +
                                  $"No valid store(storeId:{storeId}) is found. Please check if the" +
                                  $" Cep2SrAgent-UpdateSRAgent message has been successfully processed.",
                                  new ConcurrentDictionary<string, string> { [Log.TC_MessageId] = messageId.ToString() });
                    throw new ArgumentException("No valid store");
                }

                CurrentStore.AddOrUpdateLogContext(Log.TC_MessageId, messageId.ToString());

                //if store is being monitored, CEP has reconnect, we need to stop monitoring it
                if (SRAgentService.StoreHolder.IsStoreBeingMonitored(storeId))
                {
                    Log.LOG_TRACE($"{tracePrefix} CEP reconnected via ManageRecording for store {storeId}, stopping monitoring", CurrentStore.LogContext);
                    Log.Write($"{tracePrefix} CEP reconnected via ManageRecording for store {storeId}, stopping monitoring");
                    SRAgentService.StoreHolder.StopMonitoringStore(storeId);

                    // Only the client id is rebound here. Unlike the UpdateSRAgent path, the
                    // store's other fields stay as they were.
                    lock (SRAgentService.StoreHolder._storeLock)
                    {
                        if (CurrentStore != null)
                        {
                            CurrentStore.namedPipeClientID = clientId;
                            Log.LOG_TRACE($"{tracePrefix} Updated clientId for store {storeId}", CurrentStore.LogContext);
                        }
                    }
                }

                // This check comes after monitoring is stopped and the client is rebound, so a
                // request with no command still reattaches a monitored store before it fails with
                // InvalidCommand.
                if (!command.HasValue)
                {
                    errorCode = CepRecordingErrorCode.InvalidCommand;
                    throw new ArgumentException("Command is not specified");
                }

                Log.LOG_TRACE($"{tracePrefix} Received CepRecording command:{command.Value}.", CurrentStore.LogContext);
                Log.Write($"{tracePrefix} Received CepRecording command:{command.Value}.");

                // Execution, the error code and the explanation all come from the store holder.
                // The explanation is sent as the reply text in both outcomes, and on success it
                // becomes the prefix of the description.
                bool success = SRAgentService.StoreHolder.TryExecuteCepRecordingCommand(CurrentStore,
                                                                  command.Value,
                                                                  DEFAULT_RECORDING_APPS,
                                                                  DEFAULT_ROLLOVER_FILE_SIZE_MB,
                                                                  DEFAULT_ROLLOVER_TIME_HOUR,
                                                                  out errorCode,
                                                                  out errorExplanation);

                SendReplyToCep(messageId, clientId, success, errorCode, errorExplanation);
            }
            catch (JsonSerializationException jsonEx)
            {
                HandleSerializationExceptionInHandler(clientId, messageId, jsonEx, StringEnumHelper.GetStringValue(CepMessageActionType.ManageRecording));
            }
            catch (ArgumentException argEx)
            {
                HandleArgumentExceptionInHandler(clientId, messageId, ref errorCode, argEx, StringEnumHelper.GetStringValue(CepMessageActionType.ManageRecording));
            }
            catch (Exception ex)
            {
                HandleGeneralExceptionInHandler(clientId, messageId, errorCode, ex, StringEnumHelper.GetStringValue(CepMessageActionType.ManageRecording));
            }
        }

        /// <summary>
        /// handle event reporting to SRAgent.
        /// </summary>
        public void HandleEventFromCEP_CEP2SR(string message, string clientId, Guid messageId)
        {
            CepRecordingErrorCode errorCode = CepRecordingErrorCode.None;
            string errorExplanation = string.Empty;
            try
            {
                Log.LOG_TRACE(tracePrefix + " Enter HandleEventFromCEP_CEP2SR", new ConcurrentDictionary<string, string> { [Log.TC_ClientId] = clientId });
                Log.Write(tracePrefix + " Enter HandleEventFromCEP_CEP2SR");

                var outerMessage = JsonConvert.DeserializeObject<Cep2S_ClientMessage<C2S_SendEventToSRAgentPayload>>(message);
                if (outerMessage == null)
                {
                    throw new ArgumentException("Invalid message: null deserialized result.");
                }
                var email = outerMessage?.Payload?.Email;
                var sessionId = outerMessage?.Payload?.SessionID;
                // not supported.
                _ = email;
                _ = sessionId;
                // The reply uses its own payload type, StatusCode 1 with a not-supported text,
                // rather than SendReplyToCep's success or error shape.
                var replyMessage = new S2Cep_ServerMessage<CepRecordingEventResponsePayload>(null, messageId)
                {
                    Payload = new CepRecordingEventResponsePayload
                    {
                        StatusCode = 1,
                        Message = StringEnumHelper.GetStringValue(CepMessageActionType.SendEventToSRAgent) + " is not supported currently."
                    }
                };
                _pipeServer.SendMessage(JsonConvert.SerializeObject(replyMessage), clientId);
            }
            catch (JsonSerializationException jsonEx)
            {
                HandleSerializationExceptionInHandler(clientId, messageId, jsonEx, StringEnumHelper.GetStringValue(CepMessageActionType.SendEventToSRAgent));
            }
            catch (ArgumentException argEx)
            {
                HandleArgumentExceptionInHandler(clientId, messageId, ref errorCode, argEx, StringEnumHelper.GetStringValue(CepMessageActionType.SendEventToSRAgent));
            }
            catch (Exception ex)
            {
                HandleGeneralExceptionInHandler(clientId, messageId, errorCode, ex, StringEnumHelper.GetStringValue(CepMessageActionType.SendEventToSRAgent));
            }
        }
        #endregion Message Handlers From CEP


        #region Send Request to CEP
        public void SendRecordingStatus_SR2CEP(RecordingStatusPayload payload, string clientId)
        {
            try
            {
                // CurrentStore supplies only the log context. The message goes to the clientId
                // argument, which need not be CurrentStore's client.
                Log.LOG_TRACE(tracePrefix + " Enter SendRecordingStatus_SR2CEP", Log.CreateTC(CurrentStore.LogContext));
                Log.Write(tracePrefix + " Enter SendRecordingStatus_SR2CEP");

                // A new Id is generated and nothing is tracked, so any reply CEP sends with this
                // Id reaches HandleResponseFromCEP and is logged as unmatched.
                var serverMessage = new S2C_NotifyRecordingStatusMessagePayload
                {
                    Id = Guid.NewGuid().ToString(),
                    Action = CepMessageActionType.NotifyRecordingStatus,
                    Payload = payload
                };

                _pipeServer.SendMessage(JsonConvert.SerializeObject(serverMessage), clientId);
            }
            catch (Exception ex)
            {
                // Any exception, including one from reading CurrentStore, is only traced. The
                // caller is never told the send failed.
                Log.LOG_TRACE(tracePrefix + " Exception occurred in SendRecordingStatus_SR2CEP : " + ex.ToString(), Log.CreateTC(clientId: clientId));
            }
        }

        public void SendRequestForGettingSRContext_SR2CEP(string clientId)
        {
            Guid msgId = Guid.NewGuid();

            // StoreUrl holds the store id written by the Set…BasicInfo methods, so splitting on
            // '/' gives the connection session, then the session Guid or customer, then the email
            // or display name. Example for a Cep store: "3/g/e" splits into ["3", "g", "e"].
            string storeId = CurrentStore.StoreUrl;
            string[] splits = storeId.Split('/');

            if (CurrentStore?.StoreType == C2S_StoreType.Hybrid)
            {
                SendFetchSRContextForHybrid(clientId, msgId, storeId, splits);
                return;
            }

            // Fewer than two segments give Guid.Empty and fewer than three give an empty email.
            // Both then fail IsMessageValid, so no request is sent.
            Guid sessionID = splits.Length >= 2 ? Guid.Parse(splits[1]) : Guid.Empty;
            string email = splits.Length >= 3 ? splits[2] : "";
            CepRecordingErrorCode errorCode = CepRecordingErrorCode.None;

            if (!IsMessageValid(email, sessionID, C2S_Action.SR2CEP_FetchSRContext.ToString(), msgId.ToString()))
            {
                Log.LOG_ERROR($"{tracePrefix} Invalid storeId", Log.CreateTC(messageId: msgId.ToString()));
                return;
            }
            CurrentStore.AddOrUpdateLogContext(Log.TC_MessageId, msgId.ToString());
            // Sent in the request, then overwritten by HandleSrContextReply's out parameter with
            // the CustomerID from the reply.
            string customerID = CurrentStore.CustomerId;
            // Another event thread may switch CurrentStore while the reply is awaited.
            ObrotroStore store = CurrentStore;
            try
            {
                Log.LOG_TRACE(tracePrefix + " Enter SendRequestForGettingSRContext_SR2CEP", Log.CreateTC(CurrentStore.LogContext));
                Log.Write(tracePrefix + " Enter SendRequestForGettingSRContext_SR2CEP");

                var message = new S2Cep_ServerMessage<S2C_FetchSRContextualPayload>(CepMessageActionType.FetchSRContext, msgId);

                // The actual request is a separate JSON object with its own RequestId, UTF-8
                // encoded and Base64-wrapped into SrContext. The wait is keyed on msgId, not on
                // RequestId.
                var requestJson = JsonConvert.SerializeObject(new S2C_FetchSRContextualRequest
                {
                    Command = "GetSRContextualInfo",
                    RequestId = Guid.NewGuid(),
                    Payload = new S2C_FetchSRContextualRealPayload
                    {
                        SessionID = sessionID,
                        Email = email,
                        CustomerID = customerID
                    }
                });
                var payload = new S2C_FetchSRContextualPayload
                {
                    SrContext = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(requestJson))
                };

                // Blocks this thread until the tracked reply completes the request or the
                // tracker's 10000 limit runs out. Any exception from the wait lands in the generic
                // catch and is only traced.
                string jsonStr = _requestTracker.SendAsync(payload, CepMessageActionType.FetchSRContext, CurrentStore.LogContext, msgId, storeId, DEFAULT_TIMEOUT_SECONDS * 1000, clientId).GetAwaiter().GetResult();

                Log.LOG_TRACE(tracePrefix + " Successfully sent FetchSRContext request and received response", Log.CreateTC(CurrentStore.LogContext));

                // Parse the SRContext from the response to get the real SRServerAddress and TLS thumbprint
                Guid? _sessionId;
                string _email;
                UserContextInfo _userContext;
                staTickets? sta;
                // checkEmail is false, but the reply still needs a session Guid, an email,
                // recording enabled and a ticket. Any failure throws before the lock, so the store
                // stays as it was.
                HandleSrContextReply(jsonStr, C2S_Action.SR2CEP_FetchSRContext.ToString(), false, msgId, out _sessionId, out _email, out customerID, out _userContext, out sta, out errorCode);

                lock (SRAgentService.StoreHolder._storeLock)
                {
                    // This rewrites every Cep field, including StoreType, and resets the client id
                    // to this call's client, on the store the request was sent for.
                    CurrentStore = store;
                    SetCepStoreBasicInfo(storeId, customerID, _email, sta, clientId);
                }
            }
            catch (ArgumentException argEx)
            {
                Log.LOG_ERROR($"{tracePrefix} Handle {C2S_Action.SR2CEP_FetchSRContext} response error:{argEx}", Log.CreateTC(messageId: msgId.ToString()));
            }
            catch (Exception ex)
            {
                Log.LOG_TRACE(tracePrefix + " Exception occurred in SendRequestForGettingSRContext_SR2CEP : " + ex.ToString(), Log.CreateTC(messageId: msgId.ToString()));
            }
        }

        /// <summary>
        /// Handles FetchSRContext for Hybrid stores:
        /// sends GetSRContextualInfo to CEP, waits for response, parses the embedded SRContext,
        /// and refreshes the store STA tickets in-place without rebuilding.
        /// </summary>
        private void SendFetchSRContextForHybrid(string clientId, Guid msgId, string storeId, string[] splits)
        {
            // For a Hybrid store id such as "3/cust/desk one", splits[1] is the customer and
            // splits[2] is the display name, which is sent in the Email field.
            string email = splits.Length >= 3 ? splits[2] : "";
            string customerID = splits.Length >= 2 ? splits[1] : "";

            // Missing segments log an error and return without sending anything.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(customerID))
            {
                Log.LOG_ERROR($"{tracePrefix} Invalid Hybrid storeId for FetchSRContext: {storeId}",
                              Log.CreateTC(messageId: msgId.ToString()));
                return;
            }

            CurrentStore.AddOrUpdateLogContext(Log.TC_MessageId, msgId.ToString());
            // Another event thread may switch CurrentStore while the reply is awaited.
            ObrotroStore store = CurrentStore;

            try
            {
                Log.LOG_TRACE(tracePrefix + " Enter SendRequestForGettingSRContext_SR2CEP (Hybrid)",
                              Log.CreateTC(CurrentStore.LogContext));

                // Build GetSRContextualInfo request: Email, CustomerID only (no SessionID for Hybrid)
                var requestJson = JsonConvert.SerializeObject(new S2C_FetchSRContextualRequest
                {
                    Command = "GetSRContextualInfo",
                    RequestId = Guid.NewGuid(),
                    Payload = new S2C_FetchSRContextualRealPayload
                    {
                        SessionID = null,
                        Email = email,
                        CustomerID = customerID
                    }
                });
                var payload = new S2C_FetchSRContextualPayload
                {
                    SrContext = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(requestJson))
                };

                // The same blocking wait as the Cep path, keyed on msgId, which the reply must
                // echo.
                string jsonStr = _requestTracker.SendAsync(payload, CepMessageActionType.FetchSRContext,
                    CurrentStore.LogContext, msgId, storeId, DEFAULT_TIMEOUT_SECONDS * 1000, clientId).GetAwaiter().GetResult();

                Log.LOG_TRACE(tracePrefix + " Successfully sent FetchSRContext request and received response (Hybrid)",
                              Log.CreateTC(CurrentStore.LogContext));

                // Parse the SRContext from the response to get the real STA tickets
                Guid? _sessionId;
                string _email;
                UserContextInfo _userContext;
                staTickets? sta;
                CepRecordingErrorCode errorCode = CepRecordingErrorCode.None;
                // The reply goes through the Cep parser with the Hybrid decode flag, so it has to
                // pass IsMessageValid on the reply's SessionID and EMail. On any failure the store
                // keeps its old tickets.
                HandleSrContextReply(jsonStr, C2S_Action.SR2CEP_FetchSRContext.ToString(),
                                     false, msgId, out _sessionId, out _email, out customerID,
                                     out _userContext, out sta, out errorCode, isHybridStore: true);

                lock (SRAgentService.StoreHolder._storeLock)
                {
                    // Only the tickets of the store captured before the wait are replaced. No
                    // other field is rebuilt, and CurrentStore is not reassigned.
                    if (sta.HasValue)
                    {
                        store.StaTickets = sta.Value;

                        Log.LOG_TRACE(tracePrefix + " Hybrid store STA tickets refreshed via named pipe.",
                                      new ConcurrentDictionary<string, string> { [Log.TC_MessageId] = msgId.ToString() });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LOG_TRACE($"{tracePrefix} Exception occurred in SendRequestForGettingSRContext_SR2CEP (Hybrid): {ex}",
                              Log.CreateTC(messageId: msgId.ToString()));
            }
        }
        private void SetCepStoreBasicInfo(string storeId, string customerId, string email, staTickets? sta, string clientId)
        {
            // sta.Value is read without a check, so sta must have a value when this runs. All
            // fields are written to CurrentStore, so the caller must have set CurrentStore to the
            // intended store first.
            CurrentStore.StoreId = storeId;
            CurrentStore.StoreUrl = storeId;
            CurrentStore.CustomerId = customerId;
            CurrentStore.StoreType = C2S_StoreType.Cep;
            CurrentStore.NetworkType = C2S_StoreReachabilityMode.External;
            CurrentStore.namedPipeClientID = clientId;

            if (sta.Value.STAGatewayAddress != null)
            {
                // Example: STAGatewayAddress "a;;b" splits into ["a", "b"], and "a" becomes
                // GatewayUrl. A null address leaves any earlier GatewayUrl in place.
                string[] _serverList = sta.Value.STAGatewayAddress.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (_serverList.Length > 0)
                {
                    CurrentStore.GatewayUrl = _serverList[0];
                }
            }
            // The HTTP address is normalised first and the WebSocket address is built from that
            // result. A blank result gives an empty WebSocket address.
            CurrentStore.SRServerAddress = UriHelper.NormaliseHttpUrl(sta.Value.SRServerAddress);
            CurrentStore.SRWSServerAddress = string.IsNullOrWhiteSpace(CurrentStore.SRServerAddress)
                ? string.Empty
                : UriHelper.BuildWebSocketUrl(CurrentStore.SRServerAddress);
            CurrentStore.StaTickets = sta.Value;
            // An absolute gateway URI gives its DNS-safe host and its port, and Uri supplies the
            // scheme's default, such as 443 for https, when no port is written. An empty
            // GatewayUrl gives an empty host and port 443. A string that is not an absolute URI
            // makes new Uri throw into the handler's catch.
            if (CurrentStore.GatewayUrl != null && CurrentStore.GatewayUrl.Length > 0)
            {
                CurrentStore.NgsHost = (new Uri(CurrentStore.GatewayUrl)).DnsSafeHost;
                CurrentStore.NgsPort = (new Uri(CurrentStore.GatewayUrl)).Port;
            }
            else
            {
                CurrentStore.NgsHost = "";
                CurrentStore.NgsPort = 443;
            }
            CurrentStore.SessionID = SessionID;
            CurrentStore.UserName = email;
            CurrentStore.namedPipeClientID = clientId;
            // A blank thumbprint keeps whatever thumbprint the store already had.
            if (!string.IsNullOrWhiteSpace(sta.Value.ServerCertThumbprint))
            {
                CurrentStore.TlsThumbprint = sta.Value.ServerCertThumbprint;
            }
        }

        private void SetHybridStoreBasicInfo(string storeId, string customerId, string userDisplayName, staTickets? sta, EndPointRecordPolicyResult recordPolicy, string clientId)
        {
            // A null sta logs and returns before any field is written, so the store keeps its
            // previous values.
            if (!sta.HasValue)
            {
                Log.LOG_ERROR("SetHybridStoreBasicInfo: sta is null, cannot set store info.", CurrentStore.LogContext);
                return;
            }

            CurrentStore.StoreId = storeId;
            CurrentStore.StoreUrl = storeId;
            CurrentStore.CustomerId = customerId;
            CurrentStore.StoreType = C2S_StoreType.Hybrid;
            CurrentStore.NetworkType = C2S_StoreReachabilityMode.External;
            CurrentStore.namedPipeClientID = clientId;

            // GatewayUrl - prefer from endpoint policy; fall back to STAGatewayAddress
            CurrentStore.SRServerAddress = UriHelper.NormaliseHttpUrl(sta.Value.SRServerAddress);
            CurrentStore.SRWSServerAddress = string.IsNullOrWhiteSpace(CurrentStore.SRServerAddress)
                ? string.Empty
                : UriHelper.BuildWebSocketUrl(CurrentStore.SRServerAddress);
            CurrentStore.StaTickets = sta.Value;
            // recordPolicy is dereferenced below without a check, so it must not be null. It
            // supplies the rollover limits and the TLS thumbprint that Cep stores get from
            // elsewhere.
            CurrentStore.EndPointPolicy.retPolicy = recordPolicy;

            CurrentStore.UserAAName = recordPolicy.UserAAName ?? string.Empty;
            CurrentStore.GroupInfos = recordPolicy.GroupNames ?? string.Empty;

            string recordingPolicyGatewayUrl = recordPolicy.GatewayUrl;
            // A blank policy gateway falls back to the first non-empty entry of the ';'-separated
            // STA gateway list. If both are absent, the previous GatewayUrl stays.
            if (!string.IsNullOrWhiteSpace(recordingPolicyGatewayUrl))
            {
                CurrentStore.GatewayUrl = recordingPolicyGatewayUrl;
            }
            else if (sta.Value.STAGatewayAddress != null)
            {
                string[] serverList = sta.Value.STAGatewayAddress.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (serverList.Length > 0)
                {
                    CurrentStore.GatewayUrl = serverList[0];
                }
            }

            if (!string.IsNullOrEmpty(CurrentStore.GatewayUrl))
            {
                CurrentStore.NgsHost = (new Uri(CurrentStore.GatewayUrl)).DnsSafeHost;
                CurrentStore.NgsPort = (new Uri(CurrentStore.GatewayUrl)).Port;
            }
            else
            {
                CurrentStore.NgsHost = "";
                CurrentStore.NgsPort = 443;
            }
            CurrentStore.RolloverFileSizeInMB = recordPolicy.RolloverFileSizeInMB;
            CurrentStore.RolloverTimeInHours = recordPolicy.RolloverTimeInHours;
            // Unlike the Cep path, the thumbprint is always overwritten, with an empty string when
            // the policy has none.
            CurrentStore.TlsThumbprint = recordPolicy.ServerCertThumbprint ?? string.Empty;

            CurrentStore.SessionID = SessionID;
            CurrentStore.UserName = userDisplayName;
            CurrentStore.namedPipeClientID = clientId;

            // The policy runs and the refresh loop starts only after every field above is set.
            // This happens for new stores and for existing stores that take the full update path.
            CurrentStore.ExecuteRecordingPolicyForHybridStore(recordPolicy);

            // start refresh STA task
            CurrentStore.StartHybridStaRefreshLoop();
        }

        private bool GetValidStore(string email, Guid? sessionId, string messageId, out string storeId)
        {
            StringBuilder stringBuilder = new StringBuilder();
            // Example: SessionID 3, session Guid g and an email with capitals give "3/g/" followed
            // by the email in lower case. A null sessionId gives an empty middle segment, as in
            // "3//…".
            stringBuilder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}/{1}/{2}", SessionID, sessionId.ToString(), email);
            storeId = stringBuilder.ToString().ToLowerInvariant();

            lock (SRAgentService.StoreHolder._storeLock)
            {
                // This branch only logs. CurrentStore is replaced below whether or not the log
                // runs.
                if (CurrentStore != null && (CurrentStore.StoreId != storeId || !SRAgentService.StoreHolder.StoresDic.ContainsKey(storeId)))
                {
                    Log.LOG_TRACE($"{tracePrefix} Start to switch store from {CurrentStore.StoreId} to {storeId}", new ConcurrentDictionary<string, string> { [Log.TC_MessageId] = messageId });
                    Log.Write($"{tracePrefix} Start to switch store from {CurrentStore.StoreId} to {storeId}");
                }
                // CurrentStore becomes whatever the holder returns for the id, null when absent,
                // so a failed lookup also clears the previously current store.
                CurrentStore = SRAgentService.StoreHolder.TryGetStore(storeId);

            }

            return CurrentStore != null;
        }

        private bool GetValidHybridStore(string userDisplayName, int cpsSessionId, string customerID, string messageId, out string storeId)
        {
            StringBuilder stringBuilder = new StringBuilder();
            // Same lookup as GetValidStore but keyed by cps session id, customer and display name,
            // lower-cased together.
            stringBuilder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}/{1}/{2}", cpsSessionId, customerID, userDisplayName);
            storeId = stringBuilder.ToString().ToLowerInvariant();

            lock (SRAgentService.StoreHolder._storeLock)
            {
                if (CurrentStore != null && (CurrentStore.StoreId != storeId || !SRAgentService.StoreHolder.StoresDic.ContainsKey(storeId)))
                {
                    Log.LOG_TRACE($"{tracePrefix} Start to switch store from {CurrentStore.StoreId} to {storeId}", new ConcurrentDictionary<string, string> { [Log.TC_MessageId] = messageId });
                    Log.Write($"{tracePrefix} Start to switch store from {CurrentStore.StoreId} to {storeId}");
                }
                CurrentStore = SRAgentService.StoreHolder.TryGetStore(storeId);
            }

            return CurrentStore != null;
        }

        private bool IsMessageValid(string email, Guid? sessionId, string messageName, string storeId, string messageId)
        {
            bool isValid = IsMessageValid(email, sessionId, messageName, messageId);
            if (isValid)
            {
                // The expected id is not lower-cased, but the comparison ignores case, so "3/g/e"
                // matches "3/G/E".
                var expectedStoreId = $"{SessionID}/{sessionId}/{email}";
                return string.Compare(storeId, expectedStoreId, StringComparison.InvariantCultureIgnoreCase) == 0;
            }
            return false;
        }

        /// <summary>
        /// Return whether the session id and email of a message are specified.
        /// </summary>
        private bool IsMessageValid(string email, Guid? sessionId, string messageName, string messageId)
        {
            // A null session id, Guid.Empty, and a null, empty or whitespace email all fail.
            if (!sessionId.HasValue || sessionId == Guid.Empty || string.IsNullOrWhiteSpace(email))
            {
                Log.LOG_ERROR(tracePrefix + " SessionId or email is not specified, invalid " + messageName + " message!", new ConcurrentDictionary<string, string> { [Log.TC_MessageId] = messageId });
                return false;
            }
            return true;
        }

        private bool IsHybridMessageValid(string userDisplayName, int sessionId, string messageName, string messageId)
        {
            // Only the display name is checked. The int session id argument is not examined.
            if (string.IsNullOrWhiteSpace(userDisplayName))
            {
                Log.LOG_ERROR(tracePrefix + " SessionId or email is not specified, invalid " + messageName + " message!", new ConcurrentDictionary<string, string> { [Log.TC_MessageId] = messageId });
                return false;
            }
            return true;
        }
        #endregion Send Request to CEP

        private void HandleSerializationExceptionInHandler(string clientId, Guid messageId, JsonSerializationException ex, string actionName)
        {
            Log.LOG_ERROR($"{tracePrefix} Handle action {actionName} excetion error: {ex}", new ConcurrentDictionary<string, string> { [Log.TC_MessageId] = messageId.ToString() });
            string path = ex.Path;
            // Reports the JSON path and the quoted offending value from the serializer's message,
            // with InvalidCepMessage as the code in every case.
            string value = Regex.Match(ex.Message, "value\\s+\"(?<val>.*?)\"").Groups["val"].Value;
            string msgError = $"action {actionName}: Field \"{path}\" received invalid value \"{value}\"";

            SendReplyToCep(messageId, clientId, false, CepRecordingErrorCode.InvalidCepMessage, msgError);
        }

        private void HandleArgumentExceptionInHandler(string clientId, Guid messageId, ref CepRecordingErrorCode errorCode, ArgumentException ex, string actionName)
        {
            Log.LOG_ERROR($"{tracePrefix} Handle action {actionName} excetion error: {ex}", new ConcurrentDictionary<string, string> { [Log.TC_MessageId] = messageId.ToString() });
            // The ref parameter lets the chosen code flow back to the caller. A code set during
            // validation, such as InvalidSrContext, is kept, and None becomes InvalidCepMessage.
            errorCode = (errorCode == CepRecordingErrorCode.None) ? CepRecordingErrorCode.InvalidCepMessage : errorCode;
            string msgError = $"action {actionName}: exception error: \"{ex.Message}\"";

            SendReplyToCep(messageId, clientId, false, errorCode, msgError);
        }

        private void HandleGeneralExceptionInHandler(string clientId, Guid messageId, CepRecordingErrorCode errorCode, Exception ex, string actionName)
        {
            Log.LOG_TRACE($"{tracePrefix} Handle action {actionName} excetion error: {ex.ToString()}", new ConcurrentDictionary<string, string> { [Log.TC_MessageId] = messageId.ToString() });

            string msgError;
            // Malformed JSON always maps to InvalidCepMessage with a fixed text, overriding any
            // code set earlier. Other exceptions keep an earlier code, such as
            // RecordingNotEnabled, or fall back to UnknownError.
            if (ex is JsonReaderException)
            {
                errorCode = CepRecordingErrorCode.InvalidCepMessage;
                msgError = "action " + actionName + ": exception error: Invalid CEP message format";
            }
            else
            {
                errorCode = (errorCode == CepRecordingErrorCode.None) ? CepRecordingErrorCode.UnknownError : errorCode;
                msgError = $"action {actionName}: exception error: \"{ex.Message}\"";
            }

            SendReplyToCep(messageId, clientId, false, errorCode, msgError);
        }
    }
}
