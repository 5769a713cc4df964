/*
 * Matches pipe requests to their replies. Each send registers a TaskCompletionSource under the
 * request message's Id, writes the serialized request to one client, and waits for either that
 * source or a timeout. Code that handles replies can take the source through TryRemoveRequest and
 * complete it with the reply text, which then becomes the result of the send. Entries are removed
 * when a send or an attempt ends, so a reply that arrives after its timeout finds nothing.
 */
using Newtonsoft.Json;
using SessionRecording;
using SessionRecording.Messages;
using SessionRecording.NamedPipe.Server;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SessionRecording
{
    public class RequestTracker
    {
        private PipeServer _pipeServer = null;
        private readonly string _tracePrefix;

        /// <summary>
        /// Keyed by request message Id; an entry exists only while its send is waiting.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<string>> _pendingRequests
            = new ConcurrentDictionary<Guid, TaskCompletionSource<string>>();

        public RequestTracker(PipeServer pipeServer, string tracePrefix)
        {
            _pipeServer = pipeServer;
            _tracePrefix = tracePrefix;
        }

        /// <summary>
        /// Sends up to maxRetries + 1 times, each with its own timeout, and returns the first reply
        /// text; after the last timeout it throws TimeoutException. For example, maxRetries 2 and
        /// timeoutMs 5000 allow three sends and about 15 seconds of waiting. A negative maxRetries
        /// skips the loop and throws at once.
        /// </summary>
        public async Task<string> SendWithRetryAsync<T>(
            T payload,
            CepMessageActionType action,
            ConcurrentDictionary<string, string> logContext,
            Guid msgId,
            string storeId,
            int maxRetries,
            int timeoutMs,
            string clientId)
        {
            int attempt = 1;

            while (attempt <= maxRetries + 1)
            {
                var requestMsg = new S2Cep_ServerMessage<T>(action, msgId)
                {
                    Payload = payload
                };

                // RunContinuationsAsynchronously keeps the code after the await from running
                // inline on the thread that completes the source.
                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                _pendingRequests.TryAdd(requestMsg.Id, tcs);

                try
                {
                    Log.TraceInformation(Log.CreateTC(logContext), $"{_tracePrefix} Sending {action} (Attempt {attempt}/{maxRetries + 1}, ID: {requestMsg.Id.ToString()})");
                    _pipeServer.SendMessage(JsonConvert.SerializeObject(requestMsg), clientId);

                    // Disposed when the attempt ends, whether the reply or the timeout came first.
                    using var cts = new System.Threading.CancellationTokenSource(timeoutMs);
                    var tcsTask = tcs.Task;
                    var delayTask = Task.Delay(timeoutMs, cts.Token);
                    var completedTask = await Task.WhenAny(tcsTask, delayTask);

                    if (completedTask == tcsTask)
                    {
                        // Awaiting the finished task yields its text, or rethrows if the source
                        // was faulted or cancelled.
                        return await tcsTask;
                    }
                    else
                    {
                        // A timed-out attempt draws a fresh id for the next message; the last
                        // attempt draws one too, though no send follows it.
                        Guid newId = Guid.NewGuid();
                        Log.TraceWarning(Log.CreateTC(logContext),
                            $"{_tracePrefix} Request {action} timed out on {attempt} attempt{(attempt <= maxRetries ? ", retry using new msgId: " + newId.ToString() : "")}.");
                        msgId = newId;
                    }
                }
                finally
                {
                    // Removing the entry after each attempt means a late reply to an earlier id no
                    // longer finds a waiting source.
                    _pendingRequests.TryRemove(requestMsg.Id, out TaskCompletionSource<string> _);
                }

                attempt++;
            }

            Log.TraceWarning(Log.CreateTC(logContext), $"{_tracePrefix} Request {action} ({storeId}) failed after {maxRetries} retries.");
            throw new TimeoutException($"The Request {action} failed after {maxRetries} retries.");
        }

        /// <summary>
        /// A single attempt: returns the reply text, or throws TimeoutException once timeoutMs
        /// passes without a reply.
        /// </summary>
        public async Task<string> SendAsync<T>(T payload, CepMessageActionType action, ConcurrentDictionary<string, string> logContext, Guid msgId, string storeId, int timeoutMs, string clientId)
        {
            var requestMsg = new S2Cep_ServerMessage<T>(action, msgId)
            {
                Payload = payload
            };

            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingRequests.TryAdd(requestMsg.Id, tcs);

            try
            {
                Log.TraceInformation(Log.CreateTC(logContext), $"{_tracePrefix} Sending {action} (ID: {requestMsg.Id.ToString()})");
                _pipeServer.SendMessage(JsonConvert.SerializeObject(requestMsg), clientId);

                var tcsTask = tcs.Task;
                var delayTask = Task.Delay(timeoutMs);
                var completedTask = await Task.WhenAny(tcsTask, delayTask);

                if (completedTask == tcsTask)
                {
                    return await tcsTask;
                }
                else
                {
                    Log.TraceWarning(Log.CreateTC(logContext), $"{_tracePrefix} Request {action} ({storeId}) timed out after {timeoutMs}ms.");
                    throw new TimeoutException($"The Request {action} timed out after {timeoutMs}ms.");
                }
            }
            finally
            {
                _pendingRequests.TryRemove(requestMsg.Id, out TaskCompletionSource<string> _);
            }
        }

        /// <summary>
        /// Removes the pending source for msgId and hands it out. Removal is atomic, so only one
        /// caller gets it, and false means no send is waiting on that id.
        /// </summary>
        public bool TryRemoveRequest(Guid msgId, out TaskCompletionSource<string> trackedRequest) => _pendingRequests.TryRemove(msgId, out trackedRequest);
    }
}
