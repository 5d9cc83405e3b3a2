/*
 * Guards a single launch of a native update helper for one accepted handoff, bound to the process
 * that created it. The constructor records the current process identity, and every later step
 * re-checks that this process is still that identity and running. A helper request must be
 * attached and matched field by field against the handoff before Start may launch once.
 * CertifyAbort succeeds only when the helper has exited or is known never to have started, and
 * yields a single-use AbortProof. Stage cleanup and Dispose are allowed only after that abort, so
 * the handoff is retained until an outcome is reconciled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Lorvidex.Updates;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateHelper;
using Lorvidex.HandoffSpike;

namespace Lorvidex.UpdateOwner {
    internal sealed class HandoffAttempt : IDisposable {
        private readonly object sync = new object();
        private readonly OwnedUpdateHandoff resources;
        private readonly TrustedHandoff handoff;
        private readonly ProcessIdentity parent;
        private HelperRequestFile request;
        private TrustedHelperImage image;
        private NativeHelperProcess helper;
        /// <summary>
        /// knownNotStarted begins true so an abort can be certified before any launch. Start clears
        /// it before launching and restores it only on HelperNotStartedException, so any other
        /// launch failure leaves ownership unknown and blocks CertifyAbort.
        /// </summary>
        private bool startAttempted, aborted, disposed, knownNotStarted = true;
        private AbortProof abortProof;
        internal sealed class AbortProof {
            private readonly HandoffAttempt owner;
            /// <summary>
            /// 0 until the proof is redeemed, then 1; it is never reset.
            /// </summary>
            private int consumed;
            internal readonly string JobId;
            internal readonly string OriginalApproval;

            internal AbortProof(HandoffAttempt owner) {
                this.owner = owner;
                JobId = owner.Handoff.Id;
                OriginalApproval = owner.Handoff.CloseApprovalToken;
            }

            /// <summary>
            /// Returns true at most once, and only while the attempt is aborted and not disposed,
            /// for the exact job id and approval captured when the proof was made, and only if any
            /// helper reports an exit through TryExit.
            /// </summary>
            internal bool ConsumeFor(string job, string approval) {
                lock (owner.sync) {
                    if (owner.disposed || !owner.aborted || job != JobId || approval != OriginalApproval || Volatile.Read(ref consumed) != 0)
                        return false;

                    // Throws instead of returning false when this process is no longer the
                    // recorded live parent or the request file has changed.
                    owner.ParentMustBeCurrent();
                    int code;
                    if (owner.helper != null && !owner.helper.TryExit(out code))
                        return false;

                    return Interlocked.CompareExchange(ref consumed, 1, 0) == 0;
                }
            }
        }

        internal HandoffAttempt(OwnedUpdateHandoff resources) {
            if (resources == null) throw new ArgumentNullException("resources");
            handoff = resources.AcceptedHandoff;
            this.resources = resources;
            // The identity captured here is the reference that every later ParentMustBeCurrent
            // call compares against.
            using (NativeProcessWitness current = NativeProcessWitness.Capture(Process.GetCurrentProcess().Id))
                parent = current.Identity;
            ParentMustBeCurrent();
        }

        internal HandoffAttempt(OwnedUpdateHandoff resources, HelperRequestFile request) : this(resources) {
            AttachRequest(request);
        }

        internal TrustedHandoff Handoff { get { return handoff; } }
        internal ProcessIdentity Parent { get { return parent; } }

        internal void AttachRequest(HelperRequestFile value) {
            lock (sync) {
                if (value == null) throw new ArgumentNullException("value");
                // A request may be attached only once, and only before any start attempt or abort.
                if (disposed || aborted || startAttempted || request != null)
                    throw new InvalidOperationException("Request attachment is no longer available");

                // The file is checked for changes before its declaration is read, so the
                // comparison uses the content that was verified.
                value.AssertUnchanged();
                Request declared = value.Declaration.Value;
                // Any differing field rejects the request; the installation uses Matches, while
                // the download fields are compared directly.
                if (Handoff.Id != declared.JobId || Handoff.CloseApprovalToken != declared.Approval
                    || !Handoff.Installation.Matches(declared.Installation)
                    || Handoff.Download.CandidatePath != declared.Download.CandidatePath
                    || Handoff.Download.StageDirectory != declared.Download.StageDirectory
                    || Handoff.Download.Id != declared.Download.Id
                    || Handoff.Download.Metadata.Sha256 != declared.Download.Metadata.Sha256
                    || Handoff.Download.Metadata.Length != declared.Download.Metadata.Length
                    || Handoff.Download.Metadata.Version != declared.Download.Metadata.Version)
                    throw new InvalidDataException("Request is not the accepted handoff");

                if (!Parent.Matches(declared.Parent)) throw new InvalidDataException("Only the same live parent can own this handoff");

                ParentMustBeCurrent();
                request = value;
            }
        }

        internal NativeHelperProcess Helper { get { lock (sync) return helper; } }

        private void ParentMustBeCurrent() {
            // Once attached, the request file is re-verified on every parent check, not only at
            // attach time.
            if (request != null) request.AssertUnchanged();
            using (NativeProcessWitness current = NativeProcessWitness.Capture(Process.GetCurrentProcess().Id))
                if (!current.Identity.Matches(Parent) || current.Observe() != ProcessState.Running)
                throw new InvalidDataException("Only the same live parent can own this handoff");
        }

        internal void Start(UpdateInstallationBinding binding, HelperImagePolicy policy,
            HelperLaunchTicket ticket, CancellationToken token) {
            lock (sync) {
                if (disposed || aborted || startAttempted) throw new InvalidOperationException("Handoff attempt is not startable");
                // Set before the request check, so even a start that throws here uses up the only
                // start attempt.
                startAttempted = true;
                if (request == null) throw new InvalidOperationException("An immutable helper request is required before launch");
                ParentMustBeCurrent();
                // If Prepare throws, knownNotStarted is still true, so an abort can still be
                // certified.
                image = TrustedHelperImage.Prepare(binding, request, policy, token);
                knownNotStarted = false;
                try { helper = NativeHelperProcess.Start(image, ticket, request); }
                catch (HelperNotStartedException) { knownNotStarted = true; throw; }
            }
        }

        internal AbortProof CertifyAbort() {
            lock (sync) {
                if (disposed) throw new ObjectDisposedException("HandoffAttempt");
                ParentMustBeCurrent();
                int code;
                if (helper != null) {
                    // A helper that does not report an exit through TryExit blocks the abort,
                    // leaving aborted false.
                    if (!helper.TryExit(out code))
                        throw new InvalidOperationException("The helper has not exited");
                }
                else if (!knownNotStarted) throw new InvalidOperationException("Helper launch ownership is unknown");

                aborted = true;
                // Repeated calls return the same proof, so its single use is shared across
                // callers.
                if (abortProof == null) abortProof = new AbortProof(this);
                return abortProof;
            }
        }

        internal void ReleaseStageAfterAbort(string trustedStageRoot) {
            lock (sync) {
                if (!aborted || disposed) throw new InvalidOperationException("A native abort proof is required before cleanup");
                ParentMustBeCurrent();
                // Order matters: the lease is released and the stage removed before the owned
                // resources are released as reconciled.
                Handoff.Lease.Dispose();
                ExactStageCleaner.Remove(trustedStageRoot, Handoff.Download,
                    Path.Combine(Handoff.Download.StageDirectory, "Lorvidex-Setup.exe"));
                resources.ReleaseAfterReconciledOutcome();
            }
        }
        public void Dispose() {
            lock (sync) {
                if (disposed) return;
                // Throws rather than returning while no abort is certified, so the attempt cannot
                // be discarded with a helper outcome unknown.
                if (!aborted) throw new InvalidOperationException("Retain the handoff attempt until an outcome is reconciled");
                if (helper != null) { helper.Dispose(); helper = null; }
                else if (image != null) image.Dispose();
                // After this, AbortProof.ConsumeFor returns false and ReleaseStageAfterAbort
                // throws.
                disposed = true;
            }
        }
    }
}
