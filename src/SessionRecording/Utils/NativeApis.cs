using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace SessionRecording.Utils
{
    /// <summary>
    /// Windows calls used to identify a named pipe client and check who signed its program.
    /// </summary>
    internal static class NativeApis
    {
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error give the reason after a false return.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out int clientProcessId);

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_IGNORE = 0;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// True when the file carries a valid embedded Authenticode signature whose signer's
        /// common name is the given name, case ignored.
        /// </summary>
        public static bool VerifyEmbeddedSignature(string filePath, string subject)
        {
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = filePath
            };
            // WINTRUST_DATA holds only a pointer to the file info, so the file info is copied into
            // unmanaged memory that stays valid for the whole call.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            Marshal.StructureToPtr(fileInfo, pFile, false);
            try
            {
                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = pFile,
                    dwStateAction = WTD_STATEACTION_IGNORE
                };
                // Only 0 means the signature verified. Any other result, including an unsigned
                // file, gives false. Revocation checks are off and no UI is shown.
                if (WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data) != 0)
                {
                    return false;
                }
            }
            finally
            {
                // DestroyStructure frees the path string that StructureToPtr allocated; it must
                // run before the block itself is freed.
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile);
                Marshal.FreeHGlobal(pFile);
            }

            // The signer certificate is read from the file only after WinVerifyTrust has accepted
            // it.
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            // The subject's simple name is compared, not the issuer's, because the second argument
            // is false.
            return string.Equals(signer.GetNameInfo(X509NameType.SimpleName, false), subject, StringComparison.OrdinalIgnoreCase);
        }
    }
}
