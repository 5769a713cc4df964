using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RecordingServer;
using SessionRecording.Messages;
using SessionRecording.NamedPipe.Interfaces;
using Xunit;

namespace SessionRecording.Tests
{
    /// <summary>
    /// Recording as the program joins it: a store's policy launches the engine stand-in, the
    /// engine connects to the agent's socket server, and its frames reach the recording server
    /// stand-in.
    /// </summary>
    [Collection("Agent")]
    public class RecordingPipelineTests : IDisposable
    {
        private const string Client = "cep-1";
        private readonly PipeAgent m_agent = new();

        public RecordingPipelineTests()
        {
            // The engine connects to this socket server, so it must run before a store launches
            // one. Dispose stops it.
            SRAgentService.LocalSocketServer.Start();
        }

        public void Dispose()
        {
            m_agent.Dispose();
            SRAgentService.LocalSocketServer.Stop();
            // Cleared so an engine mode set by one test does not carry into the next.
            Environment.SetEnvironmentVariable("SRGRAPHICSENGINE_STANDIN", null);
        }

        private static EndPointRecordPolicyResult RecordingPolicy(int rolloverFileSizeInMB = 50) => new()
        {
            ShouldRecord = true,
            TargetAppList = "notepad.exe",
            RolloverFileSizeInMB = rolloverFileSizeInMB,
            RolloverTimeInHours = 1
        };

        /// <summary>
        /// The JSON round trip turns the server's ticket set into the staTickets type stores hold.
        /// </summary>
        private static staTickets Tickets(RecordingServerHost server) =>
            JsonConvert.DeserializeObject<staTickets>(server.IssueTickets().ToJson());

        private static bool Succeeded(JObject reply) => (bool)reply["payload"]["success"];

        /// <summary>
        /// Status reports are the messages to the client whose payload has RecordingStatus.
        /// </summary>
        private List<JObject> StatusReports() => m_agent.CepPipe.SentTo(Client).Where(m => m["payload"]?["RecordingStatus"] != null).ToList();

        private static string Saw(RecordingServerHost server) =>
            "Server saw: " + string.Join("; ", server.Events.Select(e => $"{e.Kind} {e.Status} {e.Detail}")) + $"; engines: {EnginePids().Length}";

        private static int[] EnginePids() => SRAgentService.StoreHolder.srGEnginePidtoStoreDic.Keys.ToArray();

        private static bool Exited(int pid)
        {
            // GetProcessById throws ArgumentException once the process is gone, which counts as
            // exited.
            try { return Process.GetProcessById(pid).WaitForExit(10000); }
            catch (ArgumentException) { return true; }
        }

        /// <summary>
        /// A Hybrid store that records, as NotifySRAgent creates it from an internal SR server's context.
        /// </summary>
        private ObrotroStore StartHybridRecording(RecordingServerHost server, staTickets tickets, string standIn = null, int rolloverFileSizeInMB = 50)
        {
            // Set before the notify, so the engine it launches sees the mode. Null means the plain
            // engine.
            Environment.SetEnvironmentVariable("SRGRAPHICSENGINE_STANDIN", standIn);
            m_agent.CepConnects(Client);
            Assert.True(Succeeded(m_agent.CepAsks(Client, CepMessageActionType.NotifySRAgent, new
            {
                userDisplayName = "alice",
                customerID = "customer",
                srContext = PipeAgent.UnsignedContext(server.BaseUrl, tickets, RecordingPolicy(rolloverFileSizeInMB))
            })));
            // Single: the notify must have created exactly one store.
            return SRAgentService.StoreHolder.StoresDic.Values.Single();
        }

        [Fact]
        public async Task HybridNotifySRAgent_RecordsToServerWithContextTickets_AndLogoffEndsTheFile()
        {
            await using var server = await RecordingServerHost.StartAsync(new RecordingServerOptions { DsToken = "ds" });
            var tickets = Tickets(server);
            StartHybridRecording(server, tickets);
            Assert.True(await server.WaitForAsync(s => s.Pieces.Any(p => p.TypeName == "SRGRAPHICSDATA"), TimeSpan.FromSeconds(40)));
            Assert.Equal("FILEHEAD", server.Pieces[0].TypeName);
            // The accepted socket connection used the srserver ticket from the context, not one
            // fetched later.
            Assert.Equal(tickets.srserverSTATickets, server.Events.First(e => e.Kind == "ws-connect" && e.Status == 101).Authorization);
            var pids = EnginePids();
            Assert.Single(pids);

            // An empty srContext is the logoff: the file must end, the engine exit and the store
            // go.
            Assert.True(Succeeded(m_agent.CepAsks(Client, CepMessageActionType.NotifySRAgent, new { userDisplayName = "alice", customerID = "customer", srContext = "" })));

            Assert.True(await server.WaitForAsync(s => s.Pieces.Count(p => p.TypeName == "ENDMETADATA") == 1, TimeSpan.FromSeconds(20)));
            Assert.True(Exited(pids[0]));
            Assert.Empty(SRAgentService.StoreHolder.StoresDic);
        }

        [Fact]
        public async Task CepManageRecording_StartReplySuccess_StopEndsTheEngine()
        {
            await using var server = await RecordingServerHost.StartAsync(new RecordingServerOptions { DsToken = "ds" });
            m_agent.CepConnects(Client);
            var cepSession = Guid.NewGuid();
            // The store id is session, CEP session id and email, the same values ManageRecording
            // sends, so the command finds this store.
            var store = new ObrotroStore
            {
                StoreId = $"{PipeAgent.Session}/{cepSession}/bob@example.com",
                StoreType = C2S_StoreType.Cep,
                SessionID = PipeAgent.Session,
                namedPipeClientID = Client,
                SRServerAddress = server.BaseUrl,
                SRWSServerAddress = SessionRecordingAgent.Utils.UriHelper.BuildWebSocketUrl(server.BaseUrl),
                StaTickets = Tickets(server)
            };
            SRAgentService.StoreHolder.TryAddStore(store);
            JObject Manage(CepRecordingCommandType command) =>
                m_agent.CepAsks(Client, CepMessageActionType.ManageRecording, new { sessionID = cepSession, email = "bob@example.com", customerID = "c", command });

            Assert.True(Succeeded(Manage(CepRecordingCommandType.Start)));
            var pid = EnginePids().Single();

            Assert.True(Succeeded(Manage(CepRecordingCommandType.Stop)));
            Assert.True(Exited(pid));
            Assert.True(await server.WaitForAsync(s => s.Pieces.Any(p => p.TypeName == "ENDMETADATA"), TimeSpan.FromSeconds(10)));
        }

        /// <summary>
        /// The store information of an on-premises store as CWA sends it, naming the server.
        /// </summary>
        private static string StoreInformation(RecordingServerHost server, string token, string correlationId = "") => JsonConvert.SerializeObject(new
        {
            messageId = C2S_Messages.C2S_StoreInformation,
            correlationId,
            storeUrl = "https://store.example.com/Obrotro/Store",
            payload = new
            {
                username = "alice",
                storeType = C2S_StoreType.OnPremise,
                srsecondaryDSAuthToken = token,
                ngsCookie = "cookie",
                srpolicyEndpoint = server.BaseUrl + "/SREndpointPolicy/policy",
                srserverEndpoint = server.BaseUrl + "/SREndpointDataApiServiceDsAuth/api/mqdata"
            }
        });

        /// <summary>
        /// An on-premises store as CWA sends it, whose policy comes from the server.
        /// </summary>
        private async Task<RecordingServerHost> StartOnPremiseCwaRecording(string transferProtocol)
        {
            var policy = RecordingPolicy();
            policy.TransferProtocol = transferProtocol;
            var server = await RecordingServerHost.StartAsync(new RecordingServerOptions
            {
                DsToken = "ds",
                NscAaac = "cookie",
                PolicyJson = JsonConvert.SerializeObject(policy)
            });
            m_agent.CwaConnects("cwa-1");
            m_agent.CwaSends("cwa-1", StoreInformation(server, "ds"));
            return server;
        }

        [Fact]
        public async Task OnPremiseCwaStore_WhosePolicyRecords_SendsItsDataOverHttp()
        {
            await using var server = await StartOnPremiseCwaRecording(null);
            Assert.True(await server.WaitForAsync(s => s.Batches.Any(b => b.Transport == "http" && b.Pieces.Any(p => p.TypeName == "SRGRAPHICSDATA")), TimeSpan.FromSeconds(40)), Saw(server));
            // The first HTTP batch carries the token from the store information.
            Assert.Equal("ObrotroAuth ds", server.Batches[0].Credential);

            // A refused token is asked for again, and the sender rebuilt then carries the answer.
            server.Options.DsToken = "ds-2";
            JObject ask = null;
            Assert.True(PipeAgent.WaitUntil(() => (ask = m_agent.CwaPipe.SentTo("cwa-1").FirstOrDefault(m => (int)m["messageId"] == 1)) != null, 20000), Saw(server));
            m_agent.CwaSends("cwa-1", StoreInformation(server, "ds-2", (string)ask["correlationId"]));
            // Taken after the answer: from here on no data request may carry the old credential.
            var answered = DateTime.UtcNow;
            Assert.True(await server.WaitForAsync(s => s.Batches.Any(b => b.Credential == "ObrotroAuth ds-2"), TimeSpan.FromSeconds(30)), Saw(server));
            Assert.DoesNotContain(server.Events, e => e.Kind == "data" && e.At > answered && e.Authorization == "ObrotroAuth ds");
        }

        [Fact]
        public async Task OnPremiseCwaStore_WhosePolicySaysSta_SendsItsDataOverTheMessageSocket()
        {
            await using var server = await StartOnPremiseCwaRecording("STA");
            Assert.True(await server.WaitForAsync(s => s.Batches.Any(b => b.Transport == "ws" && b.Pieces.Any(p => p.TypeName == "SRGRAPHICSDATA")), TimeSpan.FromSeconds(40)), Saw(server));
            Assert.DoesNotContain(server.Batches, b => b.Transport == "http");
            // The server takes only tickets it issued, and before the socket it issued them only
            // to the ticket query.
            var connect = server.Events.First(e => e.Kind == "ws-connect");
            Assert.Equal(101, connect.Status);
            // The ticket query must have succeeded before the socket connected, since the socket
            // takes only tickets the server issued.
            Assert.Contains(server.Events.TakeWhile(e => e != connect), e => e.Kind == "sta" && e.Status == 200);
        }

        [Fact]
        public async Task EngineAutoExit_ReportsToExtension_AndRemovesStore()
        {
            await using var server = await RecordingServerHost.StartAsync(new RecordingServerOptions { DsToken = "ds" });
            // Taken before the launch, so the upper bound covers the whole file's life.
            var started = DateTime.UtcNow;
            StartHybridRecording(server, Tickets(server), "autoexit=3");

            Assert.True(PipeAgent.WaitUntil(() => SRAgentService.StoreHolder.StoresDic.IsEmpty, 20000));
            var status = StatusReports().Single().ToObject<S2C_NotifyRecordingStatusMessagePayload>();
            Assert.Equal(CepMessageActionType.NotifyRecordingStatus, status.Action);
            Assert.True(status.Payload.IsAutoExit);
            // The end metadata packet: its type, then the end time in ticks since the file started.
            Assert.True(await server.WaitForAsync(s => s.Pieces.Any(p => p.TypeName == "ENDMETADATA"), TimeSpan.FromSeconds(10)));
            // Offset 1 skips the type byte; the next 8 bytes are the end time.
            long endTicks = BitConverter.ToInt64(server.Pieces.Single(p => p.TypeName == "ENDMETADATA").Data, 1);
            Assert.InRange(TimeSpan.FromTicks(endTicks), TimeSpan.FromMilliseconds(500), DateTime.UtcNow - started);
        }

        [Fact]
        public async Task CaptureFatalExits_RelaunchWithBackoff_AndStopAtTheCap()
        {
            await using var server = await RecordingServerHost.StartAsync(new RecordingServerOptions { DsToken = "ds" });
            StartHybridRecording(server, Tickets(server), "capturefail");
            int Failures() => StatusReports().Count(m => (bool?)m["payload"]["IsCaptureFailure"] == true);

            // The first two failures come within 10 s.
            Assert.True(PipeAgent.WaitUntil(() => Failures() == 2, 10000));
            var secondAt = DateTime.UtcNow;
            // The second failure waits 4 s before the third launch.
            Assert.True(PipeAgent.WaitUntil(() => Failures() == 3, 10000));
            // 3 s leaves a margin under the 4 s wait.
            Assert.True(DateTime.UtcNow - secondAt > TimeSpan.FromSeconds(3));
            Assert.True(PipeAgent.WaitUntil(() => Failures() == 5, 30000));
            // 10 s with no further failure shows relaunching stops at five.
            Thread.Sleep(10000);
            Assert.Equal(5, Failures());
        }

        [Fact]
        public async Task QueueOver10MiB_PausesTheEngine_AndUnder5MiB_ResumesIt()
        {
            await using var server = await RecordingServerHost.StartAsync(new RecordingServerOptions { DsToken = "ds" });
            // 2097152 bytes is 2 MiB per frame, so five queued frames reach the 10 MiB mark.
            var store = StartHybridRecording(server, Tickets(server), "framebytes=2097152");
            // Each frame's picture is random, so its first bytes tell it apart wherever it is.
            int Frames() => store.DataQueue.ToArray()
                .SelectMany(d => MetaDatasType.Parser.ParseFrom(d).MetaDatas)
                .Where(p => p.Type == MsgType.Srgraphicsdata).Select(p => Convert.ToBase64String(p.Data.Span[..16]))
                .Concat(server.Pieces.Where(p => p.TypeName == "SRGRAPHICSDATA").Select(p => Convert.ToBase64String(p.Data, 0, 16)))
                .Distinct().Count();

            Assert.True(PipeAgent.WaitUntil(() => store.DataQueue.Sum(d => (long)d.Length) >= 10485760, 30000));
            int paused = Frames();
            Thread.Sleep(3000);
            // At most one frame already in flight may appear while paused.
            Assert.InRange(Frames(), paused, paused + 1);

            // More frames appear only after the queue drains below 5 MiB and the engine resumes.
            Assert.True(PipeAgent.WaitUntil(() => Frames() > paused + 2, 40000));
        }

        [Fact]
        public async Task FilePastRolloverSize_EndsAndANewFileStarts()
        {
            await using var server = await RecordingServerHost.StartAsync(new RecordingServerOptions { DsToken = "ds" });
            // 600000-byte frames against a 1 MB rollover end a file after a few frames.
            StartHybridRecording(server, Tickets(server), "framebytes=600000", rolloverFileSizeInMB: 1);

            Assert.True(await server.WaitForAsync(s => s.Pieces.Count(p => p.TypeName == "FILEHEAD") >= 2, TimeSpan.FromSeconds(30)));
            var names = server.Pieces.Select(p => p.TypeName).Where(n => n != "SRGRAPHICSDATA").ToList();
            // The first file ends before the second file's head.
            Assert.Equal(new[] { "FILEHEAD", "ENDMETADATA", "FILEHEAD" }, names.Take(3));
            // Bytes 10 to 25 of FILEHEAD hold a Guid; each file gets its own.
            var heads = server.Pieces.Where(p => p.TypeName == "FILEHEAD").Select(p => new Guid(p.Data.AsSpan(10, 16))).ToList();
            Assert.NotEqual(heads[0], heads[1]);
        }
    }
}
