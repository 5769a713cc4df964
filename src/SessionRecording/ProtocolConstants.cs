namespace SessionRecording
{
    public static class ProtocolConstants
    {
        /// <summary>
        /// Session Recording Protocol
        /// </summary>
        public const string CGInfra = "cginfra";

        /// <summary>
        /// Protocol name paired with CtlCmdType.QuerySta.
        /// </summary>
        public const string STA = "sta";
    }
}
