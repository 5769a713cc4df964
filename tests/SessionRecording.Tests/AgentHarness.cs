using System.Collections.Concurrent;
using System.Text;
using Newtonsoft.Json;
using SessionRecording.Messages;
using SessionRecording.NamedPipe.Server;

namespace SessionRecording.Tests
{
    /// <summary>
    /// The pipe server as the communicators use it; only SendMessage is overridden, to read the
    /// replies.
    /// </summary>
    public class ReplyPipeServer : PipeServer
    {
        public ConcurrentQueue<string> Replies { get; } = new();

        public ReplyPipeServer() : base("SR_TEST_" + Guid.NewGuid().ToString("N"))
        {
        }

        public override void SendMessage(string message, string clientId) => Replies.Enqueue(message);
    }

    public static class AgentHarness
    {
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
        /// An extension message as CEP sends it over the pipe.
        /// </summary>
        public static string CepMessage(string action, object payload, Guid? id = null)
        {
            return JsonConvert.SerializeObject(new { id = id ?? Guid.NewGuid(), action, payload });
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
    }
}
