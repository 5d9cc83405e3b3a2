using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Lorvidex.HandoffSpike;
using Lorvidex.InstallStorePrototype;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;
using Lorvidex.Updates;

namespace Lorvidex.UpdateHelper
{
    internal sealed class TrustedHelperImage : IDisposable
    {
        internal bool BelongsTo(HelperRequestFile value) { return object.ReferenceEquals(request, value); }
        private readonly object sync = new object();
        private readonly UpdateInstallationBinding binding;
        private readonly HelperRequestFile request;
        private readonly TrustPolicy policy;
        private readonly InstallationIdentity original;
        private VerifiedFileLease executable;
        private HeldFile configuration;
        private readonly string configHash;
        private bool reserved;
        internal readonly string ExecutablePath;
        internal readonly string DirectoryPath;

        private TrustedHelperImage(UpdateInstallationBinding binding, HelperRequestFile request,
                                   VerifiedFileLease executable, HeldFile configuration, TrustPolicy policy)
        {
            this.binding = binding; this.request = request; this.executable = executable;
            this.configuration = configuration; this.policy = policy; original = binding.Capture();
            ExecutablePath = executable.CandidatePath; DirectoryPath = executable.StageDirectory;
            configHash = FileReceiptStore.Hash(configuration.ReadAll());
        }

        internal static TrustedHelperImage Prepare(UpdateInstallationBinding binding, HelperRequestFile request,
                                                   HelperImagePolicy policy, CancellationToken token) {
            return PrepareCore(binding, request, policy, StoreRoot.OpenPerMachine, currentParent: true, token: token);
        }

        private static TrustedHelperImage PrepareCore(UpdateInstallationBinding binding, HelperRequestFile request,
                                                      HelperImagePolicy policy, Func<string, StoreRoot> open,
                                                      bool currentParent, CancellationToken token) {
            if (binding == null || request == null || policy == null) throw new ArgumentNullException();
            token.ThrowIfCancellationRequested(); request.AssertUnchanged();
            if (!binding.Refresh()) throw new InvalidDataException("Installed application binding is stale");
            InstallationIdentity current = binding.Capture(); Request r = request.Declaration.Value;
            if (!r.Installation.Matches(current)) throw new InvalidDataException("Helper request installation differs");
            if (currentParent) {
                using (NativeProcessWitness p = NativeProcessWitness.Capture(Process.GetCurrentProcess().Id))
                    if (!p.Identity.Matches(r.Parent)) throw new InvalidDataException("Only the actual approved parent can prepare its helper");
            }
            using (StoreRoot root = open(current.Directory)) using (StoreSelection selected = VersionStore.ReadSelection(root)) {
                string identity = "lorvidex-store-v1:" + selected.SelectedSequence + ":" + selected.ManifestSha256;
                if (selected.IncompleteAttempt || selected.BrokenHistory || selected.Version != current.Version || identity != current.Identity)
                    throw new InvalidDataException("Helper source selection changed");
                selected.Lease.Reverify(); string relative = "versions/" + selected.Lease.DirectoryName + "/";
                if (currentParent && !string.Equals(root.Resolve(selected.RelativeExecutable), r.Parent.ImagePath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Parent is not the selected application");
                ReleaseFile helper = selected.Lease.Manifest.Files.SingleOrDefault(f => f.Path == "Lorvidex.UpdateHelper.exe");
                ReleaseFile config = selected.Lease.Manifest.Files.SingleOrDefault(f => f.Path == "Lorvidex.UpdateHelper.exe.config");
                if (helper == null || helper.Length < 1 || helper.Length > 8388608 || config == null || config.Length < 1 || config.Length > 65536 ||
                    config.Sha256 != "868065ca606b6a2294994d11952a649cfd4dc49086d65313c170a37f6f4df980") throw new InvalidDataException("Installed helper or fixed runtime configuration is unavailable");
                string staging = Path.GetDirectoryName(request.PathName), execPath = Path.Combine(staging, "Lorvidex.UpdateHelper.exe");
                string configPath = execPath + ".config"; HeldFile heldConfig = null; VerifiedFileLease lease = null;
                try {
                    byte[] bytes = Read(root, relative, helper), configBytes = Read(root, relative, config);
                    PeFacts facts = PeFacts.Read(bytes); TrustPolicy trust = policy.Trust(); string exactVersion = policy.ExpectedVersion(current.Version);
                    if (facts.ProductName != trust.ProductName || facts.Machine != trust.Machine || facts.Version.ToString(4) != exactVersion)
                        throw new InvalidDataException("Installed helper PE identity differs");
                    token.ThrowIfCancellationRequested(); request.AssertUnchanged();
                    // The configuration is part of the verified command image, not a caller-supplied resolver input.
                    WriteNew(configPath, configBytes); heldConfig = HeldFile.Open(staging, configPath);
                    if (FileReceiptStore.Hash(heldConfig.ReadAll()) != "868065ca606b6a2294994d11952a649cfd4dc49086d65313c170a37f6f4df980") throw new InvalidDataException("Copied helper configuration changed");
                    WriteNew(execPath, bytes);
                    token.ThrowIfCancellationRequested();
                    lease = new Verifier().Verify(staging, execPath, new TransferExpectation {
                        Length = helper.Length, Sha256 = helper.Sha256, Version = new Version(exactVersion) }, trust);
                    token.ThrowIfCancellationRequested(); request.AssertUnchanged();
                    if (!binding.Refresh() || !current.Matches(binding.Capture())) throw new InvalidDataException("Installation changed during helper preparation");
                    TrustedHelperImage image = new TrustedHelperImage(binding, request, lease, heldConfig, trust);
                    lease = null; heldConfig = null; return image;
                } finally { if (lease != null) lease.Dispose(); if (heldConfig != null) heldConfig.Dispose(); }
            }
        }

        private static byte[] Read(StoreRoot root, string relative, ReleaseFile file) {
            using (FileStream input = root.OpenRead(root.Resolve(relative + file.Path), file.Length)) {
                byte[] bytes = Codec.Read(input, 8388608);
                if (bytes.LongLength != file.Length || Codec.Hash(bytes) != file.Sha256) throw new InvalidDataException("Installed helper source bytes differ");
                return bytes;
            }
        }

        private static void WriteNew(string path, byte[] bytes) {
            using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough)) {
                output.Write(bytes, 0, bytes.Length); output.Flush(true);
            }
        }

        internal void Reverify() { lock (sync) ReverifyCore(); }

        private void ReverifyCore() {
            if (executable == null) throw new ObjectDisposedException("TrustedHelperImage");
            request.AssertUnchanged(); if (!binding.Refresh() || !original.Matches(binding.Capture())) throw new InvalidDataException("Helper installation binding changed");
            configuration.AssertIdentity();
            if (FileReceiptStore.Hash(configuration.ReadAll()) != configHash) throw new InvalidDataException("Helper configuration changed");
            executable.Reverify(policy);
        }

        internal void ReserveLaunch() { lock (sync) { if (reserved) throw new InvalidOperationException("Helper launch already reserved"); ReverifyCore(); reserved = true; } }
        internal void ReleaseAfterFailedStartOrObservedExit() { lock (sync) { reserved = false; Dispose(); } }

        public void Dispose() {
            lock (sync) { if (reserved) throw new InvalidOperationException("Retain helper image until native process outcome is known");
                if (executable != null) { executable.Dispose(); executable = null; }
                if (configuration != null) { configuration.Dispose(); configuration = null; }
            }
        }
    }

    internal sealed class RunningHelperIdentity : IDisposable {
        private VerifiedFileLease image; private HeldFile configuration;
        internal RunningHelperIdentity(VerifiedFileLease image, HeldFile configuration) { this.image = image; this.configuration = configuration; }
        public void Dispose() { if (image != null) { image.Dispose(); image = null; } if (configuration != null) { configuration.Dispose(); configuration = null; } }
    }
}
