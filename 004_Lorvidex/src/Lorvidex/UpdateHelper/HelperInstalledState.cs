using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Lorvidex.HandoffSpike;
using Lorvidex.InstallStorePrototype;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;

namespace Lorvidex.UpdateHelper
{
    internal sealed class HelperInstalledState : IDisposable
    {
        internal bool BelongsTo(Request value) { return object.ReferenceEquals(request, value); }

        internal HelperInstalledState(Request request) : this(request, StoreRoot.OpenPerMachine) { }
        private readonly object sync = new object();
        private readonly Request request;
        private readonly Func<string, StoreRoot> open;
        private StoreRoot root;
        private StoreSelection selected;
        private bool invalid;
        private bool disposed;

        private HelperInstalledState(Request request, Func<string, StoreRoot> open) {
            if (request == null) throw new ArgumentNullException("request");
            request.Validate();
            this.request = request;
            this.open = open;
            try {
                root = open(request.Installation.Directory);
                selected = VersionStore.ReadSelection(root);
                ValidateOriginal(root, selected);
            } catch {
                Dispose();
                throw;
            }
        }
        private static void VerifySelected(StoreRoot root, StoreSelection selected, string version) {
            if (selected.IncompleteAttempt || selected.BrokenHistory || selected.Version != version || selected.Lease == null)
                throw new InvalidDataException("Installed selection is incomplete or differs");
            selected.Lease.Reverify();
            foreach (string name in new[] { "Lorvidex.exe", "engine/Lorvidex.Core.exe" }) {
                ReleaseFile file = selected.Lease.Manifest.Files.Single(f => f.Path == name);
                using (FileStream input = root.OpenRead(root.Resolve("versions/" + selected.Lease.DirectoryName + "/" + name), file.Length)) {
                    byte[] bytes = Codec.Read(input, 268435456);
                    if (bytes.LongLength != file.Length || Codec.Hash(bytes) != file.Sha256) throw new InvalidDataException("Installed application bytes differ");
                    PeFacts facts = PeFacts.Read(bytes);
                    if (facts.ProductName != "Lorvidex" || facts.Machine != 0x8664 || facts.Version.ToString(4) != version)
                        throw new InvalidDataException("Installed application PE identity differs");
                }
            }
        }
        private void ValidateOriginal(StoreRoot root, StoreSelection selected) {
            VerifySelected(root, selected, request.Installation.Version);
            if ("lorvidex-store-v1:" + selected.SelectedSequence + ":" + selected.ManifestSha256 != request.Installation.Identity ||
                string.Equals(root.Resolve(selected.RelativeExecutable), request.Parent.ImagePath, StringComparison.OrdinalIgnoreCase) == false)
                throw new InvalidDataException("Helper request does not identify the selected parent installation");
        }
        internal InstallationIdentity CaptureValidated() {
            lock (sync) {
                if (disposed || invalid) return null;
                try { using (var r = open(request.Installation.Directory)) using (var s = VersionStore.ReadSelection(r)) ValidateOriginal(r, s); return request.Installation; }
                catch { invalid = true; return null; }
            }
        }
        internal bool InstalledPayloadMatches(string version) {
            lock (sync) {
                if (disposed) return false;
                Version candidate, original;
                if (!Version.TryParse(version, out candidate) || !Verifier.FourPart(candidate) || candidate.ToString(4) != version ||
                    !Version.TryParse(request.Installation.Version, out original) || candidate <= original) return false;
                try { using (var r = open(request.Installation.Directory)) using (var s = VersionStore.ReadSelection(r)) { VerifySelected(r, s, version);
                        return s.SelectedSequence > selected.SelectedSequence && s.ManifestSha256 != selected.ManifestSha256; } }
                catch { return false; }
            }
        }
        internal RunningHelperIdentity VerifyRunningHelper(HelperRequestFile file, HelperImagePolicy policy) {
            lock (sync) {
                if (file == null || policy == null || !object.ReferenceEquals(file.Declaration.Value, request) || CaptureValidated() == null) throw new InvalidDataException("Helper request or installation no longer current");
                file.AssertUnchanged();
                string actual; using (Process p = Process.GetCurrentProcess()) actual = p.MainModule.FileName;
                string directory = Path.GetDirectoryName(file.PathName), expected = Path.Combine(directory, "Lorvidex.UpdateHelper.exe");
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Running helper is not the admitted job image");
                ReleaseFile helper = selected.Lease.Manifest.Files.SingleOrDefault(f => f.Path == "Lorvidex.UpdateHelper.exe");
                ReleaseFile config = selected.Lease.Manifest.Files.SingleOrDefault(f => f.Path == "Lorvidex.UpdateHelper.exe.config");
                if (helper == null || helper.Length < 1 || helper.Length > 8388608 || config == null || config.Sha256 != "868065ca606b6a2294994d11952a649cfd4dc49086d65313c170a37f6f4df980")
                    throw new InvalidDataException("Selected helper identity unavailable");
                HeldFile configuration = null; VerifiedFileLease lease = null;
                try { configuration = HeldFile.Open(directory, expected + ".config");
                    if (configuration.Length != config.Length || Codec.Hash(configuration.ReadAll()) != "868065ca606b6a2294994d11952a649cfd4dc49086d65313c170a37f6f4df980") throw new InvalidDataException("Running helper configuration differs");
                    lease = new Verifier().Verify(directory, expected, new TransferExpectation { Length = helper.Length, Sha256 = helper.Sha256, Version = new Version(request.Installation.Version) }, policy.Trust());
                    RunningHelperIdentity identity = new RunningHelperIdentity(lease, configuration);
                    lease = null; configuration = null; return identity;
                } finally { if (lease != null) lease.Dispose(); if (configuration != null) configuration.Dispose(); }
            }
        }
        public void Dispose() { lock (sync) { if (disposed) return; disposed = true; invalid = true;
                if (selected != null) { selected.Dispose(); selected = null; } if (root != null) { root.Dispose(); root = null; } } }
    }
}
