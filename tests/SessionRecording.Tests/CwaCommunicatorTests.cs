using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RecordingServer;
using SessionRecording;
using SessionRecording.Messages;
using SessionRecording.NamedPipe.Interfaces;
using Xunit;

namespace SessionRecording.Tests
{
    /// <summary>
    /// The desktop client's messages as CWACommunicator handles them, with the recording server
    /// stand-in answering the policy queries on a port of its own.
    /// </summary>
    [Collection("Agent")]
    public class CwaCommunicatorTests
    {
        /// <summary>
        /// The server is started with this DsToken, so policy queries carrying it get 200 and any
        /// other token, such as "expired-token", gets 401.
        /// </summary>
        private const string Token = "ds-second-token";
        private const string Client = "cwa-client";

        /// <summary>
        /// The policy answer never asks for recording, so these tests stay with store registration,
        /// the policy query and store removal.
        /// </summary>
        private static Task<RecordingServerHost> StartServer(string customerId = null) =>
            RecordingServerHost.StartAsync(new RecordingServerOptions { DsToken = Token, CustomerId = customerId, PolicyJson = "{\"ShouldRecord\":false}" });

        /// <summary>
        /// The anonymous object's property names become the JSON names the communicator reads. An
        /// empty correlationId marks a message that answers no request.
        /// </summary>
        private static string Message(C2S_Messages id, string storeUrl, object payload, string correlationId = "") =>
            JsonConvert.SerializeObject(new { messageId = id, correlationId, storeUrl, payload });

        private static object OnPrem(RecordingServerHost server, string gatewayUrl = null, string user = "Alice") => new
        {
            username = user,
            storeType = C2S_StoreType.OnPremise,
            srsecondaryDSAuthToken = Token,
            gatewayUrl,
            ngsCookie = "aaac-cookie",
            networkType = C2S_StoreReachabilityMode.Internal,
            srpolicyEndpoint = server.BaseUrl + "/SessionRecordingPolicy/policy",
            srserverEndpoint = server.BaseUrl + "/SREndpointDataApiServiceDsAuth/api/mqdata"
        };

        private static object Cloud(RecordingServerHost server, string token) => new
        {
            username = "Bob",
            storeType = C2S_StoreType.Cloud,
            customerId = "cust-1",
            srsecondaryDSAuthToken = token,
            networkType = C2S_StoreReachabilityMode.Internal,
            srCloudEndpoints = new[] { new { id = "policy", url = server.BaseUrl + "/cloud/policy" } }
        };

        private static string StoreId(string storeUrl, string user) => $"{PipeAgent.Session}/{storeUrl}/{user}".ToLowerInvariant();

        [Fact]
        public async Task OnPremStoreInformation_RegistersStoreQueriesPolicyAndUpdatesInPlace()
        {
            await using var server = await StartServer();
            using var agent = new PipeAgent();
            agent.CwaConnects(Client);
            const string url = "https://Store.Example/Obrotro/Store";

            // The cookie and the token reach no trace.
            var traces = new StringWriter();
            // Console.Out is put back in finally, so a throwing send does not leave later tests in
            // the collection writing into this StringWriter.
            var console = Console.Out;
            Console.SetOut(traces);
            try
            {
                agent.CwaSends(Client, Message(C2S_Messages.C2S_StoreInformation, url, OnPrem(server, "https://gw.example:8443")));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.DoesNotContain("aaac-cookie", traces.ToString());
            Assert.DoesNotContain(Token, traces.ToString());
            var store = PipeAgent.Store(StoreId(url, "Alice"));
            Assert.NotNull(store);
            Assert.Equal(("gw.example", 8443, C2S_StoreReachabilityMode.Internal), (store.NgsHost, store.NgsPort, store.NetworkType));
            // The message-socket address is the WebSocket form of srserverEndpoint with "3"
            // appended.
            Assert.Equal(server.WsBaseUrl + "/SREndpointDataApiServiceDsAuth/api/mqdata3", store.SRWSServerAddress);
            Assert.Equal(server.BaseUrl + "/SessionRecordingPolicy/policy", store.SRPolicyAddress);
            var query = Assert.Single(server.Events, e => e.Kind == "policy");
            // The policy query carries the token as "ObrotroAuth <token>" and the ngsCookie as
            // NscAaac.
            Assert.Equal((200, "ObrotroAuth " + Token, "aaac-cookie"), (query.Status, query.Authorization, query.NscAaac));

            // The same store again, now without a gateway: the registered store is updated.
            agent.CwaSends(Client, Message(C2S_Messages.C2S_StoreInformation, url, OnPrem(server)));
            // Same instance, not a replacement, so anything already holding the store sees the
            // update.
            Assert.Same(store, PipeAgent.Store(StoreId(url, "Alice")));
            // Without a gateway the host becomes empty and the port falls back to 443.
            Assert.Equal(("", 443), (store.NgsHost, store.NgsPort));

            // No store URL, or a store type other than on-premises and cloud: nothing changes.
            agent.CwaSends(Client, Message(C2S_Messages.C2S_StoreInformation, "", OnPrem(server, "https://gw.example")));
            // A JObject lets storeType carry the Cep value, which OnPrem never produces.
            var cep = JObject.FromObject(OnPrem(server, "https://gw.example"));
            cep["storeType"] = (int)C2S_StoreType.Cep;
            agent.CwaSends(Client, Message(C2S_Messages.C2S_StoreInformation, url, cep));
            Assert.Equal((C2S_StoreType.OnPremise, ""), (store.StoreType, store.NgsHost));
            // Neither ignored message added a second store.
            Assert.Single(SRAgentService.StoreHolder.StoresDic);
        }

        [Fact]
        public async Task CloudStoreInformation_KeepsEndpointsAndCustomer_ForcesExternal()
        {
            await using var server = await StartServer("cust-1");
            using var agent = new PipeAgent();
            agent.CwaConnects(Client);

            agent.CwaSends(Client, Message(C2S_Messages.C2S_StoreInformation, "https://cloud.example", Cloud(server, Token)));
            var store = PipeAgent.Store(StoreId("https://cloud.example", "Bob"));
            // A cloud store is External even though the message says Internal.
            Assert.Equal((C2S_StoreType.Cloud, C2S_StoreReachabilityMode.External, "cust-1"), (store.StoreType, store.NetworkType, store.CustomerId));
            Assert.Equal(server.BaseUrl + "/cloud/policy", Assert.Single(store.SrCloudEndpoints, e => e.Id == "policy").Url);
            var query = Assert.Single(server.Events, e => e.Kind == "policy");
            Assert.Equal((200, "cust-1"), (query.Status, query.CustomerId));
        }

        [Fact]
        public async Task PolicyQueryRefused_AsksCwaForStoreInformation_AndQueriesAgainWithTheAnswer()
        {
            await using var server = await StartServer("cust-1");
            using var agent = new PipeAgent();
            agent.CwaConnects(Client);

            agent.CwaSends(Client, Message(C2S_Messages.C2S_StoreInformation, "https://cloud.example", Cloud(server, "expired-token")));
            Assert.Equal(401, Assert.Single(server.Events, e => e.Kind == "policy").Status);
            // GetStoreInformationRequest goes out as id 1, the id the client's protocol defines.
            var ask = agent.CwaPipe.WaitFor(Client, m => (int)m["messageId"] == 1);
            Assert.Equal("https://cloud.example", (string)ask?["storeUrl"]);

            // Echoing the request's correlationId makes this message the answer to the
            // GetStoreInformationRequest.
            agent.CwaSends(Client, Message(C2S_Messages.C2S_StoreInformation, "https://cloud.example", Cloud(server, Token), (string)ask["correlationId"]));
            // Exactly two queries, in this order: the refused one, then the retry with the
            // answered token.
            Assert.Equal(new[] { 401, 200 }, server.Events.Where(e => e.Kind == "policy").Select(e => e.Status));
        }

        [Fact]
        public async Task StartExitAndDisconnect_RemoveTheirStores()
        {
            await using var server = await StartServer();
            using var agent = new PipeAgent();
            agent.CwaConnects(Client);
            void Register(string url) => agent.CwaSends(Client, Message(C2S_Messages.C2S_StoreInformation, url, OnPrem(server)));
            JObject Exit(C2S_ExitType type, string correlationId)
            {
                agent.CwaSends(Client, Message(C2S_Messages.C2S_StartExit, "", new { type }, correlationId));
                return agent.CwaPipe.WaitFor(Client, m => (string)m["correlationId"] == correlationId);
            }
            string a = StoreId("https://a.example", "Alice"), b = StoreId("https://b.example", "Alice");

            // Logoff removes only the current store, the one reported last.
            Register("https://a.example");
            Register("https://b.example");
            // b was reported last, so it is the current store.
            var ready = Exit(C2S_ExitType.Logoff, "corr-logoff");
            // WaitFor may give null; the ?. turns a missing reply into a failed assertion instead
            // of an exception.
            Assert.Equal(S2C_Messages.S2C_ReadyForExit, ready?["messageId"].ToObject<S2C_Messages>());
            Assert.Equal((true, false), (PipeAgent.Store(a) != null, PipeAgent.Store(b) != null));

            // A disconnect removes the current store too.
            Register("https://b.example");
            // The handler is called directly, so no real pipe has to drop.
            agent.Cwa.ClientDisconnectedHandler(agent.CwaPipe, new ClientDisconnectedEventArgs { ClientId = Client });
            Assert.Equal((true, false), (PipeAgent.Store(a) != null, PipeAgent.Store(b) != null));

            // Exit removes every store.
            Register("https://b.example");
            Assert.NotNull(Exit(C2S_ExitType.Exit, "corr-exit"));
            Assert.Empty(SRAgentService.StoreHolder.StoresDic);
        }
    }
}
