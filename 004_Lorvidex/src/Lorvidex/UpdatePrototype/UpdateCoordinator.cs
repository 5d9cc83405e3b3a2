/*
 * Runs an update through four stages: checking for a release, downloading it, authenticating it
 * into a lease, and queuing an install handoff after the user's work is approved to close. Each
 * stage runs as one Operation, and only one can be in flight at a time. Every change to the shared
 * fields happens under one lock, while long service calls are awaited outside it. After each await
 * the code checks that the operation is still current before committing anything, so cancellation,
 * reconfiguration, a retired binding or disposal can stop a late result from landing. Which of
 * metadata, download and lease are held decides the phase and retry hint that Snapshot reports.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvidex.UpdatePrototype
{
    public sealed class UpdateCoordinator : IDisposable
    {
        /// <summary>
        /// One in-flight command. The binding is null for background work. Invalidated is set under
        /// sync by CancelPending, Configure, RetireBinding or Dispose, so a continuation that
        /// resumes afterwards drops its result instead of committing it.
        /// </summary>
        private sealed class Operation
        {
            internal readonly UpdateCommandBinding Binding;
            internal bool Invalidated;
            /// <summary>
            /// The token goes to every service call of this operation. End disposes the source
            /// after the operation slot is cleared.
            /// </summary>
            internal readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            internal Operation(UpdateCommandBinding binding) { Binding = binding; }
        }

        private readonly IUpdateServices services;
        private readonly InstallationIdentity installation;
        /// <summary>
        /// The array is cloned in the constructor, so later edits to the caller's array cannot
        /// widen or narrow the allowed publishers.
        /// </summary>
        private readonly string[] publisherPins;
        private readonly bool endpointConfigured;
        private readonly object sync = new object();
        private UpdateSettings settings;
        /// <summary>
        /// Phase, retry and notice are only user-facing status. The real progress lives in
        /// metadata, download and lease, and RestingPhase and RestingRetry derive the status back
        /// from them.
        /// </summary>
        private UpdatePhase phase = UpdatePhase.Idle;
        private RetryAction retry = RetryAction.None;
        private string notice = "Updates have not been checked.";
        private UpdateMetadata metadata;
        private DownloadedUpdate download;
        private IAuthenticatedUpdateLease lease;
        private Operation operation;
        private bool disposed;
        /// <summary>
        /// Set when a handoff's queue status is unknown. While it is set, End, Dispose and
        /// DiscardCandidate keep the lease and download instead of releasing them.
        /// </summary>
        private bool quarantined;

        /// <summary>
        /// A null pin becomes a one-element array holding null, which PinsConfigured rejects, so
        /// every operation is then refused as not configured.
        /// </summary>
        public UpdateCoordinator(IUpdateServices services, InstallationIdentity installation,
            string publisherPin, bool endpointConfigured, UpdateSettings settings)
            : this(services, installation, new string[] { publisherPin }, endpointConfigured, settings)
        {
        }

        public UpdateCoordinator(IUpdateServices services, InstallationIdentity installation,
            string[] allowedPublisherPins, bool endpointConfigured, UpdateSettings settings)
        {
            // Pins are not checked here. Invalid pins only make Configured false, and Begin then
            // refuses work rather than the constructor throwing.
            if (services == null || installation == null || settings == null) throw new ArgumentNullException();
            this.services = services;
            this.installation = installation;
            publisherPins = allowedPublisherPins == null ? new string[0] : (string[])allowedPublisherPins.Clone();
            this.endpointConfigured = endpointConfigured;
            this.settings = settings;
        }

        private bool PinsConfigured
        {
            get
            {
                // From one to eight pins are allowed, and each must be 64 lowercase hex
                // characters. An empty array or a ninth pin makes the whole set unusable, not just
                // that pin.
                if (publisherPins.Length < 1 || publisherPins.Length > 8) return false;
                foreach (var pin in publisherPins) if (!IsHash(pin)) return false;
                return true;
            }
        }

        private bool PublisherAllowed(string value)
        {
            // The comparison is ordinal, so a publisher hash in uppercase never matches a pin,
            // even though it names the same bytes.
            foreach (var pin in publisherPins) if (string.Equals(pin, value, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// This is evaluated on every Begin rather than cached, but every input is readonly apart
        /// from what installation exposes.
        /// </summary>
        private bool Configured => endpointConfigured
            && PinsConfigured
            && !string.IsNullOrWhiteSpace(installation.Identity)
            && !string.IsNullOrWhiteSpace(installation.Directory)
            && CanonicalVersion(installation.Version) != null;

        private static bool IsHash(string value)
        {
            if (value == null || value.Length != 64) return false;
            // Only lowercase hex passes. 'A' to 'F' fail both ranges and are rejected.
            foreach (var c in value) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }

        private static Version CanonicalVersion(string text)
        {
            Version value;
            return Version.TryParse(text, out value) && value.Build >= 0 && value.Revision >= 0 && value.ToString(4) == text
                ? value : null;
        }

        private bool MetadataValid(UpdateMetadata value)
        {
            var release = value == null ? null : CanonicalVersion(value.Version);
            var current = CanonicalVersion(installation.Version);
            return release != null && current != null && release > current
                && value.Length > 0 && IsHash(value.Sha256) && !string.IsNullOrWhiteSpace(value.PackageUrl);
        }

        /// <summary>
        /// A binding counts only for the coordinator that created it, and only until it is retired.
        /// </summary>
        private bool BindingLive(UpdateCommandBinding binding)
        {
            return binding != null && ReferenceEquals(binding.Owner, this) && !binding.Retired;
        }

        /// <summary>
        /// Once a handoff is being queued, has been queued or has an unknown status, Begin refuses
        /// new work and the cancel paths do nothing. No shown path moves the coordinator out of
        /// these phases.
        /// </summary>
        private bool Terminal => phase == UpdatePhase.HandoffQueued || phase == UpdatePhase.HandoffUnverified
            || phase == UpdatePhase.QueuingHandoff;

        /// <summary>
        /// The gate every continuation must pass before writing state. Callers must already hold
        /// sync.
        /// </summary>
        private bool Current(Operation op)
        {
            return !disposed && ReferenceEquals(operation, op) && !op.Invalidated && !op.Cancellation.IsCancellationRequested
                && (op.Binding == null || BindingLive(op.Binding));
        }

        private bool IsCurrent(Operation op) { lock (sync) return Current(op); }
        /// <summary>
        /// Picks the furthest stage still held. A lease gives Ready, a download without a lease
        /// gives Downloaded, metadata alone gives Available, and nothing gives Idle.
        /// </summary>
        private UpdatePhase RestingPhase() { return lease != null ? UpdatePhase.Ready : download != null ? UpdatePhase.Downloaded : metadata != null ? UpdatePhase.Available : UpdatePhase.Idle; }
        private RetryAction RestingRetry() { return lease != null ? RetryAction.Install : download != null ? RetryAction.Verify : metadata != null ? RetryAction.Download : RetryAction.Check; }
        /// <summary>
        /// Precedence is Disposed, then Stale for a retired or foreign binding, then Cancelled. A
        /// background operation with no binding therefore never reports Stale.
        /// </summary>
        private OperationResult InactiveResult(Operation op)
        {
            lock (sync) return disposed ? OperationResult.Disposed : op.Binding != null && !BindingLive(op.Binding) ? OperationResult.Stale : OperationResult.Cancelled;
        }

        public CoordinatorSnapshot Snapshot
        {
            get
            {
                lock (sync)
                {
                    // The command flags below are true only when nothing is running, the
                    // coordinator is not disposed and no handoff is in a terminal phase. While a
                    // handoff is quarantined, the flags that need a download stay reachable, but
                    // DiscardCandidate refuses.
                    var resting = !disposed && !Terminal && operation == null;
                    return new CoordinatorSnapshot(phase, retry, notice, metadata == null ? null : metadata.Version,
                        operation != null, resting && metadata != null && download == null,
                        resting && download != null && lease == null,
                        resting && phase == UpdatePhase.Ready && lease != null,
                        resting && download != null);
                }
            }
        }

        /// <summary>
        /// Bindings cannot be created after disposal, but existing ones stay live until retired.
        /// </summary>
        public UpdateCommandBinding CreateBinding()
        {
            lock (sync) { if (disposed) throw new ObjectDisposedException("UpdateCoordinator"); return new UpdateCommandBinding(this); }
        }

        /// <summary>
        /// Cancellation runs outside sync. End may already have disposed the source, which raises
        /// ObjectDisposedException, and token callbacks can throw AggregateException. Both are
        /// ignored because the operation is already invalidated.
        /// </summary>
        private static void RequestCancellation(Operation op)
        {
            try { op.Cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
            catch (AggregateException) { }
        }

        /// <summary>
        /// New settings apply to later calls. A non-terminal operation in flight is invalidated, so
        /// its result is discarded, and End later restores the resting phase.
        /// </summary>
        public void Configure(UpdateSettings value)
        {
            if (value == null) throw new ArgumentNullException("value");
            Operation active = null;
            lock (sync)
            {
                if (disposed) return;
                settings = value;
                if (operation != null && !Terminal) { active = operation; active.Invalidated = true;
                    phase = UpdatePhase.Cancelling; notice = "Update settings changed; cancelling the pending operation."; }
            }
            // Cancel is requested after the lock is released, so token callbacks never run while
            // sync is held.
            if (active != null) RequestCancellation(active);
        }

        /// <summary>
        /// Only an operation started through this binding is cancelled. Background work, which has
        /// a null binding, keeps running. The binding is marked retired even after disposal.
        /// </summary>
        internal void RetireBinding(UpdateCommandBinding binding)
        {
            Operation active = null;
            lock (sync)
            {
                binding.Retired = true;
                if (operation != null && ReferenceEquals(operation.Binding, binding) && !Terminal)
                { active = operation; active.Invalidated = true; phase = UpdatePhase.Cancelling; }
            }
            if (active != null) RequestCancellation(active);
        }

        /// <summary>
        /// Returns false when there is nothing cancellable, including during handoff queuing. Phase
        /// stays Cancelling until End runs for that operation.
        /// </summary>
        public bool CancelPending()
        {
            Operation active;
            lock (sync)
            {
                if (disposed || operation == null || Terminal) return false;
                active = operation; active.Invalidated = true;
                phase = UpdatePhase.Cancelling; notice = "Update operation cancelled; your work is still open.";
            }
            RequestCancellation(active);
            return true;
        }

        /// <summary>
        /// Must be called under sync. The check order fixes the refusal code: Disposed first, then
        /// Stale, then Busy, then Refused for a terminal phase or a missing configuration. A
        /// foreground call needs a live binding, while background work may pass null.
        /// </summary>
        private Operation Begin(UpdateCommandBinding binding, UpdatePhase next, out OperationResult refusal, bool background)
        {
            refusal = OperationResult.Refused;
            if (disposed) { refusal = OperationResult.Disposed; return null; }
            if ((!background || binding != null) && !BindingLive(binding)) { refusal = OperationResult.Stale; return null; }
            if (operation != null) { refusal = OperationResult.Busy; return null; }
            if (Terminal) return null;
            if (!Configured) { notice = "Automatic updates are not configured for this build."; return null; }
            // Starting an operation clears the retry hint and notice, so stale advice does not
            // show while it runs.
            operation = new Operation(binding); phase = next; retry = RetryAction.None; notice = "";
            return operation;
        }

        /// <summary>
        /// If the operation is no longer current, the step is skipped silently, so a cancelled run
        /// cannot overwrite the Cancelling status.
        /// </summary>
        private void Transition(Operation op, UpdatePhase next, string text)
        {
            lock (sync) if (Current(op)) { phase = next; notice = text; }
        }

        /// <summary>
        /// Returns to the resting phase for whatever artifacts were kept, and sets the given retry
        /// hint. If the operation is not current, state is left alone and the inactive reason is
        /// returned instead.
        /// </summary>
        private OperationResult Fail(Operation op, string text, RetryAction action)
        {
            lock (sync)
            {
                if (!Current(op)) return InactiveResult(op);
                phase = RestingPhase(); retry = action; notice = text;
                return OperationResult.Failed;
            }
        }

        /// <summary>
        /// Cleanup failures are swallowed, and callers invoke this outside sync, so service code
        /// never runs under the lock.
        /// </summary>
        private void Release(IAuthenticatedUpdateLease oldLease, DownloadedUpdate oldDownload)
        {
            if (oldLease != null) { try { oldLease.Dispose(); } catch { } }
            if (oldDownload != null) { try { services.ReleaseDownload(oldDownload); } catch { } }
        }

        /// <summary>
        /// Runs in every public operation's finally block. It frees the slot only if this operation
        /// still owns it.
        /// </summary>
        private void End(Operation op)
        {
            IAuthenticatedUpdateLease oldLease = null;
            DownloadedUpdate oldDownload = null;
            lock (sync)
            {
                if (ReferenceEquals(operation, op))
                {
                    operation = null;
                    // Dispose skips releasing artifacts while an operation is active, so they are
                    // released here once that operation finishes, unless a handoff is quarantined.
                    if (disposed && !quarantined)
                    { oldLease = lease; oldDownload = download; lease = null; download = null; }
                    else if (!disposed && op.Invalidated && !Terminal)
                    { phase = RestingPhase(); retry = RestingRetry(); }
                }
            }
            op.Cancellation.Dispose();
            Release(oldLease, oldDownload);
        }

        /// <summary>
        /// A check is refused while a download or lease exists, so new metadata can never replace
        /// the release that staged artifacts were matched against.
        /// </summary>
        public async Task<OperationResult> CheckAsync(UpdateCommandBinding binding, CheckTrigger trigger)
        {
            Operation op;
            bool automatic = false;
            lock (sync)
            {
                // A background trigger also passes the background flag to Begin, which lets it run
                // with a null binding.
                if (trigger == CheckTrigger.Background && !settings.AutomaticChecks) return OperationResult.Refused;
                if (download != null || lease != null) return OperationResult.Refused;
                op = Begin(binding, UpdatePhase.Checking, out OperationResult refusal, trigger == CheckTrigger.Background);
                if (op == null) return refusal;
            }
            try
            {
                UpdateMetadata candidate = await services.CheckAsync(op.Cancellation.Token).ConfigureAwait(false);
                lock (sync)
                {
                    if (!Current(op)) return InactiveResult(op);
                    // A null candidate means no newer release and clears metadata. An invalid
                    // candidate fails and leaves the previous metadata in place.
                    if (candidate != null && !MetadataValid(candidate))
                        return Fail(op, "Update information could not be validated.", RetryAction.Check);
                    metadata = candidate;
                    phase = candidate == null ? UpdatePhase.Idle : UpdatePhase.Available;
                    notice = candidate == null ? "No newer update was found." : "An update is available. Your documents remain open.";
                    // Settings are read again under the lock after the await, because Configure
                    // may have turned automatic downloads off while the check ran.
                    automatic = candidate != null && trigger == CheckTrigger.Background
                        && settings.AutomaticChecks && settings.AutomaticDownloads;
                }
            }
            catch (OperationCanceledException) { return IsCurrent(op) ? Fail(op, "Update check cancelled.", RetryAction.Check) : InactiveResult(op); }
            catch { return Fail(op, "Updates could not be checked. PDF work is unaffected.", RetryAction.Check); }
            finally { End(op); }
            // The chained download starts only after the finally block has run End, so Begin sees
            // a free slot. It runs as background work with a null binding, and its result becomes
            // this call's result.
            return automatic ? await DownloadInternalAsync(null, true).ConfigureAwait(false) : OperationResult.Completed;
        }

        public Task<OperationResult> DownloadAsync(UpdateCommandBinding binding) { return DownloadInternalAsync(binding, false); }

        /// <summary>
        /// Drops the download and any lease but keeps the metadata, so the user can download again
        /// without re-checking. It is refused when nothing is downloaded or a handoff is
        /// quarantined.
        /// </summary>
        public OperationResult DiscardCandidate(UpdateCommandBinding binding)
        {
            IAuthenticatedUpdateLease released;
            DownloadedUpdate releasedDownload;
            lock (sync)
            {
                if (disposed) return OperationResult.Disposed;
                if (!BindingLive(binding)) return OperationResult.Stale;
                if (operation != null) return OperationResult.Busy;
                if (Terminal || quarantined || download == null) return OperationResult.Refused;
                released = lease; releasedDownload = download; lease = null; download = null;
                phase = metadata == null ? UpdatePhase.Idle : UpdatePhase.Available;
                retry = metadata == null ? RetryAction.Check : RetryAction.Download;
                notice = "No update is prepared for installation. Check again or download a fresh candidate.";
            }
            Release(released, releasedDownload);
            return OperationResult.Completed;
        }

        /// <summary>
        /// Background downloads need both automatic settings. Foreground downloads ignore the
        /// settings but need a live binding.
        /// </summary>
        private async Task<OperationResult> DownloadInternalAsync(UpdateCommandBinding binding, bool background)
        {
            Operation op;
            UpdateMetadata pinned;
            lock (sync)
            {
                if (background && (!settings.AutomaticChecks || !settings.AutomaticDownloads))
                    return OperationResult.Refused;
                if (metadata == null || download != null) return OperationResult.Refused;
                // The metadata is captured before Begin, and the busy slot keeps CheckAsync from
                // replacing it mid-download, so the result is matched against exactly this
                // release.
                pinned = metadata;
                op = Begin(binding, UpdatePhase.Downloading, out OperationResult refusal, background);
                if (op == null) return refusal;
            }
            DownloadedUpdate result = null;
            try
            {
                // The download stays in a local until it is adopted, and the finally block
                // releases it if validation or currency checks reject it.
                result = await services.DownloadAsync(pinned, op.Cancellation.Token).ConfigureAwait(false);
                lock (sync)
                {
                    if (!Current(op)) return InactiveResult(op);
                    if (result == null || string.IsNullOrWhiteSpace(result.Id) || string.IsNullOrWhiteSpace(result.CandidatePath)
                        || !pinned.Matches(result.Metadata))
                        return Fail(op, "Downloaded update does not match the selected release.", RetryAction.Download);
                    download = result;
                    // Nulling the local hands ownership to the field, so the finally block no
                    // longer releases the adopted download.
                    result = null;
                }
                // Verification continues inside the same operation, so the phase moves from
                // Downloading to Verifying without freeing the slot. If verification throws, the
                // catch sees the stored download and suggests Verify as the retry.
                return await VerifyWithinAsync(op).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return IsCurrent(op) ? Fail(op, "Update download cancelled.", RetryAction.Download) : InactiveResult(op); }
            catch { return Fail(op, "Update download failed; the installed program is unchanged.", download == null ? RetryAction.Download : RetryAction.Verify); }
            finally { Release(null, result); End(op); }
        }

        /// <summary>
        /// Only a downloaded, not yet leased candidate can be verified, and only through a live
        /// binding.
        /// </summary>
        public async Task<OperationResult> VerifyAsync(UpdateCommandBinding binding)
        {
            Operation op;
            lock (sync)
            {
                if (download == null || lease != null) return OperationResult.Refused;
                op = Begin(binding, UpdatePhase.Verifying, out OperationResult refusal, false);
                if (op == null) return refusal;
            }
            try
            {
                return await VerifyWithinAsync(op).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return IsCurrent(op) ? Fail(op, "Verification cancelled.", RetryAction.Verify) : InactiveResult(op); }
            catch { return Fail(op, "The update could not be authenticated.", RetryAction.Verify); }
            finally { End(op); }
        }

        private bool ReceiptMatches(IAuthenticatedUpdateLease value, DownloadedUpdate candidate)
        {
            var version = value == null ? null : CanonicalVersion(value.Version);
            // The lease must report a version newer than the installed one and the same version,
            // length and hash as the download's metadata. Its publisher must be one of the pins,
            // and its path must match the candidate's path ignoring case.
            return value != null && candidate != null && version != null && version > CanonicalVersion(installation.Version)
                && value.Version == candidate.Metadata.Version
                && value.Length == candidate.Metadata.Length && value.Sha256 == candidate.Metadata.Sha256
                && PublisherAllowed(value.PublisherSpkiSha256)
                && string.Equals(value.CandidatePath, candidate.CandidatePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The caller owns the operation and calls End. This method only commits a lease or fails.
        /// </summary>
        private async Task<OperationResult> VerifyWithinAsync(Operation op)
        {
            if (!IsCurrent(op)) return InactiveResult(op);
            Transition(op, UpdatePhase.Verifying, "Authenticating the downloaded update.");
            IAuthenticatedUpdateLease candidateLease = null;
            DownloadedUpdate candidate;
            // The download is read under the lock because the field is shared, and the read
            // reference is what the lease is later checked against.
            lock (sync) candidate = download;
            try
            {
                // The installation is captured again before verifying, so a verification is never
                // run against an installation that changed since startup.
                if (!installation.Matches(services.CaptureInstallation()))
                    return Fail(op, "The original installation changed. No default location was selected.", RetryAction.Verify);
                // A returned lease stays local until it passes ReceiptMatches. The finally block
                // disposes any lease that was not adopted.
                candidateLease = await services.VerifyAsync(candidate, installation, op.Cancellation.Token).ConfigureAwait(false);
                lock (sync)
                {
                    if (!Current(op)) return InactiveResult(op);
                    if (!ReceiptMatches(candidateLease, candidate))
                        return Fail(op, "The update did not pass publisher, file and version verification.", RetryAction.Verify);
                    lease = candidateLease; candidateLease = null; phase = UpdatePhase.Ready; retry = RetryAction.None;
                    notice = "Verified update ready. Install when your work is ready to close.";
                    return OperationResult.Completed;
                }
            }
            finally { Release(candidateLease, null); }
        }

        /// <summary>
        /// Drops the lease but keeps the download, and marks the phase Faulted. Since Faulted is
        /// not terminal, Snapshot can again offer verification of the same download.
        /// </summary>
        private OperationResult ReverificationFailed(Operation op)
        {
            IAuthenticatedUpdateLease released = null;
            lock (sync)
            {
                if (!Current(op)) return InactiveResult(op);
                released = lease; lease = null; phase = UpdatePhase.Faulted; retry = RetryAction.Verify;
                notice = "The staged update no longer passes verification. Your work remains open.";
            }
            Release(released, null);
            return OperationResult.Failed;
        }

        /// <summary>
        /// Installation repeats every check around the close review. It checks the installation,
        /// reverifies, reviews the close, reverifies again, then under the lock checks the
        /// installation and approval token once more. Only then does it queue the handoff.
        /// </summary>
        public async Task<OperationResult> UpdateNowAsync(UpdateCommandBinding binding)
        {
            Operation op;
            IAuthenticatedUpdateLease activeLease;
            DownloadedUpdate activeDownload;
            lock (sync)
            {
                // Reports Busy when another operation holds the slot, so a second click does not
                // look like a missing update.
                if (lease == null || phase != UpdatePhase.Ready) return operation != null ? OperationResult.Busy : OperationResult.Refused;
                op = Begin(binding, UpdatePhase.Revalidating, out OperationResult refusal, false);
                if (op == null) return refusal;
                // These references are compared after the awaits to detect a discard or
                // re-verification that swapped the artifacts.
                activeLease = lease; activeDownload = download;
            }
            try
            {
                if (!installation.Matches(services.CaptureInstallation()))
                    return Fail(op, "The original installation changed. No default location was selected.", RetryAction.Install);
                if (!await activeLease.ReverifyAsync(op.Cancellation.Token).ConfigureAwait(false))
                    return ReverificationFailed(op);
                if (!IsCurrent(op)) return InactiveResult(op);
                Transition(op, UpdatePhase.ReviewingClose, "Checking whether your work can close safely.");
                var close = await services.ReviewCloseAsync(op.Cancellation.Token).ConfigureAwait(false);
                lock (sync)
                {
                    if (!Current(op)) return InactiveResult(op);
                    // A close that is not approved, or an approval without a token, postpones the
                    // install. The lease and download are kept, and the phase returns to Ready.
                    if (close == null || close.Status != CloseStatus.Approved || string.IsNullOrEmpty(close.ApprovalToken))
                    {
                        phase = UpdatePhase.Ready; retry = RetryAction.Install;
                        notice = "Update postponed: " + (close == null ? "close was not approved" : close.Status.ToString()) + ". Your work and verified update remain available.";
                        return OperationResult.Refused;
                    }
                }
                Transition(op, UpdatePhase.Revalidating, "Rechecking the staged file before preparing installation.");
                if (!await activeLease.ReverifyAsync(op.Cancellation.Token).ConfigureAwait(false))
                    return ReverificationFailed(op);
                QueueStatus queued;
                TrustedHandoff handoff;
                lock (sync)
                {
                    if (!Current(op)) return InactiveResult(op);
                    // These checks and the queue call run under the lock, so nothing can change
                    // the artifacts between the final check and the queuing.
                    if (!installation.Matches(services.CaptureInstallation()) || !services.IsCloseApprovalCurrent(close.ApprovalToken))
                    { phase = UpdatePhase.Ready; retry = RetryAction.Install; notice = "Work or the installation changed after review. Nothing was queued."; return OperationResult.Refused; }
                    if (!ReferenceEquals(lease, activeLease) || !ReferenceEquals(download, activeDownload) || !ReceiptMatches(activeLease, activeDownload))
                        return ReverificationFailed(op);
                    // QueuingHandoff is terminal, so from here CancelPending and Configure cannot
                    // interrupt the queue call.
                    phase = UpdatePhase.QueuingHandoff;
                    handoff = new TrustedHandoff(Guid.NewGuid().ToString("N"), installation, activeDownload, activeLease, close.ApprovalToken);
                    // An exception while queuing counts as Unknown, because the handoff may or may
                    // not have been recorded.
                    try { queued = services.TryQueueHandoff(handoff); }
                    catch { queued = QueueStatus.Unknown; }
                    if (queued == QueueStatus.Accepted)
                    { lease = null; download = null; phase = disposed ? UpdatePhase.Disposed : UpdatePhase.HandoffQueued;
                        notice = "Verified handoff queued; installation must wait for the approved app to exit."; return OperationResult.Queued; }
                    if (queued == QueueStatus.Refused)
                    { phase = disposed ? UpdatePhase.Disposed : UpdatePhase.Ready; retry = RetryAction.Install;
                        notice = "Installation was not queued. Your verified update is retained."; return OperationResult.Refused; }
                    // With an unknown outcome, the artifacts are kept and quarantined, and the
                    // terminal phase blocks any automatic retry.
                    quarantined = true; phase = disposed ? UpdatePhase.Disposed : UpdatePhase.HandoffUnverified; retry = RetryAction.None;
                    notice = "Handoff status could not be verified. Automatic retry is blocked."; return OperationResult.Uncertain;
                }
            }
            catch (OperationCanceledException) { return IsCurrent(op) ? Fail(op, "Update postponed; your work is still open.", RetryAction.Install) : InactiveResult(op); }
            catch { return ReverificationFailed(op); }
            finally { End(op); }
        }

        /// <summary>
        /// Safe to call more than once. With no operation running, the artifacts are released
        /// immediately. Otherwise the operation is invalidated and cancelled, and its End releases
        /// them, unless a handoff is quarantined.
        /// </summary>
        public void Dispose()
        {
            Operation active;
            IAuthenticatedUpdateLease released = null;
            DownloadedUpdate releasedDownload = null;
            lock (sync)
            {
                if (disposed) return;
                disposed = true; active = operation; phase = UpdatePhase.Disposed;
                if (active != null) active.Invalidated = true;
                else if (!quarantined) { released = lease; releasedDownload = download; lease = null; download = null; }
            }
            if (active != null) RequestCancellation(active);
            Release(released, releasedDownload);
        }
    }
}
