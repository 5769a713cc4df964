using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SessionRecording;
using SessionRecording.Messages;
using SessionRecording.NamedPipe.Interfaces;
using SessionRecording.NamedPipe.Server;

namespace SessionRecording.Tests
{
    /// <summary>
    /// A pipe server whose only change is that it keeps what the agent sends instead of writing it.
    /// </summary>
    public class ReplyReader : PipeServer
    {
        private readonly ConcurrentQueue<(string ClientId, JObject Message)> _sent = new();

        public ReplyReader() : base("SR_TEST_" + Guid.NewGuid().ToString("N"))
        {
        }

        public override void SendMessage(string message, string clientId) => _sent.Enqueue((clientId, JObject.Parse(message)));

        public List<JObject> SentTo(string clientId) => _sent.Where(m => m.ClientId == clientId).Select(m => m.Message).ToList();

        /// <summary>
        /// The first message sent to clientId that matches, waiting up to 5 s; null when none came.
        /// </summary>
        public JObject WaitFor(string clientId, Func<JObject, bool> match)
        {
            JObject found = null;
            PipeAgent.WaitUntil(() => (found = SentTo(clientId).FirstOrDefault(match)) != null, 5000);
            return found;
        }
    }

    /// <summary>
    /// Both communicators bound to reply readers and set as the service's own, the way StartAsync
    /// binds them; events are raised as PipeServer raises them. Dispose removes every store and
    /// puts the service's communicators back.
    /// </summary>
    public sealed class PipeAgent : IDisposable
    {
        public static readonly int Session = Process.GetCurrentProcess().SessionId;

        // Read first: the service's own communicators are built on first use, and each new
        // communicator takes over the static handler map.
        private readonly CWACommunicator _serviceCwa = SRAgentService.CWA_Communicator;
        private readonly CEPCommunicator _serviceCep = SRAgentService.CEP_Communicator;
        public readonly ReplyReader CwaPipe = new();
        public readonly ReplyReader CepPipe = new();
        public readonly CWACommunicator Cwa = new();
        public readonly CEPCommunicator Cep = new();

        public PipeAgent()
        {
            Cwa.BindServer(CwaPipe);
            Cep.BindServer(CepPipe);
            SRAgentService.CWA_Communicator = Cwa;
            SRAgentService.CEP_Communicator = Cep;
        }

        public static ObrotroStore Store(string storeId) => SRAgentService.StoreHolder.TryGetStore(storeId);

        public void CwaConnects(string clientId) => Cwa.ClientConnectedHandler(CwaPipe, new ClientConnectedEventArgs { ClientId = clientId, ClientSessionID = Session });

        public void CwaSends(string clientId, string message) => Cwa.ClientMessageHandler(CwaPipe, new MessageReceivedEventArgs { ClientId = clientId, Message = message });

        public void CepConnects(string clientId) => Cep.ClientConnectedHandler(CepPipe, new ClientConnectedEventArgs { ClientId = clientId, ClientSessionID = Session });

        public void CepSends(string clientId, string message) => Cep.ClientMessageHandler(CepPipe, new MessageReceivedEventArgs { ClientId = clientId, Message = message });

        /// <summary>
        /// Sends an extension message with a new id and returns the reply carrying that id, or null.
        /// </summary>
        public JObject CepAsks(string clientId, CepMessageActionType? action, object payload)
        {
            var id = Guid.NewGuid();
            CepSends(clientId, JsonConvert.SerializeObject(new { id, action = action?.ToString(), payload }));
            return CepPipe.WaitFor(clientId, m => (Guid)m["id"] == id);
        }

        public static bool WaitUntil(Func<bool> condition, int timeoutMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// The SR context of an on-premises SR server: unsigned, with the tickets and the policy.
        /// </summary>
        public static string UnsignedContext(string srServerUrl, staTickets tickets, EndPointRecordPolicyResult policy)
        {
            var inner = new C2S_GetSRContextRealReply
            {
                Version = 1,
                CustomerId = "customer",
                SessionRecordingInfo = new SrInfo { Enabled = true, StaTicket = tickets, EndpointRecordingPolicy = policy }
            };
            var outer = new C2S_GetSRContextualReply
            {
                Version = 1,
                SRServerURL = srServerUrl,
                InnerContext = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(inner)))
            };
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(outer)));
        }

        public void Dispose()
        {
            CwaPipe.Stop();
            CepPipe.Stop();
            foreach (var store in SRAgentService.StoreHolder.StoresDic.Values.ToList())
            {
                SRAgentService.StoreHolder.StopMonitoringStore(store.StoreId);
                SRAgentService.StoreHolder.TryRemoveStore(store);
            }
            SRAgentService.CWA_Communicator = _serviceCwa;
            SRAgentService.CEP_Communicator = _serviceCep;
        }
    }
}
