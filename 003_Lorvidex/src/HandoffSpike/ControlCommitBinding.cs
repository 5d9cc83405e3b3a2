/*
 * Runs a two-phase close commit handshake between a parent and a helper over a control channel
 * bound to one admitted request. The parent sends Hello and the helper prepares and answers
 * Prepared. The parent then rechecks approval and sends either Cancel, which the helper confirms
 * with Cancelled, or Commit. On Commit the helper commits the close and replies Committed with a
 * digest of the durable receipt, and the parent re-reads that receipt from its own journal folder
 * and compares the two digests. Each side returns which party owns the outcome, moving to an
 * uncertain state while a step is in flight, and disposes the channel once the handshake ends.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Lorvidex.HandoffSpike
{
    public static class ControlCommitBinding
    {
        /// <summary>
        /// Both sides call this, so their digests agree only when both see identical bytes in the
        /// second journal file.
        /// </summary>
        static string ReadCommittedReceipt(string folder, Request request)
        {
            var receipt = FileReceiptStore.InspectLast(folder, request.JobId, request.Digest);
            if (receipt.Sequence != 2 || receipt.State != Phase.AwaitingExit.ToString() ||
                receipt.Reason != "close_commit_durable" || receipt.InstallerExit.HasValue) throw new InvalidDataException("Expected durable close commit");
            // The fixed file name matches the sequence 2 required above.
            var path = Path.Combine(folder, "0002.json");
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Bounds the file to 1–65536 bytes, matching MaxJsonLength, so the int cast and
                // buffer stay small and an empty file is refused.
                if (stream.Length < 1 || stream.Length > 65536L) throw new InvalidDataException("Commit receipt size");
                var raw = new byte[(int)stream.Length];
                var offset = 0;
                // A read may return fewer bytes than asked for; a zero read before the buffer is
                // full means the file ended early.
                while (offset < raw.Length) { var n = stream.Read(raw, offset, raw.Length - offset); if (n == 0) throw new EndOfStreamException(); offset += n; }
                var serializer = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 12 };
                // Strict UTF-8 decoding throws on invalid bytes, and comparing with the
                // re-serialized receipt requires the file to be exactly that receipt's serialized
                // form, so a change after InspectLast or any other formatting is rejected.
                if (new UTF8Encoding(false, true).GetString(raw) != serializer.Serialize(receipt))
                    throw new InvalidDataException("Commit receipt changed during inspection");
                return FileReceiptStore.Hash(raw);
            }
        }

        public static async Task<ControlCommitResult> ParentAsync(
            NativeControlChannel channel, Request request, string trustedJournalFolder,
            Func<bool> approvalCurrent, int timeout, CancellationToken cancellation)
        {
            if (channel == null || request == null || approvalCurrent == null) throw new ArgumentNullException();
            request.Validate();
            // The parent passes null as the third argument where the helper passes request.Parent.
            if (!channel.Binds(request.JobId, request.Digest, null)) throw new InvalidDataException("Channel is for another admitted request");
            var ownership = ControlOwnership.Parent;
            using (var work = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // The same timeout bounds each send and receive and, through CancelAfter, the
                // whole exchange: with 5000, all steps together must finish within five seconds.
                if (timeout < 1 || timeout > 120000) throw new ArgumentOutOfRangeException("timeout");
                work.CancelAfter(timeout);
                try
                {
                    work.Token.ThrowIfCancellationRequested();
                    // Nothing has been sent yet, so a withdrawn approval leaves the parent as
                    // owner.
                    if (!approvalCurrent())
                        return new ControlCommitResult(ownership, false, null);
                    // From here a failure may leave the helper prepared, so the catch reports
                    // PreparationUncertain.
                    ownership = ControlOwnership.PreparationUncertain;
                    await channel.SendAsync(ControlKind.Hello, "-", timeout, work.Token).ConfigureAwait(false);
                    var prepared = await channel.ReceiveAsync(timeout, work.Token).ConfigureAwait(false);
                    if (prepared.Kind != ControlKind.Prepared || prepared.ReceiptDigest != "-") throw new InvalidDataException("Expected helper preparation");
                    // Approval can lapse during preparation; the parent reclaims ownership only
                    // after the helper confirms Cancelled.
                    if (!approvalCurrent())
                    {
                        await channel.SendAsync(ControlKind.Cancel, "-", timeout, work.Token).ConfigureAwait(false);
                        var cancelled = await channel.ReceiveAsync(timeout, work.Token).ConfigureAwait(false);
                        if (cancelled.Kind != ControlKind.Cancelled || cancelled.ReceiptDigest != "-")
                            throw new InvalidDataException("Expected prepared cancellation");
                        return new ControlCommitResult(ControlOwnership.Parent, false, null);
                    }
                    // After Commit is sent the parent cannot know whether the helper committed, so
                    // any failure reports CommitUncertain.
                    ownership = ControlOwnership.CommitUncertain;
                    await channel.SendAsync(ControlKind.Commit, "-", timeout, work.Token).ConfigureAwait(false);
                    var acknowledgement = await channel.ReceiveAsync(timeout, work.Token).ConfigureAwait(false);
                    if (acknowledgement.Kind != ControlKind.Committed) throw new InvalidDataException("Expected helper commit acknowledgement");
                    // The acknowledged digest is checked against the receipt the parent reads
                    // itself rather than accepted as sent.
                    var committed = ReadCommittedReceipt(trustedJournalFolder, request);
                    if (committed != acknowledgement.ReceiptDigest) throw new InvalidDataException("Acknowledged receipt digest differs");
                    ownership = ControlOwnership.Helper;
                    // Ownership has already passed to the helper, so a cancellation here still
                    // returns Helper, with no receipt.
                    work.Token.ThrowIfCancellationRequested();
                    // The flag is a fresh approval check, so a confirmed commit can come back with
                    // false.
                    return new ControlCommitResult(ownership, approvalCurrent(), committed);
                }
                catch
                {
                    // Every failure, cancellation included, becomes a result carrying the
                    // ownership reached so far instead of an exception.
                    return new ControlCommitResult(ownership, false, null);
                }
                finally { channel.Dispose(); }
            }
        }

        public static async Task<ControlCommitResult> HelperAsync(
            NativeControlChannel channel, Request request, HelperProtocol protocol,
            FileReceiptStore journal, int timeout, CancellationToken cancellation)
        {
            if (channel == null || request == null || protocol == null || journal == null) throw new ArgumentNullException();
            request.Validate();
            // The helper accepts only a channel bound to the request's recorded parent.
            if (!channel.Binds(request.JobId, request.Digest, request.Parent)) throw new InvalidDataException("Channel is not the admitted parent");
            var ownership = ControlOwnership.Parent;
            var acknowledged = false;
            var commitRequested = false;
            string receipt = null;
            using (var work = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                if (timeout < 1 || timeout > 120000) throw new ArgumentOutOfRangeException("timeout");
                work.CancelAfter(timeout);
                try
                {
                    var hello = await channel.ReceiveAsync(timeout, work.Token).ConfigureAwait(false);
                    if (hello.Kind != ControlKind.Hello || hello.ReceiptDigest != "-") throw new InvalidDataException("Expected admitted parent hello");
                    if (!await protocol.PrepareAsync(work.Token).ConfigureAwait(false)) throw new InvalidDataException("Helper preparation refused");
                    await channel.SendAsync(ControlKind.Prepared, "-", timeout, work.Token).ConfigureAwait(false);
                    var decision = await channel.ReceiveAsync(timeout, work.Token).ConfigureAwait(false);
                    // Only an exact Cancel with "-" takes this branch; anything other than an
                    // exact Commit is refused below.
                    if (decision.Kind == ControlKind.Cancel && decision.ReceiptDigest == "-")
                    {
                        if (!protocol.CancelPrepared()) throw new InvalidDataException("Prepared cancellation refused");
                        await channel.SendAsync(ControlKind.Cancelled, "-", timeout, work.Token).ConfigureAwait(false);
                    }
                    else
                    {
                        if (decision.Kind != ControlKind.Commit || decision.ReceiptDigest != "-") throw new InvalidDataException("Expected admitted parent commit");
                        // Set before CommitClose so a failure inside it is reported as
                        // CommitUncertain rather than PreparationUncertain.
                        commitRequested = true;
                        if (!protocol.CommitClose(request.JobId, request.Approval, request.Generation)) throw new InvalidDataException("Helper close commit refused");
                        // The helper owns the outcome as soon as the commit succeeds, even if
                        // reading the receipt or sending the acknowledgement then fails.
                        ownership = ControlOwnership.Helper;
                        receipt = ReadCommittedReceipt(journal.DirectoryPath, request);
                        await channel.SendAsync(ControlKind.Committed, receipt, timeout, work.Token).ConfigureAwait(false);
                        // Only set after the acknowledgement has been sent.
                        acknowledged = true;
                    }
                }
                catch
                {
                    acknowledged = false;
                }
                finally
                {
                    // While the parent still owns the outcome, the prepared work is cancelled; the
                    // result of this call is not checked.
                    if (ownership == ControlOwnership.Parent) protocol.CancelPrepared();
                    // The protocol state overrides ownership: a successful commit that leaves the
                    // state CleanupPending returns CommitUncertain, still with acknowledged true.
                    if (protocol.State == Phase.Uncertain || protocol.State == Phase.CleanupPending)
                        ownership = commitRequested ? ControlOwnership.CommitUncertain : ControlOwnership.PreparationUncertain;
                    channel.Dispose();
                }
                return new ControlCommitResult(ownership, acknowledged, receipt);
            }
        }
    }
}
