/*
 * Error, Debug and Info accept any object and discard it, so calls to them log nothing.
 */
namespace SessionRecording.NamedPipe.Utilities
{
    public static class Logger
    {
        public static void Error(object message)
        {
        }

        public static void Debug(object message)
        {
        }

        public static void Info(object message)
        {
        }
    }
}
