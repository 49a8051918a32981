/*
 * Encrypts and decrypts byte arrays with Windows DPAPI through P/Invoke. With no machine-scope
 * flag, the data is tied to the current user. Both directions share one routine that copies input
 * into unmanaged memory, calls crypt32, and copies the result back.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Resources;

namespace RalreTor;

// ---------- DPAPI via P/Invoke (CryptProtectData / CryptUnprotectData) ----------
internal static class NativeMethods
{
    /// <summary>
    /// The field order matches the native DATA_BLOB: byte count first, then the pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct DataBlob { public int DataSize; public IntPtr DataPointer; }
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob pDataIn, string? szDataDescr, IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DataBlob pDataOut);
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob pDataIn, System.Text.StringBuilder? ppszDataDescr, IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DataBlob pDataOut);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr LocalFree(IntPtr hMem);
    /// <summary>
    /// Makes DPAPI fail instead of showing any prompt.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
    public static byte[] Protect(byte[] b) => Run(b, true);
    public static byte[] Unprotect(byte[] b) => Run(b, false);
    private static byte[] Run(byte[] b, bool p)
    {
        DataBlob i = new(); DataBlob o = new();
        try
        {
            i.DataSize = b.Length; i.DataPointer = Marshal.AllocHGlobal(b.Length); Marshal.Copy(b, 0, i.DataPointer, b.Length);
            // A description is stored when protecting; when unprotecting, the description is not
            // requested.
            bool ok = p ? CryptProtectData(ref i, StringTable.GetString27(), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref o) : CryptUnprotectData(ref i, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref o);
            // The native error code is captured right after the failing call and raised as a
            // Win32Exception.
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
            // The output buffer belongs to DPAPI, which is why it is released with LocalFree in
            // the finally block rather than FreeHGlobal.
            byte[] r = new byte[o.DataSize]; Marshal.Copy(o.DataPointer, r, 0, r.Length); return r;
        }
        finally { if (i.DataPointer != IntPtr.Zero) Marshal.FreeHGlobal(i.DataPointer); if (o.DataPointer != IntPtr.Zero) LocalFree(o.DataPointer); }
    }
}
