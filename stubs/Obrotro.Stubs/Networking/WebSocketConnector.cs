// Stand-in for Obrotro.Networking.WebSocket.Core.WebSocketConnector, from the maker's WebSocket
// message client: opens a WebSocket through a SOCKS5 proxy reached over TLS (socks5s), for use in
// DatagramOptions.CustomConnectWebSocketAsync.
//
// The proxy arguments travel in SOCKS5 username/password authentication (RFC 1929): the text of
// ProxyArgsUnsecureString before its first '=' is the username and the rest the password, so
// "StaTicket=abc" sends username "StaTicket" and password "abc". Each part is at most 255 bytes of UTF-8.
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Obrotro.Networking.WebSocket.Datagram;

namespace Obrotro.Networking.WebSocket.Core
{
	using WebSocket = System.Net.WebSockets.WebSocket;

	public class WebSocketConnector
	{
		private readonly DatagramClient m_client;

		public WebSocketConnector(DatagramClient webSocketClient)
		{
			m_client = webSocketClient;
		}

		/// <summary>The WebSocket server (ws or wss); its host name is resolved by the proxy.</summary>
		public Uri Uri { get; set; }

		/// <summary>
		/// Headers of the upgrade request. Its RemoteCertificateValidationCallback checks the
		/// proxy's certificate; without one the proxy's chain must be valid for ProxyUri's host.
		/// </summary>
		public ConnectOptions ConnectOptions { get; set; }

		/// <summary>socks5s://host:port: SOCKS5 inside TLS.</summary>
		public Uri ProxyUri { get; set; }

		/// <summary>name=value carried in the SOCKS5 authentication (see the top of this file).</summary>
		public string ProxyArgsUnsecureString { get; set; }

		/// <summary>
		/// Runs on the tunnel to the server before the upgrade request and returns the stream to
		/// use instead; for wss it adds TLS. The connector adds no TLS inside the tunnel itself.
		/// </summary>
		public Func<WebSocketConnector, Stream, Task<Stream>> StreamHookAsync { get; set; }

		public async Task<WebSocket> ConnectAsync(CancellationToken cancellationToken)
		{
			ObjectDisposedException.ThrowIf(m_client != null && m_client.IsDisposed, m_client);
			if (ProxyUri.Scheme != "socks5s")
			{
				throw new NotSupportedException("Proxy scheme not supported: " + ProxyUri.Scheme);
			}
			ConnectOptions options = ConnectOptions ?? new ConnectOptions();
			Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
			Stream stream = null;
			// The stream hook takes no token, so running out of time closes the socket instead.
			using CancellationTokenRegistration abort = cancellationToken.Register(socket.Dispose);
			try
			{
				await socket.ConnectAsync(ProxyUri.IdnHost, ProxyUri.Port, cancellationToken).ConfigureAwait(false);
				stream = new NetworkStream(socket, true);
				SslStream proxyTls = new SslStream(stream, false);
				stream = proxyTls;
				await proxyTls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
				{
					TargetHost = ProxyUri.IdnHost,
					RemoteCertificateValidationCallback = options.RemoteCertificateValidationCallback
				}, cancellationToken).ConfigureAwait(false);

				await Socks5ConnectAsync(stream, cancellationToken).ConfigureAwait(false);
				if (StreamHookAsync != null)
				{
					stream = await StreamHookAsync(this, stream).ConfigureAwait(false);
				}
				await UpgradeAsync(stream, options, cancellationToken).ConfigureAwait(false);
				return WebSocket.CreateFromStream(stream, false, null, WebSocket.DefaultKeepAliveInterval);
			}
			catch
			{
				stream?.Dispose();
				socket.Dispose();
				throw;
			}
		}

		private async Task Socks5ConnectAsync(Stream stream, CancellationToken cancellationToken)
		{
			// Greeting: version 5, one method, username/password (2).
			await stream.WriteAsync(new byte[] { 5, 1, 2 }, cancellationToken).ConfigureAwait(false);
			byte[] reply = await ReadExactAsync(stream, 2, cancellationToken).ConfigureAwait(false);
			if (reply[0] != 5 || reply[1] != 2)
			{
				throw new IOException("SOCKS5 proxy refused the username/password method.");
			}

			string args = ProxyArgsUnsecureString ?? string.Empty;
			int equals = args.IndexOf('=');
			byte[] name = Encoding.UTF8.GetBytes(equals < 0 ? args : args.Substring(0, equals));
			byte[] password = Encoding.UTF8.GetBytes(equals < 0 ? string.Empty : args.Substring(equals + 1));
			if (name.Length > 255 || password.Length > 255)
			{
				throw new ArgumentException("Proxy argument name and value must each be at most 255 bytes.");
			}
			MemoryStream auth = new MemoryStream();
			auth.WriteByte(1);
			auth.WriteByte((byte)name.Length);
			auth.Write(name);
			auth.WriteByte((byte)password.Length);
			auth.Write(password);
			await stream.WriteAsync(auth.ToArray(), cancellationToken).ConfigureAwait(false);
			reply = await ReadExactAsync(stream, 2, cancellationToken).ConfigureAwait(false);
			if (reply[1] != 0)
			{
				throw new IOException("SOCKS5 proxy refused the authentication.");
			}

			// CONNECT to the server by domain name (address type 3).
			byte[] host = Encoding.ASCII.GetBytes(Uri.IdnHost);
			byte[] request = new byte[7 + host.Length];
			request[0] = 5;
			request[1] = 1;
			request[3] = 3;
			request[4] = (byte)host.Length;
			host.CopyTo(request, 5);
			BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(5 + host.Length), (ushort)Uri.Port);
			await stream.WriteAsync(request, cancellationToken).ConfigureAwait(false);
			reply = await ReadExactAsync(stream, 4, cancellationToken).ConfigureAwait(false);
			if (reply[1] != 0)
			{
				throw new IOException("SOCKS5 proxy refused the connection to " + Uri.Authority + ", reply " + reply[1] + ".");
			}
			// Skip the bound address and port.
			int addressLength = reply[3] switch
			{
				1 => 4,
				4 => 16,
				3 => (await ReadExactAsync(stream, 1, cancellationToken).ConfigureAwait(false))[0],
				_ => throw new IOException("SOCKS5 proxy sent an unknown address type.")
			};
			await ReadExactAsync(stream, addressLength + 2, cancellationToken).ConfigureAwait(false);
		}

		private async Task UpgradeAsync(Stream stream, ConnectOptions options, CancellationToken cancellationToken)
		{
			string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
			StringBuilder request = new StringBuilder();
			request.Append("GET ").Append(Uri.PathAndQuery).Append(" HTTP/1.1\r\n");
			request.Append("Host: ").Append(Uri.Authority).Append("\r\n");
			request.Append("Upgrade: websocket\r\nConnection: Upgrade\r\n");
			request.Append("Sec-WebSocket-Version: 13\r\nSec-WebSocket-Key: ").Append(key).Append("\r\n");
			foreach (KeyValuePair<string, string> header in options.RequestHeaders)
			{
				request.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
			}
			request.Append("\r\n");
			await stream.WriteAsync(Encoding.UTF8.GetBytes(request.ToString()), cancellationToken).ConfigureAwait(false);
			await stream.FlushAsync(cancellationToken).ConfigureAwait(false);

			// Read the response head a byte at a time, so no WebSocket frame is read with it.
			List<byte> head = new List<byte>();
			while (head.Count < 4 || head[^4] != '\r' || head[^3] != '\n' || head[^2] != '\r' || head[^1] != '\n')
			{
				if (head.Count > 16384)
				{
					throw new WebSocketException(WebSocketError.HeaderError, "Upgrade response head too long.");
				}
				head.Add((await ReadExactAsync(stream, 1, cancellationToken).ConfigureAwait(false))[0]);
			}
			string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
			string[] status = lines[0].Split(' ');
			if (status.Length < 2 || status[1] != "101")
			{
				throw new WebSocketException(WebSocketError.NotAWebSocket, "Server refused the upgrade: " + lines[0]);
			}
			string expected = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
			bool accepted = lines.Any(line => line.StartsWith("Sec-WebSocket-Accept:", StringComparison.OrdinalIgnoreCase)
				&& line.Substring("Sec-WebSocket-Accept:".Length).Trim() == expected);
			if (!accepted)
			{
				throw new WebSocketException(WebSocketError.HeaderError, "Server's Sec-WebSocket-Accept does not match.");
			}
		}

		private static async Task<byte[]> ReadExactAsync(Stream stream, int count, CancellationToken cancellationToken)
		{
			byte[] buffer = new byte[count];
			await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
			return buffer;
		}
	}
}
