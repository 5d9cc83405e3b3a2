/*
 * Signals and detects cancellation of an update handoff through a cancel.request marker file in
 * the request file's directory. Request creates the marker and writes the declaration's digest
 * into it. IsRequested tests whether the marker exists. WaitForAllExitedAsync checks the marker
 * while waiting for processes to exit, and a marker seen at any point makes the result Cancelled.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lorvidex.HandoffSpike;

namespace Lorvidex.UpdateHelper
{
    internal sealed class HandoffCancellation
    {
        private readonly HelperRequestFile request;
        private readonly string marker;

        internal HandoffCancellation(HelperRequestFile request)
        {
            if (request == null) throw new ArgumentNullException("request");
            this.request = request;
            request.AssertUnchanged();
            marker = Path.Combine(Path.GetDirectoryName(request.PathName), "cancel.request");
        }

        internal bool BelongsTo(Request value)
        {
            // Reference identity, not value equality: a separate Request object with equal
            // contents does not belong to this handoff.
            return object.ReferenceEquals(request.Declaration.Value, value);
        }

        internal bool IsRequested
        {
            get
            {
                // Any failure other than FileNotFoundException, including a missing directory or
                // denied access, counts as requested.
                try { File.GetAttributes(marker); return true; }
                catch (FileNotFoundException) { return false; }
                catch { return true; }
            }
        }

        internal void Request()
        {
            request.AssertUnchanged();
            if (IsRequested) return;
            try
            {
                // CreateNew fails if the marker already exists; the catch below accepts that
                // failure when another writer created it first.
                using (var stream = new FileStream(marker, FileMode.CreateNew, FileAccess.Write,
                    FileShare.Read, 4096, FileOptions.WriteThrough))
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(request.Declaration.Digest);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
            }
            catch (IOException) { if (!IsRequested) throw; }
        }

        internal async Task<WaitResult> WaitForAllExitedAsync(
            IProcessWitness[] processes, int timeout, CancellationToken token)
        {
            using (var all = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // A marker already present cancels before the wait starts; a later marker is
                // caught by the 40 ms polling loop.
                if (IsRequested) all.Cancel();
                Task<WaitResult> wait = NativeProcessExitWait.AllAsync(processes, timeout, all.Token);
                while (!wait.IsCompleted)
                {
                    if (IsRequested) { all.Cancel(); break; }
                    await Task.WhenAny(wait, Task.Delay(40)).ConfigureAwait(false);
                }
                WaitResult waited = await wait.ConfigureAwait(false);
                // The marker takes precedence, so processes that exited normally still report
                // Cancelled if cancellation was requested.
                return IsRequested ? WaitResult.Cancelled : waited;
            }
        }
    }
}
