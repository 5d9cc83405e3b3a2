using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lorvidex.HandoffSpike;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;

namespace Lorvidex.UpdateHelper
{
    internal sealed class NativeHelperServices : IHelperServices
    {
        private readonly Request request;
        private readonly NativeControlChannel control;
        private readonly HelperInstalledState installed;
        private readonly string stageRoot;
        private readonly TrustPolicy policy;
        private readonly HandoffCancellation cancellation;
        private NativeExecutableLease executable;
        private NativeInstallerExecution execution;
        private int acquisitionStarted;
        private readonly System.Collections.Generic.List<NativeProcessWitness> witnesses = new System.Collections.Generic.List<NativeProcessWitness>();
        internal NativeHelperServices(Request request, NativeControlChannel control,
            HelperInstalledState installed, string trustedStageRoot, TrustPolicy policy,
            HandoffCancellation cancellation)
        {
            if (request == null || control == null || installed == null || policy == null || cancellation == null || !cancellation.BelongsTo(request) || !installed.BelongsTo(request) || !control.Binds(request.JobId, request.Digest, request.Parent)) throw new InvalidDataException("Authenticated helper ownership required");
            this.cancellation = cancellation;
            this.request = request; this.control = control; this.installed = installed;
            stageRoot = HeldFile.CanonicalLocalPath(trustedStageRoot);
            if (!string.Equals(Path.GetDirectoryName(request.Download.StageDirectory), stageRoot,
                StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unexpected installer stage root");
            this.policy = new TrustPolicy { ProductName = policy.ProductName, Machine = policy.Machine,
                InstalledVersion = policy.InstalledVersion, Revocation = policy.Revocation,
                PublisherSpkiSha256 = policy.PublisherSpkiSha256 == null ? null : (string[])policy.PublisherSpkiSha256.Clone() };
        }

        public async Task<IAuthenticatedUpdateLease> AcquireExecutableAsync(Request value, CancellationToken token)
        {
            if (!object.ReferenceEquals(value, request) || Interlocked.CompareExchange(ref acquisitionStarted, 1, 0) != 0)
                throw new InvalidOperationException("Installer acquisition is single use");
            if (cancellation.IsRequested) throw new OperationCanceledException("Parent cancelled the update");
            executable = await NativeExecutablePreparer.PrepareAsync(
                request.Download, policy, token).ConfigureAwait(false);
            return executable;
        }

        public IProcessWitness BindProcess(ProcessIdentity expected)
        {
            if (!new[] { request.Parent }.Concat(request.Workers).Any(p => p.Matches(expected))
                || witnesses.Any(p => p.Identity.Pid == expected.Pid))
                throw new InvalidDataException("Unexpected helper process witness");
            NativeProcessWitness witness = NativeProcessWitness.Bind(expected);
            witnesses.Add(witness);
            return witness;
        }
        public bool ApprovalCurrent(Request value)
        {
            return !cancellation.IsRequested && object.ReferenceEquals(value, request) &&
                control.Binds(request.JobId, request.Digest, request.Parent);
        }
        public InstallationIdentity CaptureInstallation()
        {
            return cancellation.IsRequested ? null : installed.CaptureValidated();
        }
        public Task<WaitResult> WaitForAllExitedAsync(IProcessWitness[] processes, int timeout, CancellationToken token)
        {
            return cancellation.WaitForAllExitedAsync(processes, timeout, token);
        }
        public async Task<InstallerResult> RunInstallerAsync(InstallerAdmission admission, int timeout, CancellationToken token)
        {
            if (execution != null || executable == null) throw new InvalidOperationException("Installer attempt is not available");
            if (cancellation.IsRequested) return new InstallerResult(InstallerState.Refused, null);
            execution = new NativeInstallerExecution(request, executable, witnesses.ToArray(), installed);
            return await execution.RunAsync(admission, timeout, token).ConfigureAwait(false);
        }
        public bool InstalledResultMatches(InstallationIdentity original, string version)
        {
            return original.Matches(request.Installation) && installed.InstalledPayloadMatches(version);
        }
        public void ReleaseOwnedStage(DownloadedUpdate download, string fixedExecutablePath)
        {
            if (!object.ReferenceEquals(download, request.Download) || fixedExecutablePath != request.ExecutablePath)
                throw new InvalidDataException("Unexpected helper cleanup request");
            ExactStageCleaner.Remove(stageRoot, download, fixedExecutablePath);
        }
        internal async Task DrainRetainedInstallerAsync(FileReceiptStore journal)
        {
            if (execution == null) return;
            if (!execution.HasRetainedProcess)
            {
                if (!execution.HasUnresolvedAdmission) execution.Dispose();
                return;
            }
            int exitCode;
            while (!execution.TryObserveExit(out exitCode))
                await Task.Delay(250).ConfigureAwait(false);
            execution.Dispose();
            Receipt last = FileReceiptStore.InspectLast(journal.DirectoryPath,
                request.JobId, request.Digest);
            if (last.State == Phase.Uncertain.ToString())
                journal.Append(Phase.Uncertain, "installer_process_exited_reconciliation_required", exitCode);
        }
    }
}
