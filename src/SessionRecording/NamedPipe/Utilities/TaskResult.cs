/*
 * Outcome of an asynchronous operation: a success flag and optional error text.
 */
namespace SessionRecording.NamedPipe.Utilities
{
    #region using


    #endregion

    public class TaskResult
    {
        public bool IsSuccess { get; set; }

        public string ErrorMessage { get; set; }
    }
}
