/*
 * Defines the messages sent from the server to CEP. There is an abstract envelope with a Guid id
 * and optional action, and a generic subclass that adds the payload. The remaining classes are
 * payloads for recording status, responses with error codes, unsupported messages, agent updates
 * and context fetch requests. All use Newtonsoft attributes, so the key names and omission rules
 * here decide the JSON a CEP receiver sees.
 */
using Newtonsoft.Json;

namespace SessionRecording.Messages
{

    /************************************cep s2c messages****************************************/
    public abstract class S2Cep_MessageBase
    {
        public S2Cep_MessageBase(CepMessageActionType? action, Guid id)
        {
            this.Action = action;
            this.Id = id;
        }
        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }

        [JsonProperty(PropertyName = "action")]
        public CepMessageActionType? Action { get; set; }

        /// <summary>
        /// Newtonsoft calls a public ShouldSerializeAction method by naming convention and omits
        /// "action" when it returns false. A message built with a null action therefore has no
        /// action key at all.
        /// </summary>
        public bool ShouldSerializeAction()
        {
            return this.Action != null;
        }
    }
    public class S2Cep_ServerMessage<T> : S2Cep_MessageBase
    {
        public S2Cep_ServerMessage(CepMessageActionType? action, Guid id) : base(action, id)
        { }

        [JsonProperty(PropertyName = "payload")]
        public T? Payload { get; set; }
    }

    /// <summary>
    /// Recording status payload for cep.s2c
    /// </summary>
    public class RecordingStatusPayload
    {
        [JsonProperty(PropertyName = "RecordingStatus")]
        public CEPRecordingStatus? Status { get; set; }

        [JsonProperty(PropertyName = "Message")]
        public string? Message { get; set; }

        /// <summary>
        /// Default values are skipped, so false flags are left out. A status with both flags false
        /// serializes with only RecordingStatus and Message.
        /// </summary>
        [JsonProperty(PropertyName = "IsAutoExit", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsAutoExit { get; set; }

        [JsonProperty(PropertyName = "IsCaptureFailure", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsCaptureFailure { get; set; }
    }

    public class S2C_NotifyRecordingStatusMessagePayload
    {
        [JsonProperty(PropertyName = "id")]
        public string? Id { get; set; }

        /// <summary>
        /// Unlike the envelope, Action here is non-nullable and always written; if unset, it holds
        /// Start, the first member.
        /// </summary>
        [JsonProperty(PropertyName = "action")]
        public CepMessageActionType Action { get; set; }

        [JsonProperty(PropertyName = "payload")]
        public RecordingStatusPayload? Payload { get; set; }
    }

    /// <summary>
    /// Unsupported message type
    /// </summary>
    public class S2C_UnsupportMessagePayload
    {
        [JsonProperty(PropertyName = "support")]
        public bool support { get; set; }
    }

    public class S2C_UpdateSRAgentMessagePayload
    {
        [JsonProperty(PropertyName = "id")]
        public string? ID { get; set; }

        [JsonProperty(PropertyName = "payload")]
        public UpdateSRAgentPayload? Payload { get; set; }
    }

    public class UpdateSRAgentPayload
    { }

    //s2c to client(s) for contextual request
    public class S2C_FetchSRContextualPayload
    {
        [JsonProperty(PropertyName = "srContext")]
        public string? SrContext { get; set; }
    }

    //s2c contextual request sent to client(s)
    public class S2C_FetchSRContextualRequest
    {
        /// <summary>
        /// Starts at 1, so requests carry version 1 unless a caller sets another value.
        /// </summary>
        [JsonProperty(PropertyName = "version")]
        public int Version { get; set; } = 1;
        [JsonProperty(PropertyName = "command")]
        public string? Command { get; set; }
        [JsonProperty(PropertyName = "requestId")]
        public Guid? RequestId { get; set; }
        [JsonProperty(PropertyName = "payload")]
        public S2C_FetchSRContextualRealPayload? Payload { get; set; }
    }

    public class S2C_FetchSRContextualRealPayload
    {
        [JsonProperty(PropertyName = "sessionID")]
        public Guid? SessionID { get; set; }

        [JsonProperty(PropertyName = "email")]
        public string? Email { get; set; }

        [JsonProperty(PropertyName = "customerID")]
        public string? CustomerID { get; set; }

    }

    /// <summary>
    /// Response payload for cep.s2c
    /// </summary>
    public class S2C_ResponsePayload
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        /// <summary>
        /// Error and description are omitted when null, so a reply with neither set is just
        /// {"success": true} or {"success": false}.
        /// </summary>
        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
        public ErrorInfo? Error { get; set; }

        [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
        public string? Description { get; set; }
    }
    public class ErrorInfo
    {
        /// <summary>
        /// Members after E_JSON_Serialization (3000) count on from it. Under default settings, None
        /// is written as 3001 and StopSRGraphicsFailed as 3008.
        /// </summary>
        [JsonProperty("code")]
        public CepRecordingErrorCode Code { get; set; }

        /// <summary>
        /// Defaults to an empty string, so "message" is never null in the JSON.
        /// </summary>
        [JsonProperty("message")]
        public string ErrorMessage { get; set; } = string.Empty;
    }

    public class CepRecordingEventResponsePayload
    {
        [JsonProperty("statuscode")]
        public int StatusCode { get; set; }

        /// <summary>
        /// Has no attribute, so its key is "Message", while the status code goes under
        /// "statuscode".
        /// </summary>
        public string? Message { get; set; }
    }

}
