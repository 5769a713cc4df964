/*
 * Result codes with explicit values; Unknown is 0, the type's default value.
 */
namespace SessionRecording
{
    public enum ReturnCode
    {
        Unknown = 0,
        Success = 1,
        NotAuth = 2,
        NetworkError = 3,
        Failed = 4
    }
}
