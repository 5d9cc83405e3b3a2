/*
 * Holds the update prototype's immutable data carriers and a close gate that coordinates closing a
 * window for an update. The gate is a lock-guarded state machine whose phase is a string: Begin
 * opens a review for an owner, EnterReview marks the current async flow as part of it, Approve
 * issues a token, Admit passes that token to a queue sink, and AuthorizeHandoffClose moves on to
 * closing. A generation counter rises on each observed event, each worker start or finish, and
 * each revocation, so a token stays valid only while nothing has happened since it was issued.
 * ReleaseNonAdmitted and ReturnFromReconciledHandoff return the gate to Idle.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using Lorvidex.UpdatePrototype;

namespace Lorvidex.UpdatePrototype
{
    public sealed class UpdateSettings
    {
        public readonly bool AutomaticChecks;
        public readonly bool AutomaticDownloads;
        public UpdateSettings(bool checks, bool downloads)
        {
            AutomaticChecks = checks;
            AutomaticDownloads = downloads;
        }
    }

    public sealed class CloseDecision
    {
        public readonly CloseStatus Status;
        public readonly string ApprovalToken;
        public CloseDecision(CloseStatus status, string token)
        {
            Status = status;
            ApprovalToken = token;
        }
    }

    public sealed class CoordinatorSnapshot
    {
        public readonly UpdatePhase Phase;
        public readonly RetryAction Retry;
        public readonly string Notice;
        public readonly string Version;
        public readonly bool Busy;
        public readonly bool CanDownload;
        public readonly bool CanVerify;
        public readonly bool CanInstall;
        public readonly bool CanDiscard;

        internal CoordinatorSnapshot(UpdatePhase phase,
            RetryAction retry,
            string notice,
            string version,
            bool busy,
            bool download,
            bool verify,
            bool install,
            bool discard)
        {
            Phase = phase;
            Retry = retry;
            Notice = notice;
            Version = version;
            Busy = busy;
            CanDownload = download;
            CanVerify = verify;
            CanInstall = install;
            CanDiscard = discard;
        }
    }

    public sealed class UpdateCommandBinding : IDisposable
    {
        internal readonly UpdateCoordinator Owner;
        internal bool Retired;
        internal UpdateCommandBinding(UpdateCoordinator owner) { Owner = owner; }
        public void Dispose() { Owner.RetireBinding(this); }
    }
}

namespace Lorvidex.UpdateHostPrototype
{
    internal sealed class UpdateCloseGate
    {
        private readonly object sync = new object();
        /// <summary>
        /// Carries the review permit along the current async flow, so only code running inside an
        /// EnterReview scope, including its awaited continuations, counts as part of the review.
        /// </summary>
        private readonly AsyncLocal<string> permission = new AsyncLocal<string>();
        private string phase = "Idle";
        private string permit;
        private string approval;
        private string owner;
        private string lastReason = "";
        private string admittedId;
        private string admittedApproval;
        /// <summary>
        /// approvedGeneration snapshots this at Approve, and CurrentToken requires the two to
        /// match, so any later increment voids the token.
        /// </summary>
        private long generation;
        private long approvedGeneration;
        /// <summary>
        /// Reserved workers not yet released; Approve and CurrentToken both require zero.
        /// </summary>
        private int workers;
        /// <summary>
        /// Set by EndLifetime and never cleared here, so Begin, Approve and every token check fail
        /// from then on.
        /// </summary>
        private bool dead;

        internal bool Blocked
        {
            get
            {
                // True in every phase except Idle, Revoked included, until ReleaseNonAdmitted or a
                // reconciled return resets the phase.
                lock (sync) return phase != "Idle";
            }
        }

        internal string Phase
        {
            get
            {
                lock (sync) return phase;
            }
        }

        internal string LastReason
        {
            get
            {
                lock (sync) return lastReason;
            }
        }

        internal int Workers
        {
            get
            {
                lock (sync) return workers;
            }
        }

        internal bool Begin(string identity)
        {
            lock (sync)
            {
                // Only Idle may begin, so a Revoked gate must first go through ReleaseNonAdmitted;
                // the identity becomes the owner that Approve compares against.
                if (dead || phase != "Idle" || string.IsNullOrEmpty(identity))
                    return false;
                phase = "Reviewing";
                // A fresh permit per review means scopes entered during an earlier review no
                // longer match.
                permit = Guid.NewGuid().ToString("N");
                owner = identity;
                approval = null;
                lastReason = "";
                ++generation;
                return true;
            }
        }

        internal IDisposable EnterReview()
        {
            lock (sync)
            {
                if (phase != "Reviewing") throw new InvalidOperationException("No close review");
                return new Scope(this, permit);
            }
        }

        private sealed class Scope : IDisposable
        {
            private readonly UpdateCloseGate gate;
            private readonly string prior;

            internal Scope(UpdateCloseGate gate, string value)
            {
                this.gate = gate;
                // The previous value is kept so that disposing a nested scope restores the outer
                // permit instead of clearing it.
                prior = gate.permission.Value;
                gate.permission.Value = value;
            }

            public void Dispose()
            {
                gate.permission.Value = prior;
            }
        }

        private bool Admissible()
        {
            // Approved and every later phase are never admissible, so any event after approval
            // revokes the gate.
            return !dead && (phase == "Idle" || (phase == "Reviewing" && permission.Value == permit));
        }

        private void Revoke(string reason)
        {
            ++generation;
            approval = null;
            lastReason = reason;
            // Reviewing, Approved and Revoked become Revoked; handed-off phases keep their phase
            // but still lose the approval and the generation match.
            if (phase != "Idle" && phase != "Admitted" && phase != "Quarantined" && phase != "ClosingForUpdate")
                phase = "Revoked";
        }

        internal bool Observe(string reason)
        {
            lock (sync)
            {
                if (!Admissible())
                {
                    // For example, an event reported outside the review scope during Reviewing
                    // moves the phase to Revoked, and Approve then refuses because it needs
                    // Reviewing.
                    Revoke(reason);
                    return false;
                }
                ++generation;
                return true;
            }
        }

        internal void Invalidate(string reason)
        {
            lock (sync) Revoke(reason);
        }

        internal void EndLifetime()
        {
            lock (sync)
            {
                dead = true;
                // Marking dead before revoking makes any token check fail even if another call
                // races in right after.
                Revoke("Window lifetime ended");
            }
        }

        internal Action ReserveWorker()
        {
            lock (sync)
            {
                // The gate is revoked before the throw, so the refused start also ends the review.
                if (!Admissible())
                {
                    Revoke("A PDF worker tried to start outside close review");
                    throw new OperationCanceledException("Update close transaction blocked a new worker");
                }
                ++workers;
                ++generation;
            }
            int completed = 0;
            return delegate ()
            {
                // The exchange makes the release delegate idempotent: a second call returns
                // without decrementing workers again.
                if (Interlocked.Exchange(ref completed, 1) != 0) return;
                lock (sync)
                {
                    --workers;
                    ++generation;
                    // Example: reserve takes generation from 5 to 6 and release to 7; if release
                    // comes after approval at generation 6, the phase becomes Revoked and the
                    // token no longer matches.
                    if (phase == "Approved") Revoke("A worker completed after approval");
                }
            };
        }

        internal string Approve(string identity)
        {
            lock (sync)
            {
                // Refusal returns null rather than throwing.
                if (dead || phase != "Reviewing" || workers != 0 || identity != owner) return null;
                approvedGeneration = generation;
                approval = Guid.NewGuid().ToString("N");
                phase = "Approved";
                return approval;
            }
        }

        private bool CurrentToken(string token)
        {
            // Example: Approve at generation 9 stores approvedGeneration 9; one Observe, worker
            // start or Invalidate raises generation to 10 and this returns false for the same
            // token.
            return !dead && token != null && token == approval && generation == approvedGeneration
                && workers == 0;
        }

        internal bool IsCurrent(string token)
        {
            lock (sync) return phase == "Approved" && CurrentToken(token);
        }

        internal bool IsHandoffCurrent(string jobId, string token)
        {
            lock (sync)
            {
                return phase == "Admitted" && jobId != null && jobId == admittedId && CurrentToken(token);
            }
        }

        internal bool AuthorizeHandoffClose(string jobId, string token)
        {
            lock (sync)
            {
                if (!IsHandoffCurrent(jobId, token)) return false;
                phase = "ClosingForUpdate";
                return true;
            }
        }

        internal bool ClosingForUpdate
        {
            // Checking the stored approval against itself passes only while it is non-null and
            // nothing has bumped generation or started a worker since approval.
            get { lock (sync) return phase == "ClosingForUpdate" && CurrentToken(approval); }
        }

        internal Lorvidex.UpdatePrototype.QueueStatus Admit(TrustedHandoff handoff,
            Func<TrustedHandoff, Lorvidex.UpdatePrototype.QueueStatus> sink)
        {
            lock (sync)
            {
                // IsCurrent takes the same lock again, which Monitor allows on the owning thread.
                if (handoff == null || string.IsNullOrWhiteSpace(handoff.Id) || !IsCurrent(handoff.CloseApprovalToken))
                    return Lorvidex.UpdatePrototype.QueueStatus.Refused;
                Lorvidex.UpdatePrototype.QueueStatus status;
                // The sink runs while the lock is held, so gate calls from other threads wait
                // until it returns; an exception from it is treated as Unknown.
                try { status = sink(handoff); }
                catch { status = Lorvidex.UpdatePrototype.QueueStatus.Unknown; }
                if (status == Lorvidex.UpdatePrototype.QueueStatus.Accepted)
                {
                    admittedId = handoff.Id;
                    admittedApproval = handoff.CloseApprovalToken;
                    phase = "Admitted";
                }
                else if (status == Lorvidex.UpdatePrototype.QueueStatus.Unknown)
                {
                    // Any other status, Refused among them, leaves the phase Approved so the token
                    // can be offered again while still current.
                    phase = "Quarantined";
                }
                return status;
            }
        }

        internal bool ReleaseNonAdmitted()
        {
            lock (sync)
            {
                // Neither this method nor ReturnFromReconciledHandoff accepts Quarantined, so that
                // phase is not left by any method in this class.
                if (phase == "Admitted" || phase == "Quarantined" || phase == "ClosingForUpdate")
                    return false;
                // lastReason, workers and dead are left as they are, so the reason for a
                // revocation survives the reset.
                phase = "Idle";
                permit = null;
                approval = null;
                owner = null;
                admittedId = null;
                admittedApproval = null;
                ++generation;
                return true;
            }
        }

        internal bool ReturnFromReconciledHandoff(string jobId, string originalApproval)
        {
            // This overload's proof always succeeds, so only the job id and token checks decide.
            return ReturnFromReconciledHandoff(jobId, originalApproval, () => true);
        }

        internal bool ReturnFromReconciledHandoff(string jobId, string originalApproval,
            Func<bool> nativeProof)
        {
            lock (sync)
            {
                if (dead || workers != 0
                    || (phase != "Admitted" && phase != "ClosingForUpdate")
                    || string.IsNullOrEmpty(jobId) || jobId != admittedId
                    || string.IsNullOrEmpty(originalApproval)
                    || originalApproval != admittedApproval)
                    return false;
                // The proof runs under the lock and only after every other check passes; if it
                // fails, state is unchanged.
                if (nativeProof == null || !nativeProof()) return false;
                phase = "Idle";
                permit = null;
                approval = null;
                owner = null;
                admittedId = null;
                admittedApproval = null;
                lastReason = "Update stopped after helper reconciliation";
                ++generation;
                return true;
            }
        }
    }
}
