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
        private readonly ReplyPipeServer m_pipe = new();

        public RecordingPipelineTests()
        {
            SRAgentService.LocalSocketServer.Start();
        }

        public void Dispose()
        {
            SRAgentService.StoreHolder.TryRemoveAllCWAStore();
            SRAgentService.LocalSocketServer.Stop();
            Environment.SetEnvironmentVariable("SRGRAPHICSENGINE_STANDIN", null);
        }

        private static EndPointRecordPolicyResult RecordingPolicy() => new()
        {
            ShouldRecord = true,
            TargetAppList = "notepad.exe",
            RolloverFileSizeInMB = 50,
            RolloverTimeInHours = 1
        };

        private static staTickets Tickets(RecordingServerHost server) =>
            JsonConvert.DeserializeObject<staTickets>(server.IssueTickets().ToJson());

        private JObject LastReply() => JObject.Parse(m_pipe.Replies.Last());

        private static int[] EnginePids() => SRAgentService.StoreHolder.srGEnginePidtoStoreDic.Keys.ToArray();

        private static bool Exited(int pid)
        {
            try { return Process.GetProcessById(pid).WaitForExit(10000); }
            catch (ArgumentException) { return true; }
        }

        [Fact]
        public async Task HybridNotifySRAgent_RecordsToServerWithContextTickets_AndLogoffEndsTheFile()
        {
            await using var server = await RecordingServerHost.StartAsync(new RecordingServerOptions { DsToken = "ds" });
            var cep = SRAgentService.CEP_Communicator;
            cep.BindServer(m_pipe);
            cep.ClientConnectedHandler(m_pipe, new ClientConnectedEventArgs { ClientId = "cep-1", ClientSessionID = 7 });
            var tickets = Tickets(server);

            cep.ClientMessageHandler(m_pipe, new MessageReceivedEventArgs
            {
                ClientId = "cep-1",
                Message = AgentHarness.CepMessage("NotifySRAgent", new
                {
                    userDisplayName = "alice",
                    customerID = "customer",
                    srContext = AgentHarness.UnsignedContext(server.BaseUrl, tickets, RecordingPolicy())
                })
            });

            Assert.True((bool)LastReply()["payload"]["success"], m_pipe.Replies.Last());
            Assert.True(await server.WaitForAsync(s => s.Pieces.Any(p => p.TypeName == "SRGRAPHICSDATA"), TimeSpan.FromSeconds(40)));
            Assert.Equal("FILEHEAD", server.Pieces[0].TypeName);
            Assert.Equal(tickets.srserverSTATickets, server.Events.First(e => e.Kind == "ws-connect" && e.Status == 101).Authorization);
            var pids = EnginePids();
            Assert.Single(pids);

            cep.ClientMessageHandler(m_pipe, new MessageReceivedEventArgs
            {
                ClientId = "cep-1",
                Message = AgentHarness.CepMessage("NotifySRAgent", new { userDisplayName = "alice", customerID = "customer", srContext = "" })
            });

            Assert.True(await server.WaitForAsync(s => s.Pieces.Count(p => p.TypeName == "ENDMETADATA") == 1, TimeSpan.FromSeconds(20)));
            Assert.True(Exited(pids[0]));
            Assert.Empty(SRAgentService.StoreHolder.StoresDic);
        }
    }
}
