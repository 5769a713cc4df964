// Stand-in for the session recording server that the agent talks to (on-premises and cloud
// stores, and the SR server named in a Cep/Hybrid SR context). It issues and checks tickets (STA),
// serves the recording policy, and takes recording data over the message socket (WsMSGWrapper)
// and over HTTP, recording everything it receives so tests can assert on it.
//
// Routes, by the LAST path segment of the request:
//   GET  .../policy  the recording policy JSON (EndPointRecordPolicyResult), DS-token auth
//   GET  .../sta     fresh ticket JSON (staTickets), DS-token auth
//   POST any other   recording data: body = concatenated serialized MetaDatasType; replies
//                    DataTransferResult JSON, DS-token auth
//   WebSocket upgrade on any path: the message socket; the upgrade needs "Authorization: <SR
//                    ticket>" with a ticket this server issued that is still within its lifetime.
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RecordingServer;

/// <summary>Start options. The switches and the policy may be changed while the server runs.</summary>
public sealed class RecordingServerOptions
{
    /// <summary>IP address to bind (or "localhost"); loopback by default.</summary>
    public string Address { get; set; } = "127.0.0.1";
    /// <summary>0 picks a free port.</summary>
    public int Port { get; set; }
    /// <summary>Serve https/wss with a self-signed certificate created at start.</summary>
    public bool Tls { get; set; }
    /// <summary>Accepted DS second token: HTTP calls must carry "Authorization: ObrotroAuth &lt;DsToken&gt;".</summary>
    public string DsToken { get; set; } = "";
    /// <summary>When set, HTTP calls must carry the cookie NSC_AAAC with this value.</summary>
    public string? NscAaac { get; set; }
    /// <summary>When set, HTTP calls must carry Obrotro-CustomerId and X-XD-CustomerId with this value.</summary>
    public string? CustomerId { get; set; }
    /// <summary>Policy JSON file, read at start into PolicyJson.</summary>
    public string? PolicyFile { get; set; }
    /// <summary>Served as is for GET .../policy; without it that route answers 404.</summary>
    public string? PolicyJson { get; set; }
    /// <summary>Lifetime of the tickets issued from now on, in seconds.</summary>
    public int TicketLifetimeSeconds { get; set; } = 300;
    /// <summary>Answer the HTTP data POST with 200 and a non-JSON (HTML) body.</summary>
    public bool NonJsonDataReply { get; set; }
    /// <summary>Answer WebSocket data messages only after this many milliseconds.</summary>
    public int WsDataReplyDelayMs { get; set; }
    /// <summary>Receives one line per event; null for silence.</summary>
    public Action<string>? Log { get; set; }
}

/// <summary>Ticket JSON, with the names of the agent's staTickets.</summary>
public sealed class StaTicketSet
{
    public string gatewaySTATickets { get; set; } = "";
    public string srserverSTATickets { get; set; } = "";
    /// <summary>Issue time, UTC, "yyyyMMddHHmmss".</summary>
    public string srserverSTATicketsTimeStamp { get; set; } = "";
    public int staTicketstLifetime { get; set; }
    public string? SRServerAddress { get; set; }
    public string? ServerCertThumbprint { get; set; }

    public string ToJson() => JsonSerializer.Serialize(this, RecordingServerHost.Json);
}

/// <summary>One piece of recording data: its MsgType number and proto name (e.g. "ENDMETADATA").</summary>
public sealed record ReceivedPiece(int Type, string TypeName, byte[] Data);

/// <summary>
/// One accepted data message. Transport "ws" or "http"; ConnectionId numbers the WebSocket
/// connections from 1 (0 for HTTP); Credential is the connection's current SR ticket, or the
/// Authorization header of the POST.
/// </summary>
public sealed record DataBatch(DateTime At, string Transport, int ConnectionId, string Path, string Credential, IReadOnlyList<ReceivedPiece> Pieces);

/// <summary>
/// Everything that reached the server. Kind: policy, sta, data, unknown (HTTP; Status is the HTTP
/// status), ws-connect (101 or 401), ws-querysta (0), ws-data (the ResultCode), ws-bad,
/// ws-closed.
/// </summary>
public sealed record ServerEvent(DateTime At, string Kind, string Method, string Path, int Status,
    string? Authorization, string? NscAaac, string? CustomerId, int ConnectionId, string? Detail);

public sealed class RecordingServerHost : IAsyncDisposable
{
    internal static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private static readonly EnumDescriptor MsgTypes = WsMessagesReflection.Descriptor.FindTypeByName<EnumDescriptor>("MsgType");

    private readonly object _lock = new();
    private readonly List<ServerEvent> _events = new();
    private readonly List<DataBatch> _batches = new();
    private readonly Dictionary<string, (DateTime IssuedAt, int Lifetime)> _tickets = new();
    private readonly CancellationTokenSource _stopping = new();
    private WebApplication? _app;
    private int _connections;

    private RecordingServerHost(RecordingServerOptions options) => Options = options;

    public RecordingServerOptions Options { get; }
    public int Port { get; private set; }
    /// <summary>http(s)://address:port, no trailing slash.</summary>
    public string BaseUrl { get; private set; } = "";
    /// <summary>ws(s)://address:port, no trailing slash.</summary>
    public string WsBaseUrl { get; private set; } = "";
    /// <summary>The self-signed certificate when Tls, else null.</summary>
    public X509Certificate2? Certificate { get; private set; }
    /// <summary>SHA-1 thumbprint (upper-case hex) of Certificate, for pinning; null without Tls.</summary>
    public string? CertificateThumbprint => Certificate?.Thumbprint;

    public IReadOnlyList<ServerEvent> Events { get { lock (_lock) return _events.ToArray(); } }
    public IReadOnlyList<DataBatch> Batches { get { lock (_lock) return _batches.ToArray(); } }
    /// <summary>All accepted pieces, in arrival order.</summary>
    public IReadOnlyList<ReceivedPiece> Pieces { get { lock (_lock) return _batches.SelectMany(b => b.Pieces).ToArray(); } }

    public static async Task<RecordingServerHost> StartAsync(RecordingServerOptions options, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(options.DsToken))
            throw new ArgumentException("DsToken is required", nameof(options));
        if (options.PolicyFile != null)
            options.PolicyJson = File.ReadAllText(options.PolicyFile);

        var host = new RecordingServerHost(options);
        IPAddress ip = options.Address == "localhost" ? IPAddress.Loopback : IPAddress.Parse(options.Address);
        if (options.Tls)
            host.Certificate = CreateCertificate(ip);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(2));
        builder.WebHost.ConfigureKestrel(k => k.Listen(ip, options.Port, l =>
        {
            if (host.Certificate != null)
                l.UseHttps(host.Certificate);
        }));
        var app = builder.Build();
        app.UseWebSockets();
        app.Run(host.HandleAsync);
        await app.StartAsync(cancellationToken);
        host._app = app;

        string bound = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        host.Port = new Uri(bound).Port;
        string hostPart = ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"[{ip}]" : ip.ToString();
        host.BaseUrl = $"{(options.Tls ? "https" : "http")}://{hostPart}:{host.Port}";
        host.WsBaseUrl = $"{(options.Tls ? "wss" : "ws")}://{hostPart}:{host.Port}";
        return host;
    }

    /// <summary>
    /// Issues a new SR ticket (and a gateway ticket unless withGatewayTicket is false), remembered
    /// with its issue time and the current lifetime. The result is what GET .../sta returns, and
    /// is what a test puts into an SR context's StaTicket.
    /// </summary>
    public StaTicketSet IssueTickets(bool withGatewayTicket = true)
    {
        DateTime now = DateTime.UtcNow;
        now = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        int lifetime = Options.TicketLifetimeSeconds;
        string sr = NewToken();
        lock (_lock)
            _tickets[sr] = (now, lifetime);
        return new StaTicketSet
        {
            gatewaySTATickets = withGatewayTicket ? NewToken() : "",
            srserverSTATickets = sr,
            srserverSTATicketsTimeStamp = now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
            staTicketstLifetime = lifetime,
            SRServerAddress = BaseUrl,
            ServerCertThumbprint = CertificateThumbprint,
        };
    }

    /// <summary>True when this server issued the SR ticket and its lifetime has not run out.</summary>
    public bool IsTicketValid(string? srTicket)
    {
        lock (_lock)
            return srTicket != null && _tickets.TryGetValue(srTicket, out var t)
                && (DateTime.UtcNow - t.IssuedAt).TotalSeconds <= t.Lifetime;
    }

    /// <summary>Polls condition every 50 ms until it holds (true) or timeout passes (false).</summary>
    public async Task<bool> WaitForAsync(Func<RecordingServerHost, bool> condition, TimeSpan timeout)
    {
        DateTime end = DateTime.UtcNow + timeout;
        while (!condition(this))
        {
            if (DateTime.UtcNow > end)
                return false;
            await Task.Delay(50);
        }
        return true;
    }

    /// <summary>Completes when the host is asked to stop (Ctrl+C or SIGTERM, or StopAsync).</summary>
    public Task WaitForShutdownAsync() => _app?.WaitForShutdownAsync() ?? Task.CompletedTask;

    public async Task StopAsync()
    {
        _stopping.Cancel();
        if (_app != null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            _app = null;
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private async Task HandleAsync(HttpContext ctx)
    {
        HttpRequest req = ctx.Request;
        string path = req.Path.Value ?? "/";
        string pathAndQuery = path + req.QueryString;
        if (ctx.WebSockets.IsWebSocketRequest)
        {
            await HandleWebSocketAsync(ctx, pathAndQuery);
            return;
        }

        string trimmed = path.TrimEnd('/');
        string last = trimmed[(trimmed.LastIndexOf('/') + 1)..];
        string kind = HttpMethods.IsGet(req.Method) && last.Equals("policy", StringComparison.OrdinalIgnoreCase) ? "policy"
            : HttpMethods.IsGet(req.Method) && last.Equals("sta", StringComparison.OrdinalIgnoreCase) ? "sta"
            : HttpMethods.IsPost(req.Method) ? "data"
            : "unknown";
        string? customer = req.Headers["Obrotro-CustomerId"];
        string? detail = req.Headers["X-Obrotro-SR"] == "1" ? "X-Obrotro-SR=1" : null;
        void Record(int status, string? more = null) => AddEvent(new ServerEvent(DateTime.UtcNow, kind, req.Method, pathAndQuery, status,
            req.Headers.Authorization, req.Cookies["NSC_AAAC"], customer, 0, Join(detail, more)));

        if (kind == "unknown")
        {
            Record(404);
            ctx.Response.StatusCode = 404;
            return;
        }
        string? refusal = CheckHttpAuth(req);
        if (refusal != null)
        {
            Record(401, refusal);
            ctx.Response.StatusCode = 401;
            return;
        }

        switch (kind)
        {
            case "policy":
                string? policy = Options.PolicyJson;
                Record(policy == null ? 404 : 200);
                if (policy == null)
                {
                    ctx.Response.StatusCode = 404;
                    return;
                }
                ctx.Response.ContentType = "application/json";
                await ctx.Response.WriteAsync(policy);
                return;

            case "sta":
                StaTicketSet tickets = IssueTickets();
                Record(200);
                ctx.Response.ContentType = "application/json";
                await ctx.Response.WriteAsync(tickets.ToJson());
                return;

            default: // data
                var body = new MemoryStream();
                await req.Body.CopyToAsync(body);
                MetaDatasType datas;
                try
                {
                    datas = MetaDatasType.Parser.ParseFrom(body.ToArray());
                }
                catch (InvalidProtocolBufferException e)
                {
                    Record(400, "unparsable body: " + e.Message);
                    ctx.Response.StatusCode = 400;
                    return;
                }
                AddBatch(new DataBatch(DateTime.UtcNow, "http", 0, pathAndQuery, req.Headers.Authorization.ToString(), ToPieces(datas)));
                Record(200, $"pieces={datas.MetaDatas.Count}" + (Options.NonJsonDataReply ? " (non-JSON reply)" : ""));
                if (Options.NonJsonDataReply)
                {
                    ctx.Response.ContentType = "text/html";
                    await ctx.Response.WriteAsync("<html><body>Please log on</body></html>");
                    return;
                }
                ctx.Response.ContentType = "application/json";
                await ctx.Response.WriteAsync(ResultJson(0, datas.MetaDatas.Count));
                return;
        }
    }

    /// <summary>Null when the request carries the expected DS token (and cookie, customer id when set).</summary>
    private string? CheckHttpAuth(HttpRequest req)
    {
        if (req.Headers.Authorization != "ObrotroAuth " + Options.DsToken)
            return "wrong or missing DS token";
        if (Options.NscAaac != null && req.Cookies["NSC_AAAC"] != Options.NscAaac)
            return "wrong or missing NSC_AAAC cookie";
        if (Options.CustomerId != null && (req.Headers["Obrotro-CustomerId"] != Options.CustomerId || req.Headers["X-XD-CustomerId"] != Options.CustomerId))
            return "wrong or missing customer id";
        return null;
    }

    private async Task HandleWebSocketAsync(HttpContext ctx, string path)
    {
        string? ticket = ctx.Request.Headers.Authorization;
        string? stamp = ctx.Request.Headers["SRSTATimeStamp"];
        if (!IsTicketValid(ticket))
        {
            AddEvent(new ServerEvent(DateTime.UtcNow, "ws-connect", "GET", path, 401, ticket, null, null, 0, $"SRSTATimeStamp={stamp}; unknown or expired SR ticket"));
            ctx.Response.StatusCode = 401;
            return;
        }
        int id = Interlocked.Increment(ref _connections);
        AddEvent(new ServerEvent(DateTime.UtcNow, "ws-connect", "GET", path, 101, ticket, null, null, id, $"SRSTATimeStamp={stamp}"));
        void Record(string kind, int status, string? detail) =>
            AddEvent(new ServerEvent(DateTime.UtcNow, kind, "WS", path, status, ticket, null, null, id, detail));

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, _stopping.Token);
        using WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                message.SetLength(0);
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buffer, cts.Token);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        Record("ws-closed", 0, $"close status {r.CloseStatus}");
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cts.Token);
                        return;
                    }
                    message.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage);

                WsMSGWrapper msg;
                try
                {
                    msg = WsMSGWrapper.Parser.ParseFrom(message.ToArray());
                }
                catch (InvalidProtocolBufferException e)
                {
                    Record("ws-bad", 0, "unparsable message: " + e.Message);
                    continue;
                }

                string? reply = null;
                if (msg.MsType == WsMsgType.CmdType && msg.CtlCmdDatas != null && msg.CtlCmdDatas.CtlType == CtlCmdType.QuerySta)
                {
                    QuerySTACmd? q = msg.CtlCmdDatas.QuerySta;
                    StaTicketSet tickets = IssueTickets(withGatewayTicket: q?.Type == QuerySTAType.BothSrandNgs);
                    // The connection goes on under the newest ticket it was given.
                    ticket = tickets.srserverSTATickets;
                    reply = tickets.ToJson();
                    Record("ws-querysta", 0, $"type={q?.Type} srserverSTATimeStamp={q?.SrserverSTATimeStamp}");
                }
                else if (msg.MsType == WsMsgType.DataType)
                {
                    int count = msg.WsMSGDataBufs?.MetaDatas.Count ?? 0;
                    int code = 0;
                    if (IsTicketValid(ticket))
                        AddBatch(new DataBatch(DateTime.UtcNow, "ws", id, path, ticket!, ToPieces(msg.WsMSGDataBufs)));
                    else
                    {
                        code = -1;
                        count = 0;
                    }
                    reply = ResultJson(code, count);
                    Record("ws-data", code, $"pieces={msg.WsMSGDataBufs?.MetaDatas.Count ?? 0} WsMsgLen={msg.WsMsgLen}" + (code != 0 ? " ticket expired" : ""));
                    await Task.Delay(Options.WsDataReplyDelayMs, cts.Token);
                }
                else
                {
                    Record("ws-bad", 0, $"unhandled message type {msg.MsType}");
                }

                if (reply != null)
                    await ws.SendAsync(Encoding.UTF8.GetBytes(reply), WebSocketMessageType.Text, true, cts.Token);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException)
        {
            Record("ws-closed", 0, e.GetType().Name);
        }
    }

    private static List<ReceivedPiece> ToPieces(MetaDatasType? datas) =>
        datas == null ? new() : datas.MetaDatas.Select(m =>
            new ReceivedPiece((int)m.Type, MsgTypes.FindValueByNumber((int)m.Type)?.Name ?? ((int)m.Type).ToString(), m.Data.ToByteArray())).ToList();

    private static string ResultJson(int resultCode, int transferred) =>
        JsonSerializer.Serialize(new { ResultCode = resultCode, TransferredMsgNum = transferred });

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    private static string? Join(string? a, string? b) => a == null ? b : b == null ? a : a + "; " + b;

    private void AddEvent(ServerEvent e)
    {
        lock (_lock)
            _events.Add(e);
        Options.Log?.Invoke($"{e.At:HH:mm:ss.fff} {e.Kind} {e.Method} {e.Path} -> {e.Status}" + (e.ConnectionId != 0 ? $" conn#{e.ConnectionId}" : "") + (e.Detail != null ? $" ({e.Detail})" : ""));
    }

    private void AddBatch(DataBatch b)
    {
        lock (_lock)
            _batches.Add(b);
    }

    private static X509Certificate2 CreateCertificate(IPAddress ip)
    {
        using RSA rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        san.AddIpAddress(IPAddress.IPv6Loopback);
        if (!IPAddress.IsLoopback(ip) && !ip.Equals(IPAddress.Any) && !ip.Equals(IPAddress.IPv6Any))
            san.AddIpAddress(ip);
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
    }
}
