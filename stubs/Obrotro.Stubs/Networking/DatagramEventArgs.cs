// Stand-in for the event arguments of Obrotro.Networking.WebSocket.Datagram.DatagramClient, from
// the maker's WebSocket message client: one received message, and a closed connection.
using System.Text;

namespace Obrotro.Networking.WebSocket.Datagram
{
	public class DatagramConnectionEventArgs : EventArgs
	{
		private readonly byte[] m_data;

		internal DatagramConnectionEventArgs(bool isText, byte[] data)
		{
			IsText = isText;
			m_data = data;
		}

		/// <summary>True for a text message, false for a binary one.</summary>
		public bool IsText { get; }

		/// <summary>The message decoded as UTF-8.</summary>
		public string GetText()
		{
			return Encoding.UTF8.GetString(m_data);
		}

		/// <summary>The message's bytes.</summary>
		public byte[] GetBlob()
		{
			return m_data;
		}
	}

	public class DatagramDisconnectedEventArgs : EventArgs
	{
	}
}
