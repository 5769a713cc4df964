// Stand-in for the maker's gateway (NGS) that the agent reaches in External mode: SOCKS5 inside
// TLS on loopback. A client authenticates with SOCKS5 username/password (RFC 1929), which carries
// the gateway ticket as username "StaTicket" and the ticket as password (what WebSocketConnector
// sends for ProxyArgsUnsecureString "StaTicket=<ticket>"); any non-empty ticket is accepted. Then
// one CONNECT is relayed both ways, its host name first looked up in the host map given at start.
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Gateway
{
	public sealed class GatewayServer : IDisposable
	{
		private readonly TcpListener m_listener;
		private readonly Dictionary<string, string> m_hostMap;

		/// <param name="port">Loopback port to listen on; 0 takes a free one.</param>
		/// <param name="hostMap">Host name to the address (or name) the gateway connects to instead.</param>
		public GatewayServer(int port = 0, IDictionary<string, string> hostMap = null)
		{
			m_listener = new TcpListener(IPAddress.Loopback, port);
			Certificate = CreateSelfSignedCertificate();
			m_hostMap = new Dictionary<string, string>(hostMap ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>The certificate the gateway presents; a client must trust it.</summary>
		public X509Certificate2 Certificate { get; }

		public int Port { get; private set; }

		/// <summary>Starts listening and accepting; returns the port.</summary>
		public int Start()
		{
			m_listener.Start();
			Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
			_ = Task.Run(AcceptLoopAsync);
			return Port;
		}

		/// <summary>Stops listening; connections already relayed go on until either side closes.</summary>
		public void Dispose()
		{
			m_listener.Stop();
		}

		/// <summary>
		/// A self-signed server certificate for localhost, 127.0.0.1 and ::1, valid for a year.
		/// </summary>
		public static X509Certificate2 CreateSelfSignedCertificate()
		{
			using RSA key = RSA.Create(2048);
			CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
			names.AddDnsName("localhost");
			names.AddIpAddress(IPAddress.Loopback);
			names.AddIpAddress(IPAddress.IPv6Loopback);
			request.CertificateExtensions.Add(names.Build());
			request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
			request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
			request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
			using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
			// Through PKCS#12 so the key can be used for TLS on every platform.
			return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
		}

		private async Task AcceptLoopAsync()
		{
			while (true)
			{
				Socket client;
				try
				{
					client = await m_listener.AcceptSocketAsync().ConfigureAwait(false);
				}
				catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
				{
					return;
				}
				_ = Task.Run(() => HandleAsync(client));
			}
		}

		private async Task HandleAsync(Socket client)
		{
			string peer = client.RemoteEndPoint?.ToString();
			using SslStream tls = new SslStream(new NetworkStream(client, true), false);
			Socket target = null;
			try
			{
				await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = Certificate }).ConfigureAwait(false);

				// Greeting: only username/password (2) is accepted.
				byte[] greeting = await ReadAsync(tls, 2).ConfigureAwait(false);
				byte[] methods = await ReadAsync(tls, greeting[1]).ConfigureAwait(false);
				if (greeting[0] != 5 || Array.IndexOf(methods, (byte)2) < 0)
				{
					await tls.WriteAsync(new byte[] { 5, 0xFF }).ConfigureAwait(false);
					Log(peer, "refused: no username/password method");
					return;
				}
				await tls.WriteAsync(new byte[] { 5, 2 }).ConfigureAwait(false);

				byte[] authHead = await ReadAsync(tls, 2).ConfigureAwait(false);
				string name = Encoding.UTF8.GetString(await ReadAsync(tls, authHead[1]).ConfigureAwait(false));
				byte[] passwordLength = await ReadAsync(tls, 1).ConfigureAwait(false);
				string ticket = Encoding.UTF8.GetString(await ReadAsync(tls, passwordLength[0]).ConfigureAwait(false));
				bool authorized = authHead[0] == 1 && name == "StaTicket" && ticket.Length > 0;
				await tls.WriteAsync(new byte[] { 1, (byte)(authorized ? 0 : 1) }).ConfigureAwait(false);
				if (!authorized)
				{
					Log(peer, "refused: no StaTicket");
					return;
				}

				byte[] request = await ReadAsync(tls, 4).ConfigureAwait(false);
				string host = request[3] switch
				{
					1 => new IPAddress(await ReadAsync(tls, 4).ConfigureAwait(false)).ToString(),
					4 => new IPAddress(await ReadAsync(tls, 16).ConfigureAwait(false)).ToString(),
					3 => Encoding.ASCII.GetString(await ReadAsync(tls, (await ReadAsync(tls, 1).ConfigureAwait(false))[0]).ConfigureAwait(false)),
					_ => null
				};
				if (request[0] != 5 || request[1] != 1 || host == null)
				{
					// Command or address type not supported.
					await ReplyAsync(tls, (byte)(host == null ? 8 : 7)).ConfigureAwait(false);
					Log(peer, "refused: not a CONNECT");
					return;
				}
				int port = BinaryPrimitives.ReadUInt16BigEndian(await ReadAsync(tls, 2).ConfigureAwait(false));
				string address = m_hostMap.TryGetValue(host, out string mapped) ? mapped : host;

				target = new Socket(SocketType.Stream, ProtocolType.Tcp);
				try
				{
					await target.ConnectAsync(address, port).ConfigureAwait(false);
				}
				catch (SocketException e)
				{
					await ReplyAsync(tls, (byte)(e.SocketErrorCode == SocketError.ConnectionRefused ? 5 : 4)).ConfigureAwait(false);
					Log(peer, $"CONNECT {host}:{port} via {address} failed: {e.SocketErrorCode}");
					return;
				}
				await ReplyAsync(tls, 0).ConfigureAwait(false);
				Log(peer, $"CONNECT {host}:{port} via {address}");

				// Relay; each side's end of stream is passed on to the other as a half close.
				NetworkStream targetStream = new NetworkStream(target, false);
				Task up = PumpAsync(tls, targetStream, () =>
				{
					target.Shutdown(SocketShutdown.Send);
					return Task.CompletedTask;
				});
				Task down = PumpAsync(targetStream, tls, () => tls.ShutdownAsync());
				Task first = await Task.WhenAny(up, down).ConfigureAwait(false);
				if (!first.IsFaulted)
				{
					await Task.WhenAll(up, down).ConfigureAwait(false);
				}
				Log(peer, "closed");
			}
			catch (Exception e)
			{
				Log(peer, "ended: " + e.Message);
			}
			finally
			{
				target?.Dispose();
			}
		}

		private static async Task PumpAsync(Stream source, Stream destination, Func<Task> endOfStream)
		{
			await source.CopyToAsync(destination).ConfigureAwait(false);
			await destination.FlushAsync().ConfigureAwait(false);
			await endOfStream().ConfigureAwait(false);
		}

		private static Task ReplyAsync(Stream stream, byte reply)
		{
			// Version, reply, reserved, bound address 0.0.0.0:0.
			return stream.WriteAsync(new byte[] { 5, reply, 0, 1, 0, 0, 0, 0, 0, 0 }).AsTask();
		}

		private static async Task<byte[]> ReadAsync(Stream stream, int count)
		{
			byte[] buffer = new byte[count];
			await stream.ReadExactlyAsync(buffer).ConfigureAwait(false);
			return buffer;
		}

		private static void Log(string peer, string text)
		{
			Console.WriteLine($"gateway: {peer} {text}");
		}
	}
}
