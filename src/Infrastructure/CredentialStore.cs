/*
 * Stores, reads and deletes one API key per site and environment in Windows Credential Manager
 * through advapi32 calls, under the target name that TargetName builds. A not-found result becomes
 * null or false. Any other Win32 failure becomes a CliException carrying the system message.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace EvneVex.Infrastructure
{
    /// <summary>API keys as generic credentials in Windows Credential Manager, the secret stored as UTF-16.</summary>
    [SupportedOSPlatform("windows")]
    internal static class CredentialStore
    {
        private const int GenericType = 1;
        private const int PersistLocalMachine = 2;
        /// <summary>
        /// The last-error value that Read and Delete treat as nothing stored rather than as a
        /// failure.
        /// </summary>
        private const int ErrorNotFound = 1168;

        /// <summary>
        /// For site shop and env prod this gives evnevex:shop/prod, so each pair has its own
        /// credential.
        /// </summary>
        public static string TargetName(string site, string env) => $"evnevex:{site}/{env}";

        /// <summary>The stored secret, or null when there is none.</summary>
        public static string? Read(string target)
        {
            // The last error must be read here, before any other call can overwrite it.
            if (!CredReadW(target, GenericType, 0, out IntPtr pointer))
            {
                ThrowUnlessNotFound();
                return null;
            }

            try
            {
                Credential credential = Marshal.PtrToStructure<Credential>(pointer);
                // The blob size is in bytes and each UTF-16 char takes two, so 6 bytes give 3
                // chars. A null blob reads as an empty string, which callers can tell apart from
                // the null returned when there is no credential.
                return credential.CredentialBlob == IntPtr.Zero
                    ? string.Empty
                    : Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2);
            }
            finally
            {
                // The struct and its strings point into the buffer the API allocated, so the text
                // is copied out before the buffer is freed.
                CredFree(pointer);
            }
        }

        public static void Write(string target, string secret)
        {
            IntPtr blob = Marshal.StringToCoTaskMemUni(secret);
            try
            {
                Credential credential = new Credential
                {
                    Type = GenericType,
                    TargetName = target,
                    CredentialBlobSize = secret.Length * 2,
                    CredentialBlob = blob,
                    Persist = PersistLocalMachine,
                    UserName = Environment.UserName,
                };
                if (!CredWriteW(ref credential, 0))
                {
                    throw Failure();
                }
            }
            finally
            {
                // Zeroes the unmanaged copy of the secret before freeing it, whether the write
                // succeeded or failed.
                Marshal.ZeroFreeCoTaskMemUnicode(blob);
            }
        }

        /// <summary>True when a credential was removed, false when none was stored.</summary>
        public static bool Delete(string target)
        {
            if (CredDeleteW(target, GenericType, 0))
            {
                return true;
            }

            ThrowUnlessNotFound();
            return false;
        }

        private static void ThrowUnlessNotFound()
        {
            if (Marshal.GetLastWin32Error() != ErrorNotFound)
            {
                throw Failure();
            }
        }

        /// <summary>
        /// Reads the last error again, so it must run before any other call that sets it.
        /// </summary>
        private static CliException Failure() => new CliException("Credential Manager: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);

        /// <summary>
        /// SetLastError keeps the Win32 error for GetLastWin32Error, and the Unicode charset
        /// marshals strings as UTF-16 for the W entry points.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredReadW(string target, int type, int flags, out IntPtr credential);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWriteW(ref Credential credential, int flags);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDeleteW(string target, int type, int flags);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);

        /// <summary>CREDENTIALW.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Credential
        {
            /// <summary>
            /// The fields must follow CREDENTIALW in order and type, since the struct is marshalled
            /// by position to and from native memory.
            /// </summary>
            public int Flags;
            public int Type;
            public string TargetName;
            public string? Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string? TargetAlias;
            public string? UserName;
        }
    }
}
