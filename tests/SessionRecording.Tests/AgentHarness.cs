using System.Text;
using Newtonsoft.Json;
using SessionRecording.Messages;

namespace SessionRecording.Tests
{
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
