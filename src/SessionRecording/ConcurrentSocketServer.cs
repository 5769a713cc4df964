/*
 * Accepts TCP connections on a background loop and passes each loopback connection to a store,
 * chosen by the process ID that owns the remote port. Start creates a cancellation source and
 * launches the accept loop. Stop cancels it, stops the listener so the pending accept throws, then
 * waits briefly for the loop to end. Each accepted client is processed without being awaited, so
 * routing runs alongside further accepts. Clients that fail a check are closed here; otherwise the
 * client is handed to the store.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Obrotro.Diagnostics.Tracing;
using SessionRecording.Utils;

namespace SessionRecording
{
    public class ConcurrentSocketServer
    {
        private TcpListener _listener;
        private CancellationTokenSource _cts;
        private Task _listeningTask;

        public ConcurrentSocketServer(IPAddress ipAddress, int port)
        {
            _listener = new TcpListener(ipAddress, port);
        }

        public void Start()
        {
            // A second Start while the loop is still running does nothing; once the loop has
            // ended, or Stop has cleared it, a fresh source and task are created.
            if (_listeningTask != null && !_listeningTask.IsCompleted  )
            {
                return; // Already running
            }

            _cts = new CancellationTokenSource();
            _listener.Start();

            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation("Socket server started.");

            // The token comes from the new source, so Stop's Cancel reaches this loop.
            _listeningTask = Task.Run(() => AcceptLoopAsync(_cts.Token));
        }

        public void Stop()
        {
            // Stop before Start, or a repeated Stop, returns here because Stop sets the source to
            // null at the end.
            if (_cts == null) return;
            
            // Signal cancellation
            try 
            { 
                _cts.Cancel(); 
            } 
            catch { }
            
            // Close listener
            try 
            { 
                // Stopping the listener is what unblocks the pending accept, which takes no token;
                // the loop then exits through its ObjectDisposedException or SocketException
                // handler.
                _listener?.Stop(); 
            } 
            catch { }
            
            if (_listeningTask != null)
            {
                // Don't propagate exceptions from background task during shutdown
                try
                {
                    // Wait returns false if the loop has not finished within 2000 ms; the fields
                    // are cleared below either way.
                    _listeningTask.Wait(2000); // Wait up to 2s for loop to exit
                }
                catch (AggregateException ex)
                {
                    // Catch all inner exceptions - this is expected during shutdown
                    foreach (var innerEx in ex.Flatten().InnerExceptions)
                    {
                        // The accept loop treats these two types as normal shutdown, so only other
                        // exception types are logged.
                        if (!(innerEx is ObjectDisposedException) && !(innerEx is SocketException))
                        {
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError($"Socket server stop encountered unexpected exception: {innerEx}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError($"Socket server stop encountered exception: {ex}");
                }
            }
            
            try { _cts.Dispose(); } catch { }
            _cts = null;
            _listeningTask = null;

            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation("Socket server stopped.");
        }

        private async Task AcceptLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // AcceptTcpClientAsync is cancellable? No, need _listener.Stop() to unblock or pass token if supported in new .NET versions.
                    // TcpListener.AcceptTcpClientAsync() doesn't take a cancellation token in older frameworks.
                    // We rely on _listener.Stop() in Stop() to throw SocketException/ObjectDisposedException.
                    
                    var client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    // Discarded rather than awaited so the next accept starts at once;
                    // ProcessClientAsync catches its own exceptions.
                    _ = ProcessClientAsync(client, token);
                }
                catch (ObjectDisposedException)
                {
                    // Expected when Stop() is called
                    break;
                }
                catch (SocketException)
                {
                    // Expected when Stop() is called
                    break;
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    // Other errors are logged and the accept is retried; once cancellation is
                    // requested the filter fails, the exception ends the task, and Stop's handler
                    // receives it.
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError("Socket Accept Error: " + ex.Message);
                }
            }
        }

        private async Task ProcessClientAsync(TcpClient client, CancellationToken token)
        {
            try
            {
                // Non-loopback peers are closed before any process lookup.
                if (!IsClientValid(client))
                {
                    client.Close();
                    return;
                }

                // Identify Client Process
                int pid = SessionRecording.Utils.PidLookupUtils.GetPidFromPort(((IPEndPoint)client.Client.RemoteEndPoint).Port);
                // A PID of zero is treated as a failed lookup.
                if (pid == 0)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning("Could not identify PID for connection. Closing.");
                    client.Close();
                    return;
                }

                // Find Store
                var store = SRAgentService.StoreHolder.GetStoreByClientPid(pid);
                if (store != null)
                {
                    // From here the store is responsible for the client, and this method does not
                    // close it.
                    store.HandleIncomingConnection(pid, client);
                }
                else
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning($"No Store found for PID {pid}. Closing.");
                    client.Close();
                }
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError("Error processing client: " + ex.Message);
                // Any exception, including one from the lookup or the handoff, closes the client.
                client.Close();
            }
        }

        private bool IsClientValid(TcpClient client)
        {
            // Localhost check
            if (client?.Client?.RemoteEndPoint is IPEndPoint ep)
            {
                if (IPAddress.IsLoopback(ep.Address)) return true;
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Rejected non-local IP: {ep.Address}");
            }
            return false;
        }
    }
}
