using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lorvidex.HandoffSpike;

namespace Lorvidex.UpdateHelper {
    internal sealed class HandoffCancellation {
        private readonly string marker;
        private readonly HelperRequestFile request;

        internal HandoffCancellation(HelperRequestFile request) {
            if (request == null) throw new ArgumentNullException("request");
            this.request = request;
            request.AssertUnchanged();
            marker = Path.Combine(Path.GetDirectoryName(request.PathName), "cancel.request");
        }

        internal bool BelongsTo(Request value) { return object.ReferenceEquals(request.Declaration.Value, value); }

        internal bool IsRequested {
            get {
                try { File.GetAttributes(marker); return true; }
                catch (FileNotFoundException) { return false; }
                catch { return true; }
            }
        }

        internal void Request() {
            request.AssertUnchanged();
            if (IsRequested) return;
            try {
                using (FileStream stream = new FileStream(marker, FileMode.CreateNew,
                    FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough)) {
                    byte[] bytes = Encoding.ASCII.GetBytes(request.Declaration.Digest);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
            } catch (IOException) { if (!IsRequested) throw; }
        }

        internal async Task<WaitResult> WaitForAllExitedAsync(IProcessWitness[] processes, int timeout, CancellationToken token) {
            using (CancellationTokenSource observation = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                if (IsRequested) observation.Cancel();
                var wait = NativeProcessExitWait.AllAsync(processes, timeout, observation.Token);
                while (!wait.IsCompleted) {
                    if (IsRequested) { observation.Cancel(); break; }
                    await Task.WhenAny(wait, Task.Delay(40)).ConfigureAwait(false);
                }
                WaitResult result = await wait.ConfigureAwait(false);
                return IsRequested ? WaitResult.Cancelled : result;
            }
        }
    }
}
