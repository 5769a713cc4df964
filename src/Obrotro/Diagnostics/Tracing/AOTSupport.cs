using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// AOT-compatible trace helper
    /// </summary>
    public static class AOTSupport
    {
        /// <summary>
        /// Every event log entry is written under this one source name.
        /// </summary>
        private const string EventLogSource = "ObrotroEpAudAgent";

        // Throttle state to avoid flooding Event Log
        private static readonly ConcurrentDictionary<string, (DateTime lastLogTime, int suppressedCount)> s_eventLogThrottle = new();
        /// <summary>
        /// This is the minimum gap between two event log entries that share a throttle key.
        /// </summary>
        private static readonly TimeSpan EventLogThrottleInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// The provider is created once, when the class is first used. If that construction throws,
        /// every member of the class fails with a TypeInitializationException.
        /// </summary>
        private static readonly ITraceProvider s_aot = new TraceModule("AOT_SREndPointAgent", "F9ABE5BC-BFDF-4DA0-8459-7021088E9D90").TraceProvider;
        #region Trace support

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceInformation(string message) => s_aot.TraceInformation(message);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceInformation(string format, params object[] args) => s_aot.TraceInformation(format, args);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceWarning(string message) => s_aot.TraceWarning(message);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceWarning(string format, params object[] args) => s_aot.TraceWarning(format, args);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceError(string message) => s_aot.TraceError(message);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceError(string format, params object[] args) => s_aot.TraceError(format, args);

        /// <summary>
        /// TraceFailure has no level of its own and is written at error level.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceFailure(string message) => s_aot.TraceError(message);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceFailure(string format, params object[] args) => s_aot.TraceError(format, args);

        // TraceModule overloads
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceInformation(TraceModule replicateTo, string message)
        {
            // The caller's module is written first. If replicateTo is null or throws, the shared
            // provider never gets the message.
            replicateTo.TraceInformation(message);
            s_aot.TraceInformation(message);
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceInformation(TraceModule replicateTo, string format, params object[] args)
        {
            replicateTo.TraceInformation(format, args);
            s_aot.TraceInformation(format, args);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceWarning(TraceModule replicateTo, string message)
        {
            replicateTo.TraceWarning(message);
            s_aot.TraceWarning(message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceWarning(TraceModule replicateTo, string format, params object[] args)
        {
            replicateTo.TraceWarning(format, args);
            s_aot.TraceWarning(format, args);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceError(TraceModule replicateTo, string message)
        {
            replicateTo.TraceError(message);
            s_aot.TraceError(message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceError(TraceModule replicateTo, string format, params object[] args)
        {
            replicateTo.TraceError(format, args);
            s_aot.TraceError(format, args);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceFailure(TraceModule replicateTo, string message)
        {
            replicateTo.TraceError(message);
            s_aot.TraceError(message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceFailure(TraceModule replicateTo, string format, params object[] args)
        {
            replicateTo.TraceError(format, args);
            s_aot.TraceError(format, args);
        }

        // TraceModule with context overloads
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceInformation(TraceModule replicateTo, TC traceContext, string message)
        {
            // The context-taking overloads pass the same traceContext to both modules, so the
            // caller's module and the shared provider record the message under the same context.
            replicateTo.TraceInformation(traceContext, message);
            s_aot.TraceInformation(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceInformation(TraceModule replicateTo, TC traceContext, string format, params object[] args)
        {
            replicateTo.TraceInformation(traceContext, format, args);
            s_aot.TraceInformation(traceContext, format, args);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceWarning(TraceModule replicateTo, TC traceContext, string message)
        {
            replicateTo.TraceWarning(traceContext, message);
            s_aot.TraceWarning(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceWarning(TraceModule replicateTo, TC traceContext, string format, params object[] args)
        {
            replicateTo.TraceWarning(traceContext, format, args);
            s_aot.TraceWarning(traceContext, format, args);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceError(TraceModule replicateTo, TC traceContext, string message)
        {
            replicateTo.TraceError(traceContext, message);
            s_aot.TraceError(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceError(TraceModule replicateTo, TC traceContext, string format, params object[] args)
        {
            replicateTo.TraceError(traceContext, format, args);
            s_aot.TraceError(traceContext, format, args);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceFailure(TraceModule replicateTo, TC traceContext, string message)
        {
            replicateTo.TraceError(traceContext, message);
            s_aot.TraceError(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceFailure(TraceModule replicateTo, TC traceContext, string format, params object[] args)
        {
            replicateTo.TraceError(traceContext, format, args);
            s_aot.TraceError(traceContext, format, args);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceInformation(TraceModuleEx replicateTo, TC traceContext, string message)
        {
            replicateTo.TraceInformation(traceContext, message);
            s_aot.TraceInformation(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceInformation(TraceModuleEx replicateTo, TC traceContext, string format, params object[] args)
        {
            replicateTo.TraceInformation(traceContext, format, args);
            s_aot.TraceInformation(traceContext, format, args);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceWarning(TraceModuleEx replicateTo, TC traceContext, string message)
        {
            replicateTo.TraceWarning(traceContext, message);
            s_aot.TraceWarning(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceWarning(TraceModuleEx replicateTo, TC traceContext, string format, params object[] args)
        {
            replicateTo.TraceWarning(traceContext, format, args);
            s_aot.TraceWarning(traceContext, format, args);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceError(TraceModuleEx replicateTo, TC traceContext, string message)
        {
            replicateTo.TraceError(traceContext, message);
            s_aot.TraceError(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceError(TraceModuleEx replicateTo, TC traceContext, string format, params object[] args)
        {
            replicateTo.TraceError(traceContext, format, args);
            s_aot.TraceError(traceContext, format, args);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceFailure(TraceModuleEx replicateTo, TC traceContext, string message)
        {
            replicateTo.TraceError(traceContext, message);
            s_aot.TraceError(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TraceFailure(TraceModuleEx replicateTo, TC traceContext, string format, params object[] args)
        {
            replicateTo.TraceError(traceContext, format, args);
            s_aot.TraceError(traceContext, format, args);
        }

        // Event Log support — writes to Windows Event Viewer (Application log)
        // Throttled to avoid flooding Event Log: max 1 entry per throttleKey per 5 minutes
        public static void WriteEventLog(string message, EventLogEntryType entryType = EventLogEntryType.Information, string? throttleKey = null)
        {
            // A null or empty key bypasses throttling entirely, and nothing is stored for it.
            if (!string.IsNullOrEmpty(throttleKey))
            {
                var now = DateTime.UtcNow;
                // Reading and then replacing the entry are separate steps, so two threads with the
                // same key can both pass the check inside one window.
                if (s_eventLogThrottle.TryGetValue(throttleKey, out var state))
                {
                    // The window is measured from the last entry actually written, not from the
                    // last call, because suppressed calls keep the old timestamp. Example: a write
                    // at 10:00 and calls at 10:02 and 10:04 are suppressed, and the next call at
                    // or after 10:05 is written.
                    if ((now - state.lastLogTime) < EventLogThrottleInterval)
                    {
                        // Within throttle window: record  suppressed, don't write
                        s_eventLogThrottle[throttleKey] = (state.lastLogTime, state.suppressedCount + 1);
                        return;
                    }
                    // Throttle window expired: log suppressed count, then update timestamp to current time
                    if (state.suppressedCount > 0)
                    {
                        // The count is added to the message written now, not to the earlier one,
                        // so it reports calls dropped since the last written entry. TotalMinutes
                        // is 5 here, so the text reads "in last 5 min".
                        message = $"{message} ({state.suppressedCount} similar events suppressed in last {EventLogThrottleInterval.TotalMinutes} min)";
                    }

                    // Resets the count and starts a new window from this write, so a new burst is
                    // measured from here.
                    s_eventLogThrottle[throttleKey] = (now, 0);
                }
                else
                {
                    // First occurrence: record timestamp
                    s_eventLogThrottle[throttleKey] = (now, 0);
                }
            }

            // The throttle state is already updated at this point, so a write that fails still
            // uses up this key's slot for the window.
            try
            {
                // Every entry goes under the one source name defined for this class, in the
                // Application log.
                EventLog.WriteEntry(EventLogSource, message, entryType);
            }
            catch (Exception ex)
            {
                // Any failure to write, such as an unregistered source or missing rights, is
                // traced and sent to the file rather than thrown to the caller.
                s_aot.TraceWarning($"Failed to write Windows Event Log: {ex.Message}");
                WriteEventLogFallback(message, entryType, ex);
            }
        }

        /// <summary>
        /// Fallback logging to file when Windows Event Log fails
        /// </summary>
        private static void WriteEventLogFallback(string message, EventLogEntryType entryType, Exception eventLogException)
        {
            // Any error here is swallowed, so WriteEventLog never throws because of logging.
            try
            {
                // The file sits in the application's base directory and is only ever appended to,
                // so it grows with each failed event log write.
                var fallbackPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SRAgentEventLog_Fallback.log");
                // Each line records the UTC time to the millisecond, the entry level, the message
                // and the event log error, so the file can be read on its own.
                var logEntry = $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}] [{entryType}] {message} (EventLog error: {eventLogException.Message}){Environment.NewLine}";
                System.IO.File.AppendAllText(fallbackPath, logEntry);
            }
            catch
            {
                // If even fallback fails, there's nothing more we can do
            }
        }

        #endregion
    }
}
