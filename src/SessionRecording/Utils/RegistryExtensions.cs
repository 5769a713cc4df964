using Microsoft.Win32;

namespace SessionRecording.Utils
{
    /// <summary>
    /// Opens a registry root in the 64-bit or the 32-bit view, whatever the process's own view.
    /// </summary>
    public static class RegistryExtensions
    {
        public enum RegistryHiveType
        {
            X86,
            X64
        }

        public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryHiveType type)
        {
            return RegistryKey.OpenBaseKey(hive, type == RegistryHiveType.X64 ? RegistryView.Registry64 : RegistryView.Registry32);
        }
    }
}
