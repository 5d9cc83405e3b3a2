/*
 * Turns a downloaded, verified update candidate into a separate executable copy inside the same
 * stage directory, then hands that copy back as a lease that stays re-checkable until disposed.
 * Prepare verifies the candidate, streams its bytes into a new file, confirms the candidate did
 * not change, and verifies the copy against the same expectation and trust snapshot. The copy's
 * signer, product, version and machine must match the candidate's. NativeExecutableLease then owns
 * the copy's VerifiedFileLease, and a single lock orders its property reads, reverification and
 * disposal.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;

namespace Lorvidex.HandoffSpike
{
    public sealed class NativeExecutableLease : IAuthenticatedUpdateLease, IDisposable
    {
        /// <summary>
        /// Set to null by Dispose; Current turns every later access into ObjectDisposedException.
        /// </summary>
        private VerifiedFileLease native;
        private readonly TrustPolicy policy;
        private readonly object sync = new object();

        internal NativeExecutableLease(VerifiedFileLease native, TrustPolicy policy)
        {
            this.native = native;
            this.policy = policy;
        }

        public string CandidatePath { get { lock (sync) { return Current().CandidatePath; } } }
        /// <summary>
        /// Version.ToString(4) throws ArgumentException if the verified version has fewer than four
        /// components.
        /// </summary>
        public string Version { get { lock (sync) { return Current().Version.ToString(4); } } }
        public string Sha256 { get { lock (sync) { return Current().Sha256; } } }
        public string PublisherSpkiSha256 { get { lock (sync) { return Current().PublisherSpkiSha256; } } }
        public long Length { get { lock (sync) { return Current().Length; } } }

        private VerifiedFileLease Current()
        {
            if (native == null) { throw new ObjectDisposedException("NativeExecutableLease"); }
            return native;
        }

        /// <summary>
        /// The lock is held for the whole Reverify call, so a concurrent Dispose waits until it
        /// finishes; any exception from Reverify faults the task, and success always yields true.
        /// </summary>
        public Task<bool> ReverifyAsync(CancellationToken cancellation)
        {
            return Task.Run(delegate {
                lock (sync) {
                    cancellation.ThrowIfCancellationRequested();
                    Current().Reverify(policy);
                    cancellation.ThrowIfCancellationRequested();
                    return true;
                }
            });
        }

        public void Dispose()
        {
            lock (sync) { if (native != null) { native.Dispose(); native = null; } }
        }
    }

    public static class NativeExecutablePreparer
    {
        /// <summary>
        /// Copies the policy so later edits to the caller's object, including its SPKI hash array,
        /// which is cloned, cannot alter a preparation already under way; a null policy is refused.
        /// </summary>
        private static TrustPolicy Snapshot(TrustPolicy policy)
        {
            if (policy == null) { throw new Refusal("SigningNotConfigured"); }
            return new TrustPolicy {
                PublisherSpkiSha256 = policy.PublisherSpkiSha256 == null ? null : (string[])policy.PublisherSpkiSha256.Clone(),
                ProductName = policy.ProductName,
                InstalledVersion = policy.InstalledVersion,
                Machine = policy.Machine,
                Revocation = policy.Revocation
            };
        }

        /// <summary>
        /// The snapshot is taken on the calling thread, so a null policy throws synchronously
        /// rather than through the returned task.
        /// </summary>
        public static Task<NativeExecutableLease> PrepareAsync(DownloadedUpdate candidate, TrustPolicy policy, CancellationToken cancellation)
        {
            TrustPolicy frozen = Snapshot(policy);
            return Task.Run(delegate { return Prepare(candidate, frozen, cancellation, null); }, cancellation);
        }

        /// <summary>
        /// The copied callback, when given, receives the running total of bytes written after each
        /// chunk, for example 65536 and then 131072.
        /// </summary>
        internal static NativeExecutableLease Prepare(DownloadedUpdate candidate, TrustPolicy policy, CancellationToken cancellation, Action<long> copied)
        {
            if (candidate == null || candidate.Metadata == null) { throw new Refusal("InvalidTransferMetadata"); }
            TrustPolicy trust = Snapshot(policy);
            TransferExpectation expectation = new TransferExpectation {
                Length = candidate.Metadata.Length,
                Sha256 = candidate.Metadata.Sha256,
                Version = new Version(candidate.Metadata.Version)
            };
            string executable = null;
            bool copyBegan = false;
            VerifiedFileLease transferred = null;
            try {
                cancellation.ThrowIfCancellationRequested();
                using (VerifiedFileLease source = new Verifier().Verify(candidate.StageDirectory, candidate.CandidatePath, expectation, trust)) {
                    // The candidate must sit exactly at stage/payload.candidate by ordinal string
                    // comparison; any other name is refused before anything is written.
                    if (candidate.CandidatePath != Path.Combine(source.StageDirectory, "payload.candidate")) {
                        throw new Refusal("UnexpectedCandidateName");
                    }
                    // Create a private executable byte image inside the already
                    // verified stage.
                    executable = Path.Combine(source.StageDirectory, "Lorvidex-Setup.exe");
                    // CreateNew fails if the target already exists, and because copyBegan is still
                    // false then, that error is rethrown unwrapped.
                    using (FileStream input = new FileStream(source.CandidatePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (FileStream output = new FileStream(executable, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
                    {
                        copyBegan = true;
                        byte[] buffer = new byte[65536];
                        long copiedBytes = 0;
                        for (;;)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            int read = input.Read(buffer, 0, buffer.Length);
                            if (read == 0) { break; }
                            output.Write(buffer, 0, read);
                            copiedBytes += read;
                            if (copied != null) { copied(copiedBytes); }
                        }
                        cancellation.ThrowIfCancellationRequested();
                        // WriteThrough together with Flush(true) pushes the bytes to disk before
                        // the copy is verified.
                        output.Flush(true);
                    }
                    // Reject any change to the verified candidate before the
                    // image is re-authenticated.
                    source.AssertUnchanged();
                    cancellation.ThrowIfCancellationRequested();
                    // The copy is checked against the same expectation and trust snapshot as the
                    // source, so the length and SHA-256 must both match the metadata.
                    transferred = new Verifier().Verify(source.StageDirectory, executable, expectation, trust);
                    if (transferred.PublisherSpkiSha256 != source.PublisherSpkiSha256 || transferred.ProductName != source.ProductName || transferred.Version != source.Version || transferred.Machine != source.Machine)
                    {
                        throw new Refusal("ExecutableCopyIdentityMismatch");
                    }
                    cancellation.ThrowIfCancellationRequested();
                    NativeExecutableLease lease = new NativeExecutableLease(transferred, trust);
                    // Ownership passes to the lease here; clearing the local keeps the catch block
                    // from disposing a lease that was already returned.
                    transferred = null;
                    return lease;
                }
            }
            catch (Exception error) {
                if (transferred != null) { transferred.Dispose(); }
                // Once the output file exists, any failure is wrapped with the executable path so
                // the caller learns which partially or fully written image was left behind.
                if (copyBegan) { throw new ExecutablePreparationFailure(executable, error); }
                throw;
            }
        }
    }
}
