using System.Diagnostics;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SessionRecording;
using SessionRecording.Messages;
using SessionRecording.NamedPipe.Interfaces;
using Xunit;

namespace SessionRecording.Tests
{
    /// <summary>
    /// The browser extension's messages as CEPCommunicator handles them. Contexts are unsigned and
    /// name an SR server on a loopback address, which only a Hybrid store accepts.
    /// </summary>
    [Collection("Agent")]
    public class CepCommunicatorTests
    {
        private const string Client = "cep-client";

        /// <summary>
        /// Contexts are Base64 of JSON, and the inner context is a second Base64 JSON string nested
        /// inside the outer one.
        /// </summary>
        private static string Base64(object value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)));

        /// <summary>
        /// The timestamp is now and the lifetime is 300, so these tickets are fresh. The http
        /// address turns up in stores as a ws address with the data API path appended.
        /// </summary>
        private static staTickets Tickets(string srTicket) => new staTickets
        {
            gatewaySTATickets = "gw-" + srTicket,
            srserverSTATickets = srTicket,
            srserverSTATicketsTimeStamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss"),
            staTicketstLifetime = 300,
            SRServerAddress = "http://localhost:8080/sr"
        };

        /// <summary>
        /// One certificate value fills both Certificate and SignedHash. Passing null gives an
        /// unsigned context.
        /// </summary>
        private static string SrContext(string email, string srTicket, string certificate = null) => Base64(new C2S_GetSRContextualReply
        {
            Version = 1,
            Certificate = certificate,
            SignedHash = certificate,
            SRServerURL = "http://127.0.0.2:8080",
            InnerContext = Base64(new C2S_GetSRContextRealReply
            {
                Version = 1,
                CustomerId = "cust",
                UserContext = new UserContextInfo { User = new UserInfo { Name = email, Email = email } },
                SessionRecordingInfo = new SrInfo { Enabled = true, StaTicket = Tickets(srTicket), EndpointRecordingPolicy = new EndPointRecordPolicyResult { ShouldRecord = false } }
            })
        });

        private static ObrotroStore AddStore(string storeId, C2S_StoreType type, string clientId)
        {
            // Every store starts with the ticket "sr-old", so tests can tell refreshed tickets
            // from kept ones.
            var store = new ObrotroStore { StoreId = storeId, StoreUrl = storeId, StoreType = type, namedPipeClientID = clientId, SessionID = PipeAgent.Session, StaTickets = Tickets("sr-old") };
            SRAgentService.StoreHolder.TryAddStore(store);
            return store;
        }

        /// <summary>
        /// When the reply has no error, the code is None and the message is null.
        /// </summary>
        private static (bool Success, CepRecordingErrorCode Code, string Message) Result(JObject reply) =>
            ((bool)reply["payload"]["success"], reply["payload"]["error"]?["code"].ToObject<CepRecordingErrorCode>() ?? CepRecordingErrorCode.None, (string)reply["payload"]["error"]?["message"]);

        /// <summary>
        /// The id uses "cust" from the context, although NotifySRAgent below sends customerID
        /// "Cust".
        /// </summary>
        private static string HybridId => $"{PipeAgent.Session}/cust/bob";

        [Fact]
        public void UpdateSRAgent_RejectsBadContextsAndMessages()
        {
            using var agent = new PipeAgent();
            agent.CepConnects(Client);
            var session = Guid.NewGuid();
            (bool Success, CepRecordingErrorCode Code, string Message) Update(object payload) => Result(agent.CepAsks(Client, CepMessageActionType.UpdateSRAgent, payload));

            // An empty context is InvalidSrContext here, while for NotifySRAgent an empty context
            // removes the store.
            Assert.Equal(CepRecordingErrorCode.InvalidSrContext, Update(new { sessionID = session, email = "bob@x", srContext = "" }).Code);
            // With a certificate present, the request fails as InvalidCepMessage with the
            // email-mismatch message, and no store is created.
            var unsigned = Update(new { sessionID = session, email = "bob@x", srContext = SrContext("bob@x", "sr-1", certificate: "AAAA") });
            Assert.Equal((false, CepRecordingErrorCode.InvalidCepMessage), (unsigned.Success, unsigned.Code));
            Assert.Contains("Email in SrContext does not match", unsigned.Message);
            Assert.Empty(SRAgentService.StoreHolder.StoresDic);
            // Without an email, the message itself is rejected.
            Assert.Equal(CepRecordingErrorCode.InvalidCepMessage, Update(new { sessionID = session, srContext = SrContext("bob@x", "sr-1") }).Code);
            var wrongType = Update(new { sessionID = "not-a-guid", email = "bob@x", srContext = SrContext("bob@x", "sr-1") });
            Assert.Equal(CepRecordingErrorCode.InvalidCepMessage, wrongType.Code);
            // A sessionID that isn't a Guid is rejected with a message that names the field
            // "payload.sessionID".
            Assert.Contains("\"payload.sessionID\"", wrongType.Message);
        }

        [Fact]
        public void NotifySRAgent_InternalContextCreatesHybridStore_EmptyContextRemovesIt()
        {
            using var agent = new PipeAgent();
            agent.CepConnects(Client);

            var created = agent.CepAsks(Client, CepMessageActionType.NotifySRAgent, new { userDisplayName = "Bob", customerID = "Cust", srContext = SrContext("bob", "sr-1") });
            Assert.Equal((true, CepRecordingErrorCode.None, null), Result(created));
            var store = PipeAgent.Store(HybridId);
            Assert.Equal((C2S_StoreType.Hybrid, "sr-1", "ws://localhost:8080/sr/SREndpointDataApiServiceDsAuth/api/mqdata3"), (store.StoreType, store.StaTickets.srserverSTATickets, store.SRWSServerAddress));

            // A context without tickets and policy leaves the store as it was.
            var kept = agent.CepAsks(Client, CepMessageActionType.NotifySRAgent, new { userDisplayName = "Bob", customerID = "Cust", srContext = PipeAgent.UnsignedContext("http://127.0.0.2:8080", default, null) });
            Assert.Equal((true, CepRecordingErrorCode.None, null), Result(kept));
            Assert.Equal("sr-1", store.StaTickets.srserverSTATickets);

            var removed = agent.CepAsks(Client, CepMessageActionType.NotifySRAgent, new { userDisplayName = "Bob", customerID = "Cust", srContext = "" });
            Assert.True(Result(removed).Success);
            Assert.Null(PipeAgent.Store(HybridId));
        }

        [Fact]
        public void NotifySRAgent_WithoutUserName_GetsError()
        {
            using var agent = new PipeAgent();
            agent.CepConnects(Client);

            // Without userDisplayName, the request is rejected and no store is created.
            var reply = agent.CepAsks(Client, CepMessageActionType.NotifySRAgent, new { customerID = "Cust", srContext = SrContext("bob", "sr-1") });
            Assert.Equal(CepRecordingErrorCode.InvalidCepMessage, Result(reply).Code);
            Assert.Empty(SRAgentService.StoreHolder.StoresDic);
        }

        [Fact]
        public void ManageRecording_NeedsAStoreAndACommand()
        {
            using var agent = new PipeAgent();
            agent.CepConnects(Client);
            var session = Guid.NewGuid();

            // Cep store ids are agent session, CEP session id and email, as AddStore builds below.
            var noStore = Result(agent.CepAsks(Client, CepMessageActionType.ManageRecording, new { sessionID = session, email = "bob@x", command = CepRecordingCommandType.Start }));
            Assert.Equal(CepRecordingErrorCode.InvalidCepMessage, noStore.Code);
            Assert.Contains("No valid store", noStore.Message);

            AddStore($"{PipeAgent.Session}/{session}/bob@x", C2S_StoreType.Cep, Client);
            var noCommand = agent.CepAsks(Client, CepMessageActionType.ManageRecording, new { sessionID = session, email = "bob@x" });
            Assert.Equal(CepRecordingErrorCode.InvalidCommand, Result(noCommand).Code);
        }

        [Fact]
        public void SendEventToSRAgent_IsNotSupported()
        {
            using var agent = new PipeAgent();
            agent.CepConnects(Client);

            var reply = agent.CepAsks(Client, CepMessageActionType.SendEventToSRAgent, new { sessionID = Guid.NewGuid(), email = "bob@x", eventtype = "click" });
            // This reply has its own shape: statuscode and a capitalised Message instead of
            // success and error.
            Assert.Equal((1, "SendEventToSRAgent is not supported currently."), ((int)reply["payload"]["statuscode"], (string)reply["payload"]["Message"]));
        }

        [Fact]
        public void MessagesWithoutHandler_AreIgnored_UnknownActionIsRejected()
        {
            using var agent = new PipeAgent();
            agent.CepConnects(Client);

            // Neither a message with no action nor one whose action has no handler gets a reply.
            agent.CepSends(Client, "{\"payload\":{}}");
            agent.CepSends(Client, JsonConvert.SerializeObject(new { id = Guid.NewGuid(), action = "Start", payload = new { } }));
            Assert.Empty(agent.CepPipe.SentTo(Client));

            var id = Guid.NewGuid();
            // A name that is not an action at all gets an error quoting the value.
            agent.CepSends(Client, JsonConvert.SerializeObject(new { id, action = "StartRecordingNow", payload = new { } }));
            var reply = Result(Assert.Single(agent.CepPipe.SentTo(Client)));
            Assert.Equal(CepRecordingErrorCode.InvalidCepMessage, reply.Code);
            Assert.Contains("Field \"action\" received invalid value \"StartRecordingNow\"", reply.Message);
        }

        [Fact]
        public void Disconnect_MonitorsThatClientsStores_NewClientTakesThemOver_MessageStopsMonitoring()
        {
            using var agent = new PipeAgent();
            agent.CepConnects(Client);
            var session = Guid.NewGuid();
            var cep = AddStore($"{PipeAgent.Session}/{session}/bob@x", C2S_StoreType.Cep, Client);
            var hybrid = AddStore(HybridId, C2S_StoreType.Hybrid, Client);
            var other = AddStore($"{PipeAgent.Session}/{Guid.NewGuid()}/eve@x", C2S_StoreType.Cep, "other-client");
            bool Monitored(ObrotroStore s) => SRAgentService.StoreHolder.IsStoreBeingMonitored(s.StoreId);

            // Calling the handler directly stands in for a pipe disconnect. Only stores of the
            // client that left are monitored.
            agent.Cep.ClientDisconnectedHandler(agent.CepPipe, new ClientDisconnectedEventArgs { ClientId = Client });
            Assert.Equal((true, true, false), (Monitored(cep), Monitored(hybrid), Monitored(other)));

            agent.CepConnects("new-client");
            // The new client takes over every store of the client that left. Stores of other
            // clients keep their owner.
            Assert.Equal(("new-client", "new-client", "other-client"), (cep.namedPipeClientID, hybrid.namedPipeClientID, other.namedPipeClientID));

            // UpdateSRAgent for the existing Cep store revives it without a new context.
            var revived = agent.CepAsks("new-client", CepMessageActionType.UpdateSRAgent, new { sessionID = session, email = "bob@x" });
            Assert.True(Result(revived).Success);
            // Only the revived Cep store stops being monitored. The Hybrid store stays monitored,
            // and the same store object is kept.
            Assert.Equal((false, true), (Monitored(cep), Monitored(hybrid)));
            Assert.Same(cep, PipeAgent.Store(cep.StoreId));
        }

        [Fact]
        public void MonitoredStore_IsRemovedAfterItsTimeout()
        {
            using var agent = new PipeAgent();
            var store = AddStore(HybridId, C2S_StoreType.Hybrid, Client);

            // The communicator passes its 30-minute lifetime; here the holder gets no lifetime and
            // a 1 s check interval (a check loop already running keeps its own interval, 10 s).
            SRAgentService.StoreHolder.StartMonitoringDisconnectedStore(store, 0, 1);
            // Waiting up to 15 s covers a check loop that is already running on its 10 s interval.
            Assert.True(PipeAgent.WaitUntil(() => PipeAgent.Store(HybridId) == null, 15000));
            Assert.False(SRAgentService.StoreHolder.IsStoreBeingMonitored(HybridId));
        }

        [Fact]
        public async Task FetchSRContext_ForHybridStore_MatchingReplyRefreshesTickets()
        {
            using var agent = new PipeAgent();
            agent.CepConnects(Client);
            var store = AddStore(HybridId, C2S_StoreType.Hybrid, Client);
            // The fetch asks for the context of CurrentStore.
            agent.Cep.CurrentStore = store;
            var session = Guid.NewGuid();
            var other = AddStore($"{PipeAgent.Session}/{session}/eve@x", C2S_StoreType.Cep, Client);

            // Task.Run is used because the fetch blocks until a matching reply arrives or the wait
            // times out.
            var fetch = Task.Run(() => agent.Cep.SendRequestForGettingSRContext_SR2CEP(Client));
            var request = agent.CepPipe.WaitFor(Client, m => m["action"]?.ToObject<CepMessageActionType>() == CepMessageActionType.FetchSRContext);
            var asked = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)request["payload"]["srContext"])));
            // The request's srContext is Base64 JSON naming the command and the store's user and
            // customer.
            Assert.Equal(("GetSRContextualInfo", "bob", "cust"), ((string)asked["command"], (string)asked["payload"]["email"], (string)asked["payload"]["customerID"]));
            // A message for another store is handled while the reply is awaited.
            Assert.NotNull(agent.CepAsks(Client, CepMessageActionType.ManageRecording, new { sessionID = session, email = "eve@x" }));
            // CurrentStore moves to the other store while the fetch waits, yet the reply below
            // still refreshes the store that was asked about.
            Assert.Same(other, agent.Cep.CurrentStore);

            // The reply is matched to the request by its id.
            agent.CepSends(Client, JsonConvert.SerializeObject(new { id = request["id"], payload = new { sessionID = Guid.NewGuid(), email = "bob", srContext = SrContext("bob", "sr-new") } }));
            Assert.True(await Task.WhenAny(fetch, Task.Delay(5000)) == fetch);
            Assert.Equal(("sr-new", "sr-old"), (store.StaTickets.srserverSTATickets, other.StaTickets.srserverSTATickets));
        }

        [Fact]
        public async Task FetchSRContext_UnknownReplyIsOnlyLogged_NoReplyTimesOutKeepingTickets()
        {
            using var agent = new PipeAgent();
            agent.CepConnects(Client);
            var store = AddStore(HybridId, C2S_StoreType.Hybrid, Client);
            agent.Cep.CurrentStore = store;

            var watch = Stopwatch.StartNew();
            var fetch = Task.Run(() => agent.Cep.SendRequestForGettingSRContext_SR2CEP(Client));
            Assert.NotNull(agent.CepPipe.WaitFor(Client, m => true));
            agent.CepSends(Client, JsonConvert.SerializeObject(new { id = Guid.NewGuid(), payload = new { sessionID = Guid.NewGuid(), email = "bob", srContext = SrContext("bob", "sr-new") } }));
            // A reply with an unknown id is not answered; the only message sent is the request.
            Assert.Single(agent.CepPipe.SentTo(Client));
            Assert.False(fetch.IsCompleted);

            await fetch;
            // The fetch ends by timeout; the bounds expect a wait of about ten seconds.
            Assert.InRange(watch.Elapsed.TotalSeconds, 9.5, 15);
            Assert.Equal("sr-old", store.StaTickets.srserverSTATickets);
        }
    }
}
