// Stand-in for Obrotro.Networking.WebSocket.Datagram.DatagramOptions, from the maker's WebSocket
// message client: how a DatagramClient opens its WebSocket.
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Datagram
{
	using WebSocket = System.Net.WebSockets.WebSocket;

	public class DatagramOptions
	{
		/// <summary>
		/// When set, opens the WebSocket in place of the direct connection: it gets the client, the
		/// server URI, the connect options and a token cancelled after the client's ConnectTimeout,
		/// and returns an open WebSocket (for example from WebSocketConnector.ConnectAsync).
		/// </summary>
		public Func<DatagramClient, Uri, ConnectOptions, CancellationToken, Task<WebSocket>> CustomConnectWebSocketAsync { get; set; }
	}
}
