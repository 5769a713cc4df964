using System;
using Microsoft.Win32;

namespace SessionRecording
{
    public partial class ObrotroStore
    {
        /// <summary>
        /// Windows Server 2019 is build 17763 with the "Server" installation type.
        /// </summary>
        private bool IsWindowsServer2019()
        {
            return OperatingSystem.IsWindows() && Environment.OSVersion.Version.Build == 17763
                && Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType", null) as string == "Server";
        }

        private Uri GetQueryPolicyUri() => throw new NotImplementedException();
        private Uri GetQuerySTAUri() => throw new NotImplementedException();
        private Uri GetSRServerUri() => throw new NotImplementedException();
        private void ExecuteRecordingPolicy(EndPointRecordPolicyResult policy) => throw new NotImplementedException();
        private void ExecuteRecordingPolicyForCloudStore(EndPointRecordPolicyResult policy) => throw new NotImplementedException();
        private bool ExecuteRecordingPolicyForCepStore(EndPointRecordPolicyResult policy) => throw new NotImplementedException();
        public bool ExecuteRecordingPolicyForHybridStore(EndPointRecordPolicyResult policy) => throw new NotImplementedException();
        public void StartHybridStaRefreshLoop() => throw new NotImplementedException();
        private void StorePauseGatherData() => throw new NotImplementedException();
        private void StoreResumeGatherData() => throw new NotImplementedException();
        private void StoreStopGatherData() => throw new NotImplementedException();
        private void CreateDataTransferIfNeed(bool force, int retryCount) => throw new NotImplementedException();
        private void SendEndMetaData() => throw new NotImplementedException();
    }
}
