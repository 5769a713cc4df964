/*
 * Finds out which process is at the other end of a named pipe and inspects it. A native call turns
 * the pipe handle into a process id. That id then gives the process's session id, its executable
 * path, or a check of its embedded signature against each subject in
 * GlobalDefine.ObrotroSigSubjects. No method throws: each traces the exception through SRUtils and
 * returns a fallback of 0, an empty string or false. InternalPipeServer calls GetClientProcessId
 * first and passes its result to the others, so a 0 from that step is used as an ordinary id.
 */
namespace SessionRecording.NamedPipe
{
    #region Using Directives

    using System;
    using System.Runtime.Versioning;
    using System.Diagnostics;

    using SessionRecording.Tracing;
    using SessionRecording.Utils;
    using System.Security;
    using System.Text.Json;

    #endregion

    /// <summary>
    /// Implementation of IClientInfo
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class ClientInfo : IClientInfo
    {
        #region Public Methods and Operators

        /// <summary>
        ///     This method will get client process id.
        /// </summary>
        /// <param name="clientHandle"> Client handle. </param>
        /// <returns> Returns client id. </returns>
        public int GetClientProcessId(IntPtr clientHandle)
        {
            // Stays 0 only if the native call throws. The boolean result is traced but not
            // checked, so on a false return the id is whatever the out parameter received.
            int processId = 0;
            try
            {
                bool result = NativeApis.GetNamedPipeClientProcessId(clientHandle, out processId);
                SRUtils.TraceEntry($"Client process id retrieval successful: {result}, client process id: {processId}");
            }
            catch (Exception e)
            {
                SRUtils.TraceEntry("Error occurred while retrieving client process id.");
                SRUtils.TraceEntry(e.ToString());
            }

            return processId;
        }

        /// <summary>
        /// Gets the client session identifier.
        /// </summary>
        /// <param name="processId">The process identifier.</param>
        public int GetClientSessionId(int processId)
        {
            int clientSessionId = 0;
            try
            {
                // GetProcessById throws ArgumentException when no such process is running, for
                // example after the client has exited; the catch then returns 0, which is
                // indistinguishable from session 0.
                clientSessionId = Process.GetProcessById(processId).SessionId;
                SRUtils.TraceEntry($"Client session id: {clientSessionId}");
            }
            catch (Exception e)
            {
                SRUtils.TraceEntry($"Error occurred while getting session id for process id: {processId}");
                SRUtils.TraceEntry(e.ToString());
            }

            return clientSessionId;
        }

        /// <summary>
        /// Gets the process file path.
        /// </summary>
        /// <param name="processId">The process identifier.</param>
        public string GetProcessFilePath(int processId)
        {
            // MainModule throws when the process has exited or cannot be opened by this one;
            // either way the caller gets an empty string.
            try
            {
                // get the executable module path
                string filePath = Process.GetProcessById(processId).MainModule.FileName;
                SRUtils.TraceEntry($"Process with process id {processId} is having file path: {filePath}");
                return filePath;
            }
            catch (Exception e)
            {
                SRUtils.TraceEntry($"Error occurred while getting process file path for process id: {processId}.");
                SRUtils.TraceEntry(e.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Validates the signature.
        /// </summary>
        /// <param name="processId">The process identifier.</param>
        public bool ValidateSignature(int processId)
        {
            try
            {
                // get the executable module path
                string filePath = Process.GetProcessById(processId).MainModule.FileName;
                SRUtils.TraceEntry($"Client file path: {filePath}");
                // Subjects are tried in order and the loop stops at the first that verifies, so an
                // empty list leaves the result false.
                bool signatureResult = false;

                foreach (var subject in GlobalDefine.ObrotroSigSubjects)
                {
                    signatureResult = NativeApis.VerifyEmbeddedSignature(filePath, subject);

                    if (signatureResult)
                    {
                        SRUtils.TraceEntry($"Match the signer : {subject}");
                        break;
                    }
                }

                return signatureResult;
            }
            catch (Exception e)
            {
                SRUtils.TraceEntry("Error occurred while validating client.");
                SRUtils.TraceEntry(e.ToString());
                return false;
            }
        }

        #endregion
    }
}
