/*
 * Ties engine processes to the app's lifetime. Add creates one job object with the kill-on-close
 * limit the first time it runs, then assigns each given process to it. The handle stays in _job,
 * so when the app's process ends its last handle closes and every assigned process is killed. On a
 * platform other than Windows NT, Add returns at once, and errors are logged rather than thrown.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DalreLix;

/// <summary>A Windows job object that kills the engines when the app's process ends.</summary>
internal static class CoreJob
{
    const int ExtendedLimitInformation = 9;
    const uint KillOnJobClose = 0x2000;
    private static IntPtr _job;

    public static void Add(Process p)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        try
        {
            // The lock keeps two concurrent first calls from each creating a job.
            lock (typeof(CoreJob))
            {
                if (_job == IntPtr.Zero)
                {
                    var job = CreateJobObject(IntPtr.Zero, null);
                    var info = new ExtendedLimits { Basic = new BasicLimits { LimitFlags = KillOnJobClose } };
                    // The limits are copied into unmanaged memory, and the size passed must match
                    // the native layout, which is why the structs below repeat every field in
                    // order.
                    int size = Marshal.SizeOf(typeof(ExtendedLimits));
                    var ptr = Marshal.AllocHGlobal(size);
                    try
                    {
                        Marshal.StructureToPtr(info, ptr, false);
                        if (!SetInformationJobObject(job, ExtendedLimitInformation, ptr, (uint)size))
                            throw new InvalidOperationException("SetInformationJobObject " + Marshal.GetLastWin32Error());
                    }
                    finally { Marshal.FreeHGlobal(ptr); }
                    // _job is set only after the limit has been applied, so a failed setup is
                    // attempted again on the next Add.
                    _job = job;
                }
                // When assignment fails the process keeps running outside the job and is not
                // killed with the app.
                if (!AssignProcessToJobObject(_job, p.Handle))
                    Log.Write("job: AssignProcessToJobObject " + Marshal.GetLastWin32Error());
            }
        }
        catch (Exception e) { Log.Write("job: " + e.Message); }
    }

    /// <summary>
    /// UIntPtr fields are pointer-sized, so the layout matches on both 32-bit and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BasicLimits
    {
        public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
        public uint LimitFlags;
        public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
        public uint ActiveProcessLimit;
        public UIntPtr Affinity;
        public uint PriorityClass, SchedulingClass;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct IoCounters
    {
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount,
            ReadTransferCount, WriteTransferCount, OtherTransferCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ExtendedLimits
    {
        public BasicLimits Basic;
        public IoCounters Io;
        public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr CreateJobObject(IntPtr attributes, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetInformationJobObject(IntPtr job, int infoClass, IntPtr info, uint length);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
}
