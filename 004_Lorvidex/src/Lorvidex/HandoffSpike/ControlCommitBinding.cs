using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;
using System.Web.Script.Serialization;

namespace Lorvidex.HandoffSpike {
    public static class ControlCommitBinding {
        static string ReadCommittedReceipt(string folder, Request request) {
            Receipt receipt = FileReceiptStore.InspectLast(
                folder, request.JobId, request.Digest);
            if (receipt.Sequence != 2 || receipt.State != Phase.AwaitingExit.ToString() ||
                receipt.Reason != "close_commit_durable" || receipt.InstallerExit.HasValue)
                throw new InvalidDataException("Expected durable close commit");
            string path = Path.Combine(folder, "0002.json");
            using (FileStream stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (stream.Length < 1 || stream.Length > 64 * 1024)
                    throw new InvalidDataException("Commit receipt size");
                byte[] bytes = new byte[checked((int)stream.Length)];
                int offset = 0;
                while (offset < bytes.Length) {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0) throw new EndOfStreamException();
                    offset += read;
                }
                JavaScriptSerializer serializer = new JavaScriptSerializer {
                    MaxJsonLength = 64 * 1024, RecursionLimit = 12 };
                if (new UTF8Encoding(false, true).GetString(bytes) !=
                    serializer.Serialize(receipt))
                    throw new InvalidDataException("Commit receipt changed during inspection");
                return FileReceiptStore.Hash(bytes);
            }
        }

        public static async Task<ControlCommitResult> ParentAsync(
            NativeControlChannel channel, Request request, string trustedJournalFolder,
            Func<bool> approvalCurrent, int timeout, CancellationToken cancellation) {
            if (channel == null || request == null || approvalCurrent == null)
                throw new ArgumentNullException();
            request.Validate();
            if (!channel.Binds(request.JobId, request.Digest, null))
                throw new InvalidDataException("Channel is for another admitted request");
            ControlOwnership owner = ControlOwnership.Parent;
            using (CancellationTokenSource wait =
                CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                if (timeout < 1 || timeout > 120000) throw new ArgumentOutOfRangeException("timeout");
                wait.CancelAfter(timeout);
                try {
                    try {
                        wait.Token.ThrowIfCancellationRequested();
                        if (!approvalCurrent())
                            return new ControlCommitResult(owner, false, null);
                        owner = ControlOwnership.PreparationUncertain;
                        await channel.SendAsync(ControlKind.Hello, "-", timeout, wait.Token).ConfigureAwait(false);
                        ControlFrame prepared = await channel.ReceiveAsync(timeout, wait.Token).ConfigureAwait(false);
                        if (prepared.Kind != ControlKind.Prepared || prepared.ReceiptDigest != "-")
                            throw new InvalidDataException("Expected helper preparation");
                        if (!approvalCurrent()) {
                            await channel.SendAsync(ControlKind.Cancel, "-", timeout, wait.Token).ConfigureAwait(false);
                            ControlFrame cancelled = await channel.ReceiveAsync(timeout, wait.Token).ConfigureAwait(false);
                            if (cancelled.Kind != ControlKind.Cancelled || cancelled.ReceiptDigest != "-")
                                throw new InvalidDataException("Expected prepared cancellation");
                            return new ControlCommitResult(ControlOwnership.Parent, false, null);
                        }
                        owner = ControlOwnership.CommitUncertain;
                        await channel.SendAsync(ControlKind.Commit, "-", timeout, wait.Token).ConfigureAwait(false);
                        ControlFrame committed = await channel.ReceiveAsync(timeout, wait.Token).ConfigureAwait(false);
                        if (committed.Kind != ControlKind.Committed)
                            throw new InvalidDataException("Expected helper commit acknowledgement");
                        string receiptDigest = ReadCommittedReceipt(trustedJournalFolder, request);
                        if (receiptDigest != committed.ReceiptDigest)
                            throw new InvalidDataException("Acknowledged receipt digest differs");
                        owner = ControlOwnership.Helper;
                        wait.Token.ThrowIfCancellationRequested();
                        return new ControlCommitResult(owner, approvalCurrent(), receiptDigest);
                    } catch {
                        return new ControlCommitResult(owner, false, null);
                    }
                } finally { channel.Dispose(); }
            }
        }

        public static async Task<ControlCommitResult> HelperAsync(
            NativeControlChannel channel, Request request,
            HelperProtocol protocol, FileReceiptStore journal, int timeout,
            CancellationToken cancellation) {
            if (channel == null || request == null || protocol == null || journal == null)
                throw new ArgumentNullException();
            request.Validate();
            if (!channel.Binds(request.JobId, request.Digest, request.Parent))
                throw new InvalidDataException("Channel is not the admitted parent");
            ControlOwnership owner = ControlOwnership.Parent;
            bool preparedOpen = false, authorized = false;
            string receiptDigest = null;
            using (CancellationTokenSource wait =
                CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                if (timeout < 1 || timeout > 120000) throw new ArgumentOutOfRangeException("timeout");
                wait.CancelAfter(timeout);
                try {
                    ControlFrame hello = await channel.ReceiveAsync(timeout, wait.Token).ConfigureAwait(false);
                    if (hello.Kind != ControlKind.Hello || hello.ReceiptDigest != "-")
                        throw new InvalidDataException("Expected admitted parent hello");
                    bool reverified = await protocol.PrepareAsync(wait.Token).ConfigureAwait(false);
                    if (!reverified) throw new InvalidDataException("Helper preparation refused");
                    await channel.SendAsync(ControlKind.Prepared, "-", timeout, wait.Token).ConfigureAwait(false);
                    ControlFrame decision = await channel.ReceiveAsync(timeout, wait.Token).ConfigureAwait(false);
                    if (decision.Kind == ControlKind.Cancel && decision.ReceiptDigest == "-") {
                        if (!protocol.CancelPrepared()) throw new InvalidDataException("Prepared cancellation refused");
                        await channel.SendAsync(ControlKind.Cancelled, "-", timeout, wait.Token).ConfigureAwait(false);
                    } else {
                        if (decision.Kind != ControlKind.Commit || decision.ReceiptDigest != "-")
                            throw new InvalidDataException("Expected admitted parent commit");
                        preparedOpen = true;
                        if (!protocol.CommitClose(request.JobId, request.Approval, request.Generation))
                            throw new InvalidDataException("Helper close commit refused");
                        owner = ControlOwnership.Helper;
                        receiptDigest = ReadCommittedReceipt(journal.DirectoryPath, request);
                        await channel.SendAsync(ControlKind.Committed, receiptDigest, timeout, wait.Token).ConfigureAwait(false);
                        authorized = true;
                    }
                } catch { authorized = false; } finally {
                    if (!authorized && owner == ControlOwnership.Parent)
                        protocol.CancelPrepared();
                    if (protocol.State == Phase.Uncertain ||
                        protocol.State == Phase.CleanupPending) {
                        owner = preparedOpen ? ControlOwnership.CommitUncertain
                            : ControlOwnership.PreparationUncertain;
                    }
                    channel.Dispose();
                }
            }
            return new ControlCommitResult(owner, authorized, receiptDigest);
        }
    }

    public sealed class NativeExecutableLease : IAuthenticatedUpdateLease, IDisposable {
        readonly TrustPolicy policy;
        VerifiedFileLease native;
        readonly object sync = new object();

        internal NativeExecutableLease(VerifiedFileLease native, TrustPolicy policy) {
            this.native = native;
            this.policy = policy;
        }

        VerifiedFileLease Current() {
            if (native == null) throw new ObjectDisposedException("NativeExecutableLease");
            return native;
        }

        public string CandidatePath { get { lock (sync) return Current().CandidatePath; } }
        public string Version { get { lock (sync) return Current().Version.ToString(4); } }
        public string Sha256 { get { lock (sync) return Current().Sha256; } }
        public string PublisherSpkiSha256 {
            get { lock (sync) return Current().PublisherSpkiSha256; }
        }
        public long Length { get { lock (sync) return Current().Length; } }

        public Task<bool> ReverifyAsync(
            System.Threading.CancellationToken cancellation) {
            return Task.Run(() => {
                lock (sync) {
                    cancellation.ThrowIfCancellationRequested();
                    Current().Reverify(policy);
                    cancellation.ThrowIfCancellationRequested();
                    return true;
                }
            });
        }

        public void Dispose() {
            lock (sync) if (native != null) { native.Dispose(); native = null; }
        }
    }
}
