/*
 * Adds a Clear extension to ConcurrentQueue that empties it by dequeuing until TryDequeue reports
 * nothing left.
 */
using System.Collections.Concurrent;

namespace SessionRecording
{
    public static class ConcurrentQueueExtensions
    {
        public static void Clear<T>(this ConcurrentQueue<T> queue)
        {
            while (queue.TryDequeue(out _)) ;
        }
    }
}
