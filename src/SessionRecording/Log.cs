/*
 * Wraps the trace library's module for this agent, with the module name taken from the attribute
 * on the installer class. Log's helpers build a trace context (TC) holding the caller's line,
 * member and file, plus optional key-value tags. A context holds the caller's place only, a client
 * or message id, or a whole log-context dictionary copied in. The logging helpers build or accept
 * one and forward it to the inherited trace methods. Each forwarding method passes the caller info
 * on explicitly, so the context names the original call site, not the helper.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Obrotro.Diagnostics.Tracing;


namespace SessionRecording
{
	/// <summary>
	/// Log is declared over this class, which ties its traces to the module named here.
	/// </summary>
	[TraceModule("MF_Service_EpAudAgent")]  
    class SREndPointTraceModuleInstaller : TraceModuleInstaller
    {
    }

    class Log : TraceModuleEx<SREndPointTraceModuleInstaller>
    {
		/// <summary>
        /// Creates a trace context (TC) initialized with the common properties passed as parameter.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TC CreateTC(ConcurrentDictionary<string, string> logContext = null,
                                      [CallerLineNumber] int line = 0,
                                      [CallerMemberName] string method = "",
                                      [CallerFilePath] string file = "")
        {
            // Seeds a new TC with the caller's place and copies every pair of logContext into it.
            // A null logContext makes ?. yield null, so the ?? branch returns a bare TC; an empty
            // dictionary returns the seed unchanged.
            return logContext?.Aggregate(new TC(line, method, file), 
                        (TC t, KeyValuePair<string, string> kvp) => { t[kvp.Key] = kvp.Value; return t; })
                        ?? new TC(line, method, file);
        }

        /// <summary>
        /// Tag keys shared with store log contexts; for example, CWACommunicator adds the store id,
        /// type and customer id under these keys.
        /// </summary>
        public static string TC_CustomerId { get; } = "customer-Id";
        public static string TC_StoreId { get; } = "store-Id";
        public static string TC_StoreType { get; } = "store-Type";
        public static string TC_MessageId { get; } = "message-Id";
        public static string TC_ClientId { get; } = "client-id";

        /// <summary>
        /// Creates a trace context carrying only the caller's place.
        /// </summary>
        public static TC TC([CallerLineNumber] int line = 0,
                            [CallerMemberName] string method = "",
                            [CallerFilePath] string file = "")
        {
            return new TC(line, method, file);
        }

        /// <summary>
        /// Creates a trace context tagged with a pipe client id and/or a message id.
        /// </summary>
        public static TC CreateTC(string clientId = null, string messageId = null,
                                  [CallerLineNumber] int line = 0,
                                  [CallerMemberName] string method = "",
                                  [CallerFilePath] string file = "")
        {
            var tc = new TC(line, method, file);
            // Tags are added only for non-null ids, so an omitted id adds no key to the context.
            if (clientId != null) tc[TC_ClientId] = clientId;
            if (messageId != null) tc[TC_MessageId] = messageId;
            return tc;
        }

        /// <summary>
        /// Without a context, one is built from the caller info that the compiler fills in at this
        /// call site; the warning and error overloads below do the same.
        /// </summary>
        public static void LOG_TRACE(string message, TC traceContext = null, [CallerLineNumber] int line = 0, [CallerMemberName] string method = "", [CallerFilePath] string file = "")
            => TraceInformation(traceContext ?? new TC(line, method, file), message);

        /// <summary>
        /// The dictionary overloads pass line, method and file on to CreateTC, so the context
        /// records who called LOG_TRACE rather than this method.
        /// </summary>
        public static void LOG_TRACE(string message, ConcurrentDictionary<string, string> logContext, [CallerLineNumber] int line = 0, [CallerMemberName] string method = "", [CallerFilePath] string file = "")
            => TraceInformation(CreateTC(logContext, line, method, file), message);

        public static void LOG_WARNING(string message, TC traceContext = null, [CallerLineNumber] int line = 0, [CallerMemberName] string method = "", [CallerFilePath] string file = "")
            => TraceWarning(traceContext ?? new TC(line, method, file), message);

        public static void LOG_WARNING(string message, ConcurrentDictionary<string, string> logContext, [CallerLineNumber] int line = 0, [CallerMemberName] string method = "", [CallerFilePath] string file = "")
            => TraceWarning(CreateTC(logContext, line, method, file), message);

        public static void LOG_ERROR(string message, TC traceContext = null, [CallerLineNumber] int line = 0, [CallerMemberName] string method = "", [CallerFilePath] string file = "")
            => TraceError(traceContext ?? new TC(line, method, file), message);

        public static void LOG_ERROR(string message, ConcurrentDictionary<string, string> logContext, [CallerLineNumber] int line = 0, [CallerMemberName] string method = "", [CallerFilePath] string file = "")
            => TraceError(CreateTC(logContext, line, method, file), message);

        /// <summary>
        /// Writes the message to the agent's AOT trace only.
        /// </summary>
        public static void Write(string message) => AOTSupport.TraceInformation(message);

        /// <summary>
        /// Same as the dictionary LOG_TRACE overload, with the context given first.
        /// </summary>
        public static void TInfo(ConcurrentDictionary<string, string> logContext, string message, [CallerLineNumber] int line = 0, [CallerMemberName] string method = "", [CallerFilePath] string file = "")
            => TraceInformation(CreateTC(logContext, line, method, file), message);
    }

    static class LogContextExtensions
    {
        /// <summary>
        /// Creates a trace context from a store's or request's log context.
        /// </summary>
        public static TC CreateTC(this ConcurrentDictionary<string, string> logContext,
                                  [CallerLineNumber] int line = 0,
                                  [CallerMemberName] string method = "",
                                  [CallerFilePath] string file = "")
        {
            // Passes the extension call's caller info along, so traces name the method that called
            // logContext.CreateTC().
            return Log.CreateTC(logContext, line, method, file);
        }
    }
}
