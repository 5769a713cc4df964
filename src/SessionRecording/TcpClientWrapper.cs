using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using SessionRecording.Messages;

namespace SessionRecording
{
    /// <summary>
    /// The graphics engine's connection to the agent for one recording session.
    /// </summary>
    public class TcpClientWrapper
    {
        public TcpClient m_TcpClient;

        /// <summary>
        /// When the engine started capturing, in UTC ticks.
        /// </summary>
        public long m_captureStartTime;

        public event EventHandler<RecordingStatusPayload> OnClientDisconnected;

        public TcpClientWrapper(TcpClient client, RecordingSession session, ObrotroStore store)
        {
            throw new NotImplementedException();
        }

        public Task HandleClientAsync()
        {
            throw new NotImplementedException();
        }

        public void BeginGatherData()
        {
            throw new NotImplementedException();
        }

        public void Close()
        {
            throw new NotImplementedException();
        }
    }
}
