using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using SessionRecording;
using SessionRecording.NamedPipe.Server;
using SessionRecording.Utils;
using Xunit;

namespace SessionRecording.Tests
{
    /// <summary>
    /// The service as the host runs it: StartAsync opens both pipes and the engine's TCP
    /// listener, and StopAsync closes them.
    /// </summary>
    [Collection("Agent")]
    public class ServiceStartTests
    {
        /// <summary>
        /// Connect(1000) throws when no server instance is listening within one second, so any
        /// exception counts as the pipe being closed.
        /// </summary>
        private static bool PipeAccepts(string pipeName)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
                client.Connect(1000);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool PortAccepts(int port)
        {
            try
            {
                using var client = new TcpClient();
                // On loopback a closed port refuses at once with a SocketException, so no timeout
                // is needed here.
                client.Connect("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public async Task StartOpensPipesAndListener_StopClosesThem()
        {
            var service = new SRAgentService();
            await service.StartAsync(CancellationToken.None);
            try
            {
                Assert.True(PipeAccepts(GlobalDefine.SR2CWANamedPipeName));
                Assert.True(PipeAccepts(GlobalDefine.SR2CEPNamedPipeName));
                Assert.True(PortAccepts(RegistryConfiguration.EpAgent.SRGraphicsPort));
            }
            finally
            {
                await service.StopAsync(CancellationToken.None);
            }

            Assert.False(PipeAccepts(GlobalDefine.SR2CWANamedPipeName));
            Assert.False(PipeAccepts(GlobalDefine.SR2CEPNamedPipeName));
            Assert.False(PortAccepts(RegistryConfiguration.EpAgent.SRGraphicsPort));
        }
    
        [Fact]
        public void ClientFailingSignatureCheck_IsClosedAndItsMessageGoesNowhere()
        {
            // A unique name keeps this server from clashing with the agent's own pipes or with
            // another run.
            var pipeName = "SR_TEST_" + Guid.NewGuid().ToString("N");
            var server = new PipeServer(pipeName);
            int messages = 0;
            using var disconnected = new ManualResetEventSlim();
            // Events are raised on server threads, so the count is updated atomically.
            server.MessageReceivedEvent += (s, e) => Interlocked.Increment(ref messages);
            server.ClientDisconnectedEvent += (s, e) => disconnected.Set();
            server.Start();
            try
            {
                using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
                client.Connect(2000);
                // The server drops this client on its own, before anything is written, so the
                // disconnect is awaited first.
                Assert.True(disconnected.Wait(5000));

                var body = Encoding.UTF8.GetBytes("{\"messageId\":1001}");
                try
                {
                    // The frame is a 4-byte length in machine byte order, then the UTF-8 body. The
                    // 18-byte body gives the prefix 18,0,0,0 on a little-endian host.
                    client.Write(BitConverter.GetBytes(body.Length).Concat(body).ToArray());
                    client.Flush();
                }
                catch (IOException)
                {
                    // The server already closed its end.
                }
                int read;
                try
                {
                    // A read of 0 means the server's end is gone.
                    read = client.Read(new byte[4], 0, 4);
                }
                catch (IOException)
                {
                    read = 0; // reset rather than ended: closed all the same
                }
                Assert.Equal(0, read);
                // Gives any late dispatch time to raise MessageReceivedEvent before the count is
                // checked.
                Thread.Sleep(500);
                Assert.Equal(0, messages);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
