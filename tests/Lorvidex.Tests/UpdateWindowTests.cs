/*
 * Tests the in-app update flow. UpdateCoordinator moves through check, download, verify and queued
 * handoff against a Services double. UpdateCloseGate decides which approved handoff may close the
 * app, and UpdateClient reads the feed over a recording Transport. These types come from the
 * assembly aliased as window, because the helper tests reference an unaliased
 * Lorvidex.UpdatePrototype too. Coordinator tests pass a binding from CreateBinding to each call;
 * once disposed, calls return Stale.
 */
extern alias window;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using window::Lorvidex.UpdatePrototype;
using window::UpdateTransportSpike;
using Xunit;
using CloseGate = window::Lorvidex.UpdateHostPrototype.UpdateCloseGate;
using Metadata = window::Lorvidex.UpdatePrototype.UpdateMetadata;

namespace Lorvidex.Tests {
    public class UpdateWindowTests {
        const string Sha = "6a1d6f5c2d83e6b1b5cbb6fd1a3e1b8ab2a5c0a4d6e3b2c1f0e9d8c7b6a59483";
        const string Pin = "0b5e9b4f6c1f64f1d8b6a0f4f5c3b0e1d2c3b4a5968778695a4b3c2d1e0f9e8d";
        /// <summary>
        /// The installed version is one step below the offer, so a check finds an update.
        /// </summary>
        static readonly InstallationIdentity Installed = new InstallationIdentity("lorvidex-store-v1:3:" + Sha, @"C:\Program Files\Lorvidex", "0.65.0.0");
        static readonly Metadata Offer = new Metadata("0.66.0.0", 4096, Sha, "https://updates.example/lorvidex-0.66.0.0.exe");

        sealed class Lease : IAuthenticatedUpdateLease {
            public string CandidatePath { get; set; }
            public string Version { get; set; }
            public string Sha256 { get; set; }
            public string PublisherSpkiSha256 { get; set; }
            public long Length { get; set; }
            public bool Disposed;
            public Task<bool> ReverifyAsync(CancellationToken cancellation) { return Task.FromResult(true); }
            public void Dispose() { Disposed = true; }
        }
        sealed class Services : IUpdateServices {
            /// <summary>
            /// Every member defaults to the success path, so a test replaces one to force one
            /// outcome.
            /// </summary>
            public Func<CancellationToken, Task<Metadata>> Check = token => Task.FromResult(Offer);
            /// <summary>
            /// The lease matches the offer's version, hash and length and carries Pin, so
            /// verification passes.
            /// </summary>
            public Lease Lease = new Lease { CandidatePath = @"C:\Stage\download-1\payload.candidate", Version = "0.66.0.0", Sha256 = Sha, PublisherSpkiSha256 = Pin, Length = 4096 };
            public CloseDecision Close = new CloseDecision(CloseStatus.Approved, "approval-1");
            public QueueStatus Queue = QueueStatus.Accepted;
            public TrustedHandoff Queued;
            public int Releases;
            public Task<Metadata> CheckAsync(CancellationToken token) { return Check(token); }
            public Task<DownloadedUpdate> DownloadAsync(Metadata metadata, CancellationToken token) {
                return Task.FromResult(new DownloadedUpdate("d1", @"C:\Stage\download-1\payload.candidate", @"C:\Stage\download-1", metadata));
            }
            public Task<IAuthenticatedUpdateLease> VerifyAsync(DownloadedUpdate candidate, InstallationIdentity installed, CancellationToken token) {
                return Task.FromResult<IAuthenticatedUpdateLease>(Lease);
            }
            public InstallationIdentity CaptureInstallation() { return Installed; }
            public void ReleaseDownload(DownloadedUpdate candidate) { Releases++; }
            public Task<CloseDecision> ReviewCloseAsync(CancellationToken token) { return Task.FromResult(Close); }
            /// <summary>
            /// Only approval-1 counts as current, the token the default close decision hands out.
            /// </summary>
            public bool IsCloseApprovalCurrent(string token) { return token == "approval-1"; }
            public QueueStatus TryQueueHandoff(TrustedHandoff handoff) { Queued = handoff; return Queue; }
        }
        /// <summary>
        /// Setting configured to false makes checks refused; automatic sets both automatic settings
        /// together.
        /// </summary>
        static UpdateCoordinator Coordinator(Services services, bool configured = true, bool automatic = false) {
            return new UpdateCoordinator(services, Installed, new[] { Pin }, configured, new UpdateSettings(automatic, automatic));
        }

        [Fact]
        public async Task Coordinator_checks_downloads_verifies_and_hands_the_update_to_the_queue() {
            var services = new Services();
            var coordinator = Coordinator(services);
            var commands = coordinator.CreateBinding();
            // Available after the check, Ready after the download (which includes verification),
            // and HandoffQueued after UpdateNow.
            Assert.Equal(OperationResult.Completed, await coordinator.CheckAsync(commands, CheckTrigger.Manual));
            Assert.Equal(UpdatePhase.Available, coordinator.Snapshot.Phase);
            Assert.True(coordinator.Snapshot.CanDownload);
            Assert.Equal(OperationResult.Completed, await coordinator.DownloadAsync(commands));
            Assert.Equal(UpdatePhase.Ready, coordinator.Snapshot.Phase);
            Assert.True(coordinator.Snapshot.CanInstall);
            Assert.Equal(OperationResult.Queued, await coordinator.UpdateNowAsync(commands));
            Assert.Equal(UpdatePhase.HandoffQueued, coordinator.Snapshot.Phase);
            // The queued handoff carries the verified lease and the approval token. Disposing the
            // coordinator afterwards leaves that lease undisposed.
            Assert.Same(services.Lease, services.Queued.Lease);
            Assert.Equal("approval-1", services.Queued.CloseApprovalToken);
            coordinator.Dispose();
            Assert.False(services.Lease.Disposed);
        }

        [Fact]
        public async Task Coordinator_failure_cancel_stale_and_refusal_leave_a_resting_phase() {
            // A failing check returns Failed, rests at Idle and offers Check as the retry.
            var failing = new Services { Check = token => { throw new IOException("offline"); } };
            var coordinator = Coordinator(failing);
            Assert.Equal(OperationResult.Failed, await coordinator.CheckAsync(coordinator.CreateBinding(), CheckTrigger.Manual));
            Assert.Equal(UpdatePhase.Idle, coordinator.Snapshot.Phase);
            Assert.Equal(RetryAction.Check, coordinator.Snapshot.Retry);

            var pending = new TaskCompletionSource<Metadata>();
            var slow = new Services { Check = token => pending.Task };
            coordinator = Coordinator(slow);
            // The check is left pending; CancelPending puts the phase in Cancelling until the task
            // finishes. A result that arrives after cancellation is discarded: Cancelled, back to
            // Idle.
            var check = coordinator.CheckAsync(coordinator.CreateBinding(), CheckTrigger.Manual);
            Assert.True(coordinator.CancelPending());
            Assert.Equal(UpdatePhase.Cancelling, coordinator.Snapshot.Phase);
            pending.SetResult(Offer);
            Assert.Equal(OperationResult.Cancelled, await check);
            Assert.Equal(UpdatePhase.Idle, coordinator.Snapshot.Phase);

            var stale = coordinator.CreateBinding();
            stale.Dispose();
            Assert.Equal(OperationResult.Stale, await coordinator.CheckAsync(stale, CheckTrigger.Manual));

            coordinator = Coordinator(new Services(), configured: false);
            Assert.Equal(OperationResult.Refused, await coordinator.CheckAsync(coordinator.CreateBinding(), CheckTrigger.Manual));
            // An unconfigured build refuses and leaves a notice explaining why.
            Assert.Equal("Automatic updates are not configured for this build.", coordinator.Snapshot.Notice);

            var forged = new Services();
            // A publisher hash outside the allowed list fails verification. The phase stays
            // Downloaded with Verify as the retry, and the rejected lease is disposed.
            forged.Lease.PublisherSpkiSha256 = Sha;
            coordinator = Coordinator(forged);
            var commands = coordinator.CreateBinding();
            await coordinator.CheckAsync(commands, CheckTrigger.Manual);
            Assert.Equal(OperationResult.Failed, await coordinator.DownloadAsync(commands));
            Assert.Equal(UpdatePhase.Downloaded, coordinator.Snapshot.Phase);
            Assert.Equal(RetryAction.Verify, coordinator.Snapshot.Retry);
            Assert.True(forged.Lease.Disposed);

            // A refused close or refused queue returns Refused and stays Ready. An unknown queue
            // result is Uncertain and leaves HandoffUnverified.
            var outcomes = new Dictionary<Services, OperationResult> {
                { new Services { Close = new CloseDecision(CloseStatus.Refused, null) }, OperationResult.Refused },
                { new Services { Queue = QueueStatus.Refused }, OperationResult.Refused },
                { new Services { Queue = QueueStatus.Unknown }, OperationResult.Uncertain },
            };
            foreach (var outcome in outcomes) {
                coordinator = Coordinator(outcome.Key);
                commands = coordinator.CreateBinding();
                await coordinator.CheckAsync(commands, CheckTrigger.Manual);
                await coordinator.DownloadAsync(commands);
                Assert.Equal(outcome.Value, await coordinator.UpdateNowAsync(commands));
                Assert.Equal(outcome.Value == OperationResult.Refused ? UpdatePhase.Ready : UpdatePhase.HandoffUnverified, coordinator.Snapshot.Phase);
            }
            // The coordinator left by the last loop pass refuses a new check.
            Assert.Equal(OperationResult.Refused, await coordinator.CheckAsync(commands, CheckTrigger.Manual));
        }

        [Fact]
        public async Task Background_check_downloads_only_when_both_automatic_settings_are_on() {
            var services = new Services();
            var coordinator = Coordinator(services, automatic: true);
            // A background check passes no binding; with both automatic settings on it downloads
            // through to Ready, and with them off it is refused.
            Assert.Equal(OperationResult.Completed, await coordinator.CheckAsync(null, CheckTrigger.Background));
            Assert.Equal(UpdatePhase.Ready, coordinator.Snapshot.Phase);
            coordinator = Coordinator(services);
            Assert.Equal(OperationResult.Refused, await coordinator.CheckAsync(null, CheckTrigger.Background));
        }

        /// <summary>
        /// Each handoff gets a new id; only its approval token differs between calls.
        /// </summary>
        static TrustedHandoff Handoff(string approval) {
            return new TrustedHandoff(Guid.NewGuid().ToString("N"), Installed,
                new DownloadedUpdate("d1", @"C:\Stage\download-1\payload.candidate", @"C:\Stage\download-1", Offer), null, approval);
        }

        [Fact]
        public void Close_gate_admits_only_the_current_approval_and_holds_an_admitted_or_uncertain_handoff() {
            // Only one review runs at a time, and an approval is issued only inside EnterReview
            // and only for the current review id.
            var gate = new CloseGate();
            Assert.True(gate.Begin("review-1"));
            Assert.False(gate.Begin("review-2"));
            Assert.Null(gate.Approve("review-2"));
            string approval;
            using (gate.EnterReview()) approval = gate.Approve("review-1");
            Assert.True(gate.IsCurrent(approval));
            int sunk = 0;
            // A handoff with another approval is refused without calling the sink.
            Assert.Equal(QueueStatus.Refused, gate.Admit(Handoff("another"), h => { sunk++; return QueueStatus.Accepted; }));
            Assert.Equal(0, sunk);
            var handoff = Handoff(approval);
            Assert.Equal(QueueStatus.Accepted, gate.Admit(handoff, h => QueueStatus.Accepted));
            // An admitted handoff is not released and may authorize the close.
            Assert.False(gate.ReleaseNonAdmitted());
            Assert.True(gate.IsHandoffCurrent(handoff.Id, approval));
            Assert.True(gate.AuthorizeHandoffClose(handoff.Id, approval));
            Assert.True(gate.ClosingForUpdate);

            gate = new CloseGate();
            gate.Begin("review-1");
            using (gate.EnterReview()) approval = gate.Approve("review-1");
            // Reserving a worker after approval throws and revokes the approval, which lets the
            // non-admitted state be released.
            Assert.Throws<OperationCanceledException>(() => gate.ReserveWorker());
            Assert.False(gate.IsCurrent(approval));
            Assert.True(gate.ReleaseNonAdmitted());

            gate.Begin("review-3");
            using (gate.EnterReview()) approval = gate.Approve("review-3");
            // A sink that throws leaves the queue result Unknown and puts the gate in Quarantined,
            // which holds the handoff.
            Assert.Equal(QueueStatus.Unknown, gate.Admit(Handoff(approval), h => { throw new IOException("queue"); }));
            Assert.Equal("Quarantined", gate.Phase);
            Assert.False(gate.ReleaseNonAdmitted());
        }

        sealed class Transport : IUpdateTransport {
            public Func<UpdateRequest, UpdateResponse> Reply;
            public readonly List<UpdateRequest> Requests = new List<UpdateRequest>();
            /// <summary>
            /// Each request is recorded before the reply is produced, so a test can show that no
            /// request was sent.
            /// </summary>
            public UpdateResponse Open(UpdateRequest request, CancellationToken cancellation) { Requests.Add(request); return Reply(request); }
        }
        /// <summary>
        /// The origin defaults to the request's own endpoint, so only an explicit origin makes the
        /// response look redirected.
        /// </summary>
        static Func<UpdateRequest, UpdateResponse> Feed(string json, int status = 200, string type = "application/json", string encoding = "", Uri origin = null) {
            return request => {
                var bytes = Encoding.UTF8.GetBytes(json);
                return new UpdateResponse(status, origin ?? request.Endpoint, bytes.Length, encoding, type, new MemoryStream(bytes));
            };
        }
        /// <summary>
        /// Schema 1 feed whose size and hash match the offer; version and package URL vary per
        /// test.
        /// </summary>
        static string FeedJson(string version, string package = "https://updates.example/lorvidex-0.66.0.0.exe") {
            return "{\"schema\":1,\"version\":\"" + version + "\",\"packageUrl\":\"" + package + "\",\"size\":4096,\"sha256\":\"" + Sha + "\"}";
        }

        [Fact]
        public void Update_client_reads_the_feed_and_enforces_its_rules() {
            var policy = new UpdatePolicy { OptIn = true, FeedUrl = "https://updates.example/feed.json",
                PackageUrls = new[] { "https://updates.example/lorvidex-0.66.0.0.exe" }, AllowedPublisherSpkiSha256 = new[] { Pin } };
            var transport = new Transport { Reply = Feed(FeedJson("0.66.0.0")) };
            // A newer version is offered. The request asks for JSON and sends the installed
            // version; an equal version returns null.
            var offered = new UpdateClient(transport).Check(policy, "0.65.0.0", CancellationToken.None);
            Assert.Equal("0.66.0.0", offered.Version);
            Assert.Equal(4096, offered.Length);
            Assert.Equal("application/json", transport.Requests[0].Accept);
            Assert.Equal("0.65.0.0", transport.Requests[0].InstalledVersion);
            transport.Reply = Feed(FeedJson("0.65.0.0"));
            Assert.Null(new UpdateClient(transport).Check(policy, "0.65.0.0", CancellationToken.None));

            // Each feed breaks one rule, and the Rejected message names it: HTTP status, origin,
            // content encoding, content type, package URL, version form, missing fields, duplicate
            // key and negative size.
            var refusals = new Dictionary<string, Func<UpdateRequest, UpdateResponse>> {
                { "unexpected_http_status", Feed(FeedJson("0.66.0.0"), status: 404) },
                { "unexpected_response_origin", Feed(FeedJson("0.66.0.0"), origin: new Uri("https://mirror.example/feed.json")) },
                { "encoded_response_rejected", Feed(FeedJson("0.66.0.0"), encoding: "gzip") },
                { "invalid_feed_type", Feed(FeedJson("0.66.0.0"), type: "text/html") },
                { "package_not_allowed", Feed(FeedJson("0.66.0.0", "https://elsewhere.example/setup.exe")) },
                { "invalid_version", Feed(FeedJson("0.66.0")) },
                { "invalid_feed_fields", Feed("{\"schema\":1,\"version\":\"0.66.0.0\"}") },
                { "duplicate_json_key", Feed("{\"schema\":1,\"schema\":1}") },
                { "invalid_json_number", Feed(FeedJson("0.66.0.0").Replace("4096", "-1")) },
            };
            foreach (var item in refusals) {
                transport.Reply = item.Value;
                Assert.Equal(item.Key, Assert.Throws<Rejected>(() => new UpdateClient(transport).Check(policy, "0.65.0.0", CancellationToken.None)).Message);
            }
            transport.Requests.Clear();
            // An unconfigured policy is refused before any request goes out.
            Assert.Equal("updates_not_enabled", Assert.Throws<Rejected>(() => new UpdateClient(transport).Check(UpdatePolicy.Unconfigured(), "0.65.0.0", CancellationToken.None)).Message);
            Assert.Empty(transport.Requests);
        }
    }
}
