namespace SessionRecording.NamedPipe.Interfaces
{
    #region using

    using System;

    #endregion

    /// <summary>
    /// Encapsulation of extra data to the message received event handlers.
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the client id.
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        public string Message { get; set; }

        #endregion
    }
}
