// Stand-in for the SRGraphicsEngine, the capture program the agent launches in the user's session.
// It reads the configuration the agent passes as its one argument (SrGraphicsConf JSON), connects
// to 127.0.0.1:SRGraphicsPort and sends a frame at SRGraphicsEncFps until the agent tells it to
// stop. Frames to the agent: [type:1][length:4, little-endian][payload]; type 1 is data (a
// serialized MetaDatasType with one SRGRAPHICSDATA piece), type 2 is an exit notice (one byte:
// 0 stopped, 1 exited by itself, 2 capture failed; after it the engine waits for the agent to
// close the connection). Commands from the agent are single bytes:
// 1 begin, 2 pause, 3 resume, 4 stop.
// The environment variable SRGRAPHICSENGINE_STANDIN tunes the stand-in itself, as a ';' list:
// autoexit=N (exit by itself after N frames), capturefail (fail capture at once),
// framebytes=N (size of each frame's picture data).
using System.Net.Sockets;
using Google.Protobuf;
using Newtonsoft.Json.Linq;

var conf = JObject.Parse(args[0]);
int port = (int?)conf["SRGraphicsPort"] ?? 9833;
int fps = Math.Max(1, (int?)conf["SRGraphicsEncFps"] ?? 1);
string uuid = (string)conf["uuid"] ?? "";

var settings = (Environment.GetEnvironmentVariable("SRGRAPHICSENGINE_STANDIN") ?? "")
    .Split(';', StringSplitOptions.RemoveEmptyEntries)
    .Select(s => s.Split('=', 2))
    .ToDictionary(kv => kv[0], kv => kv.Length > 1 ? kv[1] : "");
int autoExitAfter = settings.TryGetValue("autoexit", out var n) ? int.Parse(n) : -1;
int frameBytes = settings.TryGetValue("framebytes", out var b) ? int.Parse(b) : 256;

using var client = new TcpClient();
client.Connect("127.0.0.1", port);
var stream = client.GetStream();
var sendLock = new object();
bool paused = false;
var stopped = new CancellationTokenSource();

void Send(byte type, byte[] payload)
{
    lock (sendLock)
    {
        stream.Write(new[] { type });
        stream.Write(BitConverter.GetBytes(payload.Length));
        stream.Write(payload);
    }
}

_ = Task.Run(() =>
{
    var command = new byte[1];
    try
    {
        while (stream.Read(command, 0, 1) == 1)
        {
            switch (command[0])
            {
                case 1:
                case 3: paused = false; break;
                case 2: paused = true; break;
                case 4: Send(2, new byte[] { 0 }); stopped.Cancel(); return;
            }
            Console.WriteLine($"SRGraphicsEngine {uuid}: {(paused ? "paused" : "capturing")}");
        }
    }
    catch (IOException)
    {
    }
    // The agent closed the connection: stop as well.
    stopped.Cancel();
});

// After an exit notice the engine waits for the agent to close the connection, so the agent can
// still tell which process it came from.
int ExitWith(byte reason, int exitCode)
{
    Send(2, new[] { reason });
    stopped.Token.WaitHandle.WaitOne(10000);
    return exitCode;
}

if (settings.ContainsKey("capturefail"))
{
    Console.WriteLine($"SRGraphicsEngine {uuid}: capture failed");
    return ExitWith(2, 1);
}

int frames = 0;
try
{
    while (!stopped.IsCancellationRequested)
    {
        if (!paused)
        {
            var picture = new byte[frameBytes];
            Random.Shared.NextBytes(picture);
            var piece = new MetaDatasType();
            piece.MetaDatas.Add(new MetaDataType { Type = MsgType.Srgraphicsdata, Data = ByteString.CopyFrom(picture) });
            Send(1, piece.ToByteArray());
            if (++frames == autoExitAfter)
            {
                Console.WriteLine($"SRGraphicsEngine {uuid}: exiting by itself after {frames} frames");
                return ExitWith(1, 0);
            }
        }
        await Task.Delay(1000 / fps, stopped.Token).ContinueWith(_ => { });
    }
}
catch (IOException)
{
}
Console.WriteLine($"SRGraphicsEngine {uuid}: stopped after {frames} frames");
return 0;
