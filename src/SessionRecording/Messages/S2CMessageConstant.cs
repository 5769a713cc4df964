using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SessionRecording.Messages
{
    /// <summary>
    /// Order matters because the value is sent as its ordinal.
    /// </summary>
    public enum S2C_StoreType
    {
        Regular,
        Cloud,
        NGSPromotion,
        DesktopPromotion
    }
    public enum S2C_ReadyForExitType
    {
        SERecoder,
        RecorderAgentExit,
    }

    // Used by CloudCore.GetStoreStatus to update `store_status` correctly.
    // Stored in relay service config
    // There're currently three cases,
    //    Primary available, set yes
    //    Secondary available, set os360
    //    Both unavailable, set no
    public enum S2C_StoreReachabilityMode
    {
        /// <summary>
        /// Member names are lower-case or mixed on purpose so string-based serialization matches
        /// the expected text.
        /// </summary>
        no,
        os360, // with.secondary.notification.service
        MAM, // no.secondary.notification.service
        Mobile
    }

    public enum CEPRecordingStatus
    {
        Started,
        Stopped,
        Failed
    }

    public enum UserIdentityType
    {
        Unknown,
        Domain,
        Cloud
    }

    public enum RecordingCommand
    {
        /// <summary>
        /// Both attributes sit here so each serializer can find its own; only JsonPropertyName is
        /// honoured by System.Text.Json's string enum converter.
        /// </summary>
        [JsonProperty("start")]//Newtonsoft.Json doesn't support it, use the "Newtonsoft.Json.JsonPropertyAttribute" instead
        [JsonPropertyName("start")]
        Start,
        [JsonProperty("stop")]
        [JsonPropertyName("stop")]
        Stop
    }
}
