namespace SessionRecording.Tracing
{
    #region using

    using Obrotro.Diagnostics.Tracing;

    #endregion

    /// <summary>
    /// Trace helpers for the named pipe code; every line goes to the agent's trace module.
    /// </summary>
    public static class SRUtils
    {
        public static void TraceEntry(string message)
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(message);
        }

        public static void TraceInfo(string message)
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(message);
        }

        public static void TraceWarning(string message)
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning(message);
        }

        public static void TraceError(string message)
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError(message);
        }
    }
}
