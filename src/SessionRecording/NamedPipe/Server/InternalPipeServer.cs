namespace SessionRecording.NamedPipe.Server
{
    #region using

    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Text;
    using System.Threading.Tasks;

    using SessionRecording.NamedPipe.Interfaces;
    using SessionRecording.NamedPipe.Utilities;
    using SessionRecording.Tracing;

    using System.Threading;

    #endregion
    internal class InternalPipeServer : ICommunicationServer
    {
        #region Private Fields

        /// <summary>
        /// Upper bound on an incoming message body, 16 MiB = 16,777,216 bytes; larger length
        /// prefixes close the connection.
        /// </summary>
        private const int MaxMessageSize = 16 * 1024 * 1024;

        private readonly NamedPipeServerStream _pipeServer;

        private readonly object _lockingObject = new object();

        /// <summary>
        /// Guards _isStopping checks and _pendingWriteTask so Stop sees the latest write started by
        /// SendMessage.
        /// </summary>
        private readonly object _writeLock = new object();

        private bool _isStopping;

        /// <summary>
        /// Last write started; Stop waits on it briefly so a queued reply is not cut off by Close.
        /// </summary>
        private Task _pendingWriteTask;

        #endregion

        #region Public Events

        /// <summary>
        /// Occurs when [client connected event].
        /// </summary>
        public event EventHandler<ClientConnectedEventArgs> ClientConnectedEvent;

        /// <summary>
        /// Occurs when [client disconnected event].
        /// </summary>
        public event EventHandler<ClientDisconnectedEventArgs> ClientDisconnectedEvent;

        /// <summary>
        /// Occurs when [message received event].
        /// </summary>
        public event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent;

        /// <summary>
        /// Gets the server identifier.
        /// </summary>
        /// <value>
        /// The server identifier.
        /// </value>
        public string ServerId => Id;

        public readonly string Id;

        private readonly IClientInfo clientInfo;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="InternalPipeServer"/> class.
        /// </summary>
        /// <param name="pipeName">Name of the pipe.</param>
        /// <param name="maxNumberOfServerInstances">The maximum number of server instances.</param>
        public InternalPipeServer(string pipeName, int maxNumberOfServerInstances)
        {
            // Exceptions are traced and rethrown, so the caller sees why the pipe could not be
            // created.
            try
            {
                // A buffer size of 0 lets the system choose the pipe buffer sizes.
                int bufferSize = 0;

                clientInfo = new ClientInfo();

                // PipeSecurity is Windows-only: elsewhere the same pipe is created without it.
                if (!OperatingSystem.IsWindows())
                {
                    this._pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                                                                 PipeTransmissionMode.Byte, PipeOptions.Asynchronous, bufferSize, bufferSize);
                    Id = Guid.NewGuid().ToString();
                    return;
                }

                // create a new named pipe server stream
                PipeSecurity ps = new PipeSecurity();
                // Denies network logons any access, so only local clients can open the pipe.
                PipeAccessRule accessRuleNetworkDeny = new PipeAccessRule(
                new SecurityIdentifier(
                    WellKnownSidType.NetworkSid, null),
                    PipeAccessRights.FullControl, AccessControlType.Deny);
                // Local authenticated users get read/write but may not create new instances, so no
                // other process can pose as the server; each instance still checks the connecting
                // client's signature.
                PipeAccessRule accessRuleAuthenUser = new PipeAccessRule(
                    new SecurityIdentifier(
                    WellKnownSidType.AuthenticatedUserSid, null),
                    PipeAccessRights.ReadWrite |
                    PipeAccessRights.ReadExtendedAttributes |
                    PipeAccessRights.WriteExtendedAttributes |
                    PipeAccessRights.ReadAttributes |
                    PipeAccessRights.WriteAttributes |
                    PipeAccessRights.ReadPermissions,
                    AccessControlType.Allow);
                // The service's own account keeps full control, to create the next instances.
                PipeAccessRule accessRuleService = new PipeAccessRule(
                    WindowsIdentity.GetCurrent().User,
                    PipeAccessRights.FullControl, AccessControlType.Allow);
                ps.AddAccessRule(accessRuleAuthenUser);
                ps.AddAccessRule(accessRuleService);
                ps.AddAccessRule(accessRuleNetworkDeny);
                // Uses the platform maximum instance count; the maxNumberOfServerInstances
                // argument is not applied here.
                this._pipeServer =
                    NamedPipeServerStreamAcl.Create(
                                                    pipeName,
                                                    PipeDirection.InOut,
                                                    NamedPipeServerStream.MaxAllowedServerInstances,
                                                    PipeTransmissionMode.Byte,
                                                    PipeOptions.Asynchronous,
                                                    bufferSize,
                                                    bufferSize,
                                                    ps);

                // Per-connection id, used by PipeServer as the dictionary key and as ClientId in
                // events.
                Id = Guid.NewGuid().ToString();
            }
            catch (Exception)
            {
                SRUtils.TraceEntry("Get exception when construct InternalPipeServer class");
                throw;
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            try
            {
                // begin waiting for a connection with the client
                this._pipeServer.BeginWaitForConnection(
                    this.WaitForConnectionCallBack,
                    null);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            // Set first so the reader loop, the connection callback and SendMessage stop starting
            // new work.
            this._isStopping = true;

            Task writeTask;
            lock (this._writeLock)
            {
                writeTask = this._pendingWriteTask;
            }

            if (writeTask != null)
            {
                try
                {
                    // Waits at most 3 seconds; a write still running after that is abandoned when
                    // the pipe is closed.
                    writeTask.Wait(TimeSpan.FromSeconds(3));
                }
                catch (Exception ex)
                {
                    SRUtils.TraceWarning($"Pending write did not complete before Stop: {ex.Message}");
                }
            }

            try
            {
                if (this._pipeServer.IsConnected)
                {
                    this._pipeServer.Disconnect();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                throw;
            }
            finally
            {
                // Always runs, even when Disconnect throws, so the handle is released.
                this._pipeServer.Close();
                this._pipeServer.Dispose();
            }
        }

        public Task<TaskResult> SendMessage(string message)
        {
            var tcs = new TaskCompletionSource<TaskResult>();

            lock (this._writeLock)
            {
                // Checked under _writeLock so no write can start after Stop has read
                // _pendingWriteTask.
                if (this._isStopping)
                {
                    throw new IOException("pipe is stopping");
                }

                if (this._pipeServer.IsConnected)
                {
                    var messageBytes = Encoding.UTF8.GetBytes(message);
                    // Framing is a 4-byte length in machine byte order followed by UTF-8 bytes;
                    // "hi" becomes 02 00 00 00 68 69 on little-endian hosts.
                    var lengthPrefix = BitConverter.GetBytes(messageBytes.Length);
                    var payload = lengthPrefix.Concat(messageBytes).ToArray();

                    this._pipeServer.BeginWrite(
                        payload,
                        0,
                        payload.Length,
                        asyncResult =>
                        {
                            try
                            {
                                // Exceptions from EndWrite or Flush fault the returned task
                                // instead of being thrown on the I/O thread.
                                tcs.SetResult(this.EndWriteCallBack(asyncResult));
                            }
                            catch (Exception ex)
                            {
                                tcs.SetException(ex);
                            }
                        },
                        null);
                    // Replaced by each new write, so Stop waits only on the most recent one.
                    this._pendingWriteTask = tcs.Task;
                }
                else
                {
                    Logger.Error("Cannot send message, pipe is not connected");
                    throw new IOException("pipe is not connected");
                }
            }

            return tcs.Task;
        }

        #endregion

        private void InitMessageReaderLoop()
        {
            using (ManualResetEvent readyEvent = new ManualResetEvent(false))
            {
                Task.Run(() => this.ReadMessageAsync(readyEvent));
                // Blocks the connection callback until the reader loop has started running, or
                // has ended without running.
                readyEvent.WaitOne();
            }
        }

        private async Task ReadMessageAsync(ManualResetEvent readyEvent)
        {
            SRUtils.TraceEntry("ReadMessage loop started");
            var checkForReadyEvent = true;
            try
            {
                while (!this._isStopping)
                {
                    if (checkForReadyEvent)
                    {
                        readyEvent.Set();
                        // The event is disposed once InitMessageReaderLoop returns, so it must not
                        // be touched after Set.
                        readyEvent = null;
                        checkForReadyEvent = false;
                    }

                    byte[] messagePrefixLength = new byte[4];
                    // Returns less than asked on end of stream or when stopping, and both cases are
                    // treated as a disconnect.
                    int totalBytesRead = await this.ReadExactAsync(messagePrefixLength, 0, messagePrefixLength.Length);

                    if (totalBytesRead < messagePrefixLength.Length)
                    {
                        this.HandleRemoteDisconnect();
                        break;
                    }

                    int messageBytesLength = BitConverter.ToInt32(messagePrefixLength, 0);
                    // Rejects zero, negative and oversize lengths before allocating, so a bad
                    // prefix cannot force a huge buffer.
                    if (messageBytesLength <= 0 || messageBytesLength > MaxMessageSize)
                    {
                        SRUtils.TraceWarning($"Invalid pipe message length: {messageBytesLength}");
                        this.HandleRemoteDisconnect();
                        break;
                    }

                    byte[] messageInBytes = new byte[messageBytesLength];

                    totalBytesRead = await this.ReadExactAsync(messageInBytes, 0, messageInBytes.Length);
                    if (totalBytesRead < messageInBytes.Length)
                    {
                        this.HandleRemoteDisconnect();
                        break;
                    }

                    string message = Encoding.UTF8.GetString(messageInBytes);
                    this.OnMessageReceived(message);
                }
            }
            catch (Exception e)
            {
                SRUtils.TraceEntry($"exception caught in ReadMessageAsync : {e.ToString()}");
                // A failed read or handler ends the connection, as a disconnect does.
                this.HandleRemoteDisconnect();
            }
            finally
            {
                // Still set when Stop came before the loop ran, so the connection callback does
                // not wait forever.
                readyEvent?.Set();
            }
        }

        /// <summary>
        /// Loops because a single pipe read may return fewer bytes than asked for; it never returns
        /// a partial count except when stopping.
        /// </summary>
        private async Task<int> ReadExactAsync(byte[] buffer, int offset, int count)
        {
            int totalRead = 0;

            while (totalRead < count && !this._isStopping)
            {
                int bytesRead = await this._pipeServer.ReadAsync(
                    buffer,
                    offset + totalRead,
                    count - totalRead);

                if (bytesRead == 0)
                {
                    return 0;
                }

                totalRead += bytesRead;
            }

            return totalRead;
        }

        /// <summary>
        /// Check, lock, and check again, so that only one of several racing callers raises
        /// Disconnected and calls Stop.
        /// </summary>
        private void HandleRemoteDisconnect()
        {
            if (this._isStopping)
            {
                return;
            }

            lock (this._lockingObject)
            {
                if (this._isStopping)
                {
                    return;
                }

                this.OnDisconnected();
                // Disposes the pipe; PipeServer's disconnect handler calls Stop on the same
                // instance again.
                this.Stop();
            }
        }

        #region Methods

        private void WaitForConnectionCallBack(IAsyncResult result)
        {
            // only do things when this is not stopping. in the case of stop, like kill, closing a different thread will hold lock,
            // use double check locking to avoid calling back to object if it's being stopped
            if (this._isStopping)
            {
                return;
            }

            lock (this._lockingObject)
            {
                // double check if this instance is being stopping, this is a re-check in the case that there are
                // 2 calls, 1 one is being stopped, however this method is tried to acquired lock in step before this._pipeServer.EndWaitForConnection,
                // after stopping has been completed, the pipeserver has been closed. this check is to ensure that we do not call callback to
                // the object that is being stopped, otherwise exception will be thrown.
                if (this._isStopping)
                {
                    return;
                }

                int clientProcessId = 0;
                int clientSessionID = 0;
                IntPtr clientHandle = 0;

                this._pipeServer.EndWaitForConnection(result);
                // Raw handle used only for the client process-id query; the SafePipeHandle still
                // owns it.
                clientHandle = this._pipeServer.SafePipeHandle.DangerousGetHandle();
                SRUtils.TraceEntry($"New named pipe client connected, client handle: {clientHandle}");

                // A failed lookup gives process id 0, so validation then fails and the client is
                // rejected.
                clientProcessId = clientInfo.GetClientProcessId(clientHandle);
                clientSessionID = clientInfo.GetClientSessionId(clientProcessId);
                bool valid = this.IsClientValid(clientProcessId);
                if (valid)
                {
                    // Raised before the reader starts, so PipeServer opens the next listening
                    // instance before any message from this client arrives.
                    this.OnConnected(clientSessionID);

                    // only start reader loop when a valid client is connected
                    this.InitMessageReaderLoop();
                }
                else
                {
                    SRUtils.TraceEntry("Invalid client, no processing needed, disposing off the server instance.");
                    // The invalid client's pipe is stopped by PipeServer's disconnect handler, not
                    // here.
                    this.OnDisconnected();
                }
            }
        }

        private bool IsClientValid(int clientProcessId)
        {
            return clientInfo.ValidateSignature(clientProcessId);
        }

        private TaskResult EndWriteCallBack(IAsyncResult asyncResult)
        {
            this._pipeServer.EndWrite(asyncResult);

            // Wait until data actually sent, 1) do no return task without sending the message, 2) or wait until written to client
            this._pipeServer.Flush();
            return new TaskResult() { IsSuccess = true };
        }


        private void OnMessageReceived(string message)
        {
            if (this.MessageReceivedEvent == null)
            {
                return;
            }

            this.MessageReceivedEvent(
                this,
                new MessageReceivedEventArgs
                {
                    ClientId = this.Id,
                    Message = message
                });
        }

        private void OnConnected(int clientSessionID)
        {
            if (this.ClientConnectedEvent == null)
            {
                return;
            }

            this.ClientConnectedEvent(
                this,
                new ClientConnectedEventArgs
                {
                    ClientSessionID = clientSessionID,
                    ClientId = this.Id
                });
        }

        private void OnDisconnected()
        {
            if (this.ClientDisconnectedEvent == null)
            {
                return;
            }

            this.ClientDisconnectedEvent(this, new ClientDisconnectedEventArgs { ClientId = this.Id });
        }
        #endregion
    }
}
