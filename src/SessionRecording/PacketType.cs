namespace SessionRecording
{
    /// <summary>
    /// Kind of a packet in a recording file; written as the packet's first byte.
    /// </summary>
    public enum PacketType : byte
    {
        StartMetadata = 1,
        LoginMetadata = 2,
        EndMetadata = 3
    }
}
