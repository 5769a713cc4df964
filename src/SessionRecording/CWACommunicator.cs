/*
 * Receives JSON messages from pipe clients, reads the message Id from a generic header and
 * dispatches the raw text to a handler through a static map. A store-information message is parsed
 * twice, first to learn the store type and then into the matching payload class. Its fields then
 * fill an ObrotroStore, which is found or created under the shared store lock and passed to the
 * global store holder. An exit message removes one store or all of them and answers the same
 * client with a ready-for-exit reply. SessionID comes from the latest connect event and is part of
 * every store id, and CurrentStore is cleared on disconnect and after every exit message.
 */
using Obrotro.Diagnostics.Tracing;
using Newtonsoft.Json;
using SessionRecording.Messages;
using SessionRecording.NamedPipe.Interfaces;
using SessionRecording.NamedPipe.Server;
using SessionRecordingAgent;
using SessionRecordingAgent.Utils;
using System;
using System.Collections.Generic;
using System.Text;

namespace SessionRecording
{
    /// <summary>
    /// Bridges the local pipe and the store registry: it turns client messages into ObrotroStore
    /// entries and keeps CurrentStore pointing at the store this connection last reported.
    /// </summary>
    public class CWACommunicator
    {
        /// <summary>
        /// Stays null until BindServer runs; the exit reply and SendGetStoreInformation_SR2CWA both
        /// send through it.
        /// </summary>
        private PipeServer _pipeServer = null;
        private string tracePrefix = "CWA:";
        /// <summary>
        /// Maps a client message Id to a handler that takes the raw JSON text and the pipe client
        /// id; two Ids are mapped.
        /// </summary>
        private static Dictionary<C2S_Messages, Action<string, string>> messageHandler = null; 

        /// <summary>
        /// Copied from the connecting client; GetStoreId puts it into every store id, and the store
        /// handler copies it onto the store.
        /// </summary>
        public int SessionID { set; get; }
        /// <summary>
        /// The store this connection last reported, or null before any report and after a
        /// disconnect or exit message.
        /// </summary>
        public ObrotroStore CurrentStore;

        public CWACommunicator()
        {
            BuildMessageHandlerMap();
        }

        public void BindServer(PipeServer pipeServer)
        {
            _pipeServer = pipeServer;
            _pipeServer.ClientConnectedEvent += ClientConnectedHandler;
            _pipeServer.MessageReceivedEvent += ClientMessageHandler;
            _pipeServer.ClientDisconnectedEvent += ClientDisconnectedHandler;
            // Handlers are attached before Start, so events raised as soon as the server runs
            // reach this object.
            _pipeServer.Start();
        }

        private void BuildMessageHandlerMap()
        {
            messageHandler = new Dictionary<C2S_Messages, Action<string, string>>
            {
                // Mapping the Message ID to the corresponding handler method
                { C2S_Messages.C2S_StoreInformation, HandleStoreInformation_CWA2SR },
                { C2S_Messages.C2S_StartExit, HandleExit_CWA2SR }
            };
        }

        public void ClientConnectedHandler(object sender, ClientConnectedEventArgs args)
        {
            // Each connect overwrites SessionID, so stores reported afterwards are keyed by the
            // latest client's session.
            SessionID = args.ClientSessionID;
            Log.TraceInformation(Log.TC(), $"{tracePrefix} {args.ClientId} connected to {(sender as PipeServer)?.ServerId}");
        }

        public void ClientDisconnectedHandler(object sender, ClientDisconnectedEventArgs args)
        {
            Log.TraceInformation(Log.TC(), tracePrefix + " " + args.ClientId+" disconnect");
            // Removal from the holder happens only when this connection has reported a store, and
            // the field is cleared afterwards.
            if (CurrentStore != null)
            {
                SRAgentService.StoreHolder.TryRemoveStore(CurrentStore, true);
                CurrentStore = null;
            }
        }

        public void ClientMessageHandler(object sender, MessageReceivedEventArgs args)
        {
            string message = args.Message;

            // The text is not traced: store information carries the gateway cookie and the token.
            Log.TraceInformation(Log.TC(), $"{tracePrefix} message of {message?.Length} characters from {args.ClientId}");
            C2S_MessageBase header;

            try
            {
                // Only the Id is read here; the chosen handler parses the same text again into its
                // own message type. A JSON null makes header null, so the Id access below throws;
                // that exception and any parse error land in the catch and are only traced.
                header = JsonConvert.DeserializeObject<C2S_MessageBase>(message); // Deserialize the message into a generic header object

                if (messageHandler.ContainsKey(header.Id))
                {
                    // If a handler exists for the message ID, invoke the corresponding method
                    messageHandler[header.Id].Invoke(message, args.ClientId);
                }
                else
                {
                    // Log a message if no handler is found for the message ID
                    Log.TraceInformation(Log.TC(), $"{tracePrefix} OnMessageReceived. Received unknown message ID {header.Id}, ignore it");
                }
            }
            catch (Exception ex)
            {
                Log.TraceInformation(Log.TC(), tracePrefix + " OnMessageReceived Exception occurred : " + ex.ToString());
            }
        }

        /// <summary>
        /// Parses a store report, finds or creates the matching store and fills it. An empty
        /// StoreUrl or a null concrete payload returns after a trace, and an unknown store type
        /// throws into the catch.
        /// </summary>
        public void HandleStoreInformation_CWA2SR(string message, string clientId)
        {
            try
            {
                Log.TraceInformation(Log.TC(), tracePrefix + " Enter HandleStoreInformation_CWA2SR");
                AOTSupport.TraceInformation(tracePrefix + " Enter HandleStoreInformation_CWA2SR");
                // The first pass reads only the base payload, which is enough for StoreType and
                // Username. The ?? throw turns a JSON null into an exception for the catch below.
                C2S_ClientMessage<C2S_StoreInformationMessageBasePayload> peek = JsonConvert.DeserializeObject<C2S_ClientMessage<C2S_StoreInformationMessageBasePayload>>(message)
                    ?? throw new InvalidOperationException("Invalid message: null deserialized result.");

                if (string.IsNullOrEmpty(peek.StoreUrl))
                {
                    Log.TraceInformation(Log.TC(), tracePrefix + " Invalid C2S_StoreInformation message!");
                    return;
                }

                // The second pass picks the concrete payload class by store type, so the
                // on-premise or cloud fields get read. A missing payload yields a null StoreType
                // and falls into the throwing arm.
                C2S_StoreInformationMessageBasePayload payload = peek.payload?.StoreType switch
                {
                    C2S_StoreType.OnPremise => JsonConvert.DeserializeObject<C2S_ClientMessage<C2S_StoreInformationMessagePayload>>(message)?.payload,
                    C2S_StoreType.Cloud => JsonConvert.DeserializeObject<C2S_ClientMessage<C2S_CloudStoreInformationMessagePayload>>(message)?.payload,
                    _ => throw new InvalidOperationException($"Unknown store type: {peek.payload?.StoreType}")
                };

                if (payload == null)
                {
                    Log.TraceInformation(Log.TC(), tracePrefix + " Invalid C2S_StoreInformation message payload!");
                    return;
                }

                lock (SRAgentService.StoreHolder._storeLock)
                {
                    // Runs under the lock, so no other communicator adds or removes the store
                    // before it is updated; sets CurrentStore to the registered store for this
                    // session, url and user, or to null when there is none.
                    bool exist = GetValidStore(peek.StoreUrl, peek.payload.Username, out string storeId);

                    // When the holder has no store under the id, a new one is made with the id
                    // GetValidStore computed, and that id is tagged in its log context. Otherwise
                    // the held store is updated in place.
                    if (!exist)
                    {
                        CurrentStore = new ObrotroStore();
                        CurrentStore.StoreId = storeId;
                        CurrentStore.AddOrUpdateLogContext(Log.TC_StoreId, storeId);
                    }

                    // The fields below are set on new and held stores alike, so a repeated report
                    // refreshes url, type and client id.
                    CurrentStore.StoreUrl = peek.StoreUrl;
                    CurrentStore.StoreType = payload.StoreType;
                    CurrentStore.namedPipeClientID = clientId;

                    switch (payload)
                    {
                        case C2S_StoreInformationMessagePayload onpremiseMessage:
                            CurrentStore.NetworkType = onpremiseMessage.ReachabilityMode;
                            CurrentStore.GatewayUrl = onpremiseMessage.GatewayUrl;

                            // With a gateway url, host and port come from parsing it, and Uri
                            // gives the scheme's default port when none is written (443 for
                            // https). A null or empty gateway url leaves the host empty and the
                            // port at 443.
                            if (CurrentStore.GatewayUrl != null && CurrentStore.GatewayUrl.Length > 0)
                            {
                                CurrentStore.NgsHost = new Uri(onpremiseMessage.GatewayUrl).DnsSafeHost;
                                CurrentStore.NgsPort = new Uri(onpremiseMessage.GatewayUrl).Port;
                            }
                            else
                            {
                                CurrentStore.NgsHost = "";
                                CurrentStore.NgsPort = 443;
                            }

                            // The socket address takes the WebSocket form of the server url, while
                            // SRServerAddress keeps the normalised http form of that same url.
                            CurrentStore.SRWSServerAddress = UriHelper.ConvertHttpToWebSocket(onpremiseMessage.SrServerUrl);
                            CurrentStore.SRWSServerAddress += "3";
                            CurrentStore.CWA_NSC_AAAC = onpremiseMessage.NgsCookie;
                            CurrentStore.SRPolicyAddress = onpremiseMessage.SrPolicyUrl;
                            CurrentStore.SRServerAddress = UriHelper.NormaliseHttpUrl(onpremiseMessage.SrServerUrl);
                            break;

                        case C2S_CloudStoreInformationMessagePayload cloudMessage:
                            CurrentStore.NetworkType = C2S_StoreReachabilityMode.External; // Force always outside
                            CurrentStore.SrCloudEndpoints = cloudMessage.SrCloudEndpoints;
                            CurrentStore.CustomerId = cloudMessage.CustomerId;
                            break;
                    }

                    // These apply to both store types; SessionID is the value from the latest
                    // connect event, and Username comes from the first parsing pass.
                    CurrentStore.CWA_DSAuth_2ndToken = payload.SrSecondaryDSAuthToken;
                    CurrentStore.SessionID = SessionID;
                    CurrentStore.UserName = peek.payload.Username;
                    // Later traces through this store's log context carry the type and customer
                    // id; CustomerId is only assigned in the cloud case above.
                    CurrentStore.AddOrUpdateLogContext(Log.TC_StoreType, CurrentStore.StoreType.ToString());
                    CurrentStore.AddOrUpdateLogContext(Log.TC_CustomerId, CurrentStore.CustomerId);
                    // The holder queries the policy of a new store, and again for a held store whose
                    // last query failed (after a 401 the client resends it with a new token).
                    SRAgentService.StoreHolder.TryAddStore(CurrentStore, true, true);
                }
            }
            catch (Exception ex)
            {
                Log.TraceInformation(Log.TC(), tracePrefix + " Exception occurred in HandleStoreInformation : " + ex.ToString());
            }
        }

        /// <summary>
        /// Gives readable activity text for each of the four exit types.
        /// </summary>
        public static readonly Dictionary<C2S_ExitType, string> CWA_ActivityDic = new Dictionary<C2S_ExitType, string>
        {
            { C2S_ExitType.Logoff, "User logged off from store" },
            { C2S_ExitType.StoreRemoval, "User removed the store" },
            { C2S_ExitType.Exit, "User exited CWA from systray" },
            { C2S_ExitType.ResetOrUninstall, "User reset or uninstalled CWA" },
        };

        /// <summary>
        /// Removes stores according to the exit type, then replies with S2C_ReadyForExit on the
        /// same client id.
        /// </summary>
        public void HandleExit_CWA2SR(string message, string clientId)
        {
            try
            {
                Log.TraceInformation(Log.TC(), tracePrefix + " Enter HandleExit_CWA2SR");
                AOTSupport.TraceInformation(tracePrefix + " Enter HandleExit_CWA2SR");
                C2S_ClientMessage<C2S_StartExitMessagePayload> peek = JsonConvert.DeserializeObject<C2S_ClientMessage<C2S_StartExitMessagePayload>>(message);
                Log.TraceInformation(Log.TC(), $"{tracePrefix} Client exit type is {peek.payload.type}, try to remove all cwa related store");

                // if exit/reset, delete all store. if log off/remove store, just delete current store
                if (peek.payload.type == C2S_ExitType.Exit || peek.payload.type == C2S_ExitType.ResetOrUninstall)
                {
                    SRAgentService.StoreHolder.TryRemoveAllCWAStore();
                }
                else
                {
                    SRAgentService.StoreHolder.TryRemoveStore(CurrentStore, true);
                }
              
                // The reply copies the request's correlationId and StoreUrl, which ties it to the
                // exit request it answers.
                S2C_ServerMessage<S2C_ReadyForExitMessagePayload> replyMessage = new S2C_ServerMessage<S2C_ReadyForExitMessagePayload>(S2C_Messages.S2C_ReadyForExit);
                replyMessage.correlationId = peek.correlationId;
                replyMessage.StoreUrl = peek.StoreUrl;
                S2C_ReadyForExitMessagePayload payload = new S2C_ReadyForExitMessagePayload();
                payload.Detail = "Everything is done.";
                replyMessage.payload = payload;
                _pipeServer.SendMessage(JsonConvert.SerializeObject(replyMessage), clientId);
            }

            catch (Exception ex)
            {
                Log.TraceInformation(Log.TC(), tracePrefix + " Exception occurred in HandleExit_CWA2SR : " + ex.ToString());
            }
            finally
            {
                // Cleared in finally, so even a failed parse or send leaves no store attached to
                // this connection.
                CurrentStore = null;
            }
        }

        /// <summary>
        /// Asks the client for its store information, with a new correlation id for each request.
        /// An empty storeUrl sends nothing and only traces.
        /// </summary>
        public void SendGetStoreInformation_SR2CWA(string storeUrl, string clientID)
        {
            try
            {
                Log.TraceInformation(Log.TC(), tracePrefix + " Enter SendGetStoreInformation_SR2CWA");
                AOTSupport.TraceInformation(tracePrefix + " Enter SendGetStoreInformation_SR2CWA");

                S2C_ServerMessage<S2C_GetStoreInformationRequestPayload> GetStoreMessage = new S2C_ServerMessage<S2C_GetStoreInformationRequestPayload>(S2C_Messages.GetStoreInformationRequest);
                GetStoreMessage.correlationId = Guid.NewGuid().ToString(); // c2s reply message should contain the same correlationId to identify specific message
                S2C_GetStoreInformationRequestPayload payload = new S2C_GetStoreInformationRequestPayload();

                if (!string.IsNullOrEmpty(storeUrl))
                {
                    GetStoreMessage.StoreUrl = storeUrl;
                    GetStoreMessage.payload = payload;
                    _pipeServer.SendMessage(JsonConvert.SerializeObject(GetStoreMessage), clientID);
                }
                else
                {
                    Log.TraceInformation(Log.TC(), tracePrefix + " Can not find obrotro store");
                }

            }
            catch (Exception ex)
            {
                Log.TraceInformation(Log.TC(), tracePrefix + " Exception occurred in SendGetStoreInformation_SR2CWA : " + ex.ToString());
            }
        }

        /// <summary>
        /// Builds the holder key from session, url and user, lowercased with the invariant culture
        /// so that case differences give the same key. For example, session 3, url "Store1" and
        /// user "UserA" give "3/store1/usera".
        /// </summary>
        private string GetStoreId(string storeUrl, string userName)
        {
            StringBuilder urlBuilder = new StringBuilder();
            urlBuilder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}/{1}/{2}", SessionID, storeUrl, userName);
            return urlBuilder.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Computes the store id, looks it up in the holder and sets CurrentStore to the result,
        /// which is null when the holder has none. Returns whether a store was found; a change of
        /// store only adds a trace.
        /// </summary>
        private bool GetValidStore(string storeUrl, string userName, out string storeId)
        {
            storeId = GetStoreId(storeUrl, userName);
            // Monitor locks are reentrant, so taking _storeLock again while
            // HandleStoreInformation_CWA2SR already holds it does not block.
            lock (SRAgentService.StoreHolder._storeLock)
            {
                if (CurrentStore != null)
                {
                    if(CurrentStore.StoreId != storeId || !SRAgentService.StoreHolder.StoresDic.ContainsKey(storeId))
                    {
                        Log.TraceInformation(Log.TC(), $"{tracePrefix} Start to switch store from {CurrentStore.StoreId} to {storeId}");
                        AOTSupport.TraceInformation($"{tracePrefix} Start to switch store from {CurrentStore.StoreId} to {storeId}");
                    }
                }

                CurrentStore = SRAgentService.StoreHolder.TryGetStore(storeId);
            }

            return CurrentStore != null;
        }
    }
}
