// Stand-in for Obrotro.Networking.WebSocket.Datagram.DatagramClient, from the maker's WebSocket
// message client: opens a WebSocket (directly, or through DatagramOptions.CustomConnectWebSocketAsync),
// then raises DatagramReceived for each message and DisconnectedAsync when it closes.
using System.Net.WebSockets;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Datagram
{
	using WebSocket = System.Net.WebSockets.WebSocket;

	public class DatagramClient : IDisposable
	{
		private readonly DatagramOptions m_options;
		private DatagramConnection m_connection;

		public DatagramClient()
			: this(new DatagramOptions())
		{
		}

		public DatagramClient(DatagramOptions options)
		{
			m_options = options ?? new DatagramOptions();
		}

		/// <summary>Time allowed for ConnectAsync to open the WebSocket.</summary>
		public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(30);

		public bool IsDisposed { get; private set; }

		/// <summary>Raised on the receive loop for each whole text or binary message.</summary>
		public event EventHandler<DatagramConnectionEventArgs> DatagramReceived;

		/// <summary>Raised once when an open connection closes or breaks, unless the client was disposed.</summary>
		public event Func<DatagramDisconnectedEventArgs, Task> DisconnectedAsync;

		/// <summary>
		/// Opens the WebSocket and starts receiving. Without a custom connect, the connection is
		/// direct, with the headers and certificate check of connectOptions. Failures throw
		/// (OperationCanceledException when ConnectTimeout runs out).
		/// </summary>
		public async Task<DatagramConnection> ConnectAsync(Uri remoteUri, ConnectOptions connectOptions)
		{
			ObjectDisposedException.ThrowIf(IsDisposed, this);
			connectOptions ??= new ConnectOptions();
			using CancellationTokenSource timeout = new CancellationTokenSource(ConnectTimeout);
			WebSocket webSocket = m_options.CustomConnectWebSocketAsync != null
				? await m_options.CustomConnectWebSocketAsync(this, remoteUri, connectOptions, timeout.Token).ConfigureAwait(false)
				: await ConnectDirectAsync(remoteUri, connectOptions, timeout.Token).ConfigureAwait(false);

			DatagramConnection connection = new DatagramConnection(webSocket);
			m_connection = connection;
			if (IsDisposed)
			{
				webSocket.Dispose();
				throw new ObjectDisposedException(nameof(DatagramClient));
			}
			_ = Task.Run(() => ReceiveLoopAsync(connection));
			return connection;
		}

		/// <summary>Aborts the connection; no event is raised after this.</summary>
		public void Dispose()
		{
			IsDisposed = true;
			m_connection?.Socket.Dispose();
		}

		private static async Task<WebSocket> ConnectDirectAsync(Uri remoteUri, ConnectOptions connectOptions, CancellationToken cancellationToken)
		{
			ClientWebSocket webSocket = new ClientWebSocket();
			try
			{
				foreach (KeyValuePair<string, string> header in connectOptions.RequestHeaders)
				{
					webSocket.Options.SetRequestHeader(header.Key, header.Value);
				}
				if (connectOptions.RemoteCertificateValidationCallback != null)
				{
					webSocket.Options.RemoteCertificateValidationCallback = connectOptions.RemoteCertificateValidationCallback;
				}
				await webSocket.ConnectAsync(remoteUri, cancellationToken).ConfigureAwait(false);
				return webSocket;
			}
			catch
			{
				webSocket.Dispose();
				throw;
			}
		}

		private async Task ReceiveLoopAsync(DatagramConnection connection)
		{
			WebSocket webSocket = connection.Socket;
			byte[] buffer = new byte[8192];
			MemoryStream message = new MemoryStream();
			try
			{
				while (true)
				{
					ValueWebSocketReceiveResult result = await webSocket.ReceiveAsync(buffer.AsMemory(), CancellationToken.None).ConfigureAwait(false);
					if (result.MessageType == WebSocketMessageType.Close)
					{
						// Answer the server's close, unless this side started it.
						if (webSocket.State == WebSocketState.CloseReceived)
						{
							await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).ConfigureAwait(false);
						}
						break;
					}
					message.Write(buffer, 0, result.Count);
					if (result.EndOfMessage)
					{
						DatagramConnectionEventArgs args = new DatagramConnectionEventArgs(result.MessageType == WebSocketMessageType.Text, message.ToArray());
						message.SetLength(0);
						if (!IsDisposed)
						{
							DatagramReceived?.Invoke(this, args);
						}
					}
				}
			}
			catch (Exception)
			{
				// A broken connection, a disposed client or a failing handler ends the connection.
				webSocket.Abort();
			}

			Func<DatagramDisconnectedEventArgs, Task> handlers = DisconnectedAsync;
			if (!IsDisposed && handlers != null)
			{
				foreach (Func<DatagramDisconnectedEventArgs, Task> handler in handlers.GetInvocationList())
				{
					await handler(new DatagramDisconnectedEventArgs()).ConfigureAwait(false);
				}
			}
		}
	}
}
