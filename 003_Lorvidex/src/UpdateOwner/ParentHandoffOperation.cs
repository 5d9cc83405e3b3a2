/*
 * Runs one update handoff from the running app to a separately launched helper process, and backs
 * out when it cannot finish. RunAsync admits a single run and moves it to the thread pool. There,
 * RunCoreAsync waits for queue admission and confirms close approval with the window. It then
 * publishes a helper request, starts the helper and authenticates it over a native control
 * channel, and closes the window once the helper acknowledges the commit. Any exception, or a
 * commit that ends without a completed close, falls through to RecoverAsync. That method marks the
 * request cancelled, waits for the helper to exit, certifies the abort and hands control back to
 * the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Lorvidex.HandoffSpike;
using Lorvidex.Updates;
using Lorvidex.UpdateHelper;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;

namespace Lorvidex.UpdateOwner
{
    internal sealed class ParentHandoffOperation
    {
        private readonly MainWindow window;
        private readonly UpdateInstallationBinding binding;
        private readonly string stageRoot;
        private readonly string jobsRoot;
        private readonly string journalRoot;
        private readonly HelperImagePolicy imagePolicy;
        private readonly CancellationTokenSource cancellation =
            new CancellationTokenSource();
        private HandoffAttempt attempt;
        private HelperRequestFile request;
        /// <summary>
        /// Stays 0 until RunAsync swaps it to 1, so only the first call runs.
        /// </summary>
        private int started;
        /// <summary>
        /// Written by the background run and read through Volatile.Read by the State and Failure
        /// properties; each step overwrites the previous value.
        /// </summary>
        private string state = "New", failure;

        private ParentHandoffOperation(MainWindow window, UpdateInstallationBinding binding,
            string stages, string jobs, string journals, HelperImagePolicy policy)
        {
            if (window == null) throw new ArgumentNullException("window");
            this.window = window;
            this.binding = binding;
            // The three roots are canonicalized once here, so every later path is built from the
            // same normalized form.
            stageRoot = HeldFile.CanonicalLocalPath(stages);
            jobsRoot = HeldFile.CanonicalLocalPath(jobs);
            journalRoot = HeldFile.CanonicalLocalPath(journals);
            imagePolicy = policy;
        }
        internal static ParentHandoffOperation Configured(MainWindow window,
            UpdateInstallationBinding binding)
        {
            // Returns null when helper builds are disabled, so callers must treat a null operation
            // as "no handoff".
            if (!HelperBuildConfiguration.Enabled) return null;
            if (binding == null || binding.Capture() == null ||
                binding.Capture().Version != "0.65.0.0")
                throw new InvalidOperationException("Installed helper configuration differs");
            return new ParentHandoffOperation(window, binding,
                HelperBuildConfiguration.PrivateRoot("Updates"),
                HelperBuildConfiguration.PrivateRoot("UpdateJobs"),
                HelperBuildConfiguration.PrivateRoot("UpdateReceipts"),
                new HelperImagePolicy(HelperBuildConfiguration.PublisherPins));
        }
        internal string State { get { return Volatile.Read(ref state); } }
        internal string Failure { get { return Volatile.Read(ref failure); } }
        internal void Cancel() { cancellation.Cancel(); }

        internal Task RunAsync(OwnedUpdateHandoff resources)
        {
            if (resources == null) throw new ArgumentNullException("resources");
            // CompareExchange makes the single-use check atomic, so two concurrent callers cannot
            // both start a run.
            if (Interlocked.CompareExchange(ref started, 1, 0) != 0)
                throw new InvalidOperationException("Native handoff operation is single use");
            // The returned task finishes only after RunCoreAsync, including any recovery, has
            // completed.
            return Task.Run(() => RunCoreAsync(resources));
        }

        private async Task RunCoreAsync(OwnedUpdateHandoff resources)
        {
            // A run that is not accepted returns before any attempt or request exists, so there is
            // nothing to recover.
            if (await resources.Admission.ConfigureAwait(false) != QueueStatus.Accepted)
            {
                state = "Unaccepted";
                return;
            }
            try
            {
                attempt = new HandoffAttempt(resources);
                state = "Preparing";
                // The window must still hold the same close approval token; a false result throws,
                // which sends the run into recovery.
                if (!await window.WaitForUpdateHandoffAsync(attempt.Handoff.Id,
                        attempt.Handoff.CloseApprovalToken).ConfigureAwait(false))
                    throw new InvalidOperationException(
                        "Close approval changed before helper preparation");
                // Registers Cancel as the window's cancel action; the check on the next statement
                // catches a cancel that arrived before anything was published.
                if (!await window.SetAdmittedUpdateCancelActionAsync(attempt.Handoff.Id,
                        attempt.Handoff.CloseApprovalToken, Cancel).ConfigureAwait(false))
                    throw new InvalidOperationException(
                        "Update cancellation control is unavailable");
                cancellation.Token.ThrowIfCancellationRequested();

                // The declaration lists no extra process identities and gets a fresh GUID in "N"
                // format, which is 32 hex digits with no hyphens.
                var declaration = new Request(attempt.Handoff.Id, attempt.Handoff,
                    attempt.Parent, new ProcessIdentity[0], Guid.NewGuid().ToString("N"));
                // Assigning the field here makes RecoverAsync write a cancellation marker for this
                // request if any later step fails.
                request = HelperRequestStore.Publish(jobsRoot, stageRoot, declaration);
                attempt.AttachRequest(request);
                UpdateAttemptHistory.Remember(journalRoot, declaration);
                var ticket = new HelperLaunchTicket(declaration.JobId,
                    declaration.Digest, Guid.NewGuid().ToString("N"));
                attempt.Start(binding, imagePolicy, ticket, cancellation.Token);
                if (attempt.Helper == null || attempt.Helper.Identity == null)
                    throw new InvalidDataException(
                        "Started helper identity could not be authenticated");
                state = "Authenticating";
                var channel = await NativeControlChannel.ConnectAsync(ticket.PipeName,
                    attempt.Helper.Identity, declaration.JobId, declaration.Digest,
                    5000, cancellation.Token).ConfigureAwait(false);
                // The predicate lets the commit step recheck, at the moment it needs to, that no
                // cancel was requested and that the window still approves this job.
                var committed = await ControlCommitBinding.ParentAsync(channel,
                    request.Declaration.Value, Path.Combine(journalRoot, declaration.JobId),
                    () => !cancellation.IsCancellationRequested && window.
                        UpdateHandoffApprovalCurrent(declaration.JobId, declaration.Approval),
                    5000, cancellation.Token).ConfigureAwait(false);
                // Short-circuiting means the window is asked to close only after an acknowledged
                // commit with no pending cancel.
                if (committed.Acknowledged && !cancellation.IsCancellationRequested &&
                    await window.CloseForAcknowledgedUpdateAsync(declaration.JobId,
                        declaration.Approval).ConfigureAwait(false))
                {
                    state = "WindowClosed";
                    return;
                }
                // Reaching this line means the helper committed but the window stayed open, so
                // recovery still runs.
                failure = "CloseNotCompleted";
            }
            catch (Exception exception)
            {
                // Only the exception's type name is kept as the failure text.
                failure = exception.GetType().Name;
            }
            await RecoverAsync().ConfigureAwait(false);
        }

        private async Task RecoverAsync()
        {
            state = "StoppingHelper";
            await window.UpdateHandoffNoticeAsync(
                "Stopping the update safely. Your documents will stay open.").ConfigureAwait(false);
            if (request != null)
            {
                // A failure to write the marker is recorded, but recovery continues to stop the
                // helper.
                try { new HandoffCancellation(request).Request(); }
                catch (Exception exception)
                {
                    failure = "CancellationMarker:" + exception.GetType().Name;
                }
            }
            // The attempt is null only if HandoffAttempt construction threw, so no helper exists
            // to wait for.
            if (attempt == null)
            {
                state = "Retained";
                await window.UpdateHandoffNoticeAsync(
                    "The update could not be verified. Your open work is being kept protected.")
                    .ConfigureAwait(false);
                return;
            }
            try
            {
                if (attempt.Helper != null)
                {
                    var stopping = Stopwatch.StartNew();
                    var noticeRolled = false;
                    int code;
                    // The loop polls every 100 ms with no upper limit; after 45 seconds it shows
                    // one extra notice, once.
                    while (!attempt.Helper.TryExit(out code))
                    {
                        if (!noticeRolled && stopping.ElapsedMilliseconds > 45000L)
                        {
                            noticeRolled = true;
                            await window.UpdateHandoffNoticeAsync(
                                "Waiting for the update helper to stop safely. " +
                                "Your documents are still open.").ConfigureAwait(false);
                        }
                        await Task.Delay(100).ConfigureAwait(false);
                    }
                }
                // Certification happens only after the helper has exited, or when no helper was
                // started.
                var certified = attempt.CertifyAbort();
                // If the window refuses the return, the attempt and request are left undisposed
                // and the state stays Retained.
                if (!await window.ReturnFromStoppedUpdateAsync(certified).ConfigureAwait(false))
                {
                    state = "Retained";
                    return;
                }
                state = "Returned";
                // A cleanup failure keeps the Returned outcome but changes the state, so
                // CompleteReturnedUpdateAsync receives true.
                try { attempt.ReleaseStageAfterAbort(stageRoot); }
                catch (Exception exception)
                {
                    state = "ReturnedCleanupPending";
                    failure = "RetainedCleanup:" + exception.GetType().Name;
                }
                attempt.Dispose();
                if (request != null)
                {
                    request.Dispose();
                    request = null;
                }
                await window.CompleteReturnedUpdateAsync(state == "ReturnedCleanupPending")
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Any exception while waiting, certifying or returning leaves the work retained
                // rather than returned.
                state = "Retained";
                failure = "Reconciliation:" + exception.GetType().Name;
            }
        }
    }
}
