using Newtonsoft.Json.Linq;
using RecordingServer;
using SessionRecording.Messages;
using SessionRecordingAgent.Utils;
using Xunit;

namespace SessionRecording.Tests
{
    /// <summary>
    /// ObrotroStore.QuerySTA for each store type, with the store's fields set as CWACommunicator
    /// (on-premises, cloud) or the extension's SR context (Cep) sets them.
    /// </summary>
    [Collection("Agent")]
    public class StoreTicketTests : IDisposable
    {
        /// <summary>
        /// The trailing slash matters, because the refresh request must echo this string exactly.
        /// </summary>
        private const string StoreUrl = "https://store.example/Obrotro/Store/";
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh agent and an empty
        /// record of sent messages.
        /// </summary>
        private readonly PipeAgent m_agent = new();

        public void Dispose()
        {
            m_agent.Dispose();
        }

        /// <summary>
        /// Requests go to pipe client "cwa-1". "ds" matches the servers' DsToken until a test swaps
        /// it.
        /// </summary>
        private static ObrotroStore CwaStore(C2S_StoreType type, C2S_StoreReachabilityMode networkType) => new()
        {
            StoreUrl = StoreUrl,
            StoreType = type,
            namedPipeClientID = "cwa-1",
            NetworkType = networkType,
            CWA_DSAuth_2ndToken = "ds"
        };

        /// <summary>The token refresh: after its 5 s wait, a GetStoreInformation request for the store.</summary>
        private void AssertStoreInformationRequested()
        {
            // Single: one failed query sends exactly one refresh request.
            var request = Assert.Single(m_agent.CwaPipe.SentTo("cwa-1"));
            Assert.Equal(1, (int)request["messageId"]); // GetStoreInformationRequest
            Assert.Equal(StoreUrl, (string)request["storeUrl"]);
        }

        [Fact]
        public async Task OnPremStore_QuerySTAReturnsServerTickets_401AsksForTheTokenAgain()
        {
            await using var server = await RecordingServerHost.StartAsync(new RecordingServerOptions
            {
                DsToken = "ds", NscAaac = "cookie", TicketLifetimeSeconds = 120
            });
            var store = CwaStore(C2S_StoreType.OnPremise, C2S_StoreReachabilityMode.Internal);
            store.CWA_NSC_AAAC = "cookie";
            store.SRServerAddress = UriHelper.NormaliseHttpUrl(server.BaseUrl + "/SREndpointDataApiServiceDsAuth/api/mqdata");

            Assert.True(store.QuerySTA(out string ngsSta, out string srSta, out string stamp, out int lifetime));
            Assert.True(server.IsTicketValid(srSta));
            Assert.False(string.IsNullOrEmpty(ngsSta));
            Assert.False(string.IsNullOrEmpty(stamp));
            Assert.Equal(120, lifetime);
            Assert.Equal("/SREndpointDataApiServiceDsAuth/api/sta", Assert.Single(server.Events).Path);

            // The token no longer matches the server's, so the server answers 401.
            store.CWA_DSAuth_2ndToken = "expired";
            Assert.False(store.QuerySTA(out _, out srSta, out _, out lifetime));
            // On failure the outputs fall back to an empty ticket and a lifetime of 100.
            Assert.Equal(("", 100), (srSta, lifetime));
            AssertStoreInformationRequested();
        }

        [Fact]
        public async Task CloudStore_QuerySTAReturnsServerTickets_401MarksTokenUnavailableAndAsksAgain()
        {
            await using var server = await RecordingServerHost.StartAsync(new RecordingServerOptions { DsToken = "ds", CustomerId = "customer" });
            var store = CwaStore(C2S_StoreType.Cloud, C2S_StoreReachabilityMode.External);
            store.CustomerId = "customer";
            store.SrCloudEndpoints = new List<SrCloudEndpoint>
            {
                new() { Id = "sta", Url = server.BaseUrl + "/cloud/sta" }
            };
            store.DS2ndTokenAvailable = true;

            Assert.True(store.QuerySTA(out string ngsSta, out string srSta, out _, out int lifetime));
            Assert.True(server.IsTicketValid(srSta));
            Assert.False(string.IsNullOrEmpty(ngsSta));
            Assert.Equal(300, lifetime);
            Assert.Equal("/cloud/sta", Assert.Single(server.Events).Path);

            store.CWA_DSAuth_2ndToken = "expired";
            Assert.False(store.QuerySTA(out _, out _, out _, out _));
            Assert.False(store.DS2ndTokenAvailable);
            Assert.Equal(ReturnCode.Failed, store.EndPointPolicy.returnCode);
            AssertStoreInformationRequested();
        }

        [Fact]
        public void CepStore_QuerySTAHandsOutUnexpiredContextTicketsOnce_RefusesExpired()
        {
            // Issued 30 s ago with a 60 s lifetime, so 30 s remain.
            string issued = DateTime.UtcNow.AddSeconds(-30).ToString("yyyyMMddHHmmss");
            var tickets = new staTickets { gatewaySTATickets = "gw", srserverSTATickets = "sr", srserverSTATicketsTimeStamp = issued, staTicketstLifetime = 60 };
            var store = new ObrotroStore { StoreType = C2S_StoreType.Cep, StaTickets = tickets };

            Assert.True(store.QuerySTA(out string ngsSta, out string srSta, out string stamp, out int lifetime));
            Assert.Equal(("gw", "sr", issued, 60), (ngsSta, srSta, stamp, lifetime));
            // The same tickets are refused the second time.
            Assert.False(store.QuerySTA(out _, out _, out _, out _));

            // 61 s against a 60 s lifetime is expired by one second. This is a fresh copy, so only
            // the expiry can cause the refusal.
            store.StaTickets = tickets with { srserverSTATicketsTimeStamp = DateTime.UtcNow.AddSeconds(-61).ToString("yyyyMMddHHmmss") };
            Assert.False(store.QuerySTA(out _, out srSta, out _, out _));
            Assert.Equal("", srSta);
        }
    }
}
