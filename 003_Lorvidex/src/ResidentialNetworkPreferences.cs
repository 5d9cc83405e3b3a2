/*
 * Stores the user's choice about residential network sharing in two small JSON files inside a
 * private folder and reads it back under strict checks. ResidentialNetworkPreferences holds a lock
 * file for each operation and checks that the files are plain, single-link local files. It writes
 * through a temporary file that is then moved or replaced into place. Every read yields a snapshot
 * whose Revision is a SHA-256 over both files. TryEnable writes only when the caller passes the
 * revision it last saw and sharing is still off, while TryDisable removes the flag or at least
 * sets it to false. Anything that cannot be verified reads as "unknown" rather than "off".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Controls;
using System.Windows;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Lorvidex.UpdatePrototype;
using UpdateTransportSpike;
using Lorvidex.UpdateVerifierSpike;

namespace Lorvidex {
    /// <summary>Official sharing terms linked to one verified product release.</summary>
    internal sealed class ResidentialNetworkRelease {
        /// <summary>Non-authoritative message selector for the testing candidate only.</summary>
        internal const string CandidateConsentVersion = "lorvidex-us-sharing-2026-09-11-v1";
        internal readonly bool Available;
        internal readonly string ConsentVersion;
        internal readonly string Notice;
        internal ResidentialNetworkRelease(bool available, string consentVersion, string notice) {
            // True only when the caller asked for availability and both the consent version and
            // the notice are non-blank.
            Available = available && !string.IsNullOrWhiteSpace(consentVersion)
                && !string.IsNullOrWhiteSpace(notice);
            ConsentVersion = consentVersion ?? "";
            Notice = notice ?? "";
        }
        /// <summary>
        /// Always reports the release as unavailable, with an empty notice.
        /// </summary>
        internal static ResidentialNetworkRelease Current() {
            return new ResidentialNetworkRelease(false, CandidateConsentVersion, "");
        }
    }

    /// <summary>
    /// Result of one read: Permission is "on", "off" or "unknown", and Revision is the fingerprint
    /// of the files as read, or empty when reading failed before they were fingerprinted.
    /// </summary>
    internal sealed class ResidentialNetworkPreferenceSnapshot {
        internal readonly string Permission;
        internal readonly string ConsentVersion;
        internal readonly string AcceptedAt;
        internal readonly string Revision;
        internal readonly string Notice;
        internal readonly bool InvitationDismissed;
        internal ResidentialNetworkPreferenceSnapshot(string permission, string version,
                string accepted, string revision, bool dismissed, string notice) {
            Permission = permission;
            ConsentVersion = version;
            AcceptedAt = accepted;
            Revision = revision;
            InvitationDismissed = dismissed;
            Notice = notice;
        }
    }

    internal sealed class ResidentialNetworkPreferences {
        private readonly string folder;
        private readonly string flag;
        private readonly string metadata;
        private readonly string gate;
        /// <summary>
        /// Size limits for the flag file and the UI metadata file; Bytes and AtomicWrite both
        /// enforce them, choosing the limit by which file is addressed.
        /// </summary>
        internal const int MaximumFlagBytes = 4096;
        internal const int MaximumUiBytes = 1024;
        /// <summary>
        /// Called with a named point (before-flush, metadata-publish, flag-publish, flag-delete);
        /// throwing from it stops the operation at that step.
        /// </summary>
        internal Action<string> StorageFaultForTests { get; set; }
        internal ResidentialNetworkPreferences(string directory) {
            folder = directory ?? "";
            flag = Path.Combine(folder, "resnet-enabled.json");
            metadata = Path.Combine(folder, "resnet-ui.json");
            gate = Path.Combine(folder, "resnet-ui.lock");
        }
        private void Fault(string point) {
            Action<string> action = StorageFaultForTests;
            if (action != null) { action(point); }
        }
        /// <summary>
        /// Checks the folder through StageFiles and then each of the three files; a missing file
        /// passes and an unsafe one throws.
        /// </summary>
        private void ValidateLocation() {
            StageFiles.ValidateRoot(folder);
            string[] names = { flag, metadata, gate };
            foreach (string name in names) { CheckFile(name); }
        }
        /// <summary>
        /// Opens a handle only to inspect the file. The two listed error codes mean the file or its
        /// folder is absent and give false, and any other open failure throws. An existing file
        /// must have exactly one link, none of the masked attribute bits and a final path equal to
        /// the requested one apart from case.
        /// </summary>
        private static bool CheckFile(string path) {
            using (SafeFileHandle handle = Native.CreateFileW(path, 0x00000080u, 0x00000007u,
                    IntPtr.Zero, 3, 0x00200000u, IntPtr.Zero)) {
                if (handle.IsInvalid) {
                    int error = Marshal.GetLastWin32Error();
                    if (error==2 || error==3) { return false; }
                    throw new IOException("The sharing preference file cannot be checked.");
                }
                Native.FileInfo info = Native.Information(handle);
                if (info.Links != 1 || (info.Attributes&0x410)!=0
                    || !String.Equals(Native.FinalPath(handle), path, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("Use ordinary, unlinked local sharing preference files.");
                }
                return true;
            }
        }
        /// <summary>
        /// Opens the lock file for the whole operation; callers keep the returned stream in a using
        /// block, so the lock lasts until it is disposed. In read mode a missing lock gives null,
        /// which using accepts, so reads still proceed before any writer has created it. The lock
        /// must be empty and pass the same link, attribute and path checks as the data files.
        /// </summary>
        private FileStream Lock(bool create) {
            SafeFileHandle handle = Native.CreateFileW(gate, create ? 0xC0000000u : 0x80000000u,
                0, IntPtr.Zero, create ? 4U : 3U, 0x00200000u, IntPtr.Zero);
            if (handle.IsInvalid) {
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                if (!create && (error==2 || error==3)) { return null; }
                throw new IOException("Another sharing preference operation is active, or its lock is unavailable.");
            }
            try {
                Native.FileInfo info = Native.Information(handle);
                if (info.Links != 1 || (info.Attributes&0x410)!=0 || info.SizeHigh != 0 || info.SizeLow != 0
                    || !String.Equals(Native.FinalPath(handle), gate, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("The sharing preference lock is not safe.");
                }
                FileStream stream = new FileStream(handle, create ? FileAccess.ReadWrite : FileAccess.Read);
                // The stream now owns the handle; clearing the local stops the finally block from
                // closing it, while any failure above still closes it there.
                handle = null;
                return stream;
            } finally { if (handle != null) { handle.Dispose(); } }
        }
        /// <summary>
        /// Returns null for an absent file, which Fingerprint and Snapshot treat as not saved; the
        /// size limit is checked on the held file before reading.
        /// </summary>
        private byte[] Bytes(string path, int maximum) {
            if (!CheckFile(path)) { return null; }
            using (HeldFile file = HeldFile.Open(folder, path)) {
                if (file.Length>maximum) { throw new InvalidDataException("Sharing preferences exceed the size limit."); }
                return file.ReadAll();
            }
        }
        /// <summary>
        /// Hashes each part as a 32-bit length followed by its bytes, with -1 standing for a
        /// missing file. A missing file and an empty one, or bytes shifted from one file to the
        /// other, therefore give different revisions. For example, no flag and a 40-byte metadata
        /// file hash as -1, then 40, then those 40 bytes.
        /// </summary>
        private static string Fingerprint(byte[] flagBytes, byte[] uiBytes) {
            using (MemoryStream material = new MemoryStream()) {
                using (BinaryWriter writer = new BinaryWriter(material, Utf8, true)) {
                    byte[][] groups = { flagBytes, uiBytes };
                    foreach (byte[] group in groups) {
                        writer.Write(group==null?-1:group.Length);
                        if (group != null) { writer.Write(group); }
                    }
                    writer.Flush();
                }
                using (SHA256 hash = SHA256.Create()) {
                    return BitConverter.ToString(hash.ComputeHash(material.ToArray())).Replace("-", "").ToLowerInvariant();
                }
            }
        }
        /// <summary>
        /// Exactly 32 lowercase hex digits, the form Advance writes.
        /// </summary>
        private static bool Id(string value) {
            return value != null && Regex.IsMatch(value, "\\A[a-f0-9]{32}\\z");
        }
        /// <summary>
        /// At most 128 characters, with no surrounding whitespace and no control characters; the
        /// strict encoder throws on an unpaired surrogate, which turns into false.
        /// </summary>
        private static bool Version(string value) {
            if (String.IsNullOrWhiteSpace(value) || value.Length > 128 || value != value.Trim()
                || value.Any(Char.IsControl)) { return false; }
            try { Utf8.GetByteCount(value); return true; } catch (EncoderFallbackException) { return false; }
        }
        /// <summary>
        /// Accepts only UTC in round-trip form: seconds required, up to seven fraction digits, Z or
        /// +00:00, and not later than now. The "O" text TryEnable writes, ending like :00.0000000Z,
        /// passes.
        /// </summary>
        private static bool Timestamp(string value) {
            DateTimeOffset parsed;
            return value != null && Regex.IsMatch(value, "\\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(\\.[0-9]{1,7})?(Z|\\+00:00)\\z")
                && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)
                && parsed.Offset == TimeSpan.Zero && parsed <= DateTimeOffset.UtcNow;
        }
        /// <summary>
        /// The key set must be exactly the given names, no more and no fewer.
        /// </summary>
        private static void Keys(Dictionary<string, object> values, params string[] names) {
            if (values.Count != names.Length || names.Any(name => !values.ContainsKey(name))) {
                throw new InvalidDataException("Sharing preferences use an unsupported format.");
            }
        }
        /// <summary>
        /// A missing metadata file means the invitation is not dismissed. A present one must hold
        /// exactly schema 1, a 32-hex revision and a boolean; FlatJson returns integers as long,
        /// hence the long checks.
        /// </summary>
        private static bool Dismissed(byte[] bytes) {
            if (bytes == null) { return false; }
            Dictionary<string, object> values = FlatJson.Read(bytes);
            Keys(values, "schema", "revision", "dismissed");
            if (!(values["schema"] is long) || (long)values["schema"] != 1
                || !(values["revision"] is string) || !Id((string)values["revision"])
                || !(values["dismissed"] is bool)) {
                throw new InvalidDataException("The saved invitation choice could not be verified.");
            }
            return (bool)values["dismissed"];
        }
        /// <summary>
        /// Revision is computed before any parsing, so even an "unknown" snapshot carries the
        /// fingerprint of what is on disk. Any parsing failure yields "unknown" and keeps the
        /// dismissed value if it was read before the failure. A flag of exactly {"enabled":false}
        /// is plain "off"; every other flag needs exactly enabled, consent_version and accepted_at,
        /// each with a valid value.
        /// </summary>
        private ResidentialNetworkPreferenceSnapshot Snapshot(byte[] flagBytes, byte[] uiBytes) {
            string revision = Fingerprint(flagBytes, uiBytes);
            bool dismissed = false;
            try {
                dismissed = Dismissed(uiBytes);
                if (flagBytes == null) {
                    return new ResidentialNetworkPreferenceSnapshot("off", "", "", revision, dismissed,
                        "No sharing permission is requested. Running status is unavailable.");
                }
                Dictionary<string, object> values = FlatJson.Read(flagBytes);
                object enabled;
                if (!values.TryGetValue("enabled", out enabled) || !(enabled is bool)) {
                    throw new InvalidDataException("The saved sharing permission could not be verified.");
                }
                // This single-key false form is what TryDisable writes when it cannot delete the
                // flag.
                if (!(bool)enabled && values.Count == 1) {
                    return new ResidentialNetworkPreferenceSnapshot("off", "", "", revision, dismissed,
                        "Sharing permission is off. Running status is unavailable.");
                }
                Keys(values, "enabled", "consent_version", "accepted_at");
                if (!(values["consent_version"] is string) || !Version((string)values["consent_version"])
                    || !(values["accepted_at"] is string) || !Timestamp((string)values["accepted_at"])) {
                    throw new InvalidDataException("The saved consent version or time could not be verified.");
                }
                return new ResidentialNetworkPreferenceSnapshot((bool)enabled ? "on" : "off",
                    (string)values["consent_version"], (string)values["accepted_at"], revision, dismissed,
                    (bool)enabled ? "Sharing is requested; running status is unverified."
                        : "Sharing permission is off. Running status is unavailable.");
            } catch (Exception) {
                return new ResidentialNetworkPreferenceSnapshot("unknown", "", "", revision, dismissed,
                    "Saved sharing permission could not be verified. Do not assume sharing is off;"
                        + " choose Disable to remove the request.");
            }
        }
        /// <summary>
        /// Callers run this while holding the lock, so both files come from one state.
        /// </summary>
        private ResidentialNetworkPreferenceSnapshot ReadHeld() {
            return Snapshot(Bytes(flag, MaximumFlagBytes), Bytes(metadata, MaximumUiBytes));
        }
        /// <summary>
        /// A missing folder reads as off, with the fingerprint of two missing files, and that
        /// fingerprint can serve as TryEnable's expected revision. Any failure in checking, storage
        /// or locking reads as "unknown" with an empty revision, which TryEnable's format check
        /// rejects.
        /// </summary>
        internal ResidentialNetworkPreferenceSnapshot Read() {
            try {
                ValidateLocation();
                if (!Directory.Exists(folder)) { return Snapshot(null, null); }
                using (Lorvidex.Updates.PrivateUpdateStorage.OpenExisting(folder))
                using (FileStream held = Lock(false)) { return ReadHeld(); }
            } catch (Exception) {
                return new ResidentialNetworkPreferenceSnapshot("unknown", "", "", "", false,
                    "Sharing preferences are unavailable or unsafe. Running status cannot be confirmed.");
            }
        }
        private static byte[] Encode(Dictionary<string, object> values) {
            return Utf8.GetBytes(new JavaScriptSerializer().Serialize(values));
        }
        /// <summary>
        /// Publishes bytes by writing a temporary file, flushing it, checking it, then moving it
        /// over the target. The temporary file is removed whenever publishing did not consume it.
        /// </summary>
        private void AtomicWrite(string path, byte[] bytes, string fault) {
            if (bytes.Length>(path==flag?MaximumFlagBytes:MaximumUiBytes)) {
                throw new InvalidDataException("Sharing preferences exceed the size limit.");
            }
            // The temporary file has a random 8-hex-digit name in the same folder, so the final
            // move or replace stays within one directory.
            string temp = Path.Combine(folder, Guid.NewGuid().ToString("N").Substring(0, 8)+".rn");
            bool published = false;
            try {
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    // Set only after CreateNew succeeds, so the finally block never deletes a file
                    // this call did not create.
                    published = true;
                    stream.Write(bytes, 0, bytes.Length); Fault("before-flush"); stream.Flush(true);
                    // The temporary file is checked through the handle still open for writing,
                    // after its bytes are on disk.
                    Native.FileInfo info = Native.Information(stream.SafeFileHandle);
                    if (info.Links != 1 || (info.Attributes & 0x410) != 0
                        || !String.Equals(Native.FinalPath(stream.SafeFileHandle), temp, StringComparison.OrdinalIgnoreCase)) {
                        throw new InvalidDataException("Temporary sharing preferences changed.");
                    }
                }
                // The folder and the target are checked again just before publishing, and an
                // unsafe existing target throws here. The second CheckFile picks Replace when the
                // target exists and Move when it does not.
                StageFiles.ValidateRoot(folder); CheckFile(path); Fault(fault);
                if (CheckFile(path)) { File.Replace(temp, path, null); }
                else { File.Move(temp, path); }
            } finally { if (published && CheckFile(temp)) { File.Delete(temp); } }
        }
        /// <summary>
        /// Writes new metadata with a fresh random revision, which changes the fingerprint, so any
        /// revision a caller read earlier no longer matches.
        /// </summary>
        private void Advance(bool dismissed) {
            AtomicWrite(metadata, Encode(new Dictionary<string, object> {
                { "schema", 1 }, { "revision", Guid.NewGuid().ToString("N") }, { "dismissed", dismissed } }),
                "metadata-publish");
        }
        internal bool TryEnable(string expectedRevision, string consentVersion, DateTimeOffset acceptedAt,
                out string notice) {
            notice = "The sharing request could not be saved. No running status is available.";
            // Before touching the disk, rejects a revision that is not 64 lowercase hex digits, an
            // invalid consent version or an acceptance time in the future.
            if (expectedRevision == null || !Regex.IsMatch(expectedRevision, "\\A[a-f0-9]{64}\\z")
                || !Version(consentVersion) || acceptedAt.ToUniversalTime() > DateTimeOffset.UtcNow) {
                notice = "Review the current consent, acceptance time and saved choice before enabling.";
                return false;
            }
            try {
                ValidateLocation();
                using (Lorvidex.Updates.PrivateUpdateStorage.OpenOrCreate(folder))
                using (FileStream held = Lock(true)) {
                    // Re-reads under the lock; enabling proceeds only if permission is off and the
                    // fingerprint still equals the caller's, so an enable based on an older read
                    // is refused.
                    ResidentialNetworkPreferenceSnapshot current = ReadHeld();
                    if (current.Permission != "off" || current.Revision != expectedRevision) {
                        notice = "The saved choice is already on, changed or could not be verified. Review it again; nothing was enabled.";
                        return false;
                    }
                    // Metadata is rewritten first, keeping the dismissed choice, so the revision
                    // changes even if the flag write that follows fails.
                    Advance(current.InvitationDismissed);
                    AtomicWrite(flag, Encode(new Dictionary<string, object> { { "enabled", true },
                        { "consent_version", consentVersion },
                        { "accepted_at", acceptedAt.UtcDateTime.ToString("O", CultureInfo.InvariantCulture) } }),
                        "flag-publish");
                    notice = "Sharing is requested; running status is unverified.";
                    return true;
                }
            } catch (Exception) {
                notice = "Saving sharing permission was not confirmed. Check the saved choice before retrying;"
                    + " running status is unavailable.";
                return false;
            }
        }
        /// <summary>
        /// Before locking it checks only the folder, the flag and the lock, so an unusable metadata
        /// file does not stop the flag from being removed. It returns true only when the flag is
        /// gone or set to false and the new revision was saved. If even the fallback write fails,
        /// the outer catch returns false with the first notice.
        /// </summary>
        internal bool TryDisable(out string notice) {
            notice = "Sharing permission could not be removed. The component may still be active.";
            try {
                StageFiles.ValidateRoot(folder);
                CheckFile(flag); CheckFile(gate);
                using (Lorvidex.Updates.PrivateUpdateStorage.OpenOrCreate(folder))
                using (FileStream held = Lock(true)) {
                    bool revision = true;
                    // A failed revision write is remembered rather than stopping the disable.
                    try { Advance(true); } catch (Exception) { revision = false; }
                    try {
                        Fault("flag-delete"); if (CheckFile(flag)) { File.Delete(flag); }
                        // Confirms that the flag is really gone before reporting removal.
                        if (CheckFile(flag)) { throw new IOException("The sharing flag remains present."); }
                        notice = revision ? "Sharing permission was removed. Actual shutdown is not yet verified."
                            : "Sharing permission was removed, but its opt-out revision could not be saved."
                                + " Recheck preferences before enabling; shutdown is unverified.";
                        return revision;
                    } catch (Exception) {
                        // Fallback that overwrites the flag with the single-key false form, which
                        // Snapshot reads as off.
                        AtomicWrite(flag, Utf8.GetBytes("{\"enabled\":false}"), "flag-publish");
                        notice = revision ? "Sharing permission was set to false because its file could not be removed."
                                + " Actual shutdown is not yet verified."
                            : "Sharing permission was set to false, but its opt-out revision could not be saved."
                                + " Recheck preferences before enabling; shutdown is unverified.";
                        return revision;
                    }
                }
            } catch (Exception) { return false; }
        }
        /// <summary>
        /// Only rewrites the metadata with dismissed set; the flag file is left as it is.
        /// </summary>
        internal bool TryDismissInvitation(out string notice) {
            notice = "The invitation choice could not be saved.";
            try {
                ValidateLocation();
                using (Lorvidex.Updates.PrivateUpdateStorage.OpenOrCreate(folder))
                using (FileStream held = Lock(true)) { Advance(true);
                    notice = "The invitation is dismissed. No sharing permission was created."; return true; }
            } catch (Exception) { return false; }
        }
        /// <summary>
        /// Strict UTF-8 without BOM: decoding invalid bytes or encoding an unpaired surrogate
        /// throws.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Parses one flat JSON object whose values are strings, true, false or non-negative
        /// integers, which it returns as long. Nesting, null, arrays, negative numbers, fractions,
        /// duplicate keys and any text after the closing brace are rejected.
        /// </summary>
        private sealed class FlatJson {
            private readonly string text;
            private int at;
            private FlatJson(byte[] bytes) { text = Utf8.GetString(bytes); }
            private static void Invalid() { throw new InvalidDataException("Invalid sharing preference JSON."); }
            private void Space() { while (at < text.Length && " \r\n\t".IndexOf(text[at]) >= 0) { at++; } }
            private char Take() { if (at >= text.Length) { Invalid(); } return text[at++]; }
            private void Need(char wanted) { Space(); if (Take() != wanted) { Invalid(); } }
            private string Quoted() {
                Need('"'); StringBuilder result = new StringBuilder();
                while (true) {
                    char value = Take();
                    if (value == '"') { break; }
                    if (value < ' ') { Invalid(); }
                    if (value == '\\') {
                        value = Take();
                        switch (value) {
                            case '"': case '/': case '\\': result.Append(value); break;
                            case 'b': result.Append('\b'); break; case 'f': result.Append('\f'); break;
                            case 'n': result.Append('\n'); break; case 'r': result.Append('\r'); break;
                            case 't': result.Append('\t'); break;
                            // Four hex digits become one UTF-16 unit; a lone surrogate half is
                            // accepted here and caught by the byte count after the string ends.
                            case 'u': {
                                int code = 0;
                                for (int i = 0; i < 4; i++) {
                                    char digit = Take();
                                    int number = digit >= '0' && digit <= '9' ? digit - '0'
                                        : digit >= 'a' && digit <= 'f' ? digit - 'a' + 10
                                        : digit >= 'A' && digit <= 'F' ? digit - 'A' + 10 : -1;
                                    if (number < 0) { Invalid(); }
                                    code = code * 16 + number;
                                }
                                result.Append((char)code); break;
                            }
                            default: Invalid(); break;
                        }
                    } else { result.Append(value); }
                }
                string parsed = result.ToString();
                // Encoding the result with the strict encoder throws if an escape left an unpaired
                // surrogate.
                Utf8.GetByteCount(parsed); return parsed;
            }
            private object Value() {
                Space();
                if (at < text.Length && text[at] == '"') { return Quoted(); }
                // true and false are matched as prefixes; anything stuck after them fails at the
                // separator check in Object.
                if (at + 4 <= text.Length && text.Substring(at, 4) == "true") { at += 4; return true; }
                if (at + 5 <= text.Length && text.Substring(at, 5) == "false") { at += 5; return false; }
                int start = at;
                while (at < text.Length && text[at] >= '0' && text[at] <= '9') { at++; }
                long number = 0;
                // Leading zeros are refused, so "0" is valid but "01" is not; a value above
                // Int64.MaxValue fails TryParse and is invalid.
                if (at == start || (at - start > 1 && text[start] == '0')
                    || !Int64.TryParse(text.Substring(start, at - start), NumberStyles.None,
                        CultureInfo.InvariantCulture, out number)) { Invalid(); }
                return number;
            }
            private Dictionary<string, object> Object() {
                Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
                Need('{'); Space();
                if (at < text.Length && text[at] == '}') { at++; }
                else {
                    while (true) {
                        string key = Quoted(); Need(':'); object value = Value();
                        if (result.ContainsKey(key)) { Invalid(); }
                        result.Add(key, value); Space();
                        char next = Take();
                        if (next == '}') { break; }
                        if (next != ',') { Invalid(); }
                    }
                }
                // Only whitespace may follow the object.
                Space(); if (at != text.Length) { Invalid(); }
                return result;
            }
            internal static Dictionary<string, object> Read(byte[] bytes) { return new FlatJson(bytes).Object(); }
        }
    }

    /// <summary>Preserved remote policy shape with no limiter or injection path.</summary>
    internal sealed class ResidentialNetworkReportedPolicy {
        internal readonly long RateBytesPerSecond;
        internal readonly long DayBytes;
        internal readonly long MonthBytes;
        /// <summary>
        /// Stores the three values exactly as given, without range checks.
        /// </summary>
        internal ResidentialNetworkReportedPolicy(long rate, long day, long month) {
            RateBytesPerSecond = rate;
            DayBytes = day;
            MonthBytes = month;
        }
    }
}
