using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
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
        private readonly Request request;
        private readonly NativeExecutableLease executable;
        private readonly NativeProcessWitness[] parents;
        private readonly HelperInstalledState installed;
        private readonly object sync = new object();
        private InstallerProcess process;
        private int begun;
        private bool admissionEntered;
        private bool admissionSettled;
        private bool operationActive;
        private bool unknownWithoutHandle;
        private bool disposed;
        internal static int ActualShellCallCount;

        internal NativeInstallerExecution(Request request, NativeExecutableLease executable, NativeProcessWitness[] parents, HelperInstalledState installed)
        {
            if (request == null || executable == null || parents == null || installed == null || !installed.BelongsTo(request)) throw new ArgumentException("Bound native installer ownership required");
            this.request = request;
            this.executable = executable;
            this.parents = (NativeProcessWitness[])parents.Clone();
            this.installed = installed;
            ValidateParents(false);
        }

        private void ValidateParents(bool requireExit)
        {
            request.Validate();
            var expected = new[] { request.Parent }.Concat(request.Workers).ToArray();
            if (parents.Length != expected.Length) throw new InvalidDataException("Every approved process must have a retained native witness");
            for (int i = 0; i < parents.Length; i++)
            {
                if (parents[i] == null || !parents[i].Identity.Matches(expected[i]) || (requireExit && parents[i].Observe() != ProcessState.Exited)) throw new InvalidDataException("Approved parent or PDF worker has not exited");
            }
        }

        private bool InstallationCurrent()
        {
            return request.Installation.Matches(installed.CaptureValidated());
        }

        private void ValidateAdmission(InstallerAdmission admission)
        {
            if (admission == null || !ReferenceEquals(admission.HeldExecutable, executable) || admission.JobId != request.JobId || !request.Installation.Matches(admission.Installation) || admission.ExecutablePath != request.ExecutablePath || admission.Arguments != "/S /D=" + request.Installation.Directory || executable.CandidatePath != request.ExecutablePath || executable.Version != request.Download.Metadata.Version || executable.Length != request.Download.Metadata.Length || executable.Sha256 != request.Download.Metadata.Sha256) throw new InvalidDataException("Installer admission does not match the held approved executable");
            Version newer, current;
            if (!Version.TryParse(executable.Version, out newer) || !Version.TryParse(request.Installation.Version, out current) || newer <= current) throw new InvalidDataException("Installer must be newer than the bound installation");
        }

        internal async Task<InstallerResult> RunAsync(InstallerAdmission admission, int timeoutMilliseconds, CancellationToken cancellation)
        {
            if (timeoutMilliseconds < 1 || timeoutMilliseconds > 1800000) throw new ArgumentOutOfRangeException("timeoutMilliseconds");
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
                ShellResult result;
                try
                {
                    result = await OnSta(() =>
                    {
                        cancellation.ThrowIfCancellationRequested();
                        ValidateParents(true);
                        if (!InstallationCurrent()) throw new InvalidDataException("Installation changed before elevation");
                        if (!executable.ReverifyAsync(cancellation).GetAwaiter().GetResult()) throw new InvalidDataException("Installer signature changed before elevation");
                        cancellation.ThrowIfCancellationRequested();
                        ValidateParents(true);
                        if (!InstallationCurrent()) throw new InvalidDataException("Installation changed during final verification");
                        ShellParameters launch = new ShellParameters(request.ExecutablePath, admission.Arguments);
                        lock (sync) admissionEntered = true;
                        return Launch(launch);
                    }).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A cancellation token is not sufficient evidence once ShellExecute may already have entered.
                    lock (sync) if (admissionEntered) { unknownWithoutHandle = true; return new InstallerResult(InstallerState.Unknown, null); }
                    throw;
                }
                catch
                {
                    // With the entry boundary recorded before the runas call, any later elevation exception must be
                    // treated as potentially launched; no handle can be inferred from the exception.
                    bool mayLaunch;
                    lock (sync) { mayLaunch = admissionEntered; if (mayLaunch) { unknownWithoutHandle = true; admissionSettled = true; } }
                    return mayLaunch ? new InstallerResult(InstallerState.Unknown, null) : new InstallerResult(InstallerState.Refused, null);
                }

                lock (sync)
                {
                    admissionSettled = true;
                    if (result == null)
                    {
                        unknownWithoutHandle = true;
                        return new InstallerResult(InstallerState.Unknown, null);
                    }
                    process = result.Process;
                    if (process == null)
                    {
                        if (!result.Success && result.Error == 1223) return new InstallerResult(InstallerState.UacCancelled, null);
                        unknownWithoutHandle = true;
                        return new InstallerResult(InstallerState.Unknown, null);
                    }
                    string expectedPath = request.ExecutablePath;
                    if (!result.Success || !process.ImageMatches(expectedPath)) return new InstallerResult(InstallerState.Unknown, null);
                }

                Stopwatch deadline = Stopwatch.StartNew();
                while (true)
                {
                    if (cancellation.IsCancellationRequested) return new InstallerResult(InstallerState.Unknown, null);
                    int exit;
                    try
                    {
                        if (TryObserveExit(out exit)) return new InstallerResult(InstallerState.Exited, exit);
                    }
                    catch
                    {
                        return new InstallerResult(InstallerState.Unknown, null);
                    }
                    // The deadline is not exit evidence: the handle is retained and reconciliation remains fail-closed.
                    if (deadline.ElapsedMilliseconds >= timeoutMilliseconds) return new InstallerResult(InstallerState.TimedOut, null);
                    await Task.Delay((int)Math.Min(40, Math.Max(1, timeoutMilliseconds - deadline.ElapsedMilliseconds))).ConfigureAwait(false);
                }
            }
            finally { lock (sync) operationActive = false; }
        }

        internal bool HasUnresolvedAdmission
        {
            get { lock(sync) { if (operationActive || unknownWithoutHandle || (admissionEntered && !admissionSettled)) return true; if (process == null) return false; try { int unused; return !process.TryExit(out unused); } catch { return true; } } }
        }
        internal bool HasRetainedProcess { get { lock(sync) return process != null; } }
        internal bool TryObserveExit(out int exit) { lock(sync) { if (disposed) throw new ObjectDisposedException("NativeInstallerExecution"); exit = 0; return process != null && process.TryExit(out exit); } }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed) return;
                if (operationActive || unknownWithoutHandle || (admissionEntered && !admissionSettled)) throw new InvalidOperationException("Installer admission still requires reconciliation");
                if (process != null)
                {
                    int unused;
                    if (!process.TryExit(out unused)) throw new InvalidOperationException("Keep the installer process and verified file until exit");
                    process.Dispose();
                    process = null;
                }
                disposed = true;
            }
        }

        private static Task<T> OnSta<T>(Func<T> work)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(delegate()
            {
                try { done.SetResult(work()); }
                catch (Exception exception) { done.SetException(exception); }
            }) { IsBackground = false, Name = "Lorvidex update admission" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return done.Task;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ShellInfo
        {
            internal int Size; internal uint Mask; internal IntPtr Window; internal string Verb; internal string File; internal string Parameters; internal string Directory; internal int Show; internal IntPtr Instance; internal IntPtr IdList; internal string Class; internal IntPtr ClassKey; internal uint HotKey; internal IntPtr Icon; internal IntPtr Process;
        }
        [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool ShellExecuteExW(ref ShellInfo info);
        [DllImport("ole32.dll")] private static extern int CoInitializeEx(IntPtr reserved, uint mode);
        [DllImport("ole32.dll")] private static extern void CoUninitialize();
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageNameW(InstallerProcess process, uint flags, StringBuilder path, ref uint size);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern uint WaitForSingleObject(InstallerProcess process, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetExitCodeProcess(InstallerProcess process, out uint code);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr handle);

        internal sealed class ShellParameters
        {
            internal const uint Mask = 0x00000540;
            internal readonly string File;
            internal readonly string Arguments;
            internal readonly string Directory;
            internal ShellParameters(string file, string arguments) { File = file; Arguments = arguments; Directory = Path.GetDirectoryName(file); }
            internal string Verb { get { return "runas"; } }
            internal int Show { get { return 0; } }
        }

        private static ShellResult Launch(ShellParameters parameters)
        {
            int co = CoInitializeEx(IntPtr.Zero, 0x00000006);
            if (co < 0) Marshal.ThrowExceptionForHR(co);
            try
            {
                ShellInfo info = new ShellInfo
                {
                    Size = Marshal.SizeOf(typeof(ShellInfo)), Mask = ShellParameters.Mask, Verb = parameters.Verb,
                    File = parameters.File, Parameters = parameters.Arguments, Directory = parameters.Directory, Show = parameters.Show
                };
                Interlocked.Increment(ref ActualShellCallCount);
                bool ok = ShellExecuteExW(ref info);
                int error = ok ? 0 : Marshal.GetLastWin32Error();
                return new ShellResult(ok, error, info.Process);
            }
            finally { CoUninitialize(); }
        }

        internal sealed class InstallerProcess : SafeHandleZeroOrMinusOneIsInvalid
        {
            internal InstallerProcess(IntPtr value) : base(true) { SetHandle(value); }
            internal bool ImageMatches(string expected)
            {
                StringBuilder path = new StringBuilder(32768); uint size = (uint)path.Capacity;
                return QueryFullProcessImageNameW(this, 0, path, ref size) && string.Equals(path.ToString(), expected, StringComparison.OrdinalIgnoreCase);
            }
            internal bool TryExit(out int code)
            {
                code = 0;
                uint wait = WaitForSingleObject(this, 0);
                if (wait == 0x00000102) return false; // WAIT_TIMEOUT
                if (wait != 0) throw new Win32Exception(Marshal.GetLastWin32Error());
                uint native;
                if (!GetExitCodeProcess(this, out native)) throw new Win32Exception(Marshal.GetLastWin32Error());
                code = unchecked((int)native);
                return true;
            }
            protected override bool ReleaseHandle() { return CloseHandle(handle); }
        }

        internal sealed class ShellResult
        {
            internal readonly bool Success;
            internal readonly int Error;
            internal readonly InstallerProcess Process;
            internal ShellResult(bool success, int error, IntPtr handle)
            { Success = success; Error = error; if (handle != IntPtr.Zero) Process = new InstallerProcess(handle); }
        }
    }
}
