/*
 * Launches one Windows executable suspended inside a new job object that kills its members when
 * closed, with standard input, output and error redirected through anonymous pipes, and exposes
 * those streams plus exit checks for the worker and its whole process tree. The constructor
 * validates and snapshots a ProcessStartInfo. StartSuspended creates the job, pipes and process
 * exactly once, and Resume then releases the primary thread exactly once. All mutable state is
 * guarded by gate. CaptureMembers, Accounting and VerifyMember record every process id seen in the
 * job together with a retained handle, and Dispose refuses to release anything while that tree is
 * still running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Lorvidex
{
    // Windows establishes job ownership while this child is suspended; ownership, accounting
    // and membership are checked before it can be resumed.

    sealed class CsvWorkerProcess : IDisposable
    {
        const uint CreateSuspended = 0x00000004, CreateUnicodeEnvironment = 0x00000400,
            ExtendedStartupInfoPresent = 0x00080000, CreateNoWindow = 0x08000000,
            StartUseStdHandles = 0x00000100, KillOnJobClose = 0x00002000, WaitObject = 0,
            WaitTimeout = 258, MemberAccess = 0x00101000;
        /// <summary>
        /// Caps both the member dictionary and the total process count the job may ever report.
        /// Accounting throws once TotalProcesses exceeds it, and CaptureMembers sizes its id buffer
        /// to hold exactly this many ids.
        /// </summary>
        const int MaximumMembers = 128;

        /// <summary>
        /// environment is the finished native block of sorted key=value strings, each ending in
        /// NUL, plus a final NUL. arguments is appended verbatim after the quoted executable.
        /// </summary>
        readonly string executable, arguments, directory, environment;
        readonly Encoding outputEncoding, errorEncoding;
        readonly object gate = new object();
        /// <summary>
        /// Maps each process id seen in the job to a retained handle. The primary's entry is the
        /// same object as processHandle, which Dispose closes separately so it is released only
        /// once.
        /// </summary>
        readonly Dictionary<uint, NativeHandle> members = new Dictionary<uint, NativeHandle>(MaximumMembers);
        NativeHandle job, processHandle, threadHandle;
        Process process;
        Stream input;
        StreamReader output, error;
        /// <summary>
        /// startAttempted and resumeAttempted make StartSuspended and Resume one-shot even when
        /// they fail partway.
        /// </summary>
        bool startAttempted, started, resumeAttempted, disposed;
        /// <summary>
        /// largestTotal is the highest TotalProcesses reported so far; a later reading below it is
        /// rejected. primaryCreation is the primary's creation time and serves as the lower bound
        /// for every later member.
        /// </summary>
        uint primaryId, largestTotal;
        ulong primaryCreation;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr CreateJobObjectW(IntPtr security, string name);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetInformationJobObject(NativeHandle job, int informationClass, ref ExtendedLimits limits, uint length);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool QueryInformationJobObject(NativeHandle job, int informationClass, out BasicAccounting accounting, uint length, out uint returned);
        /// <summary>
        /// Imports the same entry point a second time with a raw buffer, so the variable-length
        /// process id list can be read by hand.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "QueryInformationJobObject", SetLastError = true)] static extern bool QueryJobProcessIds(NativeHandle job, int informationClass, IntPtr buffer, uint length, out uint returned);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool TerminateJobObject(NativeHandle job, uint code);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, ref SecurityAttributes security, uint size);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetHandleInformation(SafeFileHandle handle, uint mask, uint flags);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool InitializeProcThreadAttributeList(IntPtr attributes, int count, uint flags, ref IntPtr size);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool UpdateProcThreadAttribute(IntPtr attributes, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returned);
        [DllImport("kernel32.dll")] static extern void DeleteProcThreadAttributeList(IntPtr attributes);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool CreateProcessW(string application, StringBuilder command, IntPtr processSecurity, IntPtr threadSecurity, bool inherit, uint flags, IntPtr environment, string directory, ref StartupInfoEx startup, out ProcessInformation information);
        [DllImport("kernel32.dll", SetLastError = true)] static extern uint ResumeThread(NativeHandle thread);
        [DllImport("kernel32.dll", SetLastError = true)] static extern uint WaitForSingleObject(NativeHandle handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetExitCodeProcess(NativeHandle process, out uint code);
        [DllImport("kernel32.dll", SetLastError = true)] static extern uint GetProcessId(IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, uint id);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool IsProcessInJob(NativeHandle process, NativeHandle job, out bool result);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetProcessTimes(NativeHandle process, out FileTime created, out FileTime exited, out FileTime kernel, out FileTime user);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Rejects shell execution, visible windows, unredirected streams, alternate credentials,
        /// profile loading and verbs. It then copies every value it needs, so later changes to
        /// start have no effect. Both encodings default to UTF-8 without a byte order mark and are
        /// cloned.
        /// </summary>
        internal CsvWorkerProcess(ProcessStartInfo start)
        {
            if (start == null) throw new ArgumentNullException("start");
            if (start.UseShellExecute || !start.CreateNoWindow || !start.RedirectStandardInput || !start.RedirectStandardOutput || !start.RedirectStandardError
                || !String.IsNullOrEmpty(start.UserName) || !String.IsNullOrEmpty(start.Domain) || start.Password != null || start.LoadUserProfile || !String.IsNullOrEmpty(start.Verb))
                throw new ArgumentException("An unelevated redirected CSV worker configuration is required.", "start");
            executable = Absolute(start.FileName, "executable");
            if (!String.Equals(Path.GetExtension(executable), ".exe", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("An explicit CSV worker executable is required.", "start");
            directory = Absolute(start.WorkingDirectory, "directory");
            arguments = start.Arguments ?? "";
            // The size check counts the quoted executable, one space and the arguments, the same
            // string StartSuspended builds. Arguments containing NUL are refused.
            if (arguments.IndexOf((char)0) >= 0 || Quote(executable).Length + 1 + arguments.Length > 32766) throw new ArgumentException("The CSV worker command exceeds its supported size.", "start");
            environment = EnvironmentBlock(start);
            outputEncoding = (Encoding)(start.StandardOutputEncoding ?? new UTF8Encoding(false)).Clone();
            errorEncoding = (Encoding)(start.StandardErrorEncoding ?? new UTF8Encoding(false)).Clone();
        }
        /// <summary>
        /// Accepts only drive-letter paths such as C:\tools\w.exe that Path.GetFullPath returns
        /// unchanged, ignoring case. Relative, UNC, shorter-than-three-character or non-normalized
        /// paths such as C:\a\..\b throw, and an accepted value is returned as given.
        /// </summary>
        static string Absolute(string value, string label)
        {
            if (String.IsNullOrEmpty(value) || value.IndexOf((char)0) >= 0 || value.Length > 32700 || value.Length < 3 || !Char.IsLetter(value[0]) || value[1] != ':' || value[2] != '\\'
                || !String.Equals(Path.GetFullPath(value), value, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("An explicit absolute local CSV worker " + label + " is required.");
            return value;
        }
        /// <summary>
        /// Wraps the value in double quotes. A run of backslashes before a quote becomes twice as
        /// long plus one; a run at the end is doubled so it cannot escape the closing quote.
        /// Example: C:\x\ becomes "C:\x\\" because the inner backslash is copied once and the
        /// trailing one is doubled.
        /// </summary>
        static string Quote(string value)
        {
            StringBuilder result = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') { slashes++; continue; }
                result.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            return result.Append('\\', slashes * 2).Append('"').ToString();
        }
        static string EnvironmentBlock(ProcessStartInfo start)
        {
            DictionaryEntry[] entries = start.EnvironmentVariables.Cast<DictionaryEntry>().ToArray();
            if (entries.Length > 2048) throw new ArgumentException("The CSV worker environment has too many entries.");
            StringBuilder result = new StringBuilder();
            // Keys are sorted case-insensitively. Only drive keys of the form =C: may contain '='.
            foreach (DictionaryEntry entry in entries.OrderBy(x => (string)x.Key, StringComparer.OrdinalIgnoreCase))
            {
                string key = entry.Key as string, value = entry.Value as string;
                bool drive = key != null && key.Length == 3 && key[0] == '=' && Char.IsLetter(key[1]) && key[2] == ':';
                // Null or empty keys, null values, embedded NULs and oversized pairs all throw
                // instead of being skipped.
                if (String.IsNullOrEmpty(key) || value == null || key.IndexOf((char)0) >= 0 || value.IndexOf((char)0) >= 0 || !drive && key.IndexOf('=') >= 0 || key.Length + value.Length > 32766)
                    throw new ArgumentException("The CSV worker environment contains an unsupported entry.");
                result.Append(key).Append('=').Append(value).Append('\0');
                if (result.Length > 131070) throw new ArgumentException("The CSV worker environment exceeds its supported size.");
            }
            // An empty environment still needs two NULs; the loop produced none, so one is added
            // here and the terminating one below.
            if (result.Length == 0) result.Append('\0');
            return result.Append('\0').ToString();
        }
        /// <summary>
        /// Every accessor and operation calls this under gate. Dispose instead returns quietly when
        /// repeated.
        /// </summary>
        void Alive() { if (disposed) throw new ObjectDisposedException("CsvWorkerProcess"); }

        internal Process Process { get { lock (gate) { Alive(); return process; } } }
        internal bool Started { get { lock (gate) { Alive(); return started; } } }
        internal Stream StandardInput { get { lock (gate) { Alive(); if (input == null) throw new InvalidOperationException("CSV input is unavailable."); return input; } } }
        internal StreamReader StandardOutput { get { lock (gate) { Alive(); if (output == null) throw new InvalidOperationException("CSV output is unavailable."); return output; } } }
        internal StreamReader StandardError { get { lock (gate) { Alive(); if (error == null) throw new InvalidOperationException("CSV error output is unavailable."); return error; } } }
        internal bool PrimaryExited { get { lock (gate) { Alive(); return PrimaryExitedCore(); } } }
        /// <summary>
        /// Before a successful start, the primary counts as exited. A zero-timeout wait reports
        /// exit when signaled and running on timeout; any other result throws a Win32Exception.
        /// </summary>
        bool PrimaryExitedCore()
        {
            if (!started) return true;
            uint wait = WaitForSingleObject(processHandle, 0);
            if (wait == WaitObject) return true;
            if (wait == WaitTimeout) return false;
            throw NativeError("The CSV worker exit could not be checked.");
        }
        internal int ExitCode
        {
            get
            {
                lock (gate)
                {
                    Alive();
                    uint exit;
                    // The exit code is read only for a primary confirmed as finished. The uint is
                    // cast to int, so a code of 0xFFFFFFFF is returned as -1.
                    if (!started || !PrimaryExitedCore()) throw new InvalidOperationException("CSV worker exit is not confirmed.");
                    if (!GetExitCodeProcess(processHandle, out exit)) throw NativeError("The CSV worker exit code is unavailable.");
                    return (int)exit;
                }
            }
        }
        internal bool TreeExited { get { lock (gate) { Alive(); return TreeExitedCore(); } } }
        bool TreeExitedCore()
        {
            if (!started) return true;
            // Membership is refreshed first so children spawned since the last check are retained
            // and tested too.
            CaptureMembers();
            if (!PrimaryExitedCore()) return false;
            foreach (NativeHandle member in members.Values)
            {
                uint wait = WaitForSingleObject(member, 0);
                if (wait == WaitTimeout) return false;
                if (wait != WaitObject) throw NativeError("A CSV worker member exit could not be checked.");
            }
            // Even with every retained member signaled, the job's own active count must reach zero
            // before the tree counts as exited. Any failed query throws instead of reporting exit.
            BasicAccounting accounting = Accounting();
            return accounting.ActiveProcesses == 0;
        }
        BasicAccounting Accounting()
        {
            BasicAccounting accounting;
            uint returned;
            // The returned byte count must equal the struct size exactly; a partial fill throws.
            if (!QueryInformationJobObject(job, 1, out accounting, (uint)Marshal.SizeOf(typeof(BasicAccounting)), out returned)) throw NativeError("The CSV worker tree could not be checked.");
            if (returned != Marshal.SizeOf(typeof(BasicAccounting))) throw new IOException("CSV worker accounting was incomplete.");
            // Rejects a zero total, more than 128 totals, a total that shrank since an earlier
            // call, more active than total processes, and fewer totals than retained members.
            // Example: if a previous call saw 3 and this one sees 2, an IOException is thrown.
            if (accounting.TotalProcesses == 0 || accounting.TotalProcesses > (uint)MaximumMembers || accounting.TotalProcesses < largestTotal
                || accounting.ActiveProcesses > accounting.TotalProcesses || accounting.TotalProcesses < (uint)members.Count)
                throw new IOException("CSV worker membership exceeds its verified bounds.");
            largestTotal = accounting.TotalProcesses;
            return accounting;
        }
        void BindPrimary()
        {
            // Idempotent. On the first call primaryCreation is still zero, so no lower bound
            // applies to the primary, and its own creation time becomes the baseline.
            if (members.ContainsKey(primaryId)) return;
            primaryCreation = VerifyMember(processHandle, primaryId);
            members.Add(primaryId, processHandle);
        }
        ulong VerifyMember(NativeHandle member, uint expectedId)
        {
            bool owned;
            // The handle must belong to this job, and its process id must match the id it was
            // opened or created for.
            if (!IsProcessInJob(member, job, out owned)) throw NativeError("CSV worker membership could not be authenticated.");
            if (!owned || expectedId == 0 || GetProcessId(member.DangerousGetHandle()) != expectedId) throw new IOException("A CSV worker member does not belong to this request.");
            FileTime created, exited, kernel, user;
            if (!GetProcessTimes(member, out created, out exited, out kernel, out user)) throw NativeError("A CSV worker member identity could not be checked.");
            // Joins the two 32-bit halves. Example: High=1, Low=2 gives 4294967298. A zero result
            // or a time earlier than the primary's throws.
            ulong creation = ((ulong)created.High << 32) | created.Low;
            if (creation == 0 || primaryCreation != 0 && creation < primaryCreation) throw new IOException("A CSV worker member predates this request.");
            return creation;
        }
        void CaptureMembers()
        {
            // Binding and accounting run before the id list, so the bounds in Accounting already
            // cover the primary.
            BindPrimary();
            Accounting();
            // The buffer holds two 32-bit counts followed by one pointer-sized id per slot. On
            // 64-bit that is 8 + 128 * 8 = 1032 bytes.
            int bytes = 8 + MaximumMembers * IntPtr.Size;
            IntPtr buffer = Marshal.AllocHGlobal(bytes);
            try
            {
                uint returned;
                if (!QueryJobProcessIds(job, 3, buffer, (uint)bytes, out returned)) throw NativeError("The CSV worker member list could not be checked.");
                if (returned < 8 || returned > bytes) throw new IOException("CSV worker member data was incomplete.");
                uint returnedCount = (uint)Marshal.ReadInt32(buffer), assigned = (uint)Marshal.ReadInt32(buffer, 4);
                // Both counts must match and the returned bytes must cover every id, so a
                // truncated list throws instead of leaving members unrecorded.
                if (returnedCount > MaximumMembers || assigned != returnedCount || returned < 8 + assigned * (uint)IntPtr.Size)
                    throw new IOException("The complete CSV worker member list is unavailable.");
                HashSet<uint> current = new HashSet<uint>();
                for (int index = 0; index < (int)assigned; index++)
                {
                    long raw = Marshal.ReadIntPtr(buffer, 8 + index * IntPtr.Size).ToInt64();
                    // An id of zero, a negative value or a value beyond uint range is refused.
                    if (raw <= 0 || raw > uint.MaxValue) throw new IOException("A CSV worker member identifier is invalid.");
                    uint id = (uint)raw;
                    if (!current.Add(id)) throw new IOException("CSV worker membership contains duplicate identifiers.");
                    // Ids already retained are skipped, so each member is opened and verified only
                    // once.
                    if (members.ContainsKey(id)) continue;
                    if (members.Count >= MaximumMembers) throw new IOException("CSV worker membership exceeds its verified bounds.");
                    NativeHandle retained = new NativeHandle(IntPtr.Zero);
                    try
                    {
                        // Take stores the raw result inside a SafeHandle before anything else can
                        // throw, so the handle cannot be lost.
                        retained.Take(OpenProcess(MemberAccess, false, id));
                        if (retained.IsInvalid) throw NativeError("A CSV worker member handle could not be retained.");
                        VerifyMember(retained, id);
                        members.Add(id, retained);
                        // Nulling hands ownership to members; on any failure above, the finally
                        // closes the half-verified handle.
                        retained = null;
                    }
                    finally { if (retained != null) retained.Dispose(); }
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// Runs once, under the shared creation lock and then this instance's gate. The order is: a
        /// kill-on-close job, three pipes, the parent streams, an attribute list naming the child
        /// pipe ends and the job, a suspended CreateProcessW, then membership and accounting
        /// checks. startAttempted is set first, so a failure cannot be retried, and any fields
        /// assigned before the failure stay for Dispose.
        /// </summary>
        internal void StartSuspended()
        {
            lock (WorkerLaunch.ProcessCreationGate) lock (gate)
            {
                Alive();
                if (startAttempted) throw new InvalidOperationException("A CSV worker lease can be started only once.");
                startAttempted = true;
                SafeFileHandle childInput = null, childOutput = null, childError = null, parentInput = null, parentOutput = null, parentError = null;
                IntPtr attributeBuffer = IntPtr.Zero, handles = IntPtr.Zero, jobs = IntPtr.Zero, nativeEnvironment = IntPtr.Zero;
                bool listInitialized = false;
                try
                {
                    job = new NativeHandle(CreateJobObjectW(IntPtr.Zero, null));
                    if (job.IsInvalid) throw NativeError("The CSV worker ownership job could not be created.");
                    ExtendedLimits limits = new ExtendedLimits();
                    limits.BasicLimitInformation.LimitFlags = KillOnJobClose;
                    // ExtendedLimits carries only the kill-on-close flag; every other limit is
                    // left at zero.
                    if (!SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf(typeof(ExtendedLimits)))) throw NativeError("The CSV worker ownership job could not be configured.");
                    // Each pipe is created inheritable, then the parent's end loses its inherit
                    // flag, so only the child ends can reach the worker. The child gets the read
                    // end of the input pipe and the write ends of the two output pipes.
                    Pipe(out childInput, out parentInput); NotInherited(parentInput);
                    Pipe(out parentOutput, out childOutput); NotInherited(parentOutput);
                    Pipe(out parentError, out childError); NotInherited(parentError);
                    // Each parent handle is nulled once a stream owns it, so the finally below
                    // disposes only handles that are still unowned.
                    input = new FileStream(parentInput, FileAccess.Write, 4096, false); parentInput = null;
                    output = new StreamReader(new FileStream(parentOutput, FileAccess.Read, 4096, false), outputEncoding, true, 4096); parentOutput = null;
                    error = new StreamReader(new FileStream(parentError, FileAccess.Read, 4096, false), errorEncoding, true, 4096); parentError = null;

                    IntPtr size = IntPtr.Zero;
                    // The first call with no buffer only sizes the list. It must fail with error
                    // 122 and report a size from 1 byte up to 64 KiB.
                    bool sized = InitializeProcThreadAttributeList(IntPtr.Zero, 2, 0, ref size);
                    if (sized || Marshal.GetLastWin32Error() != 122 || size.ToInt64() <= 0 || size.ToInt64() > 64 * 1024) throw new IOException("The CSV worker creation attributes are unavailable.");
                    attributeBuffer = Marshal.AllocHGlobal(size);
                    if (!InitializeProcThreadAttributeList(attributeBuffer, 2, 0, ref size)) throw NativeError("The CSV worker creation attributes could not be initialized.");
                    listInitialized = true;
                    // The three child handles listed here restrict which handles are inherited,
                    // even though CreateProcessW is called with inheritance enabled.
                    handles = Marshal.AllocHGlobal(IntPtr.Size * 3);
                    Marshal.WriteIntPtr(handles, 0, childInput.DangerousGetHandle()); Marshal.WriteIntPtr(handles, IntPtr.Size, childOutput.DangerousGetHandle()); Marshal.WriteIntPtr(handles, IntPtr.Size * 2, childError.DangerousGetHandle());
                    if (!UpdateProcThreadAttribute(attributeBuffer, 0, new IntPtr(0x00020002), handles, new IntPtr(IntPtr.Size * 3), IntPtr.Zero, IntPtr.Zero)) throw NativeError("The CSV worker pipe inheritance could not be constrained.");
                    // A one-element array holding the job handle. It and the handle array must
                    // stay allocated until CreateProcessW returns, so both are freed in the
                    // finally.
                    jobs = Marshal.AllocHGlobal(IntPtr.Size);
                    Marshal.WriteIntPtr(jobs, job.DangerousGetHandle());
                    if (!UpdateProcThreadAttribute(attributeBuffer, 0, new IntPtr(0x0002000D), jobs, new IntPtr(IntPtr.Size), IntPtr.Zero, IntPtr.Zero)) throw NativeError("Windows could not establish CSV worker ownership before launch.");
                    nativeEnvironment = Marshal.StringToHGlobalUni(environment);
                    StartupInfoEx startup = new StartupInfoEx();
                    // Size must be that of the extended structure, since the extended startup flag
                    // is passed.
                    startup.Startup.Size = Marshal.SizeOf(typeof(StartupInfoEx));
                    startup.Startup.Flags = StartUseStdHandles;
                    startup.Startup.Input = childInput.DangerousGetHandle();
                    startup.Startup.Output = childOutput.DangerousGetHandle();
                    startup.Startup.Error = childError.DangerousGetHandle();
                    startup.Attributes = attributeBuffer;
                    processHandle = new NativeHandle(IntPtr.Zero);
                    threadHandle = new NativeHandle(IntPtr.Zero);
                    // CreateProcessW may modify the command line, so it is passed as a
                    // StringBuilder.
                    StringBuilder command = new StringBuilder(Quote(executable) + (arguments.Length == 0 ? "" : " " + arguments));
                    ProcessInformation information;
                    if (!CreateProcessW(executable, command, IntPtr.Zero, IntPtr.Zero, true, CreateSuspended | CreateUnicodeEnvironment | ExtendedStartupInfoPresent | CreateNoWindow, nativeEnvironment, directory, ref startup, out information))
                        throw NativeError("The CSV worker could not be created.");
                    // started is set right after the handles are taken, so a later failure still
                    // leaves Dispose and the exit checks aware of the process.
                    processHandle.Take(information.Process); threadHandle.Take(information.Thread);
                    started = true;
                    primaryId = information.ProcessId;
                    // The child is still suspended, so this records it as the first member and
                    // confirms the job's accounting before any code of its own runs.
                    BindPrimary();
                    Accounting();
                    // The Process view is looked up by id, then its handle is checked against the
                    // created id; a mismatch throws.
                    process = Process.GetProcessById(checked((int)information.ProcessId));
                    IntPtr nativeHandle = process.Handle;
                    if (GetProcessId(nativeHandle) != information.ProcessId) throw new IOException("The CSV worker process view differs from the created process.");
                }
                finally
                {
                    // The attribute list is deleted before its buffer is freed. The child pipe
                    // ends are closed in the parent, so only the worker tree holds them, and the
                    // readers see end of stream once that tree closes its ends.
                    if (listInitialized) DeleteProcThreadAttributeList(attributeBuffer);
                    if (attributeBuffer != IntPtr.Zero) Marshal.FreeHGlobal(attributeBuffer);
                    if (handles != IntPtr.Zero) Marshal.FreeHGlobal(handles);
                    if (jobs != IntPtr.Zero) Marshal.FreeHGlobal(jobs);
                    if (nativeEnvironment != IntPtr.Zero) Marshal.FreeHGlobal(nativeEnvironment);
                    if (childInput != null) childInput.Dispose();
                    if (childOutput != null) childOutput.Dispose();
                    if (childError != null) childError.Dispose();
                    if (parentInput != null) parentInput.Dispose();
                    if (parentOutput != null) parentOutput.Dispose();
                    if (parentError != null) parentError.Dispose();
                }
            }
        }
        internal void Resume()
        {
            lock (gate)
            {
                Alive();
                // Resume requires a completed start with all streams and the Process view present,
                // and may be attempted only once.
                if (!started || process == null || input == null || output == null || error == null || resumeAttempted)
                    throw new InvalidOperationException("The owned CSV worker cannot be resumed.");
                resumeAttempted = true;
                // ResumeThread returns the previous suspend count. Exactly 1 means the thread was
                // held only by the creation flag; any other count throws, and the thread handle is
                // then kept until Dispose.
                uint previous = ResumeThread(threadHandle);
                if (previous != 1) throw new IOException("The CSV worker did not resume from its original suspended state.");
                threadHandle.Dispose(); threadHandle = null;
            }
        }
        internal void RequestTreeTermination()
        {
            lock (gate)
            {
                Alive();
                if (!started) return;
                Exception observationError = null;
                // A failed membership capture is recorded rather than thrown, so termination is
                // still attempted. Members captured here remain retained for the later exit
                // checks.
                try { CaptureMembers(); } catch (Exception error) { observationError = error; }
                Exception terminationError = null;
                // Terminates every process in the job with exit code 1.
                if (!TerminateJobObject(job, 1)) terminationError = NativeError("The CSV worker tree could not be stopped.");
                // If both steps failed, both errors are thrown together; otherwise the single
                // failure is rethrown with its original stack.
                if (observationError != null && terminationError != null)
                    throw new AggregateException("CSV worker stopping and membership could not be confirmed.", observationError, terminationError);
                if (terminationError != null) ExceptionDispatchInfo.Capture(terminationError).Throw();
                if (observationError != null) ExceptionDispatchInfo.Capture(observationError).Throw();
            }
        }
        internal bool WaitForTreeExit(int milliseconds)
        {
            // Accepts 0 to 120000 ms. Zero performs a single check.
            if (milliseconds < 0 || milliseconds > 120000) throw new ArgumentOutOfRangeException("milliseconds");
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                // The lock is held only for each check and released while sleeping, so other
                // members can run between polls.
                lock (gate) { Alive(); if (TreeExitedCore()) return true; }
                long remaining = milliseconds - watch.ElapsedMilliseconds;
                if (remaining <= 0) return false;
                // Polls at most every 10 ms. Example: with 25 ms it sleeps 10, 10 and 5, then
                // makes a final check before returning false.
                Thread.Sleep((int)Math.Min(remaining, 10));
            }
        }
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                // While any part of the tree is still running, Dispose throws and keeps every
                // handle, including the job whose closing would kill its members. A failed check
                // also throws and leaves the object undisposed.
                if (!TreeExitedCore()) throw new InvalidOperationException("Retain CSV worker ownership until its whole tree has exited.");
                if (input != null) { input.Dispose(); input = null; }
                if (output != null) { output.Dispose(); output = null; }
                if (error != null) { error.Dispose(); error = null; }
                if (process != null) { process.Dispose(); process = null; }
                if (threadHandle != null) { threadHandle.Dispose(); threadHandle = null; }
                // Member handles are closed first, except the primary's, which is the same object
                // as processHandle and is closed once below. The job handle is released last.
                foreach (NativeHandle handle in members.Values) if (!ReferenceEquals(handle, processHandle)) handle.Dispose();
                members.Clear();
                if (processHandle != null) { processHandle.Dispose(); processHandle = null; }
                if (job != null) { job.Dispose(); job = null; }
                disposed = true;
            }
        }
        /// <summary>
        /// Reads the last error stored by the preceding import, so it must be called directly after
        /// the failing native call.
        /// </summary>
        static Win32Exception NativeError(string message) { return new Win32Exception(Marshal.GetLastWin32Error(), message); }
        static void Pipe(out SafeFileHandle read, out SafeFileHandle write)
        {
            SecurityAttributes attributes = new SecurityAttributes();
            attributes.Size = Marshal.SizeOf(typeof(SecurityAttributes));
            attributes.Inherit = true;
            // The pipe handles are created inheritable; NotInherited later removes that from the
            // parent ends.
            if (!CreatePipe(out read, out write, ref attributes, 0)) throw NativeError("The CSV worker pipes could not be created.");
        }
        /// <summary>
        /// Clears the handle's inherit flag so a parent pipe end cannot pass to any child process.
        /// </summary>
        static void NotInherited(SafeFileHandle handle) { if (!SetHandleInformation(handle, 1, 0)) throw NativeError("The CSV worker parent pipe could not be protected from inheritance."); }

        /// <summary>
        /// Treats zero and -1 as invalid and closes handles with CloseHandle. Take lets a handle
        /// made empty before a native call adopt the value that call returns.
        /// </summary>
        sealed class NativeHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            internal NativeHandle(IntPtr value) : base(true) { SetHandle(value); }
            internal void Take(IntPtr value) { SetHandle(value); }
            protected override bool ReleaseHandle() { return CloseHandle(handle); }
        }
        /// <summary>
        /// These layouts must match the native structures byte for byte. Accounting compares the
        /// returned size against BasicAccounting, and CreateProcessW is given the size of
        /// StartupInfoEx.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct BasicAccounting { internal long TotalUserTime, TotalKernelTime, ThisPeriodTotalUserTime, ThisPeriodTotalKernelTime; internal uint TotalPageFaultCount, TotalProcesses, ActiveProcesses, TotalTerminatedProcesses; }
        [StructLayout(LayoutKind.Sequential)] struct IoCounters { internal ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount; }
        [StructLayout(LayoutKind.Sequential)] struct BasicLimits { internal long PerProcessUserTimeLimit, PerJobUserTimeLimit; internal uint LimitFlags; internal UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize; internal uint ActiveProcessLimit; internal UIntPtr Affinity; internal uint PriorityClass, SchedulingClass; }
        [StructLayout(LayoutKind.Sequential)] struct ExtendedLimits { internal BasicLimits BasicLimitInformation; internal IoCounters IoInfo; internal UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed; }
        [StructLayout(LayoutKind.Sequential)] struct FileTime { internal uint Low, High; }
        [StructLayout(LayoutKind.Sequential)] struct SecurityAttributes { internal int Size; internal IntPtr Descriptor; [MarshalAs(UnmanagedType.Bool)] internal bool Inherit; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct StartupInfo { internal int Size; internal string Reserved, Desktop, Title; internal uint X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags; internal short ShowWindow, ReservedSize; internal IntPtr Reserved2, Input, Output, Error; }
        [StructLayout(LayoutKind.Sequential)] struct StartupInfoEx { internal StartupInfo Startup; internal IntPtr Attributes; }
        [StructLayout(LayoutKind.Sequential)] struct ProcessInformation { internal IntPtr Process, Thread; internal uint ProcessId, ThreadId; }
    }
}
