/*
 * Runs one step of an administrator-only setup measurement flow: "begin" records a source cohort
 * and a journey receipt under a protected directory, "complete" updates that receipt, and
 * "cleanup" removes the receipt. Main checks the arguments and the caller, opens the directory
 * through ProtectedRoot, and only then reads or writes the two known JSON files. ProtectedRoot
 * keeps a handle open on every directory from the drive root down while it checks owners, ACLs,
 * reparse points and final paths, and it writes each file through a checked temporary file and an
 * atomic replace. Send and TrySend post events without letting network errors change the exit
 * code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Lorvidex;
using Lorvidex.SetupDiagnostics;

static class SetupFunnel {
    private const string SourceName = "funnel-v3-source.json";
    private const string ReceiptName = "funnel-v3-setup.json";

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInfoNative info);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder value, uint length, uint flags);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateDirectoryW(string path, IntPtr security);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileExW(string existing, string replacement, uint flags);

    /// <summary>
    /// Field order and widths follow the Win32 BY_HANDLE_FILE_INFORMATION layout, with each
    /// FILETIME split into its low and high halves, so the struct can be filled directly by
    /// GetFileInformationByHandle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfoNative {
        internal uint Attributes, CreatedLow, CreatedHigh, AccessLow, AccessHigh, WrittenLow, WrittenHigh, VolumeSerial;
        internal uint SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }

    /// <summary>
    /// Exit codes: 0 means the step finished, 1 means bad arguments, a non-administrator caller or
    /// any exception, and 2 means "begin" stored the source but did not start a journey. The
    /// expected arguments are mode, root path and cohort, plus a consent setting and a
    /// fresh/existing claim for "begin".
    /// </summary>
    private static int Main(string[] args) {
        try {
            if (args.Length < 3 || !FunnelContract.Cohorts.Contains(args[2])) return 1;
            string mode = args[0], source = args[2];
            if (mode != "begin" && mode != "complete" && mode != "cleanup") return 1;
            if (mode == "begin" && (args.Length != 5 || (args[3] != "auto" && args[3] != "enabled" && args[3] != "off") ||
                                    (args[4] != "fresh" && args[4] != "existing"))) return 1;
            if (mode != "begin" && args.Length != 3) return 1;

            // S-1-5-18, -19 and -20 below are the well-known LocalSystem, LocalService and
            // NetworkService SIDs.
            using (var identity = WindowsIdentity.GetCurrent()) {
                if (identity.User == null || !new WindowsPrincipal(identity)
                        .IsInRole(WindowsBuiltInRole.Administrator)) return 1;
                string sid = identity.User.Value;
                // Only "begin" may create the root. For the other modes a missing root makes the
                // constructor fail on its first missing segment, so they return 1.
                using (var root = ProtectedRoot.Open(args[1], mode == "begin")) {
                    if (mode == "cleanup") {
                        // The source is validated but kept. Only the receipt is deleted, and only
                        // if its content parses as a prior receipt.
                        root.CheckKnown(SourceName, FunnelContract.ValidatePriorSetupSource);
                        root.DeleteKnown(ReceiptName, FunnelContract.ValidatePriorSetupReceipt);
                        return 0;
                    }
                    if (mode == "begin") {
                        // A fresh claim needs all three conditions: this run created the root, the
                        // caller said "fresh", and no install or profile trace exists.
                        bool fresh = root.WasCreated && args[4] == "fresh" && !HasPriorInstallationOrProfile();
                        root.CheckKnown(SourceName, FunnelContract.ValidatePriorSetupSource);
                        root.CheckKnown(ReceiptName, FunnelContract.ValidatePriorSetupReceipt);
                        // Any old receipt is validated, then removed before the source is
                        // rewritten. An early return below therefore leaves no stale receipt.
                        root.DeleteKnown(ReceiptName, FunnelContract.ValidatePriorSetupReceipt);
                        root.WriteKnown(SourceName, SetupFunnelLogic.Source(source), ValidateSource,
                            FunnelContract.ValidatePriorSetupSource);
                        // A journey is only started for an interactive user session outside
                        // session 0 and not for the service accounts.
                        bool eligible = Environment.UserInteractive &&
                                        Process.GetCurrentProcess().SessionId != 0 &&
                                        sid != "S-1-5-18" && sid != "S-1-5-19" && sid != "S-1-5-20";
                        // "enabled" always opts in, "auto" opts in only on a fresh install, and
                        // "off" never does. The contract's date and version check must also pass.
                        bool ready = eligible && ((args[3] == "enabled") ||
                                                  (args[3] == "auto" && fresh)) && FunnelContract.Eligible(
                                          DateTimeOffset.UtcNow, "1.1.20");
                        if (!ready) return 2;
                        var receipt = SetupFunnelLogic.Begin(source, Guid.NewGuid().ToString("D"), sid,
                            DateTimeOffset.UtcNow, true, true, fresh);
                        root.WriteKnown(ReceiptName, receipt, ValidateReceipt, null);
                        Send(receipt, false);
                        return 0;
                    }
                    // For "complete" the receipt must already exist, because Read throws on a
                    // missing file and that ends as exit code 1.
                    var data = root.Read(ReceiptName, 2048);
                    var completed = SetupFunnelLogic.Complete(data, sid, source, DateTimeOffset.UtcNow);
                    // The stored source must name the same cohort as the argument before the
                    // updated receipt replaces the old one.
                    if (FunnelContract.ParseSource(root.Read(SourceName, 1024)) != source) return 1;
                    root.WriteKnown(ReceiptName, completed, ValidateReceipt, null);
                    Send(completed, true);
                    return 0;
                }
            }
        } catch { return 1; }
    }

    private static void ValidateSource(byte[] bytes) { FunnelContract.ParseSource(bytes); }
    private static void ValidateReceipt(byte[] bytes) { FunnelContract.ParseReceipt(bytes); }
    /// <summary>
    /// Only "not found" errors mean absent. Other errors, such as access denied, propagate to the
    /// caller.
    /// </summary>
    private static bool Present(string path) {
        try { File.GetAttributes(path); return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }
    /// <summary>
    /// Any sign of earlier use, or any failure while looking, counts as a prior installation, so
    /// errors can only turn off the fresh claim.
    /// </summary>
    private static bool HasPriorInstallationOrProfile() {
        try {
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser }) {
                // The 64-bit registry view is opened explicitly so that a 32-bit process looks at
                // the same uninstall key as a 64-bit one.
                using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var key = root.OpenSubKey(
                           @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Lorvidex"))
                    if (key != null) return true;
            }
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(appData)) return true; // unknown prior state is never a fresh claim
            var path = Path.Combine(appData, "Lorvidex", "Preferences");
            foreach (var name in new[] { "CampaignMeasurement", "FunnelMeasurementV2", "FunnelMeasurementV3" })
                if (Present(Path.Combine(path, name))) return true;
            return false;
        } catch { return true; }
    }

    /// <summary>
    /// Nothing is sent unless the receipt itself records measurement as enabled. Eligibility is
    /// checked again before each event, and the first failed check stops the remaining events.
    /// </summary>
    private static void Send(byte[] receipt, bool completed) {
        var parsed = FunnelContract.ParseReceipt(receipt);
        if (!Equals(parsed["setup_measurement_enabled"], true)) return;
        foreach (var kind in SetupFunnelLogic.Events(completed)) {
            if (!FunnelContract.Eligible(DateTimeOffset.UtcNow, "1.1.20")) break;
            TrySend(FunnelContract.Payload((string)parsed["source_cohort"], (string)parsed["journey_id"], kind, null));
        }
    }
    /// <summary>
    /// Every failure is swallowed, so the setup result never depends on the network.
    /// </summary>
    private static void TrySend(byte[] body) {
        HttpWebRequest request = null;
        try {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            request = (HttpWebRequest)WebRequest.Create("https://funnel.example/funnel-v3-events");
            request.Method = "POST"; request.ContentType = "application/json"; request.ContentLength = body.Length;
            // Redirects, cookies, credentials, proxies, keep-alive, decompression and caching are
            // all turned off for this one-shot POST.
            request.AllowAutoRedirect = false; request.CookieContainer = null; request.Credentials = null;
            request.UseDefaultCredentials = false; request.PreAuthenticate = false; request.Proxy = null;
            request.KeepAlive = false; request.AutomaticDecompression = DecompressionMethods.None;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            request.Timeout = 2500; request.ReadWriteTimeout = 2500;
            // The 2.5 s timeouts apply to single operations. The timer aborts the whole request
            // after 4 s in total, and the finally block aborts it again to release the connection.
            using (new System.Threading.Timer(_ => { try { request.Abort(); } catch { } }, null, 4000, System.Threading.Timeout.Infinite)) {
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                    if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Created &&
                        response.StatusCode != HttpStatusCode.NoContent) return;
            }
        } catch { } finally { try { if (request != null) request.Abort(); } catch { } }
    }

    private static FileInfoNative Information(SafeFileHandle handle) {
        FileInfoNative info;
        if (!GetFileInformationByHandle(handle, out info)) throw new IOException("Optional diagnostics identity unavailable.");
        return info;
    }
    /// <summary>
    /// The 32768-character buffer covers the longest Win32 path. A return value of at least the
    /// capacity would mean the buffer was too small, so it is rejected.
    /// </summary>
    private static string FinalPath(SafeFileHandle handle) {
        var value = new StringBuilder(32768);
        uint length = GetFinalPathNameByHandleW(handle, value, (uint)value.Capacity, 0);
        FunnelContract.Require(length > 0 && length < value.Capacity);
        string result = value.ToString();
        // Only local \\?\ paths are accepted, and UNC forms are refused. Removing the 4-character
        // prefix leaves a path like "C:\x" that callers compare with their own canonical path.
        FunnelContract.Require(result.StartsWith(@"\\?\", StringComparison.Ordinal) &&
                               !result.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase));
        return result.Substring(4);
    }

    /// <summary>
    /// Holds open handles on the drive root and every directory down to the target. The handles
    /// omit delete sharing, so those directories cannot be renamed or removed while the object
    /// lives.
    /// </summary>
    private sealed class ProtectedRoot : IDisposable {
        private readonly string directory;
        private readonly List<SafeFileHandle> held = new List<SafeFileHandle>();
        private readonly HashSet<string> owners = new HashSet<string>(StringComparer.Ordinal)
            { "S-1-5-18", "S-1-5-32-544" };
        internal bool WasCreated { get; private set; }
        /// <summary>
        /// Owners start as LocalSystem and Administrators, and TrustedInstaller is added when its
        /// name resolves.
        /// </summary>
        private ProtectedRoot(string path) {
            directory = Canonical(path);
            try {
                owners.Add(new NTAccount("NT SERVICE", "TrustedInstaller")
                    .Translate(typeof(SecurityIdentifier)).Value);
            } catch (IdentityNotMappedException) {}
            try {
                // For "C:\A\B" this holds "C:\", then "C:\A", then "C:\A\B". Leaf is true only for
                // the last segment, because cursor is reassigned before the comparison argument is
                // evaluated.
                var cursor = directory.Substring(0, 3);
                Hold(cursor, false);
                foreach (var segment in directory.Substring(3).Split(new[] { '\\' }))
                    Hold(cursor = Path.Combine(cursor, segment),
                        string.Equals(cursor, directory, StringComparison.OrdinalIgnoreCase));
            } catch { Dispose(); throw; }
        }
        /// <summary>
        /// When the directory is missing and may be created, its parent chain is held and checked
        /// during CreateDirectoryW and released afterwards. The full chain, new directory included,
        /// is then opened again.
        /// </summary>
        internal static ProtectedRoot Open(string path, bool create) {
            path = Canonical(path);
            FunnelContract.Require(path.Length > 3);
            bool created = false;
            if (!Present(path)) {
                if (!create) return new ProtectedRoot(path) { WasCreated = false };
                using (new ProtectedRoot(Path.GetDirectoryName(path))) {
                    if (!CreateDirectoryW(path, IntPtr.Zero)) throw new IOException("Optional diagnostics directory unavailable.");
                    created = true;
                }
            }
            return new ProtectedRoot(path) { WasCreated = created };
        }
        /// <summary>
        /// The path must be absolute with a drive letter, and GetFullPath must give it back
        /// unchanged apart from trailing backslashes. "C:\x\..\y" becomes "C:\y" and is rejected,
        /// as are forward slashes.
        /// </summary>
        private static string Canonical(string path) {
            FunnelContract.Require(path != null && Regex.IsMatch(path, @"\A[A-Za-z]:\\") && path.IndexOf('"') < 0 &&
                                   path.IndexOf('\0') < 0);
            string full = Path.GetFullPath(path);
            if (full.Length > 3) full = full.TrimEnd('\\');
            string raw = path.TrimEnd('\\');
            FunnelContract.Require(string.Equals(raw, full.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
            return full;
        }
        private void Hold(string path, bool leaf) {
            // The requested rights are the Win32 list-directory, read-attributes and read-control
            // rights. Backup semantics allows a directory handle, and the open-reparse-point flag
            // opens a link itself rather than its target.
            var handle = CreateFileW(path, 0x00000001U | 0x00000080U | 0x00020000U, 3U /* FILE_SHARE_READ|WRITE */, IntPtr.Zero,
                3U /* OPEN_EXISTING */, 0x02000000U | 0x00200000U, IntPtr.Zero);
            try {
                if (handle.IsInvalid) throw new IOException("Optional diagnostics path unavailable.");
                var info = Information(handle);
                // Attribute 0x10 is a directory and 0x400 is a reparse point, so the handle must
                // name a real directory that is not a link. Its final path must also match, which
                // catches redirection.
                FunnelContract.Require((info.Attributes & 0x410) == 0x10 &&
                    string.Equals(FinalPath(handle), path, StringComparison.OrdinalIgnoreCase));
                CheckSecurity(Directory.GetAccessControl(path, AccessControlSections.Access |
                    AccessControlSections.Owner), leaf);
                held.Add(handle); handle = null;
            } finally { if (handle != null) handle.Dispose(); }
        }
        /// <summary>
        /// The owner must be trusted. No Allow rule that applies to this object may give a
        /// non-owner SID any of the listed rights, while Deny rules and inherit-only rules are
        /// ignored.
        /// </summary>
        private void CheckSecurity(FileSystemSecurity acl, bool leaf) {
            FunnelContract.Require(owners.Contains(acl.GetOwner(typeof(SecurityIdentifier)).Value));
            var writeRights = FileSystemRights.DeleteSubdirectoriesAndFiles |
                FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
            // Ancestors are only checked for rights that could remove or re-permission children.
            // The target and its files are also checked for write and delete rights.
            if (leaf) writeRights |= FileSystemRights.WriteData | FileSystemRights.AppendData |
                FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes |
                FileSystemRights.Delete;
            foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
                if (rule.AccessControlType == AccessControlType.Allow &&
                    (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 &&
                    (rule.FileSystemRights & writeRights) != 0 && !owners.Contains(rule.IdentityReference.Value))
                    throw new InvalidDataException("Optional diagnostics path is not protected.");
            }
        }
        /// <summary>
        /// Only the two known names and "funnel-" plus 32 lowercase hex digits plus ".tmp" may be
        /// joined to the directory, so no other name can reach the file system.
        /// </summary>
        private string Resolve(string name) {
            FunnelContract.Require(name == SourceName || name == ReceiptName ||
                                   Regex.IsMatch(name, @"\Afunnel-[0-9a-f]{32}\.tmp\z"));
            return Path.Combine(directory, name);
        }
        private void CheckFile(SafeFileHandle handle, string path, long maximum) {
            var info = Information(handle);
            // The size is built from the high and low 32-bit halves and then capped by the
            // caller's maximum.
            long size = ((long)info.SizeHigh << 32) | info.SizeLow;
            // The file must be a plain file with exactly one link, which rules out directories,
            // reparse points and hard links.
            FunnelContract.Require((info.Attributes & 0x410) == 0 && info.Links == 1 && size >= 0 && size <= maximum &&
                                   string.Equals(FinalPath(handle), path, StringComparison.OrdinalIgnoreCase));
            CheckSecurity(File.GetAccessControl(path, AccessControlSections.Access | AccessControlSections.Owner), true);
        }
        internal byte[] Read(string name, int maximum) {
            string path = Resolve(name);
            // Opened for read and read-control with read-only sharing, so no writer can change the
            // file while it is checked and read.
            var handle = CreateFileW(path, 0x80000000U | 0x00020000U, 1U, IntPtr.Zero, 3U, 0x00200000U,
                IntPtr.Zero);
            try {
                if (handle.IsInvalid) throw new IOException("Optional diagnostics metadata unavailable.");
                CheckFile(handle, path, maximum);
                using (var stream = new FileStream(handle, FileAccess.Read)) {
                    handle = null;
                    var data = new byte[stream.Length];
                    int offset = 0;
                    // Reads until the reported length is filled. A zero-byte read before that
                    // point means the file shrank, and it fails.
                    while (offset < data.Length) {
                        int count = stream.Read(data, offset, data.Length - offset);
                        FunnelContract.Require(count > 0); offset += count;
                    }
                    return data;
                }
            } finally { if (handle != null) handle.Dispose(); }
        }
        internal void CheckKnown(string name, Action<byte[]> validate) {
            string path = Resolve(name);
            if (Present(path)) validate(Read(name, 2048));
        }
        /// <summary>
        /// Content that fails validation throws before the delete, so unexpected files are left in
        /// place.
        /// </summary>
        internal void DeleteKnown(string name, Action<byte[]> validate) {
            string path = Resolve(name);
            if (!Present(path)) return;
            validate(Read(name, 2048)); File.Delete(path);
        }
        /// <summary>
        /// The new bytes are validated first. An existing target must pass validatePrior, or
        /// validate when none is given, before it is replaced.
        /// </summary>
        internal void WriteKnown(string name, byte[] bytes, Action<byte[]> validate,
                                 Action<byte[]> validatePrior = null) {
            validate(bytes);
            CheckKnown(name, validatePrior ?? validate);
            string path = Resolve(name);
            string temporary = Resolve("funnel-" + Guid.NewGuid().ToString("N") + ".tmp");
            bool removeTemp = false;
            try {
                // CreateNew fails if the random temporary name already exists. The checks run
                // before writing so a file with inherited weak permissions is never filled, and
                // again after the flush to disk.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) {
                    removeTemp = true;
                    CheckFile(stream.SafeFileHandle, temporary, 2048);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                    CheckFile(stream.SafeFileHandle, temporary, 2048);
                }
                const uint replace = 0x00000001U, writeThrough = 0x00000008U;
                // The rename replaces the target in one step, and write-through waits until it is
                // on disk. Readers therefore see either the old file or the new one, never partial
                // content.
                if (!MoveFileExW(temporary, path, replace | writeThrough))
                    throw new IOException("Optional diagnostics metadata could not be saved.");
                // Once moved, the temporary name no longer exists. The target is read back through
                // the checked path and validated again.
                removeTemp = false;
                validate(Read(name, 2048));
            } finally { if (removeTemp && File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Handles are released in reverse order, deepest directory first.
        /// </summary>
        public void Dispose() { for (int i = held.Count - 1; i >= 0; i--) held[i].Dispose(); held.Clear(); }
    }
}
