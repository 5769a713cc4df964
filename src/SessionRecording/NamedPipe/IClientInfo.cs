namespace SessionRecording.NamedPipe
{
    #region Using Directives

    using System;

    #endregion

    /// <summary>
    /// What the pipe server learns about a connecting client: its process, session and signer.
    /// </summary>
    public interface IClientInfo
    {
        int GetClientProcessId(IntPtr clientHandle);

        int GetClientSessionId(int processId);

        string GetProcessFilePath(int processId);

        bool ValidateSignature(int processId);
    }
}
