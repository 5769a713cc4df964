// Command line of the gateway stand-in (see GatewayServer):
//   Gateway [--port N] [--map HOST=ADDRESS]... [--cert-out FILE]
// It prints the listening port as the first line on stdout and runs until it is stopped
// (Ctrl+C or SIGTERM). --cert-out writes the certificate (PEM, no key) for clients to trust.

namespace Gateway
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port = 0;
			string certOut = null;
			Dictionary<string, string> hostMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i < args.Length; i++)
			{
				string value = i + 1 < args.Length ? args[i + 1] : null;
				switch (args[i])
				{
					case "--port" when value != null:
						port = int.Parse(value);
						break;
					case "--cert-out" when value != null:
						certOut = value;
						break;
					case "--map" when value != null && value.Contains('='):
						hostMap[value.Substring(0, value.IndexOf('='))] = value.Substring(value.IndexOf('=') + 1);
						break;
					default:
						Console.Error.WriteLine("usage: Gateway [--port N] [--map HOST=ADDRESS]... [--cert-out FILE]");
						return 2;
				}
				i++;
			}

			using GatewayServer server = new GatewayServer(port, hostMap);
			if (certOut != null)
			{
				File.WriteAllText(certOut, server.Certificate.ExportCertificatePem() + "\n");
			}
			Console.WriteLine(server.Start());
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
