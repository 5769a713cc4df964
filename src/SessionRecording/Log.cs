using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Obrotro.Diagnostics.Tracing;


namespace SessionRecording
{
	/// <summary>
	/// Registers the trace module name under which this agent's log lines are grouped.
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
            // Copies each logContext pair onto a new TC that carries the caller's line, method and
            // file. A null context gives a TC with no extra keys.
            return logContext?.Aggregate(new TC(line, method, file), 
                        (TC t, KeyValuePair<string, string> kvp) => { t[kvp.Key] = kvp.Value; return t; })
                        ?? new TC(line, method, file);
        }

        /// <summary>
        /// Key names for log context entries, shared so stores and requests tag logs the same way.
        /// </summary>
        public static string TC_CustomerId { get; } = "customer-Id";
        public static string TC_StoreId { get; } = "store-Id";
        public static string TC_StoreType { get; } = "store-Type";
        public static string TC_MessageId { get; } = "message-Id";
        public static string TC_ClientId { get; } = "client-id";
    }
}
