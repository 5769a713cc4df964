namespace SessionRecording.NamedPipe.Interfaces
{
    #region using

    using System;

    #endregion

    /// <summary>
    /// EventArg for Client disconnected event.
    /// </summary>
    public class ClientDisconnectedEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets client id.
        /// </summary>
        /// <value>
        /// The client id.
        /// </value>
        public string ClientId { get; set; }

        #endregion
    }
}
