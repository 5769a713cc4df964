using Gateway;
using Google.Protobuf;
using RecordingServer;
using SessionRecording.Messages;
using Xunit;

namespace SessionRecording.Tests
{
    /// <summary>
    /// The gateway stand-in with its certificate trusted: the runsettings point SSL_CERT_DIR at
    /// TrustDir, and the certificate is written there before any TLS check of the run.
    /// </summary>
    public sealed class GatewayFixture : IDisposable
    {
        /// <summary>
        /// Must match SSL_CERT_DIR in the runsettings; another directory leaves the gateway
        /// certificate untrusted.
        /// </summary>
        public const string TrustDir = "/tmp/sr-agent-test-trust";
        /// <summary>
        /// The process id keeps test processes that share the directory from overwriting or
        /// deleting each other's certificate.
        /// </summary>
        private readonly string m_pemFile = Path.Combine(TrustDir, $"gateway-{Environment.ProcessId}.pem");

        /// <summary>
        /// Port 0 lets the OS pick a free port, read back through Server.Port. The map resolves
        /// "srserver.internal" to loopback only inside the gateway.
        /// </summary>
        public GatewayServer Server { get; } = new(0, new Dictionary<string, string> { ["srserver.internal"] = "127.0.0.1" });

        public GatewayFixture()
        {
            Directory.CreateDirectory(TrustDir);
            // The certificate is written before Start, so it is already trusted when the first
            // client connects.
            File.WriteAllText(m_pemFile, Server.Certificate.ExportCertificatePem());
            Server.Start();
        }

        public void Dispose()
        {
            Server.Dispose();
            File.Delete(m_pemFile);
        }
    }

    /// <summary>
    /// DataTransfer built as ObrotroStore.CreateDataTransferIfNeed builds it, sending to the
    /// recording server stand-in over the message socket (direct, through the gateway, over wss)
    /// and over HTTP.
    /// </summary>
    public class DataTransferTests : IClassFixture<GatewayFixture>
    {
        private const string DataPath = "/SREndpointDataApiServiceDsAuth/api/mqdata";
        private readonly GatewayServer m_gateway;

        public DataTransferTests(GatewayFixture fixture)
        {
            m_gateway = fixture.Server;
        }

        private static byte[] GraphicsPiece()
        {
            var datas = new MetaDatasType();
            datas.MetaDatas.Add(new MetaDataType { Type = MsgType.Srgraphicsdata, Data = ByteString.CopyFromUtf8("frame") });
            return datas.ToByteArray();
        }

        /// <summary>
        /// The tickets come from one set the server issued, so the server accepts them. The proxy
        /// type is left at its default.
        /// </summary>
        private static DataTransfer WebSocket(string wsAddress, StaTicketSet tickets, C2S_StoreReachabilityMode mode,
            string ngsHost = "", int ngsPort = 443, string thumbprint = null) =>
            new(new Uri(wsAddress), mode, ngsHost, ngsPort, default(Yove.Proxy.ProxyType), tickets.gatewaySTATickets,
                tickets.srserverSTATickets, tickets.srserverSTATicketsTimeStamp, thumbprint, tickets.staTicketstLifetime, C2S_StoreType.Cloud, mode);

        [Fact]
        public async Task WebSocketDirect_QuerySTARefreshesTickets_DataGetsResult_LateReplyGivesMinus3()
        {
            await using var server = await RecordingServerHost.StartAsync(new RecordingServerOptions { DsToken = "ds" });
            var tickets = server.IssueTickets();

            var dt = WebSocket(server.WsBaseUrl + DataPath + "3", tickets, C2S_StoreReachabilityMode.Internal);

            Assert.True(dt.WSInitStatus);
            // The ticket query replaced the initial ticket with a fresh one that the server still
            // accepts.
            Assert.NotEqual(tickets.srserverSTATickets, dt.SrSta);
            Assert.True(server.IsTicketValid(dt.SrSta));
            Assert.Contains(server.Events, e => e.Kind == "ws-querysta" && e.Detail.StartsWith("type=OnlySr"));
            var result = dt.SendData(GraphicsPiece());
            Assert.Equal((0, 1), (result.ResultCode, result.TransferredMsgNum));
            Assert.Equal("SRGRAPHICSDATA", Assert.Single(server.Pieces).TypeName);

            // A reply after the 30 s wait is not taken as the answer to the next message.
            server.Options.WsDataReplyDelayMs = 31000;
            Assert.Equal(-3, dt.SendData(GraphicsPiece()).ResultCode);
            server.Options.WsDataReplyDelayMs = 0;
            // Gives the late reply time to arrive, so the next send shows it is not taken as that
            // send's answer.
            Thread.Sleep(2000);
            var next = dt.SendData(GraphicsPiece());
            Assert.Equal((0, 1), (next.ResultCode, next.TransferredMsgNum));
            dt.Dispose();
        }

        [Fact]
        public async Task WebSocketUnknownMode_OutOfDirectReach_GoesThroughGateway_AndWithoutGatewayFails()
        {
            await using var server = await RecordingServerHost.StartAsync(new RecordingServerOptions { DsToken = "ds" });
            // "srserver.internal" resolves only through the gateway's map, so a direct connection
            // cannot reach it.
            string wsAddress = $"ws://srserver.internal:{server.Port}{DataPath}3";

            var dt = WebSocket(wsAddress, server.IssueTickets(), C2S_StoreReachabilityMode.Unknown, "localhost", m_gateway.Port);

            Assert.True(dt.WSInitStatus);
            // Unknown becomes External once the connection went through the gateway.
            Assert.Equal(C2S_StoreReachabilityMode.External, dt.DetectedNetworkMode);
            Assert.Contains(server.Events, e => e.Kind == "ws-querysta" && e.Detail.StartsWith("type=BothSrandNgs"));
            Assert.Equal(0, dt.SendData(GraphicsPiece()).ResultCode);
            Assert.Single(server.Pieces);
            dt.Dispose();

            // No gateway host: the name cannot be resolved, init fails and the mode stays Unknown.
            var direct = WebSocket(wsAddress, server.IssueTickets(), C2S_StoreReachabilityMode.Unknown);

            Assert.False(direct.WSInitStatus);
            Assert.Equal(C2S_StoreReachabilityMode.Unknown, direct.DetectedNetworkMode);
        }

        [Fact]
        public async Task Wss_SelfSignedCertificate_AcceptedWhenPinned_RefusedOtherwise()
        {
            await using var server = await RecordingServerHost.StartAsync(new RecordingServerOptions { DsToken = "ds", Tls = true });
            string wsAddress = server.WsBaseUrl + DataPath + "3";

            var pinned = WebSocket(wsAddress, server.IssueTickets(), C2S_StoreReachabilityMode.Internal, thumbprint: server.CertificateThumbprint);
            // Pinning the gateway's thumbprint fails to match the server's certificate, so this
            // connection is refused.
            var other = WebSocket(wsAddress, server.IssueTickets(), C2S_StoreReachabilityMode.Internal, thumbprint: m_gateway.Certificate.Thumbprint);

            Assert.True(pinned.WSInitStatus);
            Assert.Equal(0, pinned.SendData(GraphicsPiece()).ResultCode);
            Assert.False(other.WSInitStatus);
            // Only the pinned client completed a connection the server recorded.
            Assert.Single(server.Events, e => e.Kind == "ws-connect");
            pinned.Dispose();
        }

        [Fact]
        public async Task Http_Success_401GivesMinus5_NonJsonBodyGivesMinus6()
        {
            await using var server = await RecordingServerHost.StartAsync(new RecordingServerOptions { DsToken = "ds", NscAaac = "cookie" });
            var serverUri = new Uri(server.BaseUrl + DataPath);

            var result = new DataTransfer(serverUri, "ObrotroAuth ds", C2S_StoreReachabilityMode.Internal, "cookie").SendData(GraphicsPiece());
            // "old" does not match DsToken, so the server answers 401, which gives -5.
            var refused = new DataTransfer(serverUri, "ObrotroAuth old", C2S_StoreReachabilityMode.Internal, "cookie").SendData(GraphicsPiece());
            server.Options.NonJsonDataReply = true;
            var nonJson = new DataTransfer(serverUri, "ObrotroAuth ds", C2S_StoreReachabilityMode.Internal, "cookie").SendData(GraphicsPiece());

            Assert.Equal((0, 1), (result.ResultCode, result.TransferredMsgNum));
            Assert.Equal(-5, refused.ResultCode);
            Assert.Equal(-6, nonJson.ResultCode);
            // Two pieces: the refused send stored nothing, the non-JSON reply came after the piece
            // was stored.
            Assert.Equal(2, server.Pieces.Count);
        }
    }
}
