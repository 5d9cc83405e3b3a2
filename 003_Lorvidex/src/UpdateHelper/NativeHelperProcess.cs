/*
 * Launches a prepared update helper executable with CreateProcessW and tracks that one child
 * process until its exit is seen. Start checks that the image, ticket and request belong together,
 * builds a quoted command line, re-checks the request and reserves the launch before anything is
 * created. Create starts the process, keeps only the process handle, and the constructor records
 * the child's identity. It requires the same image path, owner SID and session as the current
 * process, and requires the child to be still running. A failed identity check does not release
 * anything. Dispose refuses to run until the child has exited, and only then closes the handle and
 * releases the image reservation.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Lorvidex.UpdateVerifierSpike;

namespace Lorvidex.UpdateHelper
{
    /// <summary>
    /// Marks a failure that happened before any helper process was created, whether a pre-launch
    /// check failed or CreateProcessW itself failed.
    /// </summary>
    internal sealed class HelperNotStartedException : IOException
    {
        internal HelperNotStartedException(Exception error) : base("Native helper creation did not occur", error) { }
    }

    internal sealed class NativeHelperProcess : IDisposable
    {
        /// <summary>
        /// A zero or -1 handle counts as invalid, and ReleaseHandle closes the process handle
        /// through CloseHandle exactly once.
        /// </summary>
        private sealed class ProcessHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            internal ProcessHandle(IntPtr value) : base(true) { SetHandle(value); }
            protected override bool ReleaseHandle() { return NativeHelperProcess.CloseHandle(handle); }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            internal int Size;
            internal string Reserved, Desktop, Title;
            internal int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
            internal short ShowWindow, ReservedSize;
            internal IntPtr Reserved2, Input, Output, Error;
        }
        private struct ProcessInformation
        {
            internal IntPtr Process, Thread;
            internal uint ProcessId, ThreadId;
        }

        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern bool CreateProcessW(
            string application,
            StringBuilder command,
            IntPtr processSecurity,
            IntPtr threadSecurity,
            bool inherit,
            uint flags,
            IntPtr environment,
            string directory,
            ref StartupInfo startup,
            out ProcessInformation information);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern uint WaitForSingleObject(ProcessHandle process, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool GetExitCodeProcess(ProcessHandle process, out uint code);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool CloseHandle(IntPtr handle);

        private ProcessHandle handle;
        private Lorvidex.HandoffSpike.NativeProcessWitness witness;
        private readonly TrustedHelperImage image;
        private readonly HelperRequestFile request;
        internal readonly int ProcessId;
        internal readonly string ExecutablePath;
        private readonly object sync = new object();

        internal Lorvidex.HandoffSpike.ProcessIdentity Identity {
            get { lock (sync) { return witness == null ? null : witness.Identity; } }
        }
        /// <summary>
        /// Holds only the exception type name from the constructor's identity check; null means the
        /// check passed.
        /// </summary>
        internal string IdentityFailure { get; private set; }

        /// <summary>
        /// If the identity capture or check throws, the process handle, image and request are kept,
        /// the witness is dropped so Identity returns null, and IdentityFailure records why.
        /// </summary>
        private NativeHelperProcess(ProcessHandle handle, int pid, string executable, TrustedHelperImage image, HelperRequestFile request)
        {
            this.handle = handle; ProcessId = pid; ExecutablePath = executable; this.image = image; this.request = request;
            try
            {
                witness = Lorvidex.HandoffSpike.NativeProcessWitness.Capture(pid);
                using (Lorvidex.HandoffSpike.NativeProcessWitness parent = Lorvidex.HandoffSpike.NativeProcessWitness.Capture(Process.GetCurrentProcess().Id))
                {
                    // The image path is compared ordinally and case-insensitively, and the owner
                    // SID and session must equal those of the current process.
                    if (!string.Equals(witness.Identity.ImagePath, executable, StringComparison.OrdinalIgnoreCase)
                        || witness.Identity.OwnerSid != parent.Identity.OwnerSid
                        || witness.Identity.Session != parent.Identity.Session)
                    { throw new InvalidDataException("Started helper image/account/session differs"); }
                }
                if (witness.Observe() != Lorvidex.HandoffSpike.ProcessState.Running) { throw new InvalidDataException("Started helper already exited before authentication"); }
            }
            catch (Exception ex)
            {
                // Retain the native handle and request reservation until
                // explicit Dispose observes the actual exit.
                if (witness != null) { witness.Dispose(); witness = null; }
                IdentityFailure = ex.GetType().Name;
            }
        }

        /// <summary>
        /// Every validation step, including the request re-check and the launch reservation, is
        /// wrapped in HelperNotStartedException, so callers can tell that no process exists.
        /// </summary>
        internal static NativeHelperProcess Start(TrustedHelperImage image, HelperLaunchTicket ticket, HelperRequestFile request)
        {
            string commandLine;
            try
            {
                if (image == null || ticket == null || request == null) { throw new ArgumentNullException(); }
                // The ticket must name the same job and the same request digest as the request
                // declaration, and the image must report that it belongs to this request.
                if (!image.BelongsTo(request) || ticket.JobId != request.Declaration.Value.JobId || ticket.RequestDigest != request.Declaration.Digest)
                { throw new InvalidDataException("Prepared helper and launch request differ"); }
                commandLine = CommandLine(image.ExecutablePath, ticket.Arguments);
                // No helper process exists until the request is re-checked
                // and the launch reservation succeeds.
                request.AssertUnchanged();
                image.ReserveLaunch();
            }
            catch (Exception ex) { throw new HelperNotStartedException(ex); }
            return Create(image.ExecutablePath, commandLine, image, request);
        }

        private static NativeHelperProcess Create(string executable, string command, TrustedHelperImage image, HelperRequestFile request)
        {
            StartupInfo startup = new StartupInfo { Size=Marshal.SizeOf(typeof(StartupInfo)) };
            ProcessInformation information;
            // Handle inheritance is off, and the working directory is the executable's own folder.
            if (!CreateProcessW(executable, new StringBuilder(command), IntPtr.Zero, IntPtr.Zero, false, 0x08000000, IntPtr.Zero,
                    Path.GetDirectoryName(executable), ref startup, out information))
            {
                int error = Marshal.GetLastWin32Error();
                // The reservation taken in Start is released only when creation fails, because no
                // process will ever exit to release it.
                if (image != null) { image.ReleaseAfterFailedStartOrObservedExit(); }
                throw new HelperNotStartedException(new Win32Exception(error, "The update helper did not start"));
            }
            ProcessHandle process = new ProcessHandle(information.Process);
            // The primary thread handle is not needed and is closed at once; only the process
            // handle is kept.
            CloseHandle(information.Thread);
            return new NativeHelperProcess(process, (int)information.ProcessId, executable, image, request);
        }

        /// <summary>
        /// Canonicalises the executable path, quotes it and then each argument, and joins them with
        /// single spaces. A null array or more than 16 arguments is refused, and an empty array
        /// yields just the quoted executable.
        /// </summary>
        internal static string CommandLine(string executable, string[] arguments)
        {
            executable = HeldFile.CanonicalLocalPath(executable);
            if (arguments == null || arguments.Length > 16) { throw new ArgumentException("Bounded helper arguments required"); }
            StringBuilder result = new StringBuilder(Quote(executable));
            // The length cap is tested after each argument is appended, so a command line that
            // grows past 32766 characters fails on the argument that crossed it.
            foreach (string item in arguments) { result.Append(' ').Append(Quote(item)); if (result.Length > 32766) { throw new ArgumentException("Helper command line limit"); } }
            return result.ToString();
        }

        /// <summary>
        /// Wraps the argument in quotes, doubling any backslashes that come before a quote or the
        /// closing quote and escaping the quote itself. For example, a\"b becomes "a\\\"b" and
        /// C:\dir\ becomes "C:\dir\\", while backslashes in other places stay single.
        /// </summary>
        private static string Quote(string argument)
        {
            // Null arguments, arguments over 32760 characters and arguments with embedded NUL
            // characters are refused before quoting.
            if (argument == null || argument.Length > 32760 || argument.IndexOf('\0') >= 0) { throw new ArgumentException("Invalid helper argument"); }
            StringBuilder result = new StringBuilder("\"");
            int slashes = 0;
            foreach (char character in argument)
            {
                if (character == '\\') { slashes++; continue; }
                if (character == '"') { result.Append('\\', slashes * 2 + 1).Append(character); }
                else { result.Append('\\', slashes).Append(character); }
                slashes = 0;
            }
            return result.Append('\\', slashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// Polls with a zero timeout, so it never blocks. A wait result of 258 means the process is
        /// still running and returns false, and any result other than 0 or 258 throws.
        /// </summary>
        internal bool TryExit(out int code)
        {
            lock (sync)
            {
                if (handle == null) { throw new ObjectDisposedException("NativeHelperProcess"); }
                code = 0;
                uint wait = WaitForSingleObject(handle, 0);
                if (wait == 258) { return false; }
                if (wait != 0) { throw new Win32Exception(Marshal.GetLastWin32Error(), "Helper process outcome unavailable"); }
                uint exit;
                if (!GetExitCodeProcess(handle, out exit)) { throw new Win32Exception(Marshal.GetLastWin32Error(), "Helper exit code unavailable"); }
                // The unsigned exit code is reinterpreted as an int, so 0xFFFFFFFF becomes -1.
                code = unchecked((int)exit);
                return true;
            }
        }

        /// <summary>
        /// Calling TryExit while already holding sync works because Monitor locks are re-entrant.
        /// While the helper still runs, Dispose throws and keeps everything, so the caller must
        /// call it again after the exit. A second call after success does nothing.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (handle == null) { return; }
                int code;
                if (!TryExit(out code)) { throw new InvalidOperationException("Retain helper ownership until its actual process exit"); }
                if (witness != null) { witness.Dispose(); witness = null; }
                handle.Dispose();
                handle = null;
                if (image != null) { image.ReleaseAfterFailedStartOrObservedExit(); }
                // The request is re-checked only after the handle is closed and the image
                // released, so a failure here is reported after ownership has already been given
                // up.
                if (request != null) { request.AssertUnchanged(); }
            }
        }
    }
}
