/*
 * Adapts a backend update service for the main window. Check, download, verify, installation
 * capture and download release go straight to the backend. Close review, close approval and
 * handoff admission go to the window. Each lifecycle step (settings change, cancel, binding
 * retirement, installation change, shutdown) first tells the window to invalidate its close
 * approval, then acts on the coordinator or binding.
 */
using System;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Lorvidex;
using Lorvidex.HandoffSpike;
using Lorvidex.InstallStorePrototype;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;
namespace Lorvidex.UpdateHostPrototype {
    internal sealed class MainWindowUpdateServices : IUpdateServices {
        readonly MainWindow window;
        readonly IUpdateServices backend;
        readonly Func<TrustedHandoff, QueueStatus> sink;
        internal MainWindowUpdateServices(MainWindow window, IUpdateServices backend, Func<TrustedHandoff, QueueStatus> sink) {
            this.window = window; this.backend = backend; this.sink = sink;
        }
        public Task<UpdateMetadata> CheckAsync(CancellationToken token) { return backend.CheckAsync(token); }
        public Task<DownloadedUpdate> DownloadAsync(UpdateMetadata metadata, CancellationToken token) { return backend.DownloadAsync(metadata, token); }
        public Task<IAuthenticatedUpdateLease> VerifyAsync(DownloadedUpdate candidate, InstallationIdentity installed, CancellationToken token) { return backend.VerifyAsync(candidate, installed, token); }
        public InstallationIdentity CaptureInstallation() { return backend.CaptureInstallation(); }
        public void ReleaseDownload(DownloadedUpdate candidate) { backend.ReleaseDownload(candidate); }
        public Task<CloseDecision> ReviewCloseAsync(CancellationToken token) { return window.ReviewUpdateCloseAsync(token); }
        public bool IsCloseApprovalCurrent(string token) { return window.UpdateApprovalCurrent(token); }
        /// <summary>
        /// The window decides admission and receives the sink supplied at construction to deliver
        /// the handoff.
        /// </summary>
        public QueueStatus TryQueueHandoff(TrustedHandoff handoff) { return window.AdmitUpdateHandoff(handoff, sink); }
        /// <summary>
        /// Installs the window's cancel action before the update starts. FinishUpdateCloseAsync
        /// then runs whether the coordinator returns or throws; on a throw it is passed Failed, the
        /// initial value. The captured exception is rethrown afterwards with its original stack
        /// trace.
        /// </summary>
        internal async Task<OperationResult> UpdateNowAsync(UpdateCoordinator coordinator, UpdateCommandBinding binding) {
            await window.SetUpdateCancelActionAsync(() => Cancel(coordinator)).ConfigureAwait(false);
            var result = OperationResult.Failed; Exception failure = null;
            try { result = await coordinator.UpdateNowAsync(binding).ConfigureAwait(false); }
            catch (Exception error) { failure = error; }
            await window.FinishUpdateCloseAsync(result).ConfigureAwait(false);
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            return result;
        }
        internal void Configure(UpdateCoordinator coordinator, UpdateSettings settings) {
            // Approval is invalidated before the coordinator sees the new settings, so
            // IsCloseApprovalCurrent reports any earlier approval as stale.
            window.InvalidateUpdateClose("Update settings changed"); coordinator.Configure(settings);
        }
        internal void Cancel(UpdateCoordinator coordinator) {
            // Wired as the window's cancel action by UpdateNowAsync, and also callable directly.
            window.InvalidateUpdateClose("Update canceled"); coordinator.CancelPending();
        }
        internal void Retire(UpdateCommandBinding binding) {
            // Invalidation comes before disposing the binding, so no approval outlives the
            // command.
            window.InvalidateUpdateClose("Update command lifetime ended"); binding.Dispose();
        }
        internal void InstallationChanged() {
            window.InvalidateUpdateClose("Installation ownership changed");
        }
        internal void Shutdown(UpdateCoordinator coordinator) {
            // The coordinator is disposed only after the window's approval has been invalidated.
            window.InvalidateUpdateClose("Service lifetime ended"); coordinator.Dispose();
        }
    }
}
