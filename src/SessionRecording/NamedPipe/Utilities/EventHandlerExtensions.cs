/*
 * Lets an event be raised through a possibly null delegate without a null check at each call site.
 */
namespace SessionRecording.NamedPipe.Utilities
{
    #region using

    using System;

    #endregion

    public static class EventHandlerExtensions
    {
        #region Methods

        public static void SafeInvoke<T>(this EventHandler<T> @event, object sender, T eventArgs)
            where T : EventArgs
        {
            // Null means no subscribers, so nothing is called.
            if (@event != null)
            {
                @event(sender, eventArgs);
            }
        }

        #endregion
    }
}
