/*
 * Runs one elevated installer attempt for a bound update request and keeps the resulting process
 * handle until the installer is known to have exited. The constructor checks that the request,
 * held executable, parent witnesses and installed state belong together. RunAsync re-checks the
 * admission and then, on a dedicated STA thread, requires every approved parent and worker to have
 * exited, confirms the installation is unchanged, re-verifies the executable and launches it
 * through ShellExecuteExW, after which it polls for exit until timeout or cancellation. Flags kept
 * under one lock record how far the attempt got, and HasUnresolvedAdmission and Dispose read them
 * to refuse release while the outcome is open.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Lorvidex.HandoffSpike;

namespace Lorvidex.UpdateHelper
{
    internal sealed class NativeInstallerExecution : IDisposable
    {
        /// <summary>
        /// Shared by all instances and incremented with Interlocked just before each
        /// ShellExecuteExW call, so failed calls are counted too.
        /// </summary>
        internal static int ActualShellCallCount;
        private readonly object sync = new object();
        private readonly Request request;
        private readonly NativeExecutableLease executable;
        private readonly NativeProcessWitness[] parents;
        private readonly HelperInstalledState installed;
        private InstallerProcess process;
        /// <summary>
        /// Set to 1 under the lock by RunAsync and never reset, so each instance attempts at most
        /// one launch.
        /// </summary>
        private int begun;
        /// <summary>
        /// Set just before Launch; together with admissionSettled being false it means a launch may
        /// have happened with no recorded outcome.
        /// </summary>
        private bool admissionEntered;
        private bool admissionSettled;
        private bool operationActive;
        /// <summary>
        /// Set when a launch may have happened but no handle was obtained; it is never cleared, so
        /// such an instance stays unresolved and Dispose always throws.
        /// </summary>
        private bool unknownWithoutHandle;
        private bool disposed;

        internal sealed class ShellParameters
        {
            internal const uint Mask = 0x540;
            internal readonly string File;
            internal readonly string Arguments;
            internal readonly string Directory;
            internal ShellParameters(string file, string arguments)
            {
                File = file;
                Arguments = arguments;
                // The launch directory is the folder that holds the installer file.
                Directory = Path.GetDirectoryName(file);
            }
            internal string Verb { get { return "runas"; } }
            internal int Show { get { return 0; } }
        }

        internal sealed class ShellResult
        {
            internal readonly bool Success;
            internal readonly int Error;
            internal readonly InstallerProcess Process;
            internal ShellResult(bool success, int error, IntPtr handle)
            {
                Success = success;
                Error = error;
                // A zero handle leaves Process null, which RunAsync treats as no handle.
                if (handle != IntPtr.Zero) Process = new InstallerProcess(handle);
            }
        }

        /// <summary>
        /// Owns the installer process handle; zero and -1 count as invalid, and ReleaseHandle
        /// closes it once.
        /// </summary>
        internal sealed class InstallerProcess : SafeHandleZeroOrMinusOneIsInvalid
        {
            internal InstallerProcess(IntPtr value) : base(true) { SetHandle(value); }
            /// <summary>
            /// A failed image query returns false instead of throwing; the path comparison ignores
            /// case.
            /// </summary>
            internal bool ImageMatches(string expected)
            {
                var builder = new StringBuilder(32768);
                uint size = (uint)builder.Capacity;
                return QueryFullProcessImageNameW(this, 0, builder, ref size) &&
                    string.Equals(builder.ToString(), expected, StringComparison.OrdinalIgnoreCase);
            }
            /// <summary>
            /// 0x102 returns false as still running, 0 reads the exit code, and any other wait
            /// result throws with the last error. Codes above int.MaxValue wrap to negative, e.g.
            /// 0xFFFFFFFF becomes -1.
            /// </summary>
            internal bool TryExit(out int code)
            {
                code = 0;
                uint wait = WaitForSingleObject(this, 0);
                if (wait == 0x102) return false;
                if (wait != 0) throw new Win32Exception(Marshal.GetLastWin32Error());
                uint value;
                if (!GetExitCodeProcess(this, out value)) throw new Win32Exception(Marshal.GetLastWin32Error());
                code = unchecked((int)value);
                return true;
            }
            protected override bool ReleaseHandle() { return CloseHandle(handle); }
        }

        /// <summary>
        /// Sequential Unicode layout passed by reference to ShellExecuteExW; Process is read back
        /// afterwards as the launched process handle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ShellInfo
        {
            internal int Size;
            internal uint Mask;
            internal IntPtr Window;
            internal string Verb;
            internal string File;
            internal string Parameters;
            internal string Directory;
            internal int Show;
            internal IntPtr Instance;
            internal IntPtr IdList;
            internal string Class;
            internal IntPtr ClassKey;
            internal uint HotKey;
            internal IntPtr Icon;
            internal IntPtr Process;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ShellExecuteExW(ref ShellInfo info);
        [DllImport("ole32.dll")] private static extern int CoInitializeEx(IntPtr reserved, uint mode);
        [DllImport("ole32.dll")] private static extern void CoUninitialize();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageNameW(InstallerProcess process, uint flags, StringBuilder path, ref uint size);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern uint WaitForSingleObject(InstallerProcess process, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetExitCodeProcess(InstallerProcess process, out uint code);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The array is cloned so later changes to the caller's array do not alter the set, but the
        /// witnesses themselves are shared; here they are checked only for identity, not for exit.
        /// </summary>
        internal NativeInstallerExecution(Request request, NativeExecutableLease executable, NativeProcessWitness[] parents, HelperInstalledState installed)
        {
            if (request == null || executable == null || parents == null || installed == null || !installed.BelongsTo(request))
                throw new ArgumentException("Bound native installer ownership required");
            this.request = request;
            this.executable = executable;
            this.parents = (NativeProcessWitness[])parents.Clone();
            this.installed = installed;
            ValidateParents(false);
        }

        /// <summary>
        /// Order matters: parents[0] must match request.Parent and the rest must match
        /// request.Workers in sequence, with equal counts. With requireExit each witness must
        /// Observe Exited, so Running and Unknown both refuse.
        /// </summary>
        private void ValidateParents(bool requireExit)
        {
            request.Validate();
            ProcessIdentity[] expected = new[] { request.Parent }.Concat(request.Workers).ToArray();
            if (parents.Length != expected.Length) throw new InvalidDataException("Every approved process must have a retained native witness");
            for (int i = 0; i < parents.Length; i++)
                if (parents[i] == null || !parents[i].Identity.Matches(expected[i]) || (requireExit && parents[i].Observe() != ProcessState.Exited))
                    throw new InvalidDataException("Approved parent or PDF worker has not exited");
        }

        /// <summary>
        /// Captures the installed state afresh on every call and compares it with the installation
        /// the request was approved against.
        /// </summary>
        private bool InstallationCurrent()
        {
            return request.Installation.Matches(installed.CaptureValidated());
        }
        /// <summary>
        /// The admission must hold this very lease object and agree with the request on job,
        /// installation, path and the exact argument string, and the lease must agree with the
        /// download metadata. The version must be strictly newer: candidate 2.1 over installed 2.1
        /// is refused, 2.1.1 over 2.1 is accepted, and an unparseable version is refused.
        /// </summary>
        private void ValidateAdmission(InstallerAdmission admission)
        {
            Version candidate, current;
            if (admission == null || !ReferenceEquals(admission.HeldExecutable, executable) ||
                admission.JobId != request.JobId || !request.Installation.Matches(admission.Installation) ||
                admission.ExecutablePath != request.ExecutablePath ||
                admission.Arguments != "/S /D=" + request.Installation.Directory ||
                executable.CandidatePath != request.ExecutablePath || executable.Version != request.Download.Metadata.Version ||
                executable.Length != request.Download.Metadata.Length || executable.Sha256 != request.Download.Metadata.Sha256)
                throw new InvalidDataException("Installer admission does not match the held approved executable");
            if (!Version.TryParse(executable.Version, out candidate) || !Version.TryParse(request.Installation.Version, out current) || candidate <= current)
                throw new InvalidDataException("Installer must be newer than the bound installation");
        }

        /// <summary>
        /// Timeout must be 1 to 1800000 ms (30 minutes). Admission is validated before the lock,
        /// then begun and operationActive are set together, so a second call or a call after
        /// Dispose throws without launching.
        /// </summary>
        internal async Task<InstallerResult> RunAsync(InstallerAdmission admission, int timeoutMilliseconds, CancellationToken cancellation)
        {
            if (timeoutMilliseconds < 1 || timeoutMilliseconds > 1800000)
                throw new ArgumentOutOfRangeException("timeoutMilliseconds");
            ValidateAdmission(admission);
            lock (sync)
            {
                if (disposed) throw new ObjectDisposedException("NativeInstallerExecution");
                if (begun != 0) throw new InvalidOperationException("Installer attempt already started");
                begun = 1;
                operationActive = true;
            }
            try
            {
                ShellResult shell;
                try
                {
                    // On the STA thread the parents and installation are checked, the signature is
                    // re-verified by blocking, and then both are checked again so a change during
                    // re-verification is caught; the signature result is only acted on after the
                    // second check.
                    shell = await OnSta(() =>
                    {
                        cancellation.ThrowIfCancellationRequested();
                        ValidateParents(true);
                        if (!InstallationCurrent()) throw new InvalidDataException("Installation changed before elevation");
                        bool signed = executable.ReverifyAsync(cancellation).GetAwaiter().GetResult();
                        cancellation.ThrowIfCancellationRequested();
                        ValidateParents(true);
                        if (!InstallationCurrent()) throw new InvalidDataException("Installation changed during final verification");
                        if (!signed) throw new InvalidDataException("Installer signature changed before elevation");
                        ShellParameters parameters = new ShellParameters(request.ExecutablePath, admission.Arguments);
                        // admissionEntered is set only after every check has passed, so any
                        // exception before this point means nothing was launched.
                        bool taken = false;
                        try
                        {
                            Monitor.Enter(sync, ref taken);
                            admissionEntered = true;
                        }
                        finally { if (taken) Monitor.Exit(sync); }
                        return Launch(parameters);
                    }).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation before admissionEntered rethrows because nothing launched;
                    // after it the attempt is reported Unknown and unknownWithoutHandle blocks
                    // Dispose.
                    bool taken = false;
                    try
                    {
                        Monitor.Enter(sync, ref taken);
                        if (admissionEntered) { unknownWithoutHandle = true; return new InstallerResult(InstallerState.Unknown, null); }
                    }
                    finally { if (taken) Monitor.Exit(sync); }
                    throw;
                }
                catch
                {
                    // Any other failure before launch becomes Refused; after admissionEntered,
                    // such as an exception from Launch, it becomes Unknown and is marked settled
                    // yet still unresolved.
                    bool taken = false;
                    try
                    {
                        Monitor.Enter(sync, ref taken);
                        if (admissionEntered) { unknownWithoutHandle = true; admissionSettled = true; return new InstallerResult(InstallerState.Unknown, null); }
                    }
                    finally { if (taken) Monitor.Exit(sync); }
                    return new InstallerResult(InstallerState.Refused, null);
                }

                bool owned = false;
                try
                {
                    // From here the shell outcome is settled. A missing handle with error 1223 is
                    // reported as UacCancelled and leaves the instance disposable; any other
                    // missing handle is Unknown and permanent.
                    Monitor.Enter(sync, ref owned);
                    admissionSettled = true;
                    if (shell == null) { unknownWithoutHandle = true; return new InstallerResult(InstallerState.Unknown, null); }
                    // The handle is stored before the image check, so even a failed or mismatching
                    // launch keeps its process owned until Dispose sees it exit.
                    process = shell.Process;
                    if (process == null)
                    {
                        if (!shell.Success && shell.Error == 1223) return new InstallerResult(InstallerState.UacCancelled, null);
                        unknownWithoutHandle = true;
                        return new InstallerResult(InstallerState.Unknown, null);
                    }
                    string expectedImage = request.ExecutablePath;
                    if (!shell.Success || !process.ImageMatches(expectedImage))
                        return new InstallerResult(InstallerState.Unknown, null);
                }
                finally { if (owned) Monitor.Exit(sync); }

                // Each pass checks cancellation, then exit, then timeout, and sleeps at most 40 ms
                // without passing the deadline; e.g. a 100 ms timeout with 95 ms elapsed sleeps 5
                // ms.
                Stopwatch timer = Stopwatch.StartNew();
                while (true)
                {
                    if (cancellation.IsCancellationRequested)
                        // Elevation may already have succeeded; lose nothing and retain ownership.
                        return new InstallerResult(InstallerState.Unknown, null);
                    // A failed wait or exit-code read becomes Unknown; the disposed check cannot
                    // fire here because Dispose refuses while operationActive is set.
                    try { int observedExit; if (TryObserveExit(out observedExit)) return new InstallerResult(InstallerState.Exited, observedExit); }
                    catch { return new InstallerResult(InstallerState.Unknown, null); }
                    if (timer.ElapsedMilliseconds >= timeoutMilliseconds)
                        // Never terminate: lose nothing and retain the handle for a later Dispose.
                        return new InstallerResult(InstallerState.TimedOut, null);
                    await Task.Delay((int)Math.Min(40, Math.Max(1, timeoutMilliseconds - timer.ElapsedMilliseconds))).ConfigureAwait(false);
                }
            }
            finally
            {
                // Cleared on every exit path, including exceptions thrown before any launch.
                lock (sync) operationActive = false;
            }
        }
        /// <summary>
        /// True while RunAsync runs, after a launch with no handle or no settled outcome, or while
        /// the held process is still running or cannot be polled; false only when no process is
        /// held or it has exited.
        /// </summary>
        internal bool HasUnresolvedAdmission
        {
            get
            {
                bool taken = false;
                try
                {
                    Monitor.Enter(sync, ref taken);
                    if (operationActive || unknownWithoutHandle || (admissionEntered && !admissionSettled)) return true;
                    if (process == null) return false;
                    int ignored;
                    try { return !process.TryExit(out ignored); }
                    catch { return true; }
                }
                finally { if (taken) Monitor.Exit(sync); }
            }
        }
        internal bool HasRetainedProcess { get { bool taken=false; try{Monitor.Enter(sync,ref taken);return process!=null;}finally{if(taken)Monitor.Exit(sync);} } }
        /// <summary>
        /// Returns false with exit 0 when no process is held or it is still running.
        /// </summary>
        internal bool TryObserveExit(out int exit)
        {
            bool taken = false;
            try
            {
                Monitor.Enter(sync, ref taken);
                if (disposed) throw new ObjectDisposedException("NativeInstallerExecution");
                exit = 0; return process != null && process.TryExit(out exit);
            }
            finally { if (taken) Monitor.Exit(sync); }
        }
        /// <summary>
        /// Throws rather than release while an attempt is running or unresolved or its process is
        /// still alive; a throw leaves the instance intact for a later call, and only after a
        /// confirmed exit is the handle closed and disposed set.
        /// </summary>
        public void Dispose()
        {
            bool taken = false;
            try
            {
                Monitor.Enter(sync, ref taken);
                if (disposed) return;
                if (operationActive || unknownWithoutHandle || (admissionEntered && !admissionSettled))
                    throw new InvalidOperationException("Installer admission still requires reconciliation");
                if (process != null)
                {
                    int ignored;
                    if (!process.TryExit(out ignored)) throw new InvalidOperationException("Keep the installer process and verified file until exit");
                    process.Dispose(); process = null;
                }
                disposed = true;
            }
            finally { if (taken) Monitor.Exit(sync); }
        }
        // Native-owning methods above; actual OS elevation launch below.

        private static Task<T> OnSta<T>(Func<T> work)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from resuming on the STA
            // thread inside SetResult.
            TaskCompletionSource<T> done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A new foreground thread per call keeps the process alive until work finishes; any
            // exception from work, cancellation included, faults the task.
            Thread thread = new Thread(() =>
            {
                try { done.SetResult(work()); }
                catch (Exception ex) { done.SetException(ex); }
            }) { IsBackground = false, Name = "Lorvidex update admission" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return done.Task;
        }

        private static ShellResult Launch(ShellParameters parameters)
        {
            // COM is initialized for the shell call and uninitialized in finally; a failing
            // HRESULT throws before the shell call, so ActualShellCallCount is not incremented.
            int hr = CoInitializeEx(IntPtr.Zero, 6);
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
            try
            {
                ShellInfo info = new ShellInfo {
                    Size = Marshal.SizeOf(typeof(ShellInfo)), Mask = ShellParameters.Mask, Verb = parameters.Verb,
                    File = parameters.File, Parameters = parameters.Arguments, Directory = parameters.Directory,
                    Show = parameters.Show
                };
                Interlocked.Increment(ref ActualShellCallCount);
                bool ok = ShellExecuteExW(ref info);
                // The last error is read immediately after the call and only on failure.
                int error = ok ? 0 : Marshal.GetLastWin32Error();
                return new ShellResult(ok, error, info.Process);
            }
            finally { CoUninitialize(); }
        }
    }
}
