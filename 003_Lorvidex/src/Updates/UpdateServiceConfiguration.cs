using System;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;
using UpdateTransportSpike;

namespace Lorvidex.Updates
{
    // Enabled follows the policy's opt-in and is checked against the
    // verifier's bounds. Disabled publishes no endpoint.
    sealed class UpdateServiceConfiguration
    {
        readonly UpdatePolicy transport;
        readonly string product; readonly ushort machine;
        readonly RevocationMode revocation;

        internal readonly bool Enabled;
        UpdateServiceConfiguration(UpdatePolicy policy, string product, ushort machine,
            RevocationMode revocation)
        {
            transport = Copy(policy); Enabled = policy.OptIn;
            this.product = product; this.machine = machine; this.revocation = revocation;
            if (Enabled)
            {
                // Reuses the transport library's policy validation; never
                // contacts the published endpoint.
                new UpdateTransportSpike.PolicySnapshot(transport);
                // Prototype intentionally fail-closes above its bounded trust
                // sets rather than silently truncating.
                if (transport.AllowedPublisherSpkiSha256.Length > 8 ||
                    transport.MaximumPackageBytes > 268435456L)
                    throw new ArgumentException("Update configuration exceeds verifier limits");
            }
        }

        // No publisher pin is hard-coded. The all-false policy publishes no feed.
        internal static UpdateServiceConfiguration Disabled()
        {
            return new UpdateServiceConfiguration(UpdatePolicy.Unconfigured(),
                "Lorvidex", 0x014C,
                RevocationMode.RequireCachedRevocation);
        }

        // Release construction with a feed and package URLs plus their
        // publisher pins.
        internal static UpdateServiceConfiguration Published(string feed,
            string[] packages, string[] publisherPins)
        {
            return new UpdateServiceConfiguration(new UpdatePolicy {
                OptIn = true, FeedUrl = feed, PackageUrls = packages,
                AllowedPublisherSpkiSha256 = publisherPins },
                "Lorvidex", 0x014C,
                RevocationMode.RequireCachedRevocation);
        }

        static UpdatePolicy Copy(UpdatePolicy p)
        {
            if (p == null) throw new ArgumentNullException("policy");
            return new UpdatePolicy {
                OptIn = p.OptIn, FeedUrl = p.FeedUrl,
                PackageUrls = p.PackageUrls == null ? null : (string[])p.PackageUrls.Clone(),
                AllowedPublisherSpkiSha256 = p.AllowedPublisherSpkiSha256 == null
                    ? null : (string[])p.AllowedPublisherSpkiSha256.Clone(),
                MaximumPackageBytes = p.MaximumPackageBytes,
                MaximumFeedBytes = p.MaximumFeedBytes,
                OperationTimeoutMilliseconds = p.OperationTimeoutMilliseconds };
        }
        internal UpdatePolicy Transport() { return Copy(transport); }
        internal TrustPolicy Trust(InstallationIdentity installation)
        {
            // Direct installed-version transition comparison happens inside the
            // verifier; all eight collision-resistant pins remain bounded.
            return new TrustPolicy { ProductName = product, Machine = machine,
                Revocation = revocation, InstalledVersion = UpdateTransportSpike.Rules.Version(
                    installation.Version), PublisherSpkiSha256 = (string[])transport
                    .AllowedPublisherSpkiSha256.Clone() };
        }
    }

    // Repeats every verifier predicate on each explicit request.
    sealed class UpdateNativeLease : IAuthenticatedUpdateLease
    {
        readonly TrustPolicy policy; readonly object sync = new object();
        readonly VerifiedFileLease facts;
        readonly Func<bool> installationCurrent;
        VerifiedFileLease held;

        internal UpdateNativeLease(VerifiedFileLease value, TrustPolicy policy,
            Func<bool> installationCurrent)
        { facts = value; held = value; this.policy = policy;
            this.installationCurrent = installationCurrent; }
        public string CandidatePath { get { return facts.CandidatePath; } }
        public string Version { get { return facts.Version.ToString(4); } }
        public string Sha256 { get { return facts.Sha256; } }
        public string PublisherSpkiSha256 { get { return facts.PublisherSpkiSha256; } }
        public long Length { get { return facts.Length; } }
        internal bool IsDisposed { get { lock (sync) return held == null; } }
        public System.Threading.Tasks.Task<bool> ReverifyAsync(
            System.Threading.CancellationToken cancellation)
        {
            // Hashing is bounded blocking work. Never run it on WPF's UI thread.
            return System.Threading.Tasks.Task.Run(() => {
                lock (sync) {
                    // Do not contend the UI thread's last close/apply call if
                    // revalidation has already been abandoned.
                    cancellation.ThrowIfCancellationRequested();
                    if (held == null) throw new ObjectDisposedException("UpdateNativeLease");
                    if (installationCurrent != null && !installationCurrent()) return false;
                    try { held.Reverify(policy);
                    } catch (Refusal) { return false; }      // never hide service/I/O faults
                    cancellation.ThrowIfCancellationRequested();
                    // Reexamine the installation's identity once more before any
                    // path-based native transition is possible.
                    return installationCurrent == null || installationCurrent();
                }
            }, cancellation);
        }
        public void Dispose() { lock (sync) { if (held != null) { held.Dispose(); held = null; } } }
    }

    sealed class OwnedUpdateHandoff
    {
        readonly UpdateTransportSpike.DownloadedCandidate candidate;
        readonly UpdateNativeLease lease;
        readonly TrustedHandoff handoff;
        bool released;
        readonly System.Threading.Tasks.TaskCompletionSource<QueueStatus>
            admission = new System.Threading.Tasks.TaskCompletionSource<QueueStatus>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        readonly object sync = new object();

        internal OwnedUpdateHandoff(TrustedHandoff handoff,
            UpdateTransportSpike.DownloadedCandidate candidate, UpdateNativeLease lease)
        { this.handoff = handoff;
            this.candidate = candidate; this.lease = lease; }
        internal System.Threading.Tasks.Task<QueueStatus> Admission { get { return admission.Task; } }
        internal void CompleteAdmission(QueueStatus status)
        {
            admission.TrySetResult(status);
        }
        internal TrustedHandoff AcceptedHandoff
        {
            get
            {
                lock (sync)
                {
                    if (released || !admission.Task.IsCompleted ||
                        admission.Task.Result != QueueStatus.Accepted)
                        throw new InvalidOperationException("Handoff has no accepted authority");
                    return handoff;
                }
            }
        }
        internal void ReleaseAfterReconciledOutcome()
        {
            // Releases the lease plus removable candidate exactly once, and
            // only after admission has completed without refusal.
            lock (sync)
            {
                if (released) return;
                if (!admission.Task.IsCompleted ||
                    admission.Task.Result == QueueStatus.Refused)
                    throw new InvalidOperationException("Resources still belong to the desktop service");
                lease.Dispose(); candidate.Dispose(); released = true;
            }
        }
    }
}
