using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using SessionRecording.Messages;

namespace SessionRecording
{
    /// <summary>
    /// The graphics engine's connection to the agent for one recording session. The engine sends
    /// frames of [type:1][length:4, little-endian][payload]: type 1 carries serialized
    /// MetaDatasType pieces for the store's queue, type 2 tells why the engine exits (one byte,
    /// see the Exit constants). The agent sends one-byte commands.
    /// </summary>
    public class TcpClientWrapper
    {
        private const byte FrameData = 1;
        private const byte FrameExit = 2;
        private const byte CommandBegin = 1;
        private const byte CommandPause = 2;
        private const byte CommandResume = 3;
        private const byte CommandStop = 4;
        private const byte ExitStopped = 0;
        private const byte ExitAuto = 1;
        private const byte ExitCaptureFailure = 2;

        public TcpClient m_TcpClient;

        /// <summary>
        /// When the engine connected, in Unix milliseconds, as RecordingSession.StartTime.
        /// </summary>
        public long m_captureStartTime;

        private readonly RecordingSession m_session;
        private readonly ObrotroStore m_store;
        private readonly object m_sendLock = new();

        public event EventHandler<RecordingStatusPayload> OnClientDisconnected;

        public TcpClientWrapper(TcpClient client, RecordingSession session, ObrotroStore store)
        {
            m_TcpClient = client;
            m_session = session;
            m_store = store;
            m_captureStartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Reads the engine's frames until it exits or the connection closes, then removes the
        /// session and reports how the recording ended.
        /// </summary>
        public async Task HandleClientAsync()
        {
            byte exitReason = ExitStopped;
            try
            {
                // The head piece is queued before any frame is read, so the session's first file
                // begins with its head even if the engine sends no data.
                m_store.AddDataToStoreQueue(ObrotroStore.BuildFileHeadPiece(m_session.InternalId));
                var stream = m_TcpClient.GetStream();
                var header = new byte[5];
                while (await ReadExactAsync(stream, header))
                {
                    // Bytes 1 to 4 are the payload length. BitConverter follows the machine's byte
                    // order, which matches the little-endian wire format only on little-endian
                    // machines. Example: 01 10 00 00 00 is a data frame of 16 bytes.
                    var payload = new byte[BitConverter.ToInt32(header, 1)];
                    // A frame cut short by a closed connection ends the loop, and the exit reason
                    // stays Stopped.
                    if (!await ReadExactAsync(stream, payload))
                    {
                        break;
                    }
                    if (header[0] == FrameExit)
                    {
                        // An exit frame with an empty payload counts as Stopped.
                        exitReason = payload.Length > 0 ? payload[0] : ExitStopped;
                        break;
                    }
                    if (header[0] == FrameData)
                    {
                        // Data arriving shows that capture works, so the backoff left by earlier
                        // capture failures is reset.
                        m_store.ResetCaptureFailureBackoff();
                        m_store.AddDataToStoreQueue(payload);
                        // FileOffset counts only data payload bytes, not the head and end pieces.
                        // It is the figure RolloverIfNeeded compares with the size limit.
                        m_session.FileOffset += payload.Length;
                        RolloverIfNeeded();
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // The connection was closed, by the engine or by Close.
            }

            // This also runs after StopGatherData has already closed the connection. The second
            // Close does nothing, because m_TcpClient is null by then.
            Close();
            m_store.RemoveSession(m_session.InternalId);
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_store.LogContext),
                $"SRGraphicsEngine (PID={m_session.ProcessId}) disconnected, exit reason {exitReason}");

            var status = new RecordingStatusPayload { Status = CEPRecordingStatus.Stopped, Message = "SRGraphicsEngine stopped." };
            if (exitReason == ExitAuto)
            {
                // Recording is stopped before listeners hear of the auto exit.
                m_store.StopRecordingForAutoExit();
                status.IsAutoExit = true;
                status.Message = "SRGraphicsEngine exited by itself.";
            }
            else if (exitReason == ExitCaptureFailure)
            {
                m_store.NotifyCaptureFailureForBackoff();
                status.Status = CEPRecordingStatus.Failed;
                status.IsCaptureFailure = true;
                status.Message = "SRGraphicsEngine failed to capture.";
            }
            OnClientDisconnected?.Invoke(this, status);
            // The relaunch comes after listeners have seen the Failed status, so they get that
            // status before a new engine starts.
            if (exitReason == ExitCaptureFailure)
            {
                m_store.RelaunchSRGraphicsEngineAfterCaptureFailure();
            }
        }

        public void BeginGatherData() => SendCommand(CommandBegin);

        public void PauseGatherData() => SendCommand(CommandPause);

        public void ResumeGatherData() => SendCommand(CommandResume);

        /// <summary>
        /// Tells the engine to stop and closes the connection.
        /// </summary>
        public void StopGatherData()
        {
            // The command has to go out before Close, which disposes the stream it is written to.
            SendCommand(CommandStop);
            Close();
        }

        public void Close()
        {
            // Close shares the send lock, so it never closes the client while a command is being
            // written. Once it has run, later commands do nothing.
            lock (m_sendLock)
            {
                m_TcpClient?.Close();
                m_TcpClient = null;
            }
        }

        private void SendCommand(byte command)
        {
            lock (m_sendLock)
            {
                try
                {
                    // A command is one bare byte with no frame around it.
                    m_TcpClient?.GetStream().Write(new[] { command });
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning(Log.CreateTC(m_store.LogContext),
                        $"Command {command} not sent to SRGraphicsEngine (PID={m_session.ProcessId}): {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Ends the session's file and starts a new one once it passes the store's rollover size
        /// or time.
        /// </summary>
        private void RolloverIfNeeded()
        {
            // Examples: RolloverFileSizeInMB 100 gives a limit of 104,857,600 bytes.
            // RolloverTimeInHours 2 gives 7,200,000 ms. A value of 0 or less turns that limit off.
            long elapsedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - m_session.StartTime;
            bool sizeReached = m_store.RolloverFileSizeInMB > 0 && m_session.FileOffset >= m_store.RolloverFileSizeInMB * 1024L * 1024L;
            bool timeReached = m_store.RolloverTimeInHours > 0 && elapsedMs >= m_store.RolloverTimeInHours * 3600000L;
            if (!sizeReached && !timeReached)
            {
                return;
            }

            Guid nextGuid = Guid.NewGuid();
            // The end piece carries the elapsed time in ticks, at 10,000 per millisecond
            // (7,200,000 ms is 72,000,000,000 ticks). It is queued even if the update below fails.
            m_store.AddDataToStoreQueue(ObrotroStore.BuildEndMetadataPiece(TimeSpan.FromMilliseconds(elapsedMs).Ticks));
            // A new head is queued only when the store has accepted the new id for this session.
            if (m_store.TryUpdateSessionForRollover(m_session.InternalId, nextGuid))
            {
                m_store.AddDataToStoreQueue(ObrotroStore.BuildFileHeadPiece(nextGuid));
            }
        }

        private static async Task<bool> ReadExactAsync(NetworkStream stream, byte[] buffer)
        {
            // A zero-length buffer returns true without reading, so an empty data frame is still
            // queued.
            int read = 0;
            while (read < buffer.Length)
            {
                int count = await stream.ReadAsync(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    // A count of 0 means the peer closed the connection. Any bytes already read
                    // into the buffer are dropped.
                    return false;
                }
                read += count;
            }
            return true;
        }
    }
}
