namespace SessionRecording.Messages
{
    #region using
    #endregion
    /// <summary>
    /// Client-to-server message ids, starting at 1001; the numbers are matched by value.
    /// </summary>
    public enum C2S_Messages
    {
        C2S_StoreInformation = 1001,
        C2S_StartExit = 1002,
        C2S_QueryRecordingStatus = 1003,
        C2S_SetCEPHandles = 1004,
        C2S_ManageRecording = 1005,
        C2S_UpdateSRAgent = 1006
    }

    public enum C2S_StoreType
    {
        OnPremise,
        Cloud,
        Cep,
        Hybrid
    }

    public enum C2S_StoreReachabilityMode
    {
        Unknown,
        Internal,
        External
    }

    /// <summary>
    /// Names of the extension's actions, as they appear in logs and error replies.
    /// </summary>
    public enum C2S_Action
    {
        CEP2SR_UpdateSRAgent,
        CEP2SR_NotifySRAgent,
        CEP2SR_ManageRecording,
        SR2CEP_FetchSRContext
    }
}
