namespace SessionRecording.NamedPipe.Interfaces
{
    #region using

    using System;

    #endregion

    /// <summary>
    ///     This class represents data revice from named pipe client
    /// </summary>
    public class ClientConnectedEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        ///     Gets or sets client session id.
        /// </summary>
        public int ClientSessionID { get; set; }

        /// <summary>
        ///     Gets or sets client id.
        /// </summary>
        public string ClientId { get; set; }

        #endregion
    }
}
