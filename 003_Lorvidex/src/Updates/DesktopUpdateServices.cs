/*
 * Runs the desktop update flow: fetching update metadata, downloading a candidate into a staging
 * root, verifying it into a lease, and handing the verified lease to a queue owner. Every public
 * operation goes through Work and CompleteWork, which allow one operation at a time, tie its
 * cancellation to the service lifetime, and recheck the installation identity before and after the
 * operation runs. Downloads stay in entries until they are released, stopped or handed off, and
 * then move to retired. ScheduleCleanup disposes retired leases and candidates on a background
 * task, but only while no operation is active. StopAsync returns a task that completes only once
 * that cleanup has drained; all mutable state is guarded by sync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvidex.Updates
{
    internal sealed class DesktopUpdateServices : Lorvidex.UpdatePrototype.IUpdateServices, IDisposable
    {
        /// <summary>
        /// Held for short checks and updates, except that TransferToQueue also calls the admission
        /// callback while holding it; download, verification and disposal run outside it.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Cancelled only by the first StopAsync; it is linked into every operation's token, so
        /// stopping cancels running work.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Completed by ScheduleCleanup after stopping, once no work is active and retired is
        /// empty; continuations run asynchronously so awaiting code does not run inline on the
        /// thread that completes it.
        /// </summary>
        private readonly TaskCompletionSource<bool> stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Published downloads keyed by their "desktop-N" id with ordinal comparison; an entry
        /// leaves only through ReleaseDownload, StopAsync or a non-refused TransferToQueue.
        /// </summary>
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Entries waiting for ScheduleCleanup to dispose their lease and candidate.
        /// </summary>
        private readonly List<Entry> retired = new List<Entry>();
        /// <summary>
        /// One "stage directory | exception type name" line per entry whose disposal threw.
        /// </summary>
        private readonly List<string> cleanupFailures = new List<string>();
        /// <summary>
        /// Entries whose disposal threw; while any remain, DownloadAsync refuses to stage a new
        /// candidate.
        /// </summary>
        private readonly List<Entry> retainedCleanup = new List<Entry>();
        /// <summary>
        /// Handoffs whose admission outcome was Unknown; like retainedCleanup, they block new
        /// downloads.
        /// </summary>
        private readonly List<OwnedUpdateHandoff> quarantined = new List<OwnedUpdateHandoff>();
        private readonly UpdateServiceConfiguration configuration;
        private readonly UpdateTransportSpike.UpdateClient client;
        /// <summary>
        /// Identity captured at construction; every authority and match check compares against this
        /// value.
        /// </summary>
        private readonly Lorvidex.UpdatePrototype.InstallationIdentity original;
        private readonly string stagingRoot;
        private readonly UpdateInstallationBinding installationBinding;
        /// <summary>
        /// Starts equal to original; InvalidateInstallation sets it to null and nothing in this
        /// class restores it.
        /// </summary>
        private Lorvidex.UpdatePrototype.InstallationIdentity current;
        /// <summary>
        /// Set once by StopAsync and never cleared.
        /// </summary>
        private bool stopping;
        private bool cleanupRunning;
        private bool stopCompleted;
        /// <summary>
        /// Set when TransferToQueue gives resources to the admission owner; RequireAuthority then
        /// refuses every later operation.
        /// </summary>
        private bool transferred;
        /// <summary>
        /// Work starts an operation only when this is zero, so it stays 0 or 1; cleanup waits for
        /// it to return to zero.
        /// </summary>
        private int active;
        /// <summary>
        /// Incremented under sync per published download, giving ids desktop-1, desktop-2 and so
        /// on.
        /// </summary>
        private long sequence;

        /// <summary>
        /// Captures the identity from the binding (null when there is no binding), uses the HTTPS
        /// transport, and keeps the binding for later rechecks.
        /// </summary>
        internal DesktopUpdateServices(UpdateServiceConfiguration configuration, UpdateInstallationBinding binding, string stage)
            : this(configuration, binding == null ? null : binding.Capture(), stage, new UpdateTransportSpike.HttpsTransport(), binding)
        {
        }

        /// <summary>
        /// Validation runs only when updates are enabled: the identity must be non-blank, its
        /// version is passed through Rules.Version, and the directory must equal its canonical
        /// local path exactly. When disabled, a null installation is accepted and RequireAuthority
        /// rejects operations later.
        /// </summary>
        private DesktopUpdateServices(
            UpdateServiceConfiguration configuration,
            Lorvidex.UpdatePrototype.InstallationIdentity installation,
            string stage,
            UpdateTransportSpike.IUpdateTransport transport,
            UpdateInstallationBinding binding = null)
        {
            if (configuration == null) throw new ArgumentNullException("configuration");
            if (configuration.Enabled)
            {
                if (installation == null || string.IsNullOrWhiteSpace(installation.Identity))
                    throw new ArgumentException("Verified installation required");
                UpdateTransportSpike.Rules.Version(installation.Version);
                if (Lorvidex.UpdateVerifierSpike.HeldFile.CanonicalLocalPath(installation.Directory) != installation.Directory)
                    throw new ArgumentException("Canonical installation required");
            }
            this.configuration = configuration;
            original = installation;
            current = installation;
            stagingRoot = stage;
            client = new UpdateTransportSpike.UpdateClient(transport);
            installationBinding = binding;
        }

        /// <summary>
        /// Returns a copy so callers can enumerate it without holding sync.
        /// </summary>
        internal string[] CleanupFailures
        {
            get { lock (sync) return cleanupFailures.ToArray(); }
        }

        internal int QuarantinedCount
        {
            get { lock (sync) return quarantined.Count; }
        }

        internal void InvalidateInstallation()
        {
            lock (sync) current = null;
        }

        /// <summary>
        /// Returns null while stopping or when a binding exists and a fresh Capture returns null;
        /// otherwise returns current, which is itself null after InvalidateInstallation.
        /// </summary>
        public Lorvidex.UpdatePrototype.InstallationIdentity CaptureInstallation()
        {
            lock (sync) return stopping || installationBinding != null && installationBinding.Capture() == null ? (Lorvidex.UpdatePrototype.InstallationIdentity)null : current;
        }

        /// <summary>
        /// Caller must hold sync. The check order decides which exception surfaces: stopping before
        /// transferred, then disabled updates, then identity. Both identity checks compare against
        /// original, so a changed current and a differing fresh capture report the same message.
        /// </summary>
        private void RequireAuthority()
        {
            if (stopping) throw new ObjectDisposedException("DesktopUpdateServices");
            if (transferred) throw new InvalidOperationException("Update resources transferred to the handoff owner");
            if (!configuration.Enabled) throw new UpdateTransportSpike.Rejected("updates_not_enabled");
            if (original == null || !original.Matches(current))
                throw new InvalidOperationException("Installation identity changed");
            if (installationBinding != null && !original.Matches(installationBinding.Capture()))
                throw new InvalidOperationException("Installation identity changed");
        }

        /// <summary>
        /// Under sync, checks authority and that nothing is running, builds a source cancelled by
        /// either the caller's token or lifetime, and increments active before releasing the lock,
        /// so a concurrent second call fails the active check. CompleteWork disposes the source and
        /// lowers active.
        /// </summary>
        private Task<TValue> Work<TValue>(CancellationToken token, Func<CancellationToken, TValue> operation)
        {
            CancellationTokenSource linked;
            lock (sync)
            {
                RequireAuthority();
                if (active != 0) throw new InvalidOperationException("An update operation is already running");
                linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
                active++;
            }
            return CompleteWork(linked, operation);
        }

        /// <summary>
        /// With no binding the identity counts as unchanged; a failed refresh nulls current, so
        /// every later RequireAuthority fails as well.
        /// </summary>
        private bool RefreshInstallation()
        {
            if (installationBinding == null) return true;
            bool matches = installationBinding.Refresh();
            if (!matches) InvalidateInstallation();
            return matches;
        }

        /// <summary>
        /// Releases what a result carries when it will not be returned: a download is retired
        /// through ReleaseDownload and a lease is disposed; other results, such as metadata, need
        /// nothing.
        /// </summary>
        private void AbandonResult(object result)
        {
            Lorvidex.UpdatePrototype.DownloadedUpdate download =
                result as Lorvidex.UpdatePrototype.DownloadedUpdate;
            if (download != null) ReleaseDownload(download);
            Lorvidex.UpdatePrototype.IAuthenticatedUpdateLease lease =
                result as Lorvidex.UpdatePrototype.IAuthenticatedUpdateLease;
            if (lease != null) lease.Dispose();
        }

        private async Task<TValue> CompleteWork<TValue>(CancellationTokenSource linked, Func<CancellationToken, TValue> operation)
        {
            try
            {
                // Passing linked.Token to Task.Run means a source cancelled before the task starts
                // skips the delegate entirely.
                var completed = await Task.Run(delegate
                {
                    // Cancellation can arrive between Work returning and the pool thread starting.
                    linked.Token.ThrowIfCancellationRequested();
                    if (!RefreshInstallation()) throw new InvalidOperationException("Installation identity changed");
                    TValue result = operation(linked.Token);
                    try
                    {
                        // If the identity changed while the operation ran, its result is released
                        // before the exception propagates, so no download or lease is left behind.
                        if (!RefreshInstallation()) throw new InvalidOperationException("Installation identity changed");
                    }
                    catch
                    {
                        AbandonResult(result);
                        throw;
                    }
                    return result;
                }, linked.Token).ConfigureAwait(false);
                try
                {
                    // Authority is rechecked after the await because StopAsync or a transfer may
                    // have happened meanwhile; a late result is abandoned rather than returned.
                    lock (sync)
                    {
                        RequireAuthority();
                        linked.Token.ThrowIfCancellationRequested();
                    }
                }
                catch
                {
                    AbandonResult(completed);
                    throw;
                }
                return completed;
            }
            finally
            {
                // Runs on success, failure and cancellation; cleanup is triggered here because
                // ScheduleCleanup skips its work while active is nonzero.
                linked.Dispose();
                lock (sync) active--;
                ScheduleCleanup();
            }
        }

        public Task<Lorvidex.UpdatePrototype.UpdateMetadata> CheckAsync(CancellationToken token)
        {
            return Work(token, delegate(CancellationToken cancellation)
            {
                // Queries with the original version, not current, and converts the transport
                // metadata, passing null through when the client returns none.
                var metadata = client.Check(configuration.Transport(), original.Version, cancellation);
                return metadata == null ? null : new Lorvidex.UpdatePrototype.UpdateMetadata(
                    metadata.Version, metadata.Length, metadata.Sha256, metadata.PackageUrl);
            });
        }

        public Task<Lorvidex.UpdatePrototype.DownloadedUpdate> DownloadAsync(Lorvidex.UpdatePrototype.UpdateMetadata metadata, CancellationToken token)
        {
            return Work(token, delegate(CancellationToken cancellation)
            {
                // Any live, retired, in-cleanup, retained or quarantined entry refuses a new
                // download, so at most one candidate owns the stage at a time.
                lock (sync)
                {
                    if (entries.Count != 0 || retired.Count != 0 || cleanupRunning ||
                        retainedCleanup.Count != 0 || quarantined.Count != 0)
                        throw new InvalidOperationException("An update stage is already owned or requires reconciliation");
                }
                // Checked after the stage check, so a busy stage reports that error even for null
                // metadata.
                if (metadata == null) throw new ArgumentNullException("metadata");
                UpdateTransportSpike.DownloadedCandidate downloaded = null;
                try
                {
                    // The private storage at stagingRoot is opened, or created if absent, and held
                    // only while the download runs.
                    using (PrivateUpdateStorage.OpenOrCreate(stagingRoot))
                    {
                        downloaded = client.Download(configuration.Transport(), original.Version,
                            new UpdateTransportSpike.UpdateMetadata(metadata.Version, metadata.Length,
                                metadata.Sha256, metadata.PackageUrl), stagingRoot, cancellation);
                    }
                    // Cancelled here, downloaded is still non-null, so the finally block retires
                    // it.
                    cancellation.ThrowIfCancellationRequested();
                    lock (sync)
                    {
                        // Publication happens under sync after a final authority check; clearing
                        // downloaded passes ownership to entries so the finally block leaves it
                        // alone. The first publish gets id "desktop-1".
                        RequireAuthority();
                        Lorvidex.UpdatePrototype.DownloadedUpdate result =
                            new Lorvidex.UpdatePrototype.DownloadedUpdate("desktop-" + (++sequence), downloaded.CandidatePath, downloaded.StageDirectory, metadata);
                        entries.Add(result.Id, new Entry(result, downloaded));
                        downloaded = null;
                        return result;
                    }
                }
                finally
                {
                    // Any failure before publication, such as cancellation or lost authority,
                    // queues the candidate for disposal.
                    if (downloaded != null) RetireUnpublished(downloaded);
                }
            });
        }

        private void RetireUnpublished(UpdateTransportSpike.DownloadedCandidate candidate)
        {
            lock (sync)
            {
                // The entry has no Download, so Owned can never match it; it exists only so
                // cleanup disposes the candidate.
                retired.Add(new Entry(null, candidate) { Retired = true });
            }
        }

        /// <summary>
        /// Caller must hold sync. Ownership needs both the id and the same object instance, so a
        /// different DownloadedUpdate carrying a matching id is refused.
        /// </summary>
        private Entry Owned(Lorvidex.UpdatePrototype.DownloadedUpdate download)
        {
            Entry entry;
            if (download == null || !entries.TryGetValue(download.Id, out entry) ||
                entry.Retired || !ReferenceEquals(entry.Download, download))
                throw new InvalidOperationException("Download is not owned by this service");
            return entry;
        }

        public Task<Lorvidex.UpdatePrototype.IAuthenticatedUpdateLease> VerifyAsync(Lorvidex.UpdatePrototype.DownloadedUpdate download, Lorvidex.UpdatePrototype.InstallationIdentity installation, CancellationToken token)
        {
            return Work<Lorvidex.UpdatePrototype.IAuthenticatedUpdateLease>(token, delegate(CancellationToken cancellation)
            {
                // The installation argument must match original, and a download may hold only one
                // live lease; a disposed lease may be replaced.
                lock (sync)
                {
                    if (!original.Matches(installation)) throw new InvalidOperationException("Installation identity mismatch");
                    Entry entry = Owned(download);
                    if (entry.Lease != null && !entry.Lease.IsDisposed)
                        throw new InvalidOperationException("Download already holds a verification lease");
                }
                Lorvidex.UpdateVerifierSpike.VerifiedFileLease transferred = null;
                try
                {
                    // Trust policy is derived from original, so verification runs against the
                    // identity captured at construction.
                    Lorvidex.UpdateVerifierSpike.TrustPolicy trust = configuration.Trust(original);
                    transferred = new Lorvidex.UpdateVerifierSpike.Verifier().Verify(
                        download.StageDirectory, download.CandidatePath, new Lorvidex.UpdateVerifierSpike.TransferExpectation
                        {
                            Version = UpdateTransportSpike.Rules.Version(download.Metadata.Version),
                            Length = download.Metadata.Length,
                            Sha256 = download.Metadata.Sha256
                        }, trust);
                    cancellation.ThrowIfCancellationRequested();
                    lock (sync)
                    {
                        RequireAuthority();
                        // Resolving ownership again catches a download released or retired while
                        // verification ran outside the lock; when a binding exists, its Refresh is
                        // handed to the new lease.
                        Entry entry = Owned(download);
                        UpdateNativeLease lease = new UpdateNativeLease(transferred, trust,
                            installationBinding == null ? (Func<bool>)null : installationBinding.Refresh);
                        entry.Lease = lease;
                        transferred = null;
                        return lease;
                    }
                }
                finally
                {
                    // Disposes the verified file whenever it was not wrapped in an
                    // UpdateNativeLease.
                    if (transferred != null) transferred.Dispose();
                }
            });
        }

        /// <summary>
        /// Always returns Refused with a null second argument; an already-cancelled token throws
        /// synchronously instead of returning a faulted task.
        /// </summary>
        public Task<Lorvidex.UpdatePrototype.CloseDecision> ReviewCloseAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return Task.FromResult(new Lorvidex.UpdatePrototype.CloseDecision(Lorvidex.UpdatePrototype.CloseStatus.Refused, null));
        }

        /// <summary>
        /// No approval is ever reported as current.
        /// </summary>
        public bool IsCloseApprovalCurrent(string approval)
        {
            return false;
        }

        public Lorvidex.UpdatePrototype.QueueStatus TryQueueHandoff(Lorvidex.UpdatePrototype.TrustedHandoff handoff)
        {
            // The public queue path always refuses; handoff happens only through TransferToQueue.
            return Lorvidex.UpdatePrototype.QueueStatus.Refused;
        }

        /// <summary>
        /// Runs entirely under sync, callback included, so no operation can start and StopAsync
        /// blocks until admission finishes. Refuses unless idle, not stopped or transferred,
        /// identities match, the download is owned, and handoff.Lease is the same live lease
        /// instance the entry holds.
        /// </summary>
        internal Lorvidex.UpdatePrototype.QueueStatus TransferToQueue(
            Lorvidex.UpdatePrototype.TrustedHandoff handoff,
            Func<OwnedUpdateHandoff, Lorvidex.UpdatePrototype.QueueStatus> boundedAdmission)
        {
            lock (sync)
            {
                if (stopping || transferred || active != 0 || handoff == null || boundedAdmission == null ||
                    original == null || !original.Matches(current) || !original.Matches(handoff.Installation))
                    return Lorvidex.UpdatePrototype.QueueStatus.Refused;
                Entry entry;
                try { entry = Owned(handoff.Download); }
                catch (InvalidOperationException) { return Lorvidex.UpdatePrototype.QueueStatus.Refused; }
                if (entry.Lease == null || entry.Lease.IsDisposed || !ReferenceEquals(entry.Lease, handoff.Lease))
                    return Lorvidex.UpdatePrototype.QueueStatus.Refused;
                OwnedUpdateHandoff owned =
                    new OwnedUpdateHandoff(handoff, entry.Candidate, entry.Lease);
                Lorvidex.UpdatePrototype.QueueStatus status;
                try
                {
                    // A callback that throws counts as Unknown.
                    status = boundedAdmission(owned);
                }
                catch
                {
                    status = Lorvidex.UpdatePrototype.QueueStatus.Unknown;
                }
                // Any status other than Accepted or Refused is treated as Unknown.
                if (status != Lorvidex.UpdatePrototype.QueueStatus.Accepted &&
                    status != Lorvidex.UpdatePrototype.QueueStatus.Refused)
                    status = Lorvidex.UpdatePrototype.QueueStatus.Unknown;
                // Accepted and Unknown both give up ownership: transferred blocks all further
                // Work, and removing the entry keeps release and stop from disposing resources now
                // held by owned. Unknown is also quarantined, counting in QuarantinedCount and
                // blocking new downloads. Refused leaves the entry and lease in place.
                if (status != Lorvidex.UpdatePrototype.QueueStatus.Refused)
                {
                    transferred = true;
                    entries.Remove(handoff.Download.Id);
                    if (status == Lorvidex.UpdatePrototype.QueueStatus.Unknown)
                        quarantined.Add(owned);
                }
                // The handoff learns the final normalized status before the caller does.
                owned.CompleteAdmission(status);
                return status;
            }
        }

        /// <summary>
        /// Silently ignores null, unknown ids and a different instance with a matching id. It skips
        /// the authority check, so it still works after a stop or transfer; cleanup is scheduled
        /// after the lock is released.
        /// </summary>
        public void ReleaseDownload(Lorvidex.UpdatePrototype.DownloadedUpdate download)
        {
            Entry entry;
            lock (sync)
            {
                if (download == null || !entries.TryGetValue(download.Id, out entry) ||
                    !ReferenceEquals(entry.Download, download)) return;
                entries.Remove(download.Id);
                entry.Retired = true;
                retired.Add(entry);
            }
            ScheduleCleanup();
        }

        /// <summary>
        /// Only the first call sets stopping, retires every live entry and cancels lifetime; later
        /// calls only reschedule cleanup and return the same task. Cancel runs outside the lock so
        /// token callbacks never run while sync is held, and an AggregateException from those
        /// callbacks is swallowed.
        /// </summary>
        internal Task StopAsync()
        {
            bool first = false;
            lock (sync)
            {
                if (!stopping)
                {
                    stopping = true;
                    first = true;
                    foreach (Entry entry in entries.Values)
                    {
                        entry.Retired = true;
                        retired.Add(entry);
                    }
                    entries.Clear();
                }
            }
            if (first)
            {
                try { lifetime.Cancel(); } catch (AggregateException) { }
            }
            ScheduleCleanup();
            return stopped.Task;
        }

        /// <summary>
        /// Returns early while an operation or batch is running; CompleteWork, ReleaseDownload,
        /// StopAsync and the end of each batch call it again. A pending batch takes priority, so
        /// stopped completes only once retired is empty: stopping with one live entry and no active
        /// work, the first call takes the batch and the call after that batch completes the stop.
        /// </summary>
        private void ScheduleCleanup()
        {
            List<Entry> batch = null;
            bool complete = false;
            lock (sync)
            {
                if (active != 0 || cleanupRunning) return;
                if (retired.Count != 0)
                {
                    batch = new List<Entry>(retired);
                    retired.Clear();
                    cleanupRunning = true;
                }
                else if (stopping && !stopCompleted)
                {
                    stopCompleted = true;
                    complete = true;
                }
            }
            // Completion happens outside the lock, and stopCompleted makes it happen only once.
            if (complete) stopped.TrySetResult(true);
            if (batch != null)
            {
                Task.Run(delegate
                {
                    foreach (Entry entry in batch)
                    {
                        try
                        {
                            // The lease is disposed before the candidate; if the lease throws,
                            // that candidate is not disposed. A failed entry is retained and
                            // reported, and the loop continues with the rest.
                            if (entry.Lease != null) entry.Lease.Dispose();
                            entry.Candidate.Dispose();
                        }
                        catch (Exception ex)
                        {
                            lock (sync)
                            {
                                retainedCleanup.Add(entry);
                                cleanupFailures.Add(entry.Candidate.StageDirectory + " | " + ex.GetType().Name);
                            }
                        }
                    }
                    // Clearing the flag and calling again picks up entries retired while this
                    // batch ran, or completes a pending stop.
                    lock (sync) cleanupRunning = false;
                    ScheduleCleanup();
                });
            }
        }

        public void Dispose()
        {
            // Starts stopping without waiting for the returned task.
            StopAsync();
        }

        /// <summary>
        /// Pairs a published DownloadedUpdate (null for unpublished candidates) with the transport
        /// candidate that holds the staged files, plus the lease once verified; Retired is set when
        /// the entry leaves entries.
        /// </summary>
        private sealed class Entry
        {
            internal readonly Lorvidex.UpdatePrototype.DownloadedUpdate Download;
            internal readonly UpdateTransportSpike.DownloadedCandidate Candidate;
            internal UpdateNativeLease Lease;
            internal bool Retired;

            internal Entry(Lorvidex.UpdatePrototype.DownloadedUpdate download, UpdateTransportSpike.DownloadedCandidate candidate)
            {
                Download = download;
                Candidate = candidate;
            }
        }
    }
}
