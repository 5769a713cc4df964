// Stand-in for Obrotro.Networking.WebSocket.Core.ConnectOptions, from the maker's WebSocket
// message client: the request headers and the TLS check used when a connection is opened.
using System.Net.Security;

namespace Obrotro.Networking.WebSocket.Core
{
	public class ConnectOptions
	{
		private readonly Dictionary<string, string> m_headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Checks the server's certificate: the WebSocket server's on a direct connection, the
		/// gateway's when WebSocketConnector goes through it. Null means normal chain validation.
		/// </summary>
		public RemoteCertificateValidationCallback RemoteCertificateValidationCallback { get; set; }

		/// <summary>Sets a header of the HTTP upgrade request, replacing one of the same name.</summary>
		public void SetRequestHeader(string name, string value)
		{
			m_headers[name] = value ?? string.Empty;
		}

		internal IReadOnlyDictionary<string, string> RequestHeaders => m_headers;
	}
}
