/*
 * Sets out the update prototype's phases, retry actions and result codes, and the host contract
 * the coordinator calls. Data passes through the contract as a chain. CheckAsync yields
 * UpdateMetadata, and DownloadAsync turns it into a DownloadedUpdate. VerifyAsync then takes that
 * download, with the InstallationIdentity from CaptureInstallation, and gives back an
 * authenticated lease.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lorvidex.UpdatePrototype
{
    public enum UpdatePhase { Idle, Checking, Available, Downloading, Downloaded, Verifying, Ready, Revalidating, ReviewingClose, QueuingHandoff, HandoffQueued, HandoffUnverified, Cancelling, Faulted, Disposed }
    public enum RetryAction { None, Check, Download, Verify, Install }
    public enum OperationResult { Completed, Queued, Refused, Busy, Stale, Cancelled, Failed, Uncertain, Disposed }
    /// <summary>Manual is a person's own check; Background follows the automatic-check setting.</summary>
    public enum CheckTrigger { Manual, Background }
    public enum CloseStatus { Refused, Approved }
    public enum QueueStatus { Refused, Accepted, Unknown }

    /// <summary>What the coordinator needs from the host: the network, the verifier, the installation and the window.</summary>
    public interface IUpdateServices
    {
        Task<UpdateMetadata> CheckAsync(CancellationToken token);
        Task<DownloadedUpdate> DownloadAsync(UpdateMetadata metadata, CancellationToken token);
        Task<IAuthenticatedUpdateLease> VerifyAsync(DownloadedUpdate candidate, InstallationIdentity installed, CancellationToken token);
        InstallationIdentity CaptureInstallation();
        void ReleaseDownload(DownloadedUpdate candidate);
        Task<CloseDecision> ReviewCloseAsync(CancellationToken token);
        bool IsCloseApprovalCurrent(string token);
        /// <summary>
        /// Returns a three-way QueueStatus, so a caller must handle Unknown as an outcome distinct
        /// from both Refused and Accepted.
        /// </summary>
        QueueStatus TryQueueHandoff(TrustedHandoff handoff);
    }
}
