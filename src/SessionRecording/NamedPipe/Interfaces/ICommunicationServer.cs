namespace SessionRecording.NamedPipe.Interfaces
{
    #region using

    using System;
    using System.Threading.Tasks;

    using SessionRecording.NamedPipe.Utilities;

    #endregion

    /// <summary>
    /// One pipe instance serving one client.
    /// </summary>
    public interface ICommunicationServer
    {
        event EventHandler<ClientConnectedEventArgs> ClientConnectedEvent;

        event EventHandler<ClientDisconnectedEventArgs> ClientDisconnectedEvent;

        event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent;

        string ServerId { get; }

        void Start();

        void Stop();

        /// <summary>
        /// Sends to the one client this instance serves; the outcome comes back as a TaskResult for
        /// the caller to check.
        /// </summary>
        Task<TaskResult> SendMessage(string message);
    }
}
