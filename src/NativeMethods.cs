/*
 * Declares the Win32 calls and structures used for bringing a window forward, reading the extended
 * TCP table, reading a certificate's key provider property and resolving known folder paths.
 * KnownFolder and KeyProviderName wrap the raw calls, manage the native buffers and return null on
 * failure.
 */
using System;
using System.Runtime.InteropServices;

namespace Peldador.Pdf
{
    internal static class NativeMethods
    {
        /// <summary>
        /// These values are passed to the native calls declared below and must match the Win32
        /// definitions.
        /// </summary>
        public const int ASFW_ANY = -1;
        public const int AF_INET = 2;
        public const int TCP_TABLE_OWNER_PID_LISTENER = 3;
        public const uint CERT_KEY_PROV_INFO_PROP_ID = 2;

        public static readonly Guid DownloadsFolder = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        /// <summary>
        /// Private; callers go through KnownFolder, which frees the returned string.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags,
            IntPtr hToken, out IntPtr ppszPath);

        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(int processId);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool FlashWindow(IntPtr hWnd, bool invert);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);

        /// <summary>
        /// Sequential layout of six 32-bit fields mirrors one row of the owner-PID TCP table, so
        /// the field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCPROW_OWNER_PID
        {
            public uint State;
            public uint LocalAddr;
            public uint LocalPort;
            public uint RemoteAddr;
            public uint RemotePort;
            public uint OwningPid;
        }

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, IntPtr pvData,
            ref uint pcbData);

        /// <summary>
        /// Unicode marshaling reads both string fields as wide strings, matching the native
        /// structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CRYPT_KEY_PROV_INFO
        {
            public string pwszContainerName;
            public string pwszProvName;
            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public IntPtr rgProvParam;
            public uint dwKeySpec;
        }

        /// <summary>
        /// Returns null when the shell call reports a nonzero HRESULT; on success the path is read
        /// into a managed string and the shell-allocated memory is released with FreeCoTaskMem.
        /// </summary>
        public static string KnownFolder(Guid id)
        {
            IntPtr path;
            if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out path) != 0) return null;
            try { return Marshal.PtrToStringUni(path); }
            finally { Marshal.FreeCoTaskMem(path); }
        }

        /// <summary>
        /// Uses the two-call pattern: a call with a null buffer gets the size, then a second call
        /// fills an unmanaged buffer of that size; null means the property is absent, empty or
        /// unreadable, and the buffer is freed in every case.
        /// </summary>
        public static string KeyProviderName(IntPtr certContext)
        {
            uint size = 0;
            if (!CertGetCertificateContextProperty(certContext, CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref size) || size == 0)
                return null;
            var buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                if (!CertGetCertificateContextProperty(certContext, CERT_KEY_PROV_INFO_PROP_ID, buffer, ref size))
                    return null;
                var info = (CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(buffer, typeof(CRYPT_KEY_PROV_INFO));
                return info.pwszProvName;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
    }
}
