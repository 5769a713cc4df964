/*
 * Server-to-client envelope mirroring the client one, plus payloads for store requests, recording
 * management and exit readiness. It also defines the user and recording information nested in
 * context replies.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SessionRecording.Messages
{
    public class S2C_MessageBase
    {
        public S2C_MessageBase(S2C_Messages id)
        {
            this.Id = id;
        }

        /// <summary>
        /// S2C_Messages has no explicit values. Under default Newtonsoft settings, StartExitMessage
        /// is sent as 0, GetStoreInformationRequest as 1 and so on, so reordering the enum changes
        /// the wire numbers.
        /// </summary>
        [JsonProperty(PropertyName = "messageId")]
        public S2C_Messages Id { get; set; }
    }

    public class S2C_ServerMessage<T> : S2C_MessageBase
    {
        public S2C_ServerMessage(S2C_Messages id) : base(id)
        { }

        [JsonProperty(PropertyName = "correlationId")]
        public string correlationId { get; set; } = "";

        [JsonProperty(PropertyName = "storeUrl")]
        public string StoreUrl { get; set; } = "";

        [JsonProperty(PropertyName = "payload")]
        public T? payload { get; set; }
    }

    /************************************S2C messages****************************************/

    //SetStoreInformationRequest & GetStoreInformationRequest
    public class S2C_GetStoreInformationRequestPayload
    {   
    }

    public class S2C_ManageRecordingMessagePayload
    {
        /// <summary>
        /// Newtonsoft ignores these System.Text.Json attributes and writes "ID" and "Payload".
        /// </summary>
        [JsonPropertyName("id")]
        public string? ID { get; set; }

        [JsonPropertyName("payload")]
        public ManageRecordingPayload? Payload { get; set; }
    }

    /// <summary>
    /// Has no members, so it serializes as {}.
    /// </summary>
    public class ManageRecordingPayload
    { }
    public class S2C_ReadyForExitMessagePayload
    {
        [JsonProperty(PropertyName = "detail")]
        public string Detail { get; set; } = "";
    }

    public class SrInfo
    {
        public bool Enabled { get; set; }

        /// <summary>
        /// A null ticket or null policy is left out of the JSON, while Enabled is always written.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public staTickets? StaTicket { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public EndPointRecordPolicyResult? EndpointRecordingPolicy { get; set; }
    }

    public class UserContextInfo
    {
        [JsonProperty(PropertyName = "user")]
        public UserInfo? User { get; set; }

        /// <summary>
        /// These are typed as object, so Newtonsoft fills them with its own JSON token objects
        /// rather than typed values.
        /// </summary>
        public object[]? Groups { get; set; }
        public object? GroupsContext { get; set; }

        public UserIdentityType IdentityType { get; set; }
    }
    public class UserInfo
    {
        public string? Name { get; set; }

        /// <summary>
        /// The identifiers use the upper-case keys "SID", "OID" and "UPN"; Name and Email keep
        /// their C# names.
        /// </summary>
        [JsonProperty(PropertyName = "SID")]
        public string? Sid { get; set; }

        [JsonProperty(PropertyName = "OID")]
        public string? Oid { get; set; }

        [JsonProperty(PropertyName = "UPN")]
        public string? Upn { get; set; }

        public string? Email { get; set; }
    }
}
