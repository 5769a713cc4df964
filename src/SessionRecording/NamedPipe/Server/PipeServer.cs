namespace SessionRecording.NamedPipe.Server
{
    #region using

    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Threading;

    using SessionRecording.NamedPipe.Interfaces;
    using SessionRecording.NamedPipe.Utilities;
    using SessionRecording.Tracing;

    #endregion

    /// <summary>
    /// This class represents a named pipe server. By default, it will create an instance of named pipe
    /// After a client connects, it will create a new instance of named pipe to receive new client
    /// connections. SendMessage will broad cast the message while it can use client id to
    /// send message to a particular client.
    /// </summary>
    public class PipeServer
    {
        #region Fields

        private readonly SynchronizationContext _synchronizationContext;

        private readonly IDictionary<string, ICommunicationServer> _servers;

        /// <summary>
        /// Passed to InternalPipeServer, which uses the platform maximum instead.
        /// </summary>
        private const int MaxNumberOfServerInstances = 254;

        private string _pipeName = "CTX_SR_123";

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Constructor to initialize a named pipe server
        /// </summary>
        public PipeServer(string pipeName)
        {
            // Captured at construction, so events are posted to the creating thread's context, or
            // the thread pool if it has none.
            this._synchronizationContext = AsyncOperationManager.SynchronizationContext;
            this._servers = new ConcurrentDictionary<string, ICommunicationServer>();
            this._pipeName = pipeName;
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Occurs when [message received event].
        /// </summary>
        public event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent;

        /// <summary>
        /// Occurs when [client connected event].
        /// </summary>
        public event EventHandler<ClientConnectedEventArgs> ClientConnectedEvent;

        /// <summary>
        /// Occurs when [client disconnected event].
        /// </summary>
        public event EventHandler<ClientDisconnectedEventArgs> ClientDisconnectedEvent;

        /// <summary>
        /// Gets the server identifier.
        /// </summary>
        /// <value>
        /// The server identifier.
        /// </value>
        public string ServerId
        {
            get
            {
                return this._pipeName;
            }
        }
        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            this.StartNamedPipeServer();
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            // Each server is stopped separately so one failure does not leave the rest running.
            // Repeated until none is left, since a client connecting meanwhile starts a new one.
            while (this._servers.Count > 0)
            {
                foreach (var server in this._servers.Values)
                {
                    try
                    {
                        this.UnregisterFromServerEvents(server);
                        server.Stop();
                    }
                    catch (Exception)
                    {
                        SRUtils.TraceError("Failed to stop server");
                    }

                    // Servers stopped here raise no disconnect, since their handlers were detached
                    // first.
                    this._servers.Remove(server.ServerId);
                }
            }
        }

        /// <summary>
        /// Sends the message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void SendMessage(string message)
        {
            foreach (var server in this._servers.Values)
            {
                try
                {
                    // The returned task is not awaited, so write failures after the call starts
                    // are not logged here.
                    server.SendMessage(message);
                }
                catch (Exception e)
                {
                    SRUtils.TraceError($"Failed to send message to {server.ServerId}");
                    SRUtils.TraceError(e.ToString());
                }
            }
        }

        /// <summary>
        /// Sends the message specifying the clientID of destination.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="clientId">The client identifier.</param>
        public virtual void SendMessage(string message, string clientId)
        {
            ICommunicationServer server = null;
            try
            {
                // clientId is the InternalPipeServer Id, not the client's process or session id.
                if (this._servers.TryGetValue(clientId, out server))
                {
                    SRUtils.TraceInfo("Send message " + message + " to " + clientId);
                    server.SendMessage(message);
                }
                else
                {
                    SRUtils.TraceWarning($"Client {clientId} not found. Message '{message}' was NOT sent.");
                }
            }
            catch (Exception e)
            {
                SRUtils.TraceError($"Failed to send message to {server?.ServerId}");
                SRUtils.TraceError(e.ToString());
            }
        }
        #endregion

        #region Methods

        private void StartNamedPipeServer()
        {
            var server = new InternalPipeServer(this._pipeName, MaxNumberOfServerInstances);
            // Listed before it connects, so broadcasts reach it; SendMessage throws while it is
            // unconnected and the exception is logged.
            this._servers[server.Id] = server;
            server.ClientConnectedEvent += this.ClientConnectedHandler;
            server.ClientDisconnectedEvent += this.ClientDisconnectedHandler;
            server.MessageReceivedEvent += this.MessageReceivedHandler;
            server.Start();
        }

        private void StopNamedPipeServer(string id)
        {
            // Throws KeyNotFoundException when the id was already removed, for example by Stop.
            this.UnregisterFromServerEvents(this._servers[id]);
            this._servers[id].Stop();
            this._servers.Remove(id);
        }

        private void UnregisterFromServerEvents(ICommunicationServer server)
        {
            server.ClientConnectedEvent -= this.ClientConnectedHandler;
            server.ClientDisconnectedEvent -= this.ClientDisconnectedHandler;
            server.MessageReceivedEvent -= this.MessageReceivedHandler;
        }

        private void OnMessageReceived(MessageReceivedEventArgs eventArgs)
        {
            this._synchronizationContext.Post(e => this.MessageReceivedEvent.SafeInvoke(this, (MessageReceivedEventArgs)e), eventArgs);
        }

        private void OnClientConnected(ClientConnectedEventArgs eventArgs)
        {
            this._synchronizationContext.Post(e => this.ClientConnectedEvent.SafeInvoke(this, (ClientConnectedEventArgs)e), eventArgs);
        }

        private void OnClientDisconnected(ClientDisconnectedEventArgs eventArgs)
        {
            this._synchronizationContext.Post(e => this.ClientDisconnectedEvent.SafeInvoke(this, (ClientDisconnectedEventArgs)e), eventArgs);
        }

        #endregion

        #region Event Handlers

        private void ClientConnectedHandler(object sender, ClientConnectedEventArgs eventArgs)
        {
            this.OnClientConnected(eventArgs);
            // Each accepted client triggers a new listening instance, so there is always one
            // waiting.
            this.StartNamedPipeServer();
        }

        private void ClientDisconnectedHandler(object sender, ClientDisconnectedEventArgs eventArgs)
        {
            this.OnClientDisconnected(eventArgs);
            // Runs on the pipe's thread; the Post above only queues the public event.
            this.StopNamedPipeServer(eventArgs.ClientId);
        }

        private void MessageReceivedHandler(object sender, MessageReceivedEventArgs eventArgs)
        {
            this.OnMessageReceived(eventArgs);
        }

        #endregion
    }
}
