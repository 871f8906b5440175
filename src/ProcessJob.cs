using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// A Windows Job object that kills its processes when its handle closes, at Dispose or when the GUI
/// dies. Off Windows there is no Job object, and it does nothing.
/// </summary>
internal sealed class ProcessJob : IDisposable {
  private const int ExtendedLimitInformation = 9;
  private const uint KillOnJobClose = 0x2000;
  private IntPtr handle;

  // JOBOBJECT_EXTENDED_LIMIT_INFORMATION with its basic limits and I/O counters laid out inline.
  [StructLayout(LayoutKind.Sequential)]
  private struct ExtendedLimits {
    public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
    public uint LimitFlags;
    public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
    public uint ActiveProcessLimit;
    public UIntPtr Affinity;
    public uint PriorityClass, SchedulingClass;
    public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
    public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
  }

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
  [DllImport("kernel32.dll")] private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimits info, int length);
  [DllImport("kernel32.dll")] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
  [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

  internal ProcessJob() {
    if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
    handle = CreateJobObject(IntPtr.Zero, null);
    var limits = new ExtendedLimits { LimitFlags = KillOnJobClose };
    SetInformationJobObject(handle, ExtendedLimitInformation, ref limits, Marshal.SizeOf(typeof(ExtendedLimits)));
  }

  internal void Assign(Process process) {
    if (handle != IntPtr.Zero) AssignProcessToJobObject(handle, process.Handle);
  }

  // Backend is disposed twice after a failed start, so the handle is closed only once.
  public void Dispose() {
    if (handle != IntPtr.Zero) { CloseHandle(handle); handle = IntPtr.Zero; }
  }
}
