/*
 * Binds the running Lorvidex executable to the per-machine version store that installed it. Open
 * derives the installation root from the executable path, opens the store and its current
 * selection, and passes them to Validate. Validate checks that the selection is complete, points
 * at this executable, has the expected version, and that both fixed binaries still match their
 * manifest hashes and PE identity. On success, ownership of the root and selection moves to the
 * binding. Refresh repeats the validation against a freshly opened store under a lock and clears
 * the current identity once anything differs or fails. Dispose releases the held handles.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Lorvidex.InstallStorePrototype;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;

namespace Lorvidex.Updates {
internal sealed class UpdateInstallationBinding : IDisposable {
    readonly string executable;
    /// <summary>
    /// original is the identity from Open and never changes; current starts equal to it and is
    /// cleared for good once a refresh fails.
    /// </summary>
    readonly InstallationIdentity original;
    readonly object sync = new object();
    StoreRoot root;
    StoreSelection selected;
    InstallationIdentity current;
    bool disposed;
    /// <summary>
    /// Takes ownership of root and selected; Dispose releases them.
    /// </summary>
    UpdateInstallationBinding(StoreRoot root, StoreSelection selected, string executable, InstallationIdentity identity) {
        this.root = root; this.selected = selected; this.executable = executable; original = identity; current = identity;
    }
    internal static UpdateInstallationBinding OpenCurrent(string expectedVersion) {
        string executable;
        // MainModule.FileName gives the full path of the running executable.
        using (var process = Process.GetCurrentProcess()) executable = process.MainModule.FileName;
        return Open(executable, expectedVersion, StoreRoot.OpenPerMachine);
    }
    /// <summary>
    /// Expects root\versions\&lt;release&gt;\Lorvidex.exe, already in canonical local form, and
    /// returns root; a drive root, as in C:\versions\x\Lorvidex.exe, is refused.
    /// </summary>
    static string InstallationDirectory(string executable) {
        if (executable != HeldFile.CanonicalLocalPath(executable) || Path.GetFileName(executable) != "Lorvidex.exe")
            throw new InvalidDataException("A versioned Lorvidex application is required");
        string versions = Path.GetDirectoryName(executable), directory = Path.GetDirectoryName(versions);
        if (directory == null || Path.GetFileName(directory) != "versions")
            throw new InvalidDataException("Portable and legacy copies are not versioned installations");
        string root = Path.GetDirectoryName(directory);
        if (string.IsNullOrEmpty(root) || Path.GetPathRoot(root) == root)
            throw new InvalidDataException("Installation root is unavailable");
        return root;
    }
    static UpdateInstallationBinding Open(string executable, string expectedVersion, Func<string, StoreRoot> open) {
        UpdateTransportSpike.Rules.Version(expectedVersion);
        string installation = InstallationDirectory(executable);
        StoreRoot root = null;
        StoreSelection selected = null;
        try {
            root = open(installation); selected = VersionStore.ReadSelection(root);
            var identity = Validate(root, selected, executable, expectedVersion);
            var value = new UpdateInstallationBinding(root, selected, executable, identity);
            // Nulling the locals hands ownership to the binding, so the finally block disposes
            // them only when a step failed.
            root = null; selected = null; return value;
        } finally { selected?.Dispose(); root?.Dispose(); }
    }
    static InstallationIdentity Validate(StoreRoot root, StoreSelection selected, string executable, string expectedVersion) {
        // An interrupted update or broken history has to be reconciled before any binding is made.
        if (selected.IncompleteAttempt || selected.BrokenHistory) throw new InvalidDataException("Installation requires update reconciliation");
        if (selected.Version == null) throw new InvalidDataException("No complete installed release");
        // The running executable must be the one the selection points at, compared ignoring case.
        if (!string.Equals(root.Resolve(selected.RelativeExecutable), executable, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The running release is no longer selected");
        if (selected.Version != expectedVersion) throw new InvalidDataException("Running and installed versions differ");
        selected.Lease.Reverify();
        foreach (var relative in new[] { "Lorvidex.exe", "engine/Lorvidex.Core.exe" }) {
            // Single needs exactly one match, and the manifest constructor guarantees that both
            // fixed paths are present once.
            var file = selected.Lease.Manifest.Files.Single(f => f.Path == relative);
            using (var stream = root.OpenRead(root.Resolve("versions/" + selected.Lease.DirectoryName + "/" + relative), file.Length)) {
                // The read limit equals the manifest's largest allowed file length, and the bytes
                // are rehashed to detect changes since installation.
                var bytes = Codec.Read(stream, 256 * 1024 * 1024);
                if (bytes.LongLength != file.Length || Codec.Hash(bytes) != file.Sha256) throw new InvalidDataException("Installed bytes changed");
                // The PE data must also name Lorvidex, the expected machine type and a four-part
                // version equal to the expected one.
                var facts = PeFacts.Read(bytes);
                if (facts.ProductName != "Lorvidex" || facts.Machine != 0x8664 || facts.Version.ToString(4) != expectedVersion)
                    throw new InvalidDataException("Installed application identity differs");
            }
        }
        // The id combines the selection sequence and the manifest hash, so reselecting the same
        // version under a new sequence yields a different identity.
        var id = "lorvidex-store-v1:" + selected.SelectedSequence + ":" + selected.ManifestSha256;
        return new InstallationIdentity(id, root.PathName, selected.Version);
    }
    /// <summary>
    /// A volatile read lets callers see the latest value without taking the lock; null means the
    /// binding is no longer valid.
    /// </summary>
    internal InstallationIdentity Capture() { return Volatile.Read(ref current); }
    internal bool Refresh() {
        lock (sync) {
            if (disposed || current == null) return false;
            try {
                // A fresh root and selection are opened for each refresh and disposed afterwards,
                // leaving the held ones untouched.
                using (var candidate = ReopenRoot()) using (var selected = VersionStore.ReadSelection(candidate)) {
                    var identity = Validate(candidate, selected, executable, original.Version);
                    // A mismatch or any exception clears current, after which Capture returns null
                    // and Refresh keeps returning false.
                    if (!original.Matches(identity)) { current = null; return false; }
                    return true;
                }
            } catch { current = null; return false; }
        }
    }
    StoreRoot ReopenRoot() { return StoreRoot.OpenPerMachine(root.PathName); }
    /// <summary>
    /// Taking the lock keeps Dispose from running during a Refresh, and a second call does nothing.
    /// </summary>
    public void Dispose() {
        lock (sync) {
            if (disposed) return;
            disposed = true; current = null; selected.Dispose(); selected = null; root.Dispose(); root = null;
        }
    }
}
}
