namespace SessionRecording.Messages
{
}
