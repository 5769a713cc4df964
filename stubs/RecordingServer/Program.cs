// Command line of the recording server stand-in (see RecordingServerHost.cs for what it stands in for).
using RecordingServer;

const string Usage = """
    RecordingServer --ds-token TOKEN [options]
      --address IP          address to bind (default 127.0.0.1)
      --port N              port (default 0: a free one)
      --tls                 https/wss with a self-signed certificate made at start
      --policy FILE         recording policy JSON served at GET .../policy
      --nsc-aaac VALUE      require cookie NSC_AAAC=VALUE on HTTP calls
      --customer-id ID      require Obrotro-CustomerId and X-XD-CustomerId = ID on HTTP calls
      --lifetime SECONDS    ticket lifetime (default 300)
      --non-json-data       answer HTTP data posts with a non-JSON body
      --ws-data-delay MS    answer WebSocket data messages only after MS milliseconds
    Prints BaseUrl=, WsBaseUrl= and (with --tls) ServerCertThumbprint= lines, then one line per event.
    """;

var options = new RecordingServerOptions { Log = Console.WriteLine };
try
{
    for (int i = 0; i < args.Length; i++)
    {
        string Value() => ++i < args.Length ? args[i] : throw new ArgumentException($"{args[i - 1]} needs a value");
        switch (args[i])
        {
            case "--address": options.Address = Value(); break;
            case "--port": options.Port = int.Parse(Value()); break;
            case "--tls": options.Tls = true; break;
            case "--ds-token": options.DsToken = Value(); break;
            case "--policy": options.PolicyFile = Value(); break;
            case "--nsc-aaac": options.NscAaac = Value(); break;
            case "--customer-id": options.CustomerId = Value(); break;
            case "--lifetime": options.TicketLifetimeSeconds = int.Parse(Value()); break;
            case "--non-json-data": options.NonJsonDataReply = true; break;
            case "--ws-data-delay": options.WsDataReplyDelayMs = int.Parse(Value()); break;
            case "-h" or "--help": Console.WriteLine(Usage); return 0;
            default: throw new ArgumentException($"unknown option {args[i]}");
        }
    }
    if (string.IsNullOrEmpty(options.DsToken))
        throw new ArgumentException("--ds-token is required");
}
catch (Exception e) when (e is ArgumentException or FormatException)
{
    Console.Error.WriteLine(e.Message);
    Console.Error.WriteLine(Usage);
    return 2;
}

await using RecordingServerHost host = await RecordingServerHost.StartAsync(options);
Console.WriteLine($"BaseUrl={host.BaseUrl}");
Console.WriteLine($"WsBaseUrl={host.WsBaseUrl}");
if (host.CertificateThumbprint != null)
    Console.WriteLine($"ServerCertThumbprint={host.CertificateThumbprint}");

await host.WaitForShutdownAsync(); // Ctrl+C or SIGTERM
return 0;
