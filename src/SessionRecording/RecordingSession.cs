/*
 * Holds one recording session's data as settable properties: an internal Guid, process and session
 * ids, a start time, a per-session TcpClientWrapper and a file offset.
 */
using System;

namespace SessionRecording
{
    public class RecordingSession
    {
        public Guid InternalId { get; set; }
        public int ProcessId { get; set; }
        public int SessionId { get; set; }
        public long StartTime { get; set; }
        public TcpClientWrapper TcpClientWrapperPerSession { get; set; }
        public int FileOffset { get; set; }
    }
}
