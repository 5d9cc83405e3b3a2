using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvidex.UpdatePrototype {
    public sealed class UpdateCoordinator : IDisposable {
        private readonly IUpdateServices services;
        private readonly InstallationIdentity installation;
        private readonly string[] publisherPins;
        private readonly bool endpointConfigured;
        private UpdateSettings settings;
        private readonly object sync = new object();
        private UpdatePhase phase;
        private string notice = "Updates have not been checked.";
        private RetryAction retry;
        private UpdateMetadata metadata;
        private DownloadedUpdate download;
        private IAuthenticatedUpdateLease lease;
        private Operation operation;
        private bool disposed;
        private bool quarantined;

        private sealed class Operation {
            internal readonly UpdateCommandBinding Binding;
            internal readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            internal bool Invalidated;
            internal Operation(UpdateCommandBinding binding) { Binding = binding; }
        }

        public UpdateCoordinator(IUpdateServices services, InstallationIdentity installation, string publisherPin, bool endpointConfigured, UpdateSettings settings)
            : this(services, installation, new string[] { publisherPin }, endpointConfigured, settings) {
        }

        public UpdateCoordinator(IUpdateServices services, InstallationIdentity installation, string[] allowedPublisherPins, bool endpointConfigured, UpdateSettings settings) {
            if (services == null || installation == null || settings == null) throw new ArgumentNullException();
            this.services = services;
            this.installation = installation;
            this.publisherPins = allowedPublisherPins == null ? new string[0] : (string[])allowedPublisherPins.Clone();
            this.endpointConfigured = endpointConfigured;
            this.settings = settings;
        }

        private bool PinsConfigured {
            get {
                if (publisherPins.Length < 1 || publisherPins.Length > 8) return false;
                foreach (string value in publisherPins) if (!IsHash(value)) return false;
                return true;
            }
        }

        private bool PublisherAllowed(string value) {
            foreach (string pin in publisherPins)
                if (string.Equals(pin, value, StringComparison.Ordinal)) return true;
            return false;
        }

        private bool Configured {
            get { return endpointConfigured && PinsConfigured
                    && !string.IsNullOrWhiteSpace(installation.Identity)
                    && !string.IsNullOrWhiteSpace(installation.Directory)
                    && CanonicalVersion(installation.Version) != null; }
        }

        private static bool IsHash(string value) {
            if (value == null || value.Length != 64) return false;
            foreach (char c in value)
                if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f')) return false;
            return true;
        }

        private static Version CanonicalVersion(string text) {
            Version value;
            if (!Version.TryParse(text, out value) || value.Build < 0 || value.Revision < 0 || value.ToString(4) != text) return null;
            return value;
        }

        private bool MetadataValid(UpdateMetadata value) {
            Version candidate = value == null ? null : CanonicalVersion(value.Version);
            Version installed = CanonicalVersion(installation.Version);
            return candidate != null && installed != null && candidate > installed && value.Length > 0 && IsHash(value.Sha256) && !string.IsNullOrWhiteSpace(value.PackageUrl);
        }

        private bool BindingLive(UpdateCommandBinding binding) {
            return binding != null && ReferenceEquals(binding.Owner, this) && !binding.Retired;
        }

        private bool Terminal {
            get { return phase == UpdatePhase.HandoffQueued || phase == UpdatePhase.HandoffUnverified || phase == UpdatePhase.QueuingHandoff; }
        }

        private bool Current(Operation op) {
            return !disposed && ReferenceEquals(operation, op) && !op.Invalidated
                && !op.Cancellation.IsCancellationRequested
                && (op.Binding == null || BindingLive(op.Binding));
        }

        private bool IsCurrent(Operation op) { lock (sync) return Current(op); }

        private UpdatePhase RestingPhase() {
            if (lease != null) return UpdatePhase.Ready;
            if (download != null) return UpdatePhase.Faulted;
            return metadata != null ? UpdatePhase.Available : UpdatePhase.Idle;
        }

        private RetryAction RestingRetry() {
            if (lease != null) return RetryAction.Install;
            if (download != null) return RetryAction.Verify;
            return metadata != null ? RetryAction.Download : RetryAction.Check;
        }

        private OperationResult InactiveResult(Operation op) {
            lock (sync) {
                if (disposed) return OperationResult.Disposed;
                if (op.Binding != null && !BindingLive(op.Binding)) return OperationResult.Stale;
                return OperationResult.Cancelled;
            }
        }

        public CoordinatorSnapshot Snapshot {
            get { lock (sync) {
                bool enabled = !disposed && !Terminal && operation == null;
                return new CoordinatorSnapshot(phase, retry,
                    notice, metadata == null ? null : metadata.Version, operation != null,
                    enabled && metadata != null && download == null,
                    enabled && download != null && lease == null,
                    enabled && phase == UpdatePhase.Ready && lease != null,
                    enabled && download != null);
            } }
        }

        public UpdateCommandBinding CreateBinding() {
            lock (sync) {
                if (disposed) throw new ObjectDisposedException("UpdateCoordinator");
                return new UpdateCommandBinding(this);
            }
        }

        private static void RequestCancellation(Operation op) {
            try { op.Cancellation.Cancel(); }
            catch (ObjectDisposedException) { } catch (AggregateException) { }
        }

        public void Configure(UpdateSettings value) {
            if (value == null) throw new ArgumentNullException("value");
            Operation pending = null;
            lock (sync) {
                if (disposed) return;
                settings = value;
                if (operation != null && !Terminal) {
                    pending = operation; pending.Invalidated = true; phase = UpdatePhase.Cancelling;
                    notice = "Update settings changed; cancelling the pending operation.";
                }
            }
            if (pending != null) RequestCancellation(pending);
        }

        internal void RetireBinding(UpdateCommandBinding binding) {
            Operation pending = null;
            lock (sync) {
                binding.Retired = true;
                if (operation != null && ReferenceEquals(operation.Binding, binding) && !Terminal) {
                    pending = operation; pending.Invalidated = true; phase = UpdatePhase.Cancelling;
                }
            }
            if (pending != null) RequestCancellation(pending);
        }

        public bool CancelPending() {
            Operation pending;
            lock (sync) {
                if (disposed || operation == null || Terminal) return false;
                pending = operation; pending.Invalidated = true; phase = UpdatePhase.Cancelling;
                notice = "Update operation cancelled; your work is still open.";
            }
            RequestCancellation(pending);
            return true;
        }

        private Operation Begin(UpdateCommandBinding binding, UpdatePhase next, out OperationResult refusal, bool background) {
            refusal = OperationResult.Refused;
            if (disposed) { refusal = OperationResult.Disposed; return null; }
            if (!background || binding != null) if (!BindingLive(binding)) { refusal = OperationResult.Stale; return null; }
            if (operation != null) { refusal = OperationResult.Busy; return null; }
            if (Terminal) return null;
            if (!Configured) { notice = "Automatic updates are not configured for this build."; return null; }
            operation = new Operation(binding); phase = next; retry = RetryAction.None; notice = "";
            return operation;
        }

        private void Transition(Operation op, UpdatePhase next, string text) {
            lock (sync) if (Current(op)) { phase = next; notice = text; }
        }

        private OperationResult Fail(Operation op, string text, RetryAction action) {
            lock (sync) {
                if (!Current(op)) return InactiveResult(op);
                phase = lease == null ? UpdatePhase.Faulted : UpdatePhase.Ready; retry = action; notice = text;
                return OperationResult.Failed;
            }
        }

        private void Release(IAuthenticatedUpdateLease oldLease, DownloadedUpdate oldDownload) {
            if (oldLease != null) { try { oldLease.Dispose(); } catch { } }
            if (oldDownload != null) { try { services.ReleaseDownload(oldDownload); } catch { } }
        }

        private void End(Operation op) {
            IAuthenticatedUpdateLease oldLease = null; DownloadedUpdate oldDownload = null;
            lock (sync) {
                if (ReferenceEquals(operation, op)) {
                    operation = null;
                    if (disposed && !quarantined) {
                        oldLease = lease; oldDownload = download; lease = null; download = null;
                    } else if (!disposed && op.Invalidated && !Terminal) {
                        phase = RestingPhase();
                        retry = RestingRetry();
                    }
                }
            }
            op.Cancellation.Dispose(); Release(oldLease, oldDownload);
        }

        public async Task<OperationResult> CheckAsync(UpdateCommandBinding binding, CheckTrigger trigger) {
            Operation op; OperationResult refusal; bool auto = false;
            lock (sync) {
                if (trigger == CheckTrigger.Background && !settings.AutomaticChecks) return OperationResult.Refused;
                if (download != null || lease != null) return OperationResult.Refused;
                op = Begin(binding, UpdatePhase.Checking, out refusal, trigger == CheckTrigger.Background);
                if (op == null) return refusal;
            }
            try {
                UpdateMetadata value = await services.CheckAsync(op.Cancellation.Token).ConfigureAwait(false);
                lock (sync) {
                    if (!Current(op)) return InactiveResult(op);
                    if (value != null && !MetadataValid(value)) return Fail(op, "Update information could not be validated.", RetryAction.Check);
                    metadata = value;
                    phase = value == null ? UpdatePhase.Idle : UpdatePhase.Available;
                    notice = value == null ? "No newer update was found." : "An update is available. Your documents remain open.";
                    auto = value != null && trigger == CheckTrigger.Background && settings.AutomaticChecks && settings.AutomaticDownloads;
                }
            } catch (OperationCanceledException) {
                return IsCurrent(op) ? Fail(op, "Update check cancelled.", RetryAction.Check) : InactiveResult(op);
            } catch { return Fail(op, "Updates could not be checked. PDF work is unaffected.", RetryAction.Check); }
            finally { End(op); }
            return auto ? await DownloadInternalAsync(null, true).ConfigureAwait(false) : OperationResult.Completed;
        }

        public Task<OperationResult> DownloadAsync(UpdateCommandBinding binding) { return DownloadInternalAsync(binding, false); }

        public OperationResult DiscardCandidate(UpdateCommandBinding binding) {
            IAuthenticatedUpdateLease oldLease; DownloadedUpdate oldDownload;
            lock (sync) {
                if (disposed) return OperationResult.Disposed;
                if (!BindingLive(binding)) return OperationResult.Stale;
                if (operation != null) return OperationResult.Busy;
                if (Terminal || quarantined || download == null) return OperationResult.Refused;
                oldLease = lease; oldDownload = download;
                lease = null; download = null;
                phase = metadata == null ? UpdatePhase.Idle : UpdatePhase.Available;
                retry = metadata == null ? RetryAction.Check : RetryAction.Download;
                notice = "No update is prepared for installation. Check again or download a fresh candidate.";
            }
            Release(oldLease, oldDownload);
            return OperationResult.Completed;
        }

        private async Task<OperationResult> DownloadInternalAsync(UpdateCommandBinding binding, bool background) {
            Operation op; OperationResult refusal; UpdateMetadata expected; DownloadedUpdate local = null;
            lock (sync) {
                if (background && (!settings.AutomaticChecks || !settings.AutomaticDownloads)) return OperationResult.Refused;
                if (metadata == null || download != null) return OperationResult.Refused;
                expected = metadata;
                op = Begin(binding, UpdatePhase.Downloading, out refusal, background);
                if (op == null) return refusal;
            }
            try {
                DownloadedUpdate value;
                try {
                    value = await services.DownloadAsync(expected, op.Cancellation.Token).ConfigureAwait(false);
                    local = value;
                    lock (sync) {
                        if (!Current(op)) return InactiveResult(op);
                        if (value == null || string.IsNullOrWhiteSpace(value.Id) || string.IsNullOrWhiteSpace(value.CandidatePath) || !expected.Matches(value.Metadata))
                            return Fail(op, "Downloaded update does not match the selected release.", RetryAction.Download);
                        download = value; local = null;
                    }
                    return await VerifyWithinAsync(op).ConfigureAwait(false);
                } catch (OperationCanceledException) { return IsCurrent(op) ? Fail(op, "Update download cancelled.", RetryAction.Download) : InactiveResult(op); }
                catch { return Fail(op, "Update download failed; the installed program is unchanged.", download == null ? RetryAction.Download : RetryAction.Verify); }
            } finally { Release(null, local); End(op); }
        }

        public async Task<OperationResult> VerifyAsync(UpdateCommandBinding binding) {
            Operation op; OperationResult refusal;
            lock (sync) {
                if (download == null || lease != null) return OperationResult.Refused;
                op = Begin(binding, UpdatePhase.Verifying, out refusal, false);
                if (op == null) return refusal;
            }
            try { return await VerifyWithinAsync(op).ConfigureAwait(false); }
            catch (OperationCanceledException) { return IsCurrent(op) ? Fail(op, "Verification cancelled.", RetryAction.Verify) : InactiveResult(op); }
            catch { return Fail(op, "The update could not be authenticated.", RetryAction.Verify); }
            finally { End(op); }
        }

        private bool ReceiptMatches(IAuthenticatedUpdateLease value, DownloadedUpdate candidate) {
            Version version = value == null ? null : CanonicalVersion(value.Version);
            return value != null && candidate != null && version != null && version > CanonicalVersion(installation.Version) && value.Version == candidate.Metadata.Version && value.Length == candidate.Metadata.Length
                && value.Sha256 == candidate.Metadata.Sha256 && PublisherAllowed(value.PublisherSpkiSha256) && string.Equals(value.CandidatePath, candidate.CandidatePath, StringComparison.OrdinalIgnoreCase);
        }

        private async Task<OperationResult> VerifyWithinAsync(Operation op) {
            IAuthenticatedUpdateLease value = null;
            try {
                if (!IsCurrent(op)) return InactiveResult(op);
                Transition(op, UpdatePhase.Verifying, "Authenticating the downloaded update.");
                DownloadedUpdate expected; lock (sync) expected = download;
                if (!installation.Matches(services.CaptureInstallation())) return Fail(op, "The original installation changed. No default location was selected.", RetryAction.Verify);
                value = await services.VerifyAsync(expected, installation, op.Cancellation.Token).ConfigureAwait(false);
                lock (sync) {
                    if (!Current(op)) return InactiveResult(op);
                    if (!ReceiptMatches(value, expected)) return Fail(op, "The update did not pass publisher, file and version verification.", RetryAction.Verify);
                    lease = value; value = null;
                    phase = UpdatePhase.Ready; retry = RetryAction.None; notice = "Verified update ready. Install when your work is ready to close.";
                    return OperationResult.Completed;
                }
            } finally { Release(value, null); }
        }

        private OperationResult ReverificationFailed(Operation op) {
            IAuthenticatedUpdateLease old;
            lock (sync) {
                if (!Current(op)) return InactiveResult(op);
                old = lease; lease = null; phase = UpdatePhase.Faulted; retry = RetryAction.Verify;
                notice = "The staged update no longer passes verification. Your work remains open.";
            }
            Release(old, null);
            return OperationResult.Failed;
        }

        public async Task<OperationResult> UpdateNowAsync(UpdateCommandBinding binding) {
            Operation op; OperationResult refusal; IAuthenticatedUpdateLease expectedLease; DownloadedUpdate expectedDownload;
            lock (sync) {
                if (lease == null || phase != UpdatePhase.Ready) return operation == null ? OperationResult.Refused : OperationResult.Busy;
                op = Begin(binding, UpdatePhase.Revalidating, out refusal, false);
                if (op == null) return refusal;
                expectedLease = lease; expectedDownload = download;
            }
            try {
                if (!installation.Matches(services.CaptureInstallation())) return Fail(op, "The original installation changed. No default location was selected.", RetryAction.Install);
                if (!await expectedLease.ReverifyAsync(op.Cancellation.Token).ConfigureAwait(false)) return ReverificationFailed(op);
                if (!IsCurrent(op)) return InactiveResult(op);
                Transition(op, UpdatePhase.ReviewingClose, "Checking whether your work can close safely.");
                CloseDecision decision = await services.ReviewCloseAsync(op.Cancellation.Token).ConfigureAwait(false);
                lock (sync) {
                    if (!Current(op)) return InactiveResult(op);
                    if (decision == null || decision.Status != CloseReviewStatus.Approved || string.IsNullOrEmpty(decision.ApprovalToken)) {
                        phase = UpdatePhase.Ready; retry = RetryAction.Install;
                        notice = "Update postponed: " + (decision == null ? "close was not approved" : decision.Status.ToString()) + ". Your work and verified update remain available.";
                        return OperationResult.Refused;
                    }
                }
                Transition(op, UpdatePhase.Revalidating, "Rechecking the staged file before preparing installation.");
                if (!await expectedLease.ReverifyAsync(op.Cancellation.Token).ConfigureAwait(false)) return ReverificationFailed(op);
                TrustedHandoff request;
                lock (sync) {
                    if (!Current(op)) return InactiveResult(op);
                    if (!installation.Matches(services.CaptureInstallation()) || !services.IsCloseApprovalCurrent(decision.ApprovalToken)) { phase = UpdatePhase.Ready; retry = RetryAction.Install; notice = "Work or the installation changed after review. Nothing was queued."; return OperationResult.Refused; }
                    if (!ReferenceEquals(lease, expectedLease) || !ReferenceEquals(download, expectedDownload) || !ReceiptMatches(expectedLease, expectedDownload))
                        return ReverificationFailed(op);
                    phase = UpdatePhase.QueuingHandoff;
                    request = new TrustedHandoff(Guid.NewGuid().ToString("N"), installation, expectedDownload, expectedLease, decision.ApprovalToken);
                    QueueStatus queued;
                    try { queued = services.TryQueueHandoff(request); } catch { queued = QueueStatus.Unknown; }
                    if (queued == QueueStatus.Queued) {
                        lease = null; download = null; phase = disposed ? UpdatePhase.Disposed : UpdatePhase.HandoffQueued; notice = "Verified handoff queued; installation must wait for the approved app to exit."; return OperationResult.Queued;
                    }
                    if (queued == QueueStatus.Refused) {
                        phase = disposed ? UpdatePhase.Disposed : UpdatePhase.Ready; retry = RetryAction.Install; notice = "Installation was not queued. Your verified update is retained."; return OperationResult.Refused;
                    }
                    quarantined = true; phase = disposed ? UpdatePhase.Disposed : UpdatePhase.HandoffUnverified; retry = RetryAction.None; notice = "Handoff status could not be verified. Automatic retry is blocked."; return OperationResult.Uncertain;
                }
            } catch (OperationCanceledException) { return IsCurrent(op) ? Fail(op, "Update postponed; your work is still open.", RetryAction.Install) : InactiveResult(op); }
            catch { return ReverificationFailed(op); }
            finally { End(op); }
        }

        public void Dispose() {
            IAuthenticatedUpdateLease oldLease = null; DownloadedUpdate oldDownload = null; Operation pending;
            lock (sync) {
                if (disposed) return;
                disposed = true; pending = operation; phase = UpdatePhase.Disposed;
                if (pending != null) pending.Invalidated = true;
                else if (!quarantined) { oldLease = lease; oldDownload = download; lease = null; download = null; }
            }
            if (pending != null) RequestCancellation(pending);
            Release(oldLease, oldDownload);
        }
    }
}
