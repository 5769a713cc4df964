using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SessionRecording.Messages
{
    /// <summary>
    /// Sent by CEP to client, no response expected.
    ///
    /// WebSocket only.
    /// </summary>
    public enum CepMessageActionType
    {
        /// <summary>
        /// Without a string converter these values serialize as their ordinal numbers, so inserting
        /// a member shifts every later value.
        /// </summary>
        Start,
        Update,
        //New API to update cep info contains storeUrl
        UpdateFromCep,
        Exit,
        QueryStatus,
        UpdateSRAgent,
        ManageRecording,
        SendEventToSRAgent,
        NotifySRAgent,
        FetchSRContext,
        NotifyRecordingStatus
    }
    /// <summary>
    /// Messages carry this as a number by default; append new members at the end to keep existing
    /// ids stable.
    /// </summary>
    public enum S2C_Messages
    {
        StartExitMessage,
        /** to client for getting store URLs */
        GetStoreInformationRequest
        , GetUserDeviceServerResponse,
        SRAgentExit,
        UpdateSRAgentMessage,
        FetchSRContextualMessage,
        SRAgentUpdated,
        S2C_ReadyForExit
    }

    public enum S2C_ExitType
    {
        /** Tells the client to exit and re-launch as the user */
        RepeatAsUser,
        /** Tells the client to finish exiting */
        Finish,
        /** Tell the client that the session recording has stoped so that it can finish exiting */
        SessionRecordingStoped
    }

    public enum CepRecordingType
    {
        TakeKeyFrame,
        CropImage,
        StopRecording,
        StartRecording,
        Status
    }

    /// <summary>
    /// JsonProperty has no effect on enum members; the explicit values keep the numeric codes at
    /// 1000, 1001, 2000 and 3000.
    /// </summary>
    public enum CepRecordingErrorCode
    {
        [JsonProperty("1000")]
        E_General_Error = 1000, 

        [JsonProperty("1001")]
        E_Invalid_Command = 1001,

        [JsonProperty("2000")]
        E_Recording_Duplicated = 2000,

        [JsonProperty("3000")]
        E_JSON_Serialization = 3000,
        None,
        UnknownError,
        InternalError,
        InvalidCepMessage,
        InvalidCommand,
        InvalidSrContext,
        RecordingNotEnabled,
        StopSRGraphicsFailed
    }

    /// <summary>
    /// These JsonProperty names are ignored for enum members; without a string converter the
    /// command is written as 0 to 3.
    /// </summary>
    public enum CepRecordingCommandType
    {
        [JsonProperty("start")]
        Start,
        [JsonProperty("stop")]
        Stop,
        [JsonProperty("upload")]
        UPLOAD,
        [JsonProperty("evidence")]
        EVIDENCE
    }

    //internal use
    public enum UserActionType
    {
        Unknown,
        StartRecording, // share desktop
        StopRecording,
    }

}
