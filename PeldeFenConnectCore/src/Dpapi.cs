/*
 * Encrypts and decrypts byte arrays for the current Windows user through the DPAPI calls in
 * crypt32.dll. Protect and Unprotect both go through Run. Run copies the input and a fixed entropy
 * into unmanaged blobs, calls the native function, copies the result back into a managed array and
 * frees all three buffers.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace PeldeFen.Connect.Core
{
    // DPAPI voor de huidige gebruiker: de opgeslagen API-sleutel is alleen te lezen onder
    // hetzelfde Windows-account.
    public static class Dpapi
    {
        /// <summary>
        /// Tells DPAPI never to show a prompt. When one would be needed the call returns false
        /// instead, and Run turns that into a Win32Exception.
        /// </summary>
        const int CryptprotectUiForbidden = 0x1;
        /// <summary>
        /// Both calls pass this as extra entropy, and DPAPI only unprotects data with the same
        /// entropy it was protected with, so changing these bytes makes every stored key
        /// unreadable.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PeldeFen.Connect/v1");

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool CryptProtectData(ref DataBlob pDataIn, string szDataDescr, ref DataBlob pOptionalEntropy,
                                            IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DataBlob pDataOut);

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool CryptUnprotectData(ref DataBlob pDataIn, IntPtr ppszDataDescr, ref DataBlob pOptionalEntropy,
                                              IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DataBlob pDataOut);

        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr hMem);

        public static byte[] Protect(byte[] data) { return Run(data, true); }

        public static byte[] Unprotect(byte[] data) { return Run(data, false); }

        static byte[] Run(byte[] data, bool protect)
        {
            var input = ToBlob(data);
            var entropy = ToBlob(Entropy);
            var output = new DataBlob();
            try
            {
                bool ok = protect
                    ? CryptProtectData(ref input, "PeldeFen Connect", ref entropy, IntPtr.Zero, IntPtr.Zero, CryptprotectUiForbidden, ref output)
                    : CryptUnprotectData(ref input, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero, CryptprotectUiForbidden, ref output);
                // GetLastWin32Error is meaningful because the imports set SetLastError. On
                // Unprotect the exception reaches ConnectSettings.GetApiKey, which wraps any
                // exception in a PeldeFenException.
                if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
                // The native result is copied into a managed array before finally releases it;
                // cbData is the length DPAPI reported.
                var bytes = new byte[output.cbData];
                Marshal.Copy(output.pbData, bytes, 0, output.cbData);
                return bytes;
            }
            finally
            {
                // These frees run even when the native call fails. Input and entropy came from
                // AllocHGlobal and need FreeHGlobal, while the output buffer is allocated by DPAPI
                // and must be released with LocalFree.
                if (input.pbData != IntPtr.Zero) Marshal.FreeHGlobal(input.pbData);
                if (entropy.pbData != IntPtr.Zero) Marshal.FreeHGlobal(entropy.pbData);
                if (output.pbData != IntPtr.Zero) LocalFree(output.pbData);
            }
        }

        static DataBlob ToBlob(byte[] data)
        {
            // At least one byte is allocated so that an empty array still gets a real pointer. For
            // example, an empty input gives a blob with cbData 0 pointing at a 1-byte buffer.
            var blob = new DataBlob { cbData = data.Length, pbData = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
            Marshal.Copy(data, 0, blob.pbData, data.Length);
            return blob;
        }

        /// <summary>
        /// Mirrors the native DATA_BLOB: a byte count followed by a pointer, with sequential
        /// layout, so the field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DataBlob
        {
            public int cbData;
            public IntPtr pbData;
        }
    }
}
