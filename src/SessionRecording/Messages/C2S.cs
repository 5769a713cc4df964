/*
 * Defines the JSON shapes of messages sent from the client side. There is an envelope with a
 * message id, correlation id, store URL and typed payload, a second envelope keyed by Guid and
 * action, and the payload classes that fill them. Most members use Newtonsoft attributes, so their
 * key names apply when Newtonsoft serializes them. RecordingPayload carries System.Text.Json
 * attributes instead. A sender builds an envelope with its id in the constructor, assigns a
 * payload from this file, then serializes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SessionRecording.Messages
{
    /************************************C2S messages****************************************/
    public class C2S_MessageBase
    {
        /// <summary>
        /// The id is required at construction, so every message leaves the constructor with its
        /// messageId set. The setter still allows it to be changed later.
        /// </summary>
        public C2S_MessageBase(C2S_Messages id)
        {
            this.Id = id;
        }

        [JsonProperty(PropertyName = "messageId")]
        public C2S_Messages Id { get; set; }
    }

    public class C2S_ClientMessage<T> : C2S_MessageBase
    {
        public C2S_ClientMessage(C2S_Messages id) : base(id)
        { }

        /// <summary>
        /// Defaults to an empty string, so an unset correlation id is written as "" rather than
        /// null; storeUrl behaves the same way.
        /// </summary>
        [JsonProperty(PropertyName = "correlationId")]
        public string correlationId { get; set; } = "";

        [JsonProperty(PropertyName = "storeUrl")]
        public string StoreUrl { get; set; } = "";

        /// <summary>
        /// T is unconstrained, so for a value-type T this property is plain T, and an unset payload
        /// is written as that type's default, not null.
        /// </summary>
        [JsonProperty(PropertyName = "payload")]
        public T? payload { get; set; }
    }

    /************************************cep c2s messages****************************************/
    public class Cep2S_MessageBase
    {
        /// <summary>
        /// There is no ShouldSerialize hook here, so under default Newtonsoft settings a null
        /// action is still written as "action": null.
        /// </summary>
        public Cep2S_MessageBase(CepMessageActionType? action, Guid id)
        {
            this.Action = action;
            this.Id = id;
        }
        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }

        [JsonProperty(PropertyName = "action")]
        public CepMessageActionType? Action { get; set; }
    }
    public class Cep2S_ClientMessage<T> : Cep2S_MessageBase
    {
        public Cep2S_ClientMessage(CepMessageActionType? action, Guid id) : base(action, id)
        { }

        [JsonProperty(PropertyName = "payload")]
        public T? Payload { get; set; }
    }

    /// <summary>
    /// cep.c2s message Payload
    /// </summary>
    public class RecordingPayload
    {
        /// <summary>
        /// Newtonsoft ignores these System.Text.Json attributes and uses the C# property names.
        /// With System.Text.Json, the converter writes Command as a string rather than a number.
        /// </summary>
        [JsonPropertyName("command")]
        [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
        public RecordingCommand? Command { get; set; }

        [JsonPropertyName("sessionID")]
        public string? SessionID { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("customerID")]
        public string? CustomerID { get; set; }
    }

    /************************************C2S messages with cloud info****************************************/
    public class C2S_StartExitMessagePayload
    {
        [JsonProperty(PropertyName = "type")]
        public C2S_ExitType type { get; set; }
        [JsonProperty(PropertyName = "reason")]
        public string Reason { get; set; } = "";
    }

    public class C2S_SetCEBHandlesMessagePayload
    {
        /// <summary>
        /// Null when unset, which Newtonsoft writes as "cebhandles": null; an empty list is written
        /// as [].
        /// </summary>
        [JsonProperty(PropertyName = "cebhandles")]
        public List<string>? CEBHandles { get; set; }
    }

    //SetStoreInformationRequest
    public class C2S_StoreInformationMessageBasePayload
    {
        /// <summary>
        /// These fields are inherited by both the regular and cloud store payloads, so a change
        /// here alters the JSON of both.
        /// </summary>
        [JsonProperty(PropertyName = "username")]
        public string? Username { get; set; }

        [JsonProperty(PropertyName = "customerId")]
        public string? CustomerId { get; set; }

        [JsonProperty(PropertyName = "storeType")]
        public C2S_StoreType StoreType { get; set; }

        [JsonProperty(PropertyName = "srsecondaryDSAuthToken")]
        public string? SrSecondaryDSAuthToken { get; set; }
    }
    public class C2S_StoreInformationMessagePayload : C2S_StoreInformationMessageBasePayload
    {

        [JsonProperty(PropertyName = "gatewayUrl")]
        public string? GatewayUrl { get; set; }

        [JsonProperty(PropertyName = "ngsCookie")]
        public string? NgsCookie { get; set; }

        /// <summary>
        /// The key differs from the C# name: ReachabilityMode is sent as "networkType".
        /// </summary>
        [JsonProperty(PropertyName = "networkType")]
        public C2S_StoreReachabilityMode ReachabilityMode { get; set; }

        /// <summary>
        /// Renaming SrPolicyUrl or SrServerUrl leaves the wire keys unchanged, but editing these
        /// key strings changes the format.
        /// </summary>
        [JsonProperty(PropertyName = "srpolicyEndpoint")]
        public string? SrPolicyUrl { get; set; }

        [JsonProperty(PropertyName = "srserverEndpoint")]
        public string? SrServerUrl { get; set; }
    }

    public class C2S_CloudStoreInformationMessagePayload: C2S_StoreInformationMessageBasePayload
    {
        /// <summary>
        /// Starts as "2.0", so every cloud store payload carries this version unless a caller
        /// overwrites it.
        /// </summary>
        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; } = "2.0";

        [JsonProperty(PropertyName = "srCloudEndpoints")]
        public List<SrCloudEndpoint>? SrCloudEndpoints { get; set; }
    }

    public class SrCloudEndpoint
    {
        [JsonProperty(PropertyName = "id")]
        public string? Id { get; set; }

        [JsonProperty(PropertyName = "url")]
        public string? Url { get; set; }
    }

    //UpdateSRAgent msg
    public class C2S_UpdateSRAgentPayload
    {
        /// <summary>
        /// Guid is non-nullable here, so an unset session id is still written as Guid.Empty. The
        /// ManageRecording and SendEventToSRAgent payloads use Guid? and write null instead.
        /// </summary>
        [JsonProperty(PropertyName = "sessionID")]
        public Guid SessionID { get; set; }

        [JsonProperty(PropertyName = "email")]
        public string? EMail { get; set; }

        [JsonProperty(PropertyName = "customerID")]
        public string? CustomerID { get; set; }

        [JsonProperty(PropertyName = "srContext")]
        public string? SrContext { get; set; }
    }

    // Notify session recording service about the srContext
    public class C2S_NotifySRAgentPayload
    {
        [JsonProperty(PropertyName = "userDisplayName")]
        public string? UserDisplayName { get; set; }

        [JsonProperty(PropertyName = "storeID")]
        public string? StoreID { get; set; }

        [JsonProperty(PropertyName = "customerID")]
        public string? CustomerID { get; set; }

        [JsonProperty(PropertyName = "srContext")]
        public string? SrContext { get; set; }
    }

    //ManageRecording msg
    public class C2S_ManageRecordingPayload
    {
        [JsonProperty(PropertyName = "sessionID")]
        public Guid? SessionID { get; set; }

        [JsonProperty(PropertyName = "email")]
        public string? Email { get; set; }

        [JsonProperty(PropertyName = "customerID")]
        public string? CustomerID { get; set; }

        /// <summary>
        /// Nullable, so a payload with no command set serializes with "command": null.
        /// </summary>
        [JsonProperty(PropertyName = "command")]
        public CepRecordingCommandType? Command { get; set; }
    }

    //SendEventToSRAgent msg
    public class C2S_SendEventToSRAgentPayload
    {
        [JsonProperty(PropertyName = "sessionID")]
        public Guid? SessionID { get; set; }

        [JsonProperty(PropertyName = "email")]
        public string? Email { get; set; }

        [JsonProperty(PropertyName = "customerID")]
        public string? CustomerID { get; set; }

        /// <summary>
        /// Keys here are lower case, such as "eventtype" and "timeutc", unlike the property names.
        /// </summary>
        [JsonProperty(PropertyName = "eventtype")]
        public string? EventType { get; set; }

        [JsonProperty(PropertyName = "message")]
        public string? Message { get; set; }

        /// <summary>
        /// Both times are plain strings; nothing here parses or checks their format.
        /// </summary>
        [JsonProperty(PropertyName = "timeutc")]
        public string? TimeUtc { get; set; }

        [JsonProperty(PropertyName = "time")]
        public string? Time { get; set; }
    }
}
