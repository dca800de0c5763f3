/*
 * Asks the service control manager for a named service's current state using only connect and
 * query rights. It returns true when the service is running, false when it does not exist, and
 * null when the state cannot be read.
 */
using System.Runtime.InteropServices;

namespace ZentaFen.Service;

internal static class WindowsServiceStatus
{
    /// <summary>
    /// Mirrors the native SERVICE_STATUS structure of seven 32-bit fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Status
    {
        public uint Type;
        public uint State;
        public uint Controls;
        public uint Win32Exit;
        public uint SpecificExit;
        public uint Checkpoint;
        public uint WaitHint;
    }
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(IntPtr service, out Status status);
    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr handle);
    public static bool? IsRunning(string name)
    {
        var manager = OpenSCManager(null, null, 0x0001); // CONNECT
        if (manager == IntPtr.Zero) return null;
        try
        {
            var service = OpenService(manager, name, 0x0004); // QUERY_STATUS
            if (service == IntPtr.Zero)
                return Marshal.GetLastWin32Error() == 1060 ? false : null;
            // State 4 is SERVICE_RUNNING, so start-pending, stop-pending and paused states all
            // count as false.
            try { return QueryServiceStatus(service, out var st) ? st.State == 4 : null; }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }
}
