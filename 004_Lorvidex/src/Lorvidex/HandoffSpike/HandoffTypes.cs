/*
 * Declares the helper's process, wait, control, receipt and installer states, the host services
 * the helper calls, and the Win32 imports it uses. IHelperServices hands out process witnesses
 * through BindProcess and later waits on an array of them in WaitForAllExitedAsync. The native
 * classes cover process queries, token reads and named-pipe creation or opening. Each import sets
 * SetLastError, so the Win32 error code can be read after a failed call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lorvidex.UpdatePrototype;
using Microsoft.Win32.SafeHandles;

namespace Lorvidex.HandoffSpike
{
    public enum ProcessState { Unknown, Running, Exited }
    public enum WaitResult { AllExited, TimedOut, Cancelled, IdentityLost }
    /// <summary>The names are the wire text of a control frame.</summary>
    public enum ControlKind { Hello, Prepared, Cancel, Cancelled, Commit, Committed }
    public enum ControlOwnership { Parent, PreparationUncertain, CommitUncertain, Helper }
    /// <summary>Receipt states, stored by name.</summary>
    public enum Phase { New, Prepared, Refused, AwaitingExit, WindowOpen, WindowClosed, Overtime, Installed, Failed, Uncertain, CleanupPending }
    public enum InstallerState { Unknown, Refused, UacCancelled, TimedOut, Exited }

    public interface IProcessWitness : IDisposable
    {
        ProcessIdentity Identity { get; }
        /// <summary>
        /// Callers must handle Unknown as well as Running and Exited.
        /// </summary>
        ProcessState Observe();
    }

    public interface IReceiptStore
    {
        void Append(Phase phase, string reason, int? exit);
    }

    public interface IHelperServices
    {
        bool ApprovalCurrent(Request request);
        InstallationIdentity CaptureInstallation();
        IProcessWitness BindProcess(ProcessIdentity expected);
        Task<IAuthenticatedUpdateLease> AcquireExecutableAsync(Request request, CancellationToken token);
        /// <summary>
        /// The result keeps a lost process identity apart from a timeout or a cancellation.
        /// </summary>
        Task<WaitResult> WaitForAllExitedAsync(IProcessWitness[] processes, int timeout, CancellationToken token);
        Task<InstallerResult> RunInstallerAsync(InstallerAdmission admission, int timeout, CancellationToken token);
        bool InstalledResultMatches(InstallationIdentity original, string version);
        void ReleaseOwnedStage(DownloadedUpdate download, string fixedExecutablePath);
    }

    internal static class ProcessNative
    {
        /// <summary>
        /// With SetLastError = true, Marshal.GetLastWin32Error returns this call's failure code
        /// after it returns a failure value.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern KernelHandle OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern uint GetProcessId(KernelHandle process);
        /// <summary>
        /// The four outputs are FILETIME values read as 64-bit counts of 100-nanosecond intervals.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetProcessTimes(KernelHandle process, out long creation, out long exit, out long kernel, out long user);
        /// <summary>
        /// size goes in as the buffer capacity in characters and comes back as the length written,
        /// so the StringBuilder's capacity must match the size passed in.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool QueryFullProcessImageNameW(KernelHandle process, uint flags, StringBuilder path, ref uint size);
        /// <summary>
        /// A return of zero means the handle was signalled, which for a process handle means the
        /// process has exited.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern uint WaitForSingleObject(KernelHandle handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool OpenProcessToken(KernelHandle process, uint access, out KernelHandle token);
        /// <summary>
        /// information is a TOKEN_INFORMATION_CLASS value; the caller supplies the buffer and its
        /// length, and returned reports the size needed or written.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool GetTokenInformation(KernelHandle token, int information, IntPtr buffer, int length, out int returned);
    }

    internal static class PipeNative
    {
        /// <summary>
        /// Sequential layout matches the native SECURITY_ATTRIBUTES: Length must hold the struct's
        /// size, Descriptor points to a security descriptor, and Inherit is a Win32 BOOL.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct Attributes { internal int Length; internal IntPtr Descriptor; internal int Inherit; }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafePipeHandle CreateNamedPipeW(string name, uint openMode, uint pipeMode, uint instances,
            uint outBuffer, uint inBuffer, uint timeout, ref Attributes security);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafePipeHandle CreateFileW(string name, uint access, uint share, IntPtr security,
            uint disposition, uint flags, IntPtr template);
        /// <summary>
        /// Reports the process id at the other end of a connected pipe; the server form gives a
        /// client the server's id.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
    }
}
