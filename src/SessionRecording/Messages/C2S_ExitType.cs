/*
 * Four exit kinds, each pinned to an explicit value from 0 to 3.
 */
namespace SessionRecording.Messages
{
    #region using


    #endregion
    public enum C2S_ExitType
    {
        Logoff = 0,
        StoreRemoval = 1,
        Exit = 2,
        ResetOrUninstall = 3
    }
}
