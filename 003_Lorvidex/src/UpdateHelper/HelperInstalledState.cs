/*
 * Holds one helper request together with the per-machine version store and selection it names. The
 * constructor checks that selection against the request's installation version, its identity
 * string and its parent image path. Later calls reopen the store and verify again without touching
 * the held copies. CaptureValidated confirms the original selection still holds,
 * InstalledPayloadMatches looks for a newer verified selection, and VerifyRunningHelper ties this
 * process's image and config to the selected manifest. Every method except BelongsTo takes one
 * lock, and the invalid flag, once set, stays set.
 */
using System;
using System.IO;
using System.Linq;
using Lorvidex.HandoffSpike;
using Lorvidex.InstallStorePrototype;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;

namespace Lorvidex.UpdateHelper {
    internal sealed class HelperInstalledState : IDisposable {
        /// <summary>
        /// Reference identity: a different instance with equal contents does not belong.
        /// </summary>
        internal bool BelongsTo(Request value) { return object.ReferenceEquals(request, value); }

        /// <summary>
        /// Opening goes through a delegate so that every recheck reopens the store exactly as
        /// construction did.
        /// </summary>
        internal HelperInstalledState(Request request)
            : this(request, folder => StoreRoot.OpenPerMachine(folder)) {
        }

        private readonly object sync = new object();
        private readonly Request request;
        private readonly Func<string, StoreRoot> open;
        private StoreRoot root;
        private StoreSelection selected;
        /// <summary>
        /// Latches on dispose or on a failed CaptureValidated and is never cleared.
        /// </summary>
        private bool invalid;
        private bool disposed;

        private HelperInstalledState(Request request, Func<string, StoreRoot> open) {
            if (request == null) throw new ArgumentNullException("request");
            request.Validate(); this.request = request; this.open = open;
            // If any step throws, Dispose releases whatever was already opened before the
            // exception is rethrown.
            try {
                root = open(request.Installation.Directory);
                selected = VersionStore.ReadSelection(root);
                ValidateOriginal(root, selected);
            } catch { Dispose(); throw; }
        }

        private static void VerifySelected(StoreRoot root, StoreSelection selected, string version) {
            if (selected.IncompleteAttempt || selected.BrokenHistory || selected.Version != version || selected.Lease == null)
                throw new InvalidDataException("Installed selection is incomplete or differs");
            selected.Lease.Reverify();
            foreach (string name in new[]{ "Lorvidex.exe", "engine/Lorvidex.Core.exe" }) {
                // Single throws if a name is listed zero times or more than once, and callers
                // treat that as a failed check.
                var entry = selected.Lease.Manifest.Files.Single(f => f.Path == name);
                string path = root.Resolve("versions/" + selected.Lease.DirectoryName + "/" + name);
                using (var stream = root.OpenRead(path, entry.Length)) {
                    // 268435456 bytes is a 256 MiB read cap.
                    byte[] bytes = Codec.Read(stream, 268435456);
                    if (bytes.LongLength != entry.Length || Codec.Hash(bytes) != entry.Sha256)
                        throw new InvalidDataException("Installed application bytes differ");
                    var facts = UpdateVerifierSpike.PeFacts.Read(bytes);
                    // The PE version is compared in four-part form, so the expected version must
                    // be written that way.
                    if (facts.ProductName != "Lorvidex" || facts.Machine != 0x8664 || facts.Version.ToString(4) != version)
                        throw new InvalidDataException("Installed application PE identity differs");
                }
            }
        }

        private void ValidateOriginal(StoreRoot root, StoreSelection selected) {
            VerifySelected(root, selected, request.Installation.Version);
            // For example, sequence 7 and manifest hash H must give exactly
            // "lorvidex-store-v1:7:H". The resolved executable must also equal the parent image
            // path, ignoring case.
            if (("lorvidex-store-v1:" + selected.SelectedSequence + ":" + selected.ManifestSha256) != request.Installation.Identity
                || !string.Equals(root.Resolve(selected.RelativeExecutable), request.Parent.ImagePath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Helper request does not identify the selected parent installation");
        }

        internal InstallationIdentity CaptureValidated() {
            lock (sync) {
                // After a failure or dispose, this returns null without rereading disk.
                if (disposed || invalid) return null;
                try {
                    // The fresh root and selection are disposed here, and the held root and
                    // selected are left unchanged.
                    using (var fresh = open(request.Installation.Directory))
                    using (var next = VersionStore.ReadSelection(fresh)) ValidateOriginal(fresh, next);
                    return request.Installation;
                } catch { invalid = true; return null; }
            }
        }

        internal bool InstalledPayloadMatches(string version) {
            lock (sync) {
                if (disposed) return false;
                System.Version parsed, parent;
                if (!System.Version.TryParse(version, out parsed) || !Verifier.FourPart(parsed) || parsed.ToString(4) != version
                    || !System.Version.TryParse(request.Installation.Version, out parent) || parsed <= parent) return false;
                try {
                    using (var fresh = open(request.Installation.Directory))
                    using (var next = VersionStore.ReadSelection(fresh)) {
                        VerifySelected(fresh, next, version);
                        // A match requires a later sequence and a different manifest hash than the
                        // original selection. Any exception returns false without latching
                        // invalid.
                        return next.SelectedSequence > selected.SelectedSequence && next.ManifestSha256 != selected.ManifestSha256;
                    }
                } catch { return false; }
            }
        }

        internal RunningHelperIdentity VerifyRunningHelper(HelperRequestFile file, HelperImagePolicy policy) {
            lock (sync) {
                // CaptureValidated is re-entered under the same lock, which a Monitor allows.
                if (file == null || policy == null || !object.ReferenceEquals(file.Declaration.Value, request) || CaptureValidated() == null)
                    throw new InvalidDataException("Helper request or installation no longer current");
                file.AssertUnchanged();
                string path;
                using (var current = System.Diagnostics.Process.GetCurrentProcess()) path = current.MainModule.FileName;
                string folder = System.IO.Path.GetDirectoryName(file.PathName);
                string helperPath = System.IO.Path.Combine(folder, "Lorvidex.UpdateHelper.exe");
                // The running image must be the helper executable beside the request file,
                // compared ignoring case.
                if (!string.Equals(path, helperPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Running helper is not the admitted job image");
                ReleaseFile helper = selected.Lease.Manifest.Files.SingleOrDefault(f => f.Path == "Lorvidex.UpdateHelper.exe");
                ReleaseFile config = selected.Lease.Manifest.Files.SingleOrDefault(f => f.Path == "Lorvidex.UpdateHelper.exe.config");
                // The selected manifest must list a helper of 1 byte to 8 MiB and a config with
                // the fixed hash.
                if (helper == null || helper.Length < 1 || helper.Length > 8388608
                    || config == null || config.Sha256 != "868065ca606b6a2294994d11952a649cfd4dc49086d65313c170a37f6f4df980")
                    throw new InvalidDataException("Selected helper identity unavailable");
                HeldFile heldConfig = null; UpdateVerifierSpike.VerifiedFileLease lease = null;
                try {
                    // The config is held open while its length and hash are checked, and it stays
                    // held inside the returned identity.
                    heldConfig = HeldFile.Open(folder, helperPath + ".config");
                    if (heldConfig.Length != config.Length || Codec.Hash(heldConfig.ReadAll()) != "868065ca606b6a2294994d11952a649cfd4dc49086d65313c170a37f6f4df980")
                        throw new InvalidDataException("Running helper configuration differs");
                    lease = new UpdateVerifierSpike.Verifier().Verify(folder,
                        helperPath, new UpdateVerifierSpike.TransferExpectation{ Length = helper.Length, Sha256 = helper.Sha256, Version = new System.Version(request.Installation.Version) }, policy.Trust());
                    var installation = new RunningHelperIdentity(lease, heldConfig);
                    // Nulling the locals hands ownership to the returned identity, so the finally
                    // block disposes only on failure.
                    lease = null; heldConfig = null;
                    return installation;
                } finally { if (lease != null) lease.Dispose(); if (heldConfig != null) heldConfig.Dispose(); }
            }
        }

        public void Dispose() {
            lock (sync) {
                // Repeated calls return early, and setting invalid also shuts off
                // CaptureValidated.
                if (disposed) return; disposed = true; invalid = true;
                if (selected != null) { selected.Dispose(); selected = null; }
                if (root != null) { root.Dispose(); root = null; }
            }
        }
    }
}
