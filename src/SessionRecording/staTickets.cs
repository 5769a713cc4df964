/*
 * Plain serializable data holding ticket strings, server and gateway addresses, a ticket lifetime
 * and a server certificate thumbprint; it has no behavior of its own.
 */
using System;
using System.Text.Json.Serialization;

namespace SessionRecording
{
    #region Data Structures
    [Serializable]
    public struct staTickets
    {
        public string gatewaySTATickets { get; set; }
        public string srserverSTATickets { get; set; }
        public string srserverSTATicketsTimeStamp { get; set; }
        public string STAServerAddress { get; set; }
        public string SRServerAddress { get; set; }
        public string STAGatewayAddress { get; set; }
        public int staTicketstLifetime { get; set; }
        public string ServerCertThumbprint { get; set; }
    }
    #endregion
}
