// Stand-in for Obrotro.Networking.WebSocket.Datagram.DatagramConnection, from the maker's WebSocket
// message client: one open WebSocket of a DatagramClient.
using System.Net.WebSockets;

namespace Obrotro.Networking.WebSocket.Datagram
{
	using WebSocket = System.Net.WebSockets.WebSocket;

	public class DatagramConnection
	{
		private readonly SemaphoreSlim m_sendLock = new SemaphoreSlim(1, 1);

		internal DatagramConnection(WebSocket webSocket)
		{
			Socket = webSocket;
		}

		internal WebSocket Socket { get; }

		public bool IsConnected => Socket.State == WebSocketState.Open;

		/// <summary>
		/// Sends data as one binary message and returns when it is written. A closed or broken
		/// connection throws WebSocketException.
		/// </summary>
		public void Send(byte[] data)
		{
			// WebSocket allows one send at a time.
			m_sendLock.Wait();
			try
			{
				Socket.SendAsync(data, WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
			}
			finally
			{
				m_sendLock.Release();
			}
		}

		/// <summary>
		/// Sends the close message; the client's receive loop sees the server's reply and raises
		/// DisconnectedAsync. A connection already closed or broken just ends.
		/// </summary>
		public async Task DisconnectAsync()
		{
			try
			{
				if (Socket.State == WebSocketState.Open || Socket.State == WebSocketState.CloseReceived)
				{
					await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).ConfigureAwait(false);
				}
			}
			catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException || e is IOException)
			{
			}
		}
	}
}
