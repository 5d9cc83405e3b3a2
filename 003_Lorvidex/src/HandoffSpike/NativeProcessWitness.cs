/*
 * Opens a kernel handle to a process id and reads, all through that one handle, the process id,
 * creation time, full image path, token user SID and token session value into a ProcessIdentity.
 * The handle is then kept so later calls can ask whether that same process has exited. Capture
 * records whatever process currently holds the id, while Bind(expected) also refuses the process
 * unless expected.Matches the freshly read identity. Observe and Dispose share one lock, so a poll
 * never runs against a handle being closed, and after Dispose Observe reports Unknown.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Lorvidex.HandoffSpike
{
    public sealed class NativeProcessWitness : IProcessWitness, IDisposable
    {
        private readonly object sync = new object();
        private KernelHandle process;
        private readonly ProcessIdentity identity;
        public ProcessIdentity Identity { get { return identity; } }
        private NativeProcessWitness(KernelHandle handle, ProcessIdentity identity) { process = handle; this.identity = identity; }

        public static NativeProcessWitness Capture(int pid)
        {
            return Bind(pid, null);
        }
        public static NativeProcessWitness Bind(ProcessIdentity expected)
        {
            if (expected == null) throw new ArgumentNullException("expected");
            return Bind(expected.Pid, expected);
        }
        /// <summary>
        /// The pid read back from the handle must equal the requested pid, and every later value
        /// comes from the same handle. Ownership passes to the witness only on success: handle is
        /// nulled just before return, so the finally closes it on every thrown path.
        /// </summary>
        private static NativeProcessWitness Bind(int pid, ProcessIdentity expected)
        {
            if (pid <= 0) throw new ArgumentOutOfRangeException("pid");
            const uint flags = 0x00100000 | 0x00001000;
            KernelHandle handle = ProcessNative.OpenProcess(flags, false, pid);
            if (handle.IsInvalid)
            {
                // The last error is captured before Dispose, which could otherwise overwrite it.
                int openError = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new Win32Exception(openError, "Process identity unavailable");
            }
            try
            {
                long created, exited, kernel, userTime;
                // Only the creation time is kept; the exit, kernel and user times are discarded.
                if ((int)ProcessNative.GetProcessId(handle) != pid ||
                    !ProcessNative.GetProcessTimes(handle, out created, out exited, out kernel, out userTime))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Process timing identity unavailable");
                StringBuilder image = new StringBuilder(32768);
                uint size = (uint)image.Capacity;
                if (!ProcessNative.QueryFullProcessImageNameW(handle, 0, image, ref size))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Process image identity unavailable");

                KernelHandle token;
                if (!ProcessNative.OpenProcessToken(handle, 0x0008, out token))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Process token identity unavailable");
                string user, session;
                using (token)
                {
                    // Class 1 is decoded as a buffer whose first pointer leads to a SID, rendered
                    // as its S-1-... string; class 12 as a 32-bit unsigned value written with
                    // invariant culture.
                    user = ReadToken(token, 1, b => new SecurityIdentifier(Marshal.ReadIntPtr(b)).Value);
                    session = ReadToken(token, 12, b => ((uint)Marshal.ReadInt32(b)).ToString(CultureInfo.InvariantCulture));
                }
                ProcessIdentity current = new ProcessIdentity(pid, created, image.ToString(), user, session);
                // Blank image path, blank user or a non-positive creation time is refused even for
                // Capture; session is not checked.
                if (created <= 0 || string.IsNullOrWhiteSpace(current.ImagePath) || string.IsNullOrWhiteSpace(user))
                    throw new InvalidDataException("Incomplete native process identity");
                if (expected != null && !expected.Matches(current))
                    throw new InvalidDataException("Process identity mismatch");
                NativeProcessWitness witness = new NativeProcessWitness(handle, current);
                handle = null;
                return witness;
            }
            finally { if (handle != null) handle.Dispose(); }
        }
        /// <summary>
        /// Two-call pattern: the sizing call must fail with error 122, and the reported size must
        /// lie between minimum (a pointer plus 4 bytes for class 1, else 4) and 64 KiB. decode runs
        /// before the unmanaged buffer is freed, so it must copy out what it needs.
        /// </summary>
        private static string ReadToken(KernelHandle token, int info, Func<IntPtr, string> decode)
        {
            int needed;
            bool sizeOnly = ProcessNative.GetTokenInformation(token, info, IntPtr.Zero, 0, out needed);
            int sizeError = Marshal.GetLastWin32Error();
            int minimum = info == 1 ? IntPtr.Size + 4 : 4;
            if (sizeOnly || sizeError != 122 || needed < minimum || needed > 65536) throw new Win32Exception(sizeError, "Token information size refused");
            IntPtr buffer = Marshal.AllocHGlobal(needed);
            try
            {
                int returned;
                if (!ProcessNative.GetTokenInformation(token, info, buffer, needed, out returned) || returned < minimum || returned > needed)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Token information unavailable");
                return decode(buffer);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        /// <summary>
        /// Zero-timeout poll that never blocks: 0 reports Exited, 0x102 Running, and any other
        /// result, including a failed wait, Unknown.
        /// </summary>
        public ProcessState Observe()
        {
            lock (sync)
            {
                if (process == null || process.IsClosed || process.IsInvalid) return ProcessState.Unknown;
                uint wait = ProcessNative.WaitForSingleObject(process, 0);
                if (wait == 0) return ProcessState.Exited;
                return wait == 0x00000102 ? ProcessState.Running : ProcessState.Unknown;
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (process != null) { process.Dispose(); process = null; }
            }
        }
    }
}
