using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Obrotro.Diagnostics.Tracing;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace SessionRecording.Utils
{
    /// <summary>
    /// Every member is static, and the registry caches are shared by the whole process.
    /// </summary>
    public sealed class RegistryHelper
    {
        /// <summary>
        /// Predefined root handles, passed straight to RegOpenKeyEx as hKey.
        /// </summary>
        public static class RegHive
        {
            public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
            public static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
        }

        /// <summary>
        /// Access mask bits for RegOpenKeyEx. Read and Execute share the value 0x20019, so
        /// converting that number back to a name yields only one of them. Write is 0x20006 and
        /// AllAccess is 0xF003F.
        /// </summary>
        public enum RegSAM
        {
            QueryValue = 0x00000001,
            SetValue = 0x00000002,
            CreateSubKey = 0x00000004,
            EnumerateSubKeys = 0x00000008,
            Notify = 0x00000010,
            CreateLink = 0x00000020,
            WOW64_32Key = 0x00000200,
            /// <summary>
            /// Combined with an access right, this forces the 64-bit view. WOW64_32Key forces the
            /// 32-bit view, and WOW64_Res covers both bits.
            /// </summary>
            WOW64_64Key = 0x00000100,
            WOW64_Res = 0x00000300,
            Read = 131097,
            Write = 131078,
            Execute = 131097,
            AllAccess = 983103,
        }

        /// <summary>
        /// Cached keys are added here but never removed or closed by this class. The read-only and
        /// writable caches are separate, so one keyName can hold two open handles.
        /// </summary>
        private static Dictionary<string, RegistryKey> m_ReadonlyHklmRegKeys;
        private static Dictionary<string, RegistryKey> m_WriteableHklmRegKeys;
        private static Dictionary<string, RegistryKey> m_ReadonlyHkcuRegKeys;
        private static Dictionary<string, RegistryKey> m_WriteableHkcuRegKeys;

        private const string HklmBaseKey = @"Software\Obrotro\SmartAuditor";
        /// <summary>
        /// The path through which a 64-bit process reaches the 32-bit view's copy of the base key.
        /// </summary>
        private const string HklmBaseKeyWOW = @"Software\Wow6432Node\Obrotro\SmartAuditor";

        /// <summary>
        /// Returns the Win32 error code directly, and 0 means success.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern uint RegOpenKeyEx(UIntPtr hKey,
        string lpSubKey,
        uint ulOptions,
        int samDesired,
        out IntPtr phkResult);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern uint RegCloseKey(IntPtr hKey);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx", SetLastError = true)]
        public static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, int lpReserved, ref uint lpType, System.Text.StringBuilder lpData, ref uint lpcbData);

        /// <summary>
        /// ucchMax counts characters, not bytes. The function returns 0 on failure.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode)]
        static extern uint QueryDosDevice([In] string lpDeviceName, [Out] StringBuilder lpTargetPath, [In] int ucchMax);

        /// <summary>
        /// Reads a registry value from the 64-bit view of the HKLM base key by using the native registry API.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        /// <returns></returns>
        public static object GetHklmValueX64(string keyName, string valueName)
        {
            // Reads through the 64-bit view regardless of whether this process is 32-bit or
            // 64-bit, and returns the data as a string. It returns null when the key cannot be
            // opened or the value cannot be read.
            IntPtr hKey = IntPtr.Zero;
            uint lpType = 0;
            // The size is in bytes. The call updates it in place to the size actually written.
            uint lpcbData = 1024;
            string value = null;
            string fullKeyName = GetHklmKeyName(keyName);
            try
            {
                if (RegOpenKeyEx(RegHive.HKEY_LOCAL_MACHINE,
                    fullKeyName,
                    0,
                    (int)RegSAM.WOW64_64Key | (int)RegSAM.QueryValue, out hKey) != 0)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                TraceContextEx.Create(),
                string.Format("RegOpenKeyEx error : {0}", Marshal.GetLastWin32Error()));
                    return null;
                }
                StringBuilder strBuilder = new StringBuilder(1024);

                int queryResult = RegQueryValueEx(hKey, valueName, 0, ref lpType, strBuilder, ref lpcbData);
                if (queryResult != 0)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                TraceContextEx.Create(),
                string.Format("RegQueryValueEx error : {0}", queryResult));
                    return null;
                }
                value = strBuilder.ToString();
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                    TraceContextEx.Create(),
                    $"GetHklmValueX64 value {value} from {fullKeyName}");
            }
            finally
            {
                // hKey stays zero when the open fails, so only a successfully opened handle is
                // closed.
                if (hKey != IntPtr.Zero)
                {
                    RegCloseKey(hKey);
                }
            }
            return value;
        }

        /// <summary>
        /// Builds the path as seen in the native view, with no Wow6432Node segment.
        /// </summary>
        public static string GetHklmKeyName(string subKeyName)
        {
            return GetFullKeyName(HklmBaseKey, subKeyName);
        }

        /// <summary>
        /// Applies the same ACL to the base key in both the 64-bit and the 32-bit view, and skips a
        /// view where the key does not exist. Exceptions are traced and not rethrown, so a caller
        /// cannot tell whether either key was changed.
        /// </summary>
        public static void SetHklmKeySecurity()
        {
            try
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
TraceContextEx.Create(),
string.Format("SetHklmKeySecurity..."));
                RegistryKey baseKey = RegistryExtensions.OpenBaseKey(RegistryHive.LocalMachine, RegistryExtensions.RegistryHiveType.X64);
                RegistryKey baseKeyWOW = RegistryExtensions.OpenBaseKey(RegistryHive.LocalMachine, RegistryExtensions.RegistryHiveType.X86);
                string fullKeyName = GetFullKeyName(HklmBaseKey, string.Empty);
                RegistryKey key = baseKey.OpenSubKey(fullKeyName, true);
                if (key != null)
                {

                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
        TraceContextEx.Create(),
        string.Format("key != null and SetRegistryKeySecurity."));
                    SetRegistryKeySecurity(key);
                }

                RegistryKey keyWOW = baseKeyWOW.OpenSubKey(fullKeyName, true);
                if (keyWOW != null)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
    TraceContextEx.Create(),
    string.Format("32key != null and SetRegistryKeySecurity."));
                    SetRegistryKeySecurity(keyWOW);
                }
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
TraceContextEx.Create(),
string.Format("SetHklmKeySecurity end."));
            }
            catch (Exception e)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
TraceContextEx.Create(),
string.Format("SetHklmKeySecurity exception: {0}", e.Message));
            }

        }

        /// <summary>
        /// Tries the path under HklmBaseKey in the process's own view first, then the Wow6432Node
        /// path. The first key that opens is cached by keyName for the life of the process. A name
        /// that opens in neither place is not cached, so it is retried on every call.
        /// </summary>
        public static object GetHklmValue(string keyName, string valueName)
        {
            RegistryKey regKey = null;
            string fullKeyName = String.Empty;
            string fullKeyNameWOW = String.Empty;

            // All cache access in this class locks the same type object, which serializes every
            // reader and writer of the dictionaries.
            lock (typeof(RegistryHelper))
            {
                if (m_ReadonlyHklmRegKeys == null)
                {
                    m_ReadonlyHklmRegKeys = new Dictionary<string, RegistryKey>();
                }

                if (!m_ReadonlyHklmRegKeys.TryGetValue(keyName, out regKey))
                {
                    fullKeyName = GetFullKeyName(HklmBaseKey, keyName);
                    regKey = Registry.LocalMachine?.OpenSubKey(fullKeyName);
                    if (regKey == null)
                    {
                        fullKeyNameWOW = GetFullKeyName(HklmBaseKeyWOW, keyName);
                        regKey = Registry.LocalMachine?.OpenSubKey(fullKeyNameWOW);
                    }
                    if (regKey != null)
                    {
                        m_ReadonlyHklmRegKeys.Add(keyName, regKey);
                    }
                }
            }

            // GetValue runs outside the lock. It returns null both when the key was not found and
            // when the value is absent.
            return regKey?.GetValue(valueName);
        }
        /// <summary>
        /// This shares the read-only cache with GetHklmValue under the same keyName, so whichever
        /// method opens a name first decides which registry view both methods read from afterwards.
        /// Unlike GetHklmValue, there is no fallback to the Wow6432Node path.
        /// </summary>
        public static object GetHklmValueX64Key(string keyName, string valueName)
        {
            RegistryKey regKey = null;
            string fullKeyName = string.Empty;

            lock (typeof(RegistryHelper))
            {
                if (m_ReadonlyHklmRegKeys == null)
                {
                    m_ReadonlyHklmRegKeys = new Dictionary<string, RegistryKey>();
                }

                if (!m_ReadonlyHklmRegKeys.TryGetValue(keyName, out regKey))
                {
                    using (RegistryKey regKeyHive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        fullKeyName = GetFullKeyName(HklmBaseKey, keyName);
                        regKey = regKeyHive.OpenSubKey(fullKeyName);

                        if (regKey != null)
                        {
                            m_ReadonlyHklmRegKeys.Add(keyName, regKey);
                        }
                    }
                }
            }

            return regKey?.GetValue(valueName);
        }

        /// <summary>
        /// A null newValue deletes the value, and deleting a value that is absent does not throw.
        /// If the key is missing in both paths, nothing is written and no error is raised.
        /// </summary>
        public static void SetHklmValue(string keyName, string valueName, object newValue)
        {
            RegistryKey regKey = null;
            string fullKeyName = String.Empty;
            string fullKeyNameWOW = String.Empty;

            lock (typeof(RegistryHelper))
            {
                if (m_WriteableHklmRegKeys == null)
                {
                    m_WriteableHklmRegKeys = new Dictionary<string, RegistryKey>();
                }

                if (!m_WriteableHklmRegKeys.TryGetValue(keyName, out regKey))
                {
                    fullKeyName = GetFullKeyName(HklmBaseKey, keyName);
                    regKey = Registry.LocalMachine?.OpenSubKey(fullKeyName, true);
                    if (regKey == null)
                    {
                        fullKeyNameWOW = GetFullKeyName(HklmBaseKeyWOW, keyName);
                        regKey = Registry.LocalMachine?.OpenSubKey(fullKeyNameWOW, true);
                    }
                    if (regKey != null)
                    {
                        m_WriteableHklmRegKeys.Add(keyName, regKey);
                    }
                }
            }

            if (newValue != null)
            {
                regKey?.SetValue(valueName, newValue);
            }
            else
            {
                regKey?.DeleteValue(valueName, false);
            }
        }
        /// <summary>
        /// Not cached. The key is opened again on every call and closed after it. The fallback
        /// path is built from HklmBaseKeyWOW, not from baseKeyName.
        /// </summary>
        public static void SetHklmValue(string baseKeyName, string keyName, string valueName, object newValue)
        {
            RegistryKey regKey = null;
            string fullKeyName = String.Empty;
            string fullKeyNameWOW = String.Empty;

            lock (typeof(RegistryHelper))
            {
               
                fullKeyName = GetFullKeyName(baseKeyName, keyName);
                regKey = Registry.LocalMachine?.OpenSubKey(fullKeyName, true);
                if (regKey == null)
                {
                    fullKeyNameWOW = GetFullKeyName(HklmBaseKeyWOW, keyName);
                    regKey = Registry.LocalMachine?.OpenSubKey(fullKeyNameWOW, true);
                }
            }

            if (newValue != null)
            {
                regKey?.SetValue(valueName, newValue);
            }
            else
            {
                regKey?.DeleteValue(valueName, false);
            }
            regKey?.Dispose();
        }

        // Adds an ACL entry on the specified registry key. 
        private static void SetRegistryKeySecurity(RegistryKey key)
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
TraceContextEx.Create(),
"SetRegistryKeySecurity...");
            RegistrySecurity rs = key.GetAccessControl();

            // Turns off inheritance and discards the inherited entries, so afterwards only the
            // explicit rules already on the key and the four rules added below grant access.
            // Explicit entries that were already on the key are kept.
            rs.SetAccessRuleProtection(true, false);
            // SYSTEM and Administrators get full control. Network Service and Local Service get
            // read access only.
            AddRegistrySecurityAccessRule(ref rs, WellKnownSidType.LocalSystemSid, false);
            AddRegistrySecurityAccessRule(ref rs, WellKnownSidType.NetworkServiceSid, true);
            AddRegistrySecurityAccessRule(ref rs, WellKnownSidType.LocalServiceSid, true);
            AddRegistrySecurityAccessRule(ref rs, WellKnownSidType.BuiltinAdministratorsSid, false);
            key.SetAccessControl(rs);
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
TraceContextEx.Create(),
"SetRegistryKeySecurity end.");
        }

        /// <summary>
        /// Grants the account the given rights twice: once on the key itself and once as an
        /// inheritable rule for its children.
        /// </summary>
        private static void AddRegistrySecurityAccessRule(ref RegistrySecurity rs, WellKnownSidType sid, bool readPermissionsOnly)
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
TraceContextEx.Create(),
"AddRegistrySecurityAccessRule.");
            SecurityIdentifier id = new SecurityIdentifier(sid, null);
            RegistryRights rights = RegistryRights.FullControl;
            if (readPermissionsOnly)
            {
                rights = RegistryRights.ReadPermissions | RegistryRights.ReadKey;
            }
            // Add access rule only for the current key.
            RegistryAccessRule keyAccessRule = new RegistryAccessRule(
                id,
                rights,
                AccessControlType.Allow);
            // InheritOnly means this rule does not apply to the key itself, only to its subkeys
            // and values. Together with the rule above, it covers the key and everything below it.
            RegistryAccessRule subKeysAccessRule = new RegistryAccessRule(
                id,
                rights,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.InheritOnly,
                AccessControlType.Allow);
            rs.AddAccessRule(keyAccessRule);
            rs.AddAccessRule(subKeysAccessRule);
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
TraceContextEx.Create(),
"AddRegistrySecurityAccessRule end.");
        }

        /// <summary>
        /// The path is relative to the root of HKLM, not to the base key. It uses the process's own
        /// view and is not cached.
        /// </summary>
        public static object GetHklmValueFromFullName(string fullKeyName, string valueName)
        {
            using RegistryKey regKey = Registry.LocalMachine?.OpenSubKey(fullKeyName);
            return regKey?.GetValue(valueName);
        }

        /// <summary>
        /// Any exception, such as denied access, is reported as false, the same as a missing key or
        /// value.
        /// </summary>
        public static bool GetHklmValueExist(string keyName, string valueName)
        {
            bool ret = false;
            try
            {
                ret = RegistryHelper.GetHklmValue(keyName, valueName) != null;
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// An empty or null subKeyName returns the base key itself. For example, subKeyName
        /// "Logging" gives HklmBaseKey + @"\Logging".
        /// </summary>
        private static string GetFullKeyName(string baseKeyName, string subKeyName)
        {
            string fullKeyName = "";
            if (string.IsNullOrEmpty(subKeyName))
            {
                fullKeyName = baseKeyName;
            }
            else
            {
                fullKeyName = $@"{baseKeyName}\{subKeyName}";
            }

            return fullKeyName;
        }



        /// <summary>
        /// Maps each drive path - C: etc - to its device path - Device ID name.
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> DevicePathMapper()
        {
            // Create a dictionary of each hard disk drive letter, to its device id.
            // i.e. 'C:', '\Device\HarddiskVolume1'
            Dictionary<string, string> deviceMap = new Dictionary<string, string>();

            // GetLogicalDrives returns entries like "C:\". QueryDosDevice needs the form without
            // the trailing backslash.
            foreach (string drive in Directory.GetLogicalDrives())
            {
                // Remove trailing backslash,
                string driveLetter = drive.Substring(0, 2);
                StringBuilder sb = new StringBuilder(250);

                // The result is ignored. If the query fails, the builder stays empty and the drive
                // maps to an empty string. The builder keeps only the first null-terminated
                // target.
                QueryDosDevice(driveLetter, sb, 250);
                string deviceId = sb.ToString();

                // Add throws on a duplicate key, and each drive letter appears once.
                deviceMap.Add(driveLetter, deviceId);
            }
            return deviceMap;
        }

        public static byte[] EncryptString(byte[] originalText)
        {
            // Encrypting the string..
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
TraceContextEx.Create(),
"ENTERINGING Encrypt");

            // LocalMachine scope with no extra entropy: any process on this machine can decrypt
            // the result, and it cannot be decrypted on another machine.
            byte[] cipherText = ProtectedData.Protect(originalText, null, DataProtectionScope.LocalMachine);

            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
TraceContextEx.Create(),
"LEAVING Encrypt");
            return cipherText;
        }
        public static byte[] DecryptString(byte[] encryptedText)
        {
            // Decrypt the data and store in a byte array.
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                TraceContextEx.Create(),
                "ENTERINGING Decrypt");

            // Throws CryptographicException for data protected on another machine or for corrupted
            // input.
            byte[] originalText = ProtectedData.Unprotect(encryptedText, null, DataProtectionScope.LocalMachine);

            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
TraceContextEx.Create(),
"LEAVING Decrypt");
            return originalText;
        }

        public static string Obfuscate(string str)
        {
            int len = str.Length;
            int factor = 1;
            for (int i = 0; i < len; i++)
            {
                if (str[i] != ' ')
                {

                    // The value ranges from 1 to 91. Example for "AB" (len 2): 'A' gets mod 3, 'B'
                    // gets mod 5. Remove plus Insert keeps the length, so len stays the original
                    // length throughout the loop.
                    char mod = (char)((len * factor % 91) + 1);
                    char ascii = (char)(str[i] - 35);
                    // Example: 'A' (65) gives ascii 30, which is at least 3, so the output is 65 -
                    // 3 = 62 ('>'). 'B' gives 66 - 5 = 61 ('='), so "AB" becomes ">=".
                    if (ascii >= mod)
                    {
                        str = str.Remove(i, 1).Insert(i, ((char)(str[i] - mod)).ToString());
                    }
                    else
                    {
                        mod = (char)(mod - ascii);
                        str = str.Remove(i, 1).Insert(i, ((char)(127 - mod)).ToString());
                    }
                }
                // The factor advances for spaces too, so a space still shifts the mod used for
                // every later character.
                factor++;
            }
            return str;
        }
        public static string Unobfuscate(string str)
        {
            int len = str.Length;
            int factor = 1;
            for (int i = 0; i < len; i++)
            {
                if (str[i] != ' ')
                {

                    char mod = (char)((len * factor % 91) + 1);
                    char ascii = (char)(126 - str[i]);
                    // Example: '>' (62) with mod 3 gives ascii 64, which is greater than 3, so the
                    // output is 62 + 3 = 65 ('A').
                    if (ascii > mod)
                    {
                        str = str.Remove(i, 1).Insert(i, (char)(str[i] + mod)+"");
                    }
                    else
                    {
                        // This undoes the wrap branch. Example: '}' (125) with mod 2 gives ascii
                        // 1, so mod becomes 1 and the output is 1 + 35 - 1 = 35 ('#').
                        mod = (char)(mod - ascii);
                        str = str.Remove(i, 1).Insert(i, (char)(mod + 35 - 1) + "");
                    }
                }
                factor++;
            }
            return str;
        }
    }

    /// <summary>
    /// The TerminalServicesProxy class wraps some interesting native calls provided by
    /// wtsapi32.dll. For example, the static method WTSSendMessage() exported from wtsapi32.dll allows
    /// you to display a message box to a TS client, Please refer to the MSDN help topic on each particular
    /// interface for more details.
    /// </summary>
    internal sealed class TerminalServicesProxy
    {
        /// <summary>
        /// The WTS_CLIENT_ADDRESS_FAMILY enumeration contains the possible values stored in the WTS_CLIENT_INFO::ClientAddressFamily member.
        /// </summary>
        public enum WTS_CLIENT_ADDRESS_FAMILY : uint
        {
            AF_UNSPEC = 0x0,
            AF_INET = 0x2,
            AF_IPX = 0x6,
            AF_NETBIOS = 0x11,
            AF_INET6 = 0x17
        };

        /// <summary>
        /// The WTS_CLIENT_ENCRYPTION_LEVEL enumeration contains the possible values stored in the ClientEncryptionLevel member.
        /// </summary>
        public enum WTS_CLIENT_ENCRYPTION_LEVEL : uint
        {
            CRYPT_LEVEL_NONE = 0x0,
            CRYPT_LEVEL_BASIC_NONE = 0x1,
            CRYPT_LEVEL_RC5_0 = 0xa,
            CRYPT_LEVEL_RC5_40 = 0x14,
            CRYPT_LEVEL_RC5_56 = 0x1e,
            CRYPT_LEVEL_RC5_128 = 0x28
        };

        /// <summary>
        /// The WTS_CONNECTSTATE_CLASS enumeration type contains values that indicate the current state of a session.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS : int
        {
            /// <summary>
            ///  A user is logged on to the WinStation. This state occurs when a user is
            /// signed in and actively connected to the device.
            /// </summary>
            WTSActive,
            /// <summary>
            /// The WinStation is connected to the client.
            /// </summary>
            WTSConnected,
            /// <summary>
            /// The WinStation is in the process of connecting to the client.
            /// </summary>
            WTSConnectQuery,
            /// <summary>
            /// The WinStation is shadowing another WinStation.
            /// </summary>
            WTSShadow,
            /// <summary>
            /// The WinStation is active but the client is disconnected.
            /// </summary>
            WTSDisconnected,
            /// <summary>
            /// The WinStation is waiting for a client to connect.
            /// </summary>
            WTSIdle,
            /// <summary>
            /// The WinStation is listening for a connection. A listener session waits
            /// for requests for new client connections.
            /// </summary>
            WTSListen,
            /// <summary>
            /// The WinStation is being reset.
            /// </summary>
            WTSReset,
            /// <summary>
            /// The WinStation is down due to an error.
            /// </summary>
            WTSDown,
            /// <summary>
            /// The WinStation is initializing.
            /// </summary>
            WTSInit
        };

        /// <summary>
        /// The WTS_INFO_CLASS enumeration type contains values that indicate types of session information to retrieve
        /// in a call to the WTSQuerySessionInformation function.
        /// </summary>
        public enum WTS_INFO_CLASS : int
        {
            /// <summary>
            ///  A null-terminated string that contains the name of the initial program that Remote Desktop Services runs when the user logs on.
            /// </summary>
            WTSInitialProgram,
            /// <summary>
            /// A null-terminated string that contains the published name of the application that the session is running.
            /// </summary>
            WTSApplicationName,
            /// <summary>
            /// A null-terminated string that contains the default directory used when launching the initial program.
            /// </summary>
            WTSWorkingDirectory,
            /// <summary>
            /// A null-terminated string that contains the identifier of the manufacturer of the RD.
            /// </summary>
            WTSOEMId,
            /// <summary>
            /// A ULONG value containing the session identifier.
            /// </summary>
            WTSSessionId,
            /// <summary>
            /// A null-terminated string that contains the name of the user associated with the session.
            /// </summary>
            WTSUserName,
            /// <summary>
            /// A null-terminated string that contains the name of the WinStation associated with the session.
            /// </summary>
            WTSWinStationName,
            /// <summary>
            /// A null-terminated string that contains the name of the domain to which the logged-on user belongs.
            /// </summary>
            WTSDomainName,
            /// <summary>
            /// The session's current connection state. For more information, see WTS_CONNECTSTATE_CLASS.
            /// </summary>
            WTSConnectState,
            /// <summary>
            /// The build number of the Remote Desktop Session Host (RDSH), Remote Desktop Connection (RDC) client, or Remote Desktop Web Connection (RDWC) client.
            /// Note  RDSH, RDC, and RDWC are all sometimes referred to as the Remote Desktop Client.
            /// </summary>
            WTSClientBuildNumber,
            /// <summary>
            /// A null-terminated string that contains the name of the RD, if one exists.
            /// RD information is set by the user on the client device.
            /// </summary>
            WTSClientName,
            /// <summary>
            /// Information about a client session on an RD.
            /// </summary>
            WTSClientDirectory,
            /// <summary>
            /// This value is not used.
            /// Prior to Windows Server 2008 R2 with Service Pack 1 (SP1), a Remote Desktop Connection (RDC) client product ID was returned.
            /// A Remote Desktop Session Host (RDSH) session or Remote Desktop (RD) session has no RDC client product ID.
            /// This information is no longer available in Windows Server 2008 R2 with SP1.
            /// </summary>
            WTSClientProductId,
            /// <summary>
            /// Retrieves the physical device identifier of the RD.
            /// </summary>
            WTSClientHardwareId,
            /// <summary>
            /// If the RD is configured to have an IP address, a WTS_CLIENT_ADDRESS structure that specifies
            /// the IP address of the RD formatted as described in the following Remarks section.
            /// Otherwise, this value is undefined.
            /// </summary>
            WTSClientAddress,
            /// <summary>
            /// A WTS_CLIENT_DISPLAY structure that specifies information about the display resolution of
            /// the client.The horizontal resolution is given in HorizontalResolution and
            /// the vertical resolution is in VerticalResolution.The information that is returned by
            /// the WTSClientDisplay parameter is set by the client.For example, if the connection was
            /// via Remote Desktop Connections, the client sets the information according to the current
            /// settings in the Display tabbed page of the Remote Desktop Connection application.
            /// If the application did not specify resolution information, HorizontalResolution
            /// and VerticalResolutionwill be zero.
            /// </summary>
            WTSClientDisplay,
            /// <summary>
            /// A USHORT value containing the protocol type for the current session.
            /// This can be one of the following values.
            /// </summary>
            WTSClientProtocolType,
            /// <summary>
            /// This value is not supported.
            /// </summary>
            WTSIdleTime,
            /// <summary>
            /// This value is not supported.
            /// </summary>
            WTSLogonTime,
            /// <summary>
            /// This value is not supported.
            /// </summary>
            WTSIncomingBytes,
            /// <summary>
            /// This value is not supported.
            /// </summary>
            WTSOutgoingBytes,
            /// <summary>
            /// This value is not supported.
            /// </summary>
            WTSIncomingFrames,
            /// <summary>
            /// This value is not supported.
            /// </summary>
            WTSOutgoingFrames,
            /// <summary>
            /// A WTSCLIENT structure containing information about the client.
            /// </summary>
            WTSClientInfo,
            /// <summary>
            /// A WTSINFO structure containing information about the session.
            /// </summary>
            WTSSessionInfo,
        };

        /// <summary>
        /// The WTS_RESPONSE enumeration values are the possible return values from the WTSSendMessage function.
        /// </summary>
        public enum WTS_RESPONSE : uint
        {
            IDOK = 1,
            IDCANCEL,
            IDABORT,
            IDRETRY,
            IDIGNORE,
            IDYES,
            IDNO,
            /// <summary>
            /// The values skip 8 and 9, so the numbering continues from 10.
            /// </summary>
            IDTRYAGAIN = 10,
            IDCONTINUE,
            /// <summary>
            /// Returned when the timeout elapses without a reply. IDASYNC (32001) is returned when
            /// wait is false.
            /// </summary>
            IDTIMEOUT = 32000,
            IDASYNC
        };

        /// <summary>
        /// The enumerated type defines the buttons to be shown in the dialog. Also, the following values
        /// can be combined with values from the enum below.
        /// </summary>
        [Flags]
        public enum MessageBoxStyle : uint
        {
            MB_OK = 0x00,
            MB_OKCANCEL = 0x01,
            MB_ICONHAND = 0x10,
            MB_ICONQUESTION = 0x20,
            /// <summary>
            /// The icon values share bits (0x30 is 0x10 | 0x20), so test them by comparing the icon
            /// bits for equality, not with HasFlag.
            /// </summary>
            MB_ICONEXCLAMATION = 0x30,
            MB_ICONASTERISK = 0x40,
            /// <summary>
            /// Same value as MB_OK: application-modal is what you get when no modality bit is set.
            /// </summary>
            MB_APPLMODAL = 0x00,
            MB_SYSTEMMODAL = 0x1000,
            MB_TASKMODAL = 0x2000,
            MB_SETFOREGROUND = 0x00010000,
        }

        // Define constants of Terminal Service.
        public const int WINSTATIONNAME_LENGTH = 32;
        /// <summary>
        /// The WTSCLIENT fields add 1 to these lengths to make room for the terminating null.
        /// </summary>
        public const int DOMAIN_LENGTH = 17;
        public const int USERNAME_LENGTH = 20;
        public const int CLIENTNAME_LENGTH = 20;
        public const int CLIENTADDRESS_LENGTH = 30;
        public const int MAX_PATH = 260;
        /// <summary>
        /// Zero refers to the local server in every WTS call that takes a server handle.
        /// </summary>
        public static IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        #region Common Structures / Classes
        /// <summary>
        /// The WTS_SESSION_INFO structure includes information about a client session on a Remote
        /// Desktop Session Host (RD Session Host) server.
        /// </summary>
        /// <seealso cref="WTSEnumerateSessions"/>
        public struct WTS_SESSION_INFO
        {
            /// <summary>
            /// SessionID returned by WTSEnumerateSessions, Session identifier of the session. Use this identifier
            /// to get information about the session with the WTSQuerySessionInformation function.
            /// </summary>
            public Int32 SessionID;

            /// <summary>
            /// pWinStationName returned by WTSEnumerateSessions, name of the WinStation of the session.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public String pWinStationName;

            /// <summary>
            /// State returned by WTSEnumerateSessions, current connection state of the session.
            /// </summary>
            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// The WTSCLIENT structure represents information about an RD client session.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct WTSCLIENT
        {
            /// <summary>
            ///the client-provided name of the RD client session, not necessarily the NetBIOS name of the client.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CLIENTNAME_LENGTH + 1)]
            public string ClientName;
            /// <summary>
            /// the client-provided domain name of the server that authenticated the user.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DOMAIN_LENGTH + 1)]
            public string Domain;
            /// <summary>
            /// the client-provided username of the account that the client is logging on with, not necessarily the identity of the user of the current interactive session.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = USERNAME_LENGTH + 1)]
            public string UserName;
            /// <summary>
            /// The attribute applies to WorkDirectory even though the doc comment sits between
            /// them.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH + 1)]
            /// <summary>
            /// the client-provided working directory for the client-provided initial program.
            /// </summary>
            public string WorkDirectory;
            /// <summary>
            /// The attribute applies to InitialProgram.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH + 1)]
            /// <summary>
            /// the initial program that the client asks to run once the connection is established.
            /// </summary>
            public string InitialProgram;
            /// <summary>
            /// the client-requested encryption level expressed as a WTS_CLIENT_ENCRYPTION_LEVEL value.
            /// </summary>
            public byte EncryptionLevel;
            /// <summary>
            /// the client address family, expressed as a WTS_CLIENT_ADDRESS_FAMILY value.
            /// </summary>
            public UInt32 ClientAddressFamily;
            /// <summary>
            /// the client IP address in WCHAR.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = CLIENTADDRESS_LENGTH + 1)]
            public UInt16[] ClientAddress;
            /// <summary>
            /// the horizontal resolution of the client display.
            /// </summary>
            public UInt16 HRes;
            /// <summary>
            /// the vertical resolution of the client display.
            /// </summary>
            public UInt16 VRes;
            /// <summary>
            /// the bits per pixel of the client display.
            /// </summary>
            public UInt16 ColorDepth;
            /// <summary>
            /// the client-provided directory for client-side .DLL files.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH + 1)]
            public string ClientDirectory;
            /// <summary>
            /// the client build number.
            /// </summary>
            public UInt32 ClientBuildNumber;
            /// <summary>
            /// the client hardware ID.
            /// A client provides this value to Remote Desktop Services to identify the client computer uniquely.
            /// </summary>
            public UInt32 ClientHardwareId;
            /// <summary>
            /// the product ID of the client.
            /// Prior to Windows Server 2008 R2 with SP1, a Remote Desktop Connection (RDC) client product ID was returned.
            /// A Remote Desktop Session Host (RDSH) session or RDVH has no RDC client product ID.
            /// This information is no longer available in Windows Server 2008 R2 with SP1.
            /// </summary>
            public UInt16 ClientProductId;
            /// <summary>
            /// the count of reconnect buffers the client has available for reconnection attempts. For UDP, this value will always be 3.
            /// </summary>
            public UInt16 OutBufCountHost;
            /// <summary>
            /// the count of client buffers available to RD Session Host. For UDP, this value will always be 3.
            /// </summary>
            public UInt16 OutBufCountClient;
            /// <summary>
            /// the size of the client buffer. For UDP, this value will always be 612.
            /// </summary>
            public UInt16 OutBufLength;
            /// <summary>
            /// the hard-disk identifier of the client. For UDP, this value is empty string.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH + 1)]
            public string DeviceId;
        }

        /// <summary>
        /// The WTSINFO structure contains information about a Remote Desktop Services session.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct WTSINFO
        {
            /// <summary>
            ///  the session's current connection state, expressed as a WTS_CONNECTSTATE_CLASS value.
            /// </summary>
            public WTS_CONNECTSTATE_CLASS State;
            /// <summary>
            /// the session identifier.
            /// </summary>
            public uint SessionId;
            /// <summary>
            /// the count of bytes the session has received.
            /// </summary>
            public uint IncomingBytes;
            /// <summary>
            /// the count of bytes the session has sent.
            /// </summary>
            public uint OutgoingBytes;
            /// <summary>
            /// the count of frames the session has received.
            /// </summary>
            public uint IncomingFrames;
            /// <summary>
            /// the count of frames the session has sent.
            /// </summary>
            public uint OutgoingFrames;
            /// <summary>
            /// reserved.
            /// </summary>
            public uint IncomingCompressedBytes;
            /// <summary>
            /// reserved.
            /// </summary>
            public uint OutgoingCompressedBytes;
            /// <summary>
            /// the name of the session's WinStation.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = WINSTATIONNAME_LENGTH)] //32
            public string WinStationName;
            /// <summary>
            /// the name of the session's domain.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DOMAIN_LENGTH)] //17
            public string Domain;
            /// <summary>
            /// the username used to log on to the session, not necessarily the identity of the user of the current interactive session.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = USERNAME_LENGTH + 1)]//21
            public string UserName;
            /// <summary>
            /// a FILETIME structure containing the time that the session was created.
            /// </summary>
            [MarshalAs(UnmanagedType.I8)]
            public Int64 ConnectTime;
            /// <summary>
            /// a FILETIME structure containing the time that the user's session was disconnected. If the session has never been disconnected, ullDisconnectTime is zero.
            /// KEY POINT: The disconnect time updates once per minute when the session is in a disconnected state.
            /// </summary>
            [MarshalAs(UnmanagedType.I8)]
            public Int64 DisconnectTime;
            /// <summary>
            /// a FILETIME structure containing the time of the last user input in this session.
            /// </summary>
            [MarshalAs(UnmanagedType.I8)]
            public Int64 LastInputTime;
            /// <summary>
            /// a FILETIME structure containing the time of the user's logon.
            /// </summary>
            [MarshalAs(UnmanagedType.U8)]
            public Int64 LogonTime;
            /// <summary>
            /// a FILETIME structure that is undocumented.
            /// </summary>
            [MarshalAs(UnmanagedType.I8)]
            public Int64 CurrentTime;
        };

        #endregion

        #region PInvoke statements
        /// <summary>
        /// Displays a message box on the specified Remote Desktop Services session desktop.
        /// </summary>
        /// <param name="serverHandle">Handle to an instance of a server</param>
        /// <param name="sessionId">Session identifier which identifies a session where the message box will be displayed</param>
        /// <param name="title">Message box title</param>
        /// <param name="titleLengthInBytes">Size of the message box title, in bytes</param>
        /// <param name="message">Message box text</param>
        /// <param name="messageLengthInBytes">Size of the message box text, in bytes</param>
        /// <param name="style">Message box style, refer to the MessageBox function in Microsoft Win32 SDK for details.</param>
        /// <param name="timeout">Timeout value in seconds. If nothing happens until this timeout, it will return.</param>
        /// <param name="response">Response from the call</param>
        /// <param name="wait">Indicates whether to wait until user response</param>
        /// <returns>If the function succeeds, the return value is nonzero. The proper result can be got in the response argument.
        /// If the function fails, the return value is zero. Call GetLastError method to retrieve extended error information.
        /// </returns>
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool WTSSendMessage(
            IntPtr serverHandle,
            uint sessionId,
            String title,
            uint titleLengthInBytes,
            String message,
            uint messageLengthInBytes,
            MessageBoxStyle style,
            uint timeout,
            ref uint response,
            bool wait);

        /// <summary>
        /// The buffer returned in pBuffer belongs to the API and must be released with
        /// WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool WTSQuerySessionInformation(
            IntPtr serverHandle,
            uint sessionId,
            WTS_INFO_CLASS WTSInfoClass,
            out IntPtr pBuffer,
            out uint bytesReturned);

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern void WTSFreeMemory(IntPtr memory);

        /// <summary>
        /// Succeeds only for a caller running as LocalSystem. The returned token must be closed by
        /// the caller.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr Token);

        /// <summary>
        /// The process gets no console window of its own.
        /// </summary>
        public const uint CREATE_NO_WINDOW = 0x08000000;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// Starts a process as the token's user. The command line must be writable, hence the
        /// StringBuilder. The handles returned in lpProcessInformation must be closed by the caller.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CreateProcessAsUser(
            IntPtr hToken,
            string lpApplicationName,
            StringBuilder lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// No CharSet is set, so the ANSI entry point is used, which matches the LPStr name in
        /// WTS_SESSION_INFO. Changing one requires changing the other. Reserved must be 0 and
        /// Version 1. On success, ppSessionInfo points to pCount entries that must be released with
        /// WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern int WTSEnumerateSessions(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] int Reserved,
            [MarshalAs(UnmanagedType.U4)] int Version,
            ref IntPtr ppSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref int pCount);

        /// <summary>
        /// With bWait true, the call blocks until the logoff completes.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSLogoffSession(IntPtr hServer, int SessionId, bool bWait);

        /// <summary>
        /// With bWait true, the call blocks until the session is disconnected.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSDisconnectSession(IntPtr hServer, int sessionId, bool bWait);
        #endregion
    }
}
