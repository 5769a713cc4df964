/*
 * Reply shapes for a context request. One holds a certificate, hash, URLs and inner context as
 * strings; the other holds a customer id, user context and recording information.
 */
using Newtonsoft.Json;

namespace SessionRecording.Messages
{
    public class C2S_GetSRContextualReply
    {
        [JsonProperty(PropertyName = "version")]
        public int Version { get; set; }
        /// <summary>
        /// Without attributes, these keys are the C# names exactly as written, such as "ResonseId".
        /// </summary>
        public string? Certificate { get; set; }
        public string? ResonseId { get; set; }
        public string? SignedHash { get; set; }
        public string? SRCloudURL { get; set; }
        public string? SRServerURL { get; set; }
        public string? InnerContext { get; set; }
    }

    public class C2S_GetSRContextRealReply
    {
        [JsonProperty(PropertyName = "version")]
        public int Version { get; set; }

        public string? CustomerId { get; set; }
        public UserContextInfo? UserContext { get; set; } //user/group info
        public SrInfo? SessionRecordingInfo { get; set; }
    }
}
