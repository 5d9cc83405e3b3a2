/*
 * Drives the update helper's protocol against in-memory doubles. Services implements
 * IHelperServices: it hands out one Lease and one Witness per bound process, and it records the
 * installer admission and stage releases. Journal stores each appended phase as
 * Phase:reason[:exit], so tests compare the exact sequence. A HelperProtocol must be prepared,
 * then committed with CommitClose, before ExecuteAfterExitAsync waits on the witnesses and runs
 * the installer; CommittedAsync does the first two steps. Later tests cover the launch ticket, the
 * entry point's exit codes, request digest and validation, the exit wait, release manifests and PE
 * header reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lorvidex.HandoffSpike;
using Lorvidex.InstallStorePrototype;
using Lorvidex.UpdateHelper;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;
using Xunit;

namespace Lorvidex.Tests {
    public class UpdateHelperTests {
        /// <summary>
        /// Sha serves as the payload hash and Pin as the allowed publisher key hash; several
        /// refusal cases swap one for the other.
        /// </summary>
        const string Sha = "6a1d6f5c2d83e6b1b5cbb6fd1a3e1b8ab2a5c0a4d6e3b2c1f0e9d8c7b6a59483";
        const string Pin = "0b5e9b4f6c1f64f1d8b6a0f4f5c3b0e1d2c3b4a5968778695a4b3c2d1e0f9e8d";

        /// <summary>
        /// The start time is derived from the pid, so two calls with the same pid give the same
        /// identity. A worker built with the parent's pid is therefore the parent itself, which
        /// Validate refuses.
        /// </summary>
        static ProcessIdentity Process(int pid) {
            return new ProcessIdentity(pid, 132000000000000000L + pid, @"C:\Program Files\Lorvidex\versions\3\Lorvidex.exe", "S-1-5-21-1-2-3-1001", "1");
        }
        /// <summary>
        /// Each call gets a new stage folder and job id, so no two requests share a stage. The
        /// parent is Process(4242) and the caller chooses the workers. The candidate is
        /// payload.candidate inside the stage, which Validate requires.
        /// </summary>
        internal static Request NewRequest(params ProcessIdentity[] workers) {
            string stage = @"C:\Users\Ada\AppData\Local\Lorvidex\Updates\download-" + Guid.NewGuid().ToString("N");
            var download = new DownloadedUpdate("d1", Path.Combine(stage, "payload.candidate"), stage,
                new UpdateMetadata("0.66.0.0", 4096, Sha, "https://updates.example/lorvidex-0.66.0.0.exe"));
            var installation = new InstallationIdentity("lorvidex-store-v1:3:" + Sha, @"C:\Program Files\Lorvidex", "0.65.0.0");
            string job = Guid.NewGuid().ToString("N");
            return new Request(job, new TrustedHandoff(job, installation, download, null, "approval-1"), Process(4242), workers, "generation-1");
        }

        /// <summary>
        /// State can be changed after the protocol has bound the witness, so a test can turn a
        /// watched process Exited or Unknown mid-protocol. Disposed lets tests check that the
        /// protocol released it.
        /// </summary>
        sealed class Witness : IProcessWitness {
            public ProcessIdentity Identity { get; set; }
            public ProcessState State = ProcessState.Running;
            public bool Disposed;
            public ProcessState Observe() { return State; }
            public void Dispose() { Disposed = true; }
        }
        /// <summary>
        /// Authentic sets what ReverifyAsync returns. The properties are what the helper compares
        /// against the request and the pinned publishers.
        /// </summary>
        sealed class Lease : IAuthenticatedUpdateLease {
            public string CandidatePath { get; set; }
            public string Version { get; set; }
            public string Sha256 { get; set; }
            public string PublisherSpkiSha256 { get; set; }
            public long Length { get; set; }
            public bool Authentic = true, Disposed;
            public Task<bool> ReverifyAsync(CancellationToken cancellation) { return Task.FromResult(Authentic); }
            public void Dispose() { Disposed = true; }
        }
        /// <summary>
        /// Setting Broken makes every later Append throw, which simulates a journal write that
        /// cannot be committed.
        /// </summary>
        sealed class Journal : IReceiptStore {
            public readonly List<string> Records = new List<string>();
            public bool Broken;
            public void Append(Phase phase, string reason, int? exit) {
                if (Broken) throw new IOException("journal_commit_failed");
                Records.Add(phase + ":" + reason + (exit.HasValue ? ":" + exit : ""));
            }
        }
        /// <summary>
        /// Every switch defaults to success, so a test changes one field to force one refusal.
        /// </summary>
        sealed class Services : IHelperServices {
            readonly Request request;
            public readonly Lease Lease;
            public readonly List<Witness> Witnesses = new List<Witness>();
            public bool Approval = true, Installed = true;
            public Func<InstallerResult> Installer = () => new InstallerResult(InstallerState.Exited, 0);
            public InstallerAdmission Admission;
            public int StageReleases;
            public Services(Request request) {
                this.request = request;
                // The lease's candidate path is the request's ExecutablePath, and its hash, length
                // and publisher match the request's metadata and Pin.
                Lease = new Lease { CandidatePath = request.ExecutablePath, Version = "0.66.0.0", Sha256 = Sha, PublisherSpkiSha256 = Pin, Length = 4096 };
            }
            public bool ApprovalCurrent(Request value) { return Approval; }
            public InstallationIdentity CaptureInstallation() { return request.Installation; }
            /// <summary>
            /// Witnesses are kept in bind order, so Witnesses[0] is the first process the protocol
            /// bound.
            /// </summary>
            public IProcessWitness BindProcess(ProcessIdentity expected) { var w = new Witness { Identity = expected }; Witnesses.Add(w); return w; }
            public Task<IAuthenticatedUpdateLease> AcquireExecutableAsync(Request value, CancellationToken token) { return Task.FromResult<IAuthenticatedUpdateLease>(Lease); }
            /// <summary>
            /// Delegates to the real NativeProcessExitWait, so the protocol's waiting runs against
            /// the witnesses' current states.
            /// </summary>
            public Task<WaitResult> WaitForAllExitedAsync(IProcessWitness[] processes, int timeout, CancellationToken token) { return NativeProcessExitWait.AllAsync(processes, timeout, token); }
            /// <summary>
            /// The admission is stored before the result is produced, so tests can inspect what was
            /// launched and whether anything was launched at all.
            /// </summary>
            public Task<InstallerResult> RunInstallerAsync(InstallerAdmission admission, int timeout, CancellationToken token) { Admission = admission; return Task.FromResult(Installer()); }
            public bool InstalledResultMatches(InstallationIdentity original, string version) { return Installed; }
            public void ReleaseOwnedStage(DownloadedUpdate download, string fixedExecutablePath) { StageReleases++; }
        }

        /// <summary>
        /// Both steps are asserted here, so a later failure in a test belongs to
        /// ExecuteAfterExitAsync.
        /// </summary>
        static async Task<HelperProtocol> CommittedAsync(Request request, Services services, Journal journal) {
            var protocol = HelperProtocol.WithPublishers(request, new[] { Pin }, services, journal);
            Assert.True(await protocol.PrepareAsync(CancellationToken.None));
            Assert.True(protocol.CommitClose(request.JobId, request.Approval, request.Generation));
            return protocol;
        }

        [Fact]
        public async Task Helper_prepares_commits_runs_the_installer_after_the_parent_exits_and_records_each_step() {
            var request = NewRequest(Process(5151));
            var services = new Services(request); var journal = new Journal();
            var protocol = await CommittedAsync(request, services, journal);
            // Both the parent and the one worker are marked exited, so the wait finishes at once.
            foreach (var witness in services.Witnesses) witness.State = ProcessState.Exited;
            Assert.Equal(Phase.Installed, await protocol.ExecuteAfterExitAsync(1000, 1000, CancellationToken.None));
            // WindowOpen is journaled before the installer runs, and the final record carries exit
            // code 0. The admission launches the request's own executable.
            Assert.Equal(new[] { "Prepared:helper_holds_verified_executable", "AwaitingExit:close_commit_durable",
                "WindowOpen:installer_admission_intent_durable", "Installed:installer_exit_and_installed_identity_verified:0" }, journal.Records);
            Assert.Equal(request.ExecutablePath, services.Admission.ExecutablePath);
            Assert.StartsWith("/S /D=", services.Admission.Arguments);
            // After a verified install the lease and every witness are disposed and the stage is
            // released exactly once.
            Assert.True(services.Lease.Disposed && services.Witnesses.All(w => w.Disposed));
            Assert.Equal(1, services.StageReleases);
        }

        [Fact]
        public async Task Preparation_refuses_without_publishers_an_unauthenticated_lease_or_a_stale_approval() {
            // Setting the lease hash to Pin makes it disagree with the request, so the lease is
            // unauthenticated; clearing Approval makes the approval stale.
            var cases = new Dictionary<string, Action<Services>> {
                { "helper_executable_not_authenticated", s => s.Lease.Sha256 = Pin },
                { "stale_approval_or_installation", s => s.Approval = false },
            };
            foreach (var item in cases) {
                var request = NewRequest(); var services = new Services(request); var journal = new Journal();
                item.Value(services);
                var protocol = HelperProtocol.WithPublishers(request, new[] { Pin }, services, journal);
                Assert.False(await protocol.PrepareAsync(CancellationToken.None));
                // A refusal writes one journal record, and a later CommitClose also fails.
                Assert.Equal(new[] { "Refused:" + item.Key }, journal.Records);
                Assert.False(protocol.CommitClose(request.JobId, request.Approval, request.Generation));
            }
            var unpinned = NewRequest(); var unpinnedJournal = new Journal();
            // With an empty publisher list, preparation is refused and journaled as
            // publisher_not_configured.
            Assert.False(await HelperProtocol.WithPublishers(unpinned, new string[0], new Services(unpinned), unpinnedJournal).PrepareAsync(CancellationToken.None));
            Assert.Equal(new[] { "Refused:publisher_not_configured" }, unpinnedJournal.Records);

            var other = NewRequest(); var otherServices = new Services(other);
            var prepared = HelperProtocol.WithPublishers(other, new[] { Pin }, otherServices, new Journal());
            Assert.True(await prepared.PrepareAsync(CancellationToken.None));
            // CommitClose needs the request's own approval. A mismatch leaves the protocol
            // prepared, so CancelPrepared still succeeds and disposes the lease.
            Assert.False(prepared.CommitClose(other.JobId, "another-approval", other.Generation));
            Assert.True(prepared.CancelPrepared());
            Assert.True(otherServices.Lease.Disposed);
        }

        [Fact]
        public async Task After_commit_a_running_parent_times_out_and_unknown_installer_results_stay_quarantined() {
            var request = NewRequest(); var services = new Services(request); var journal = new Journal();
            var protocol = await CommittedAsync(request, services, journal);
            // Witnesses start Running, so a 30 ms wait ends in Overtime and the installer is never
            // admitted.
            Assert.Equal(Phase.Overtime, await protocol.ExecuteAfterExitAsync(30, 1000, CancellationToken.None));
            Assert.Equal("Overtime:approved_processes_still_running", journal.Records.Last());
            Assert.Null(services.Admission);

            // Only a UAC cancel and a real exit release the lease. After a timeout or refused
            // admission the lease stays held, because it is not known whether the installer took
            // ownership.
            var results = new Dictionary<InstallerResult, string> {
                { new InstallerResult(InstallerState.TimedOut), "WindowClosed:installer_timeout_ownership_unknown" },
                { new InstallerResult(InstallerState.Refused), "Uncertain:installer_admission_refused" },
                { new InstallerResult(InstallerState.UacCancelled), "Refused:uac_cancelled" },
                { new InstallerResult(InstallerState.Exited, 1603), "Failed:installer_nonzero_exit:1603" },
            };
            foreach (var result in results) {
                request = NewRequest(); services = new Services(request) { Installer = () => result.Key }; journal = new Journal();
                protocol = await CommittedAsync(request, services, journal);
                // The request has no workers, so marking the first witness exited lets the wait
                // finish.
                services.Witnesses[0].State = ProcessState.Exited;
                await protocol.ExecuteAfterExitAsync(1000, 1000, CancellationToken.None);
                Assert.Equal(result.Value, journal.Records.Last());
                bool released = result.Key.State == InstallerState.UacCancelled || result.Key.State == InstallerState.Exited;
                Assert.Equal(released, services.Lease.Disposed);
            }

            request = NewRequest(); services = new Services(request) { Installed = false }; journal = new Journal();
            protocol = await CommittedAsync(request, services, journal);
            // Unknown means the exit cannot be tied to the bound process. Installed is false too,
            // but the journal shows the exit-identity check decides the result.
            services.Witnesses[0].State = ProcessState.Unknown;
            Assert.Equal(Phase.Uncertain, await protocol.ExecuteAfterExitAsync(1000, 1000, CancellationToken.None));
            Assert.Equal("Uncertain:exit_identity_not_proven", journal.Records.Last());

            request = NewRequest(); services = new Services(request); journal = new Journal();
            protocol = await CommittedAsync(request, services, journal);
            // The journal fails after commit, so the WindowOpen intent cannot be recorded. The run
            // ends Uncertain and keeps the lease.
            journal.Broken = true;
            services.Witnesses[0].State = ProcessState.Exited;
            Assert.Equal(Phase.Uncertain, await protocol.ExecuteAfterExitAsync(1000, 1000, CancellationToken.None));
            Assert.False(services.Lease.Disposed);
        }

        [Fact]
        public void Launch_ticket_takes_exactly_job_request_and_pipe() {
            string job = Guid.NewGuid().ToString("N"), pipe = Guid.NewGuid().ToString("N");
            // The pipe name is the pipe argument with a fixed prefix, and the arguments are kept
            // in their given order.
            var ticket = HelperLaunchTicket.Parse(new[] { "--job", job, "--request", Sha, "--pipe", pipe });
            Assert.Equal("Lorvidex.Update." + pipe, ticket.PipeName);
            Assert.Equal(new[] { "--job", job, "--request", Sha, "--pipe", pipe }, ticket.Arguments);
            // Refused in turn: pairs out of order, an uppercase job id, the empty GUID, an
            // uppercase request hash, a braced pipe GUID, and a missing pipe pair.
            foreach (var args in new[] {
                new[] { "--request", Sha, "--job", job, "--pipe", pipe },
                new[] { "--job", job.ToUpperInvariant(), "--request", Sha, "--pipe", pipe },
                new[] { "--job", Guid.Empty.ToString("N"), "--request", Sha, "--pipe", pipe },
                new[] { "--job", job, "--request", Sha.ToUpperInvariant(), "--pipe", pipe },
                new[] { "--job", job, "--request", Sha, "--pipe", "{" + pipe + "}" },
                new[] { "--job", job, "--request", Sha },
            }) Assert.Throws<InvalidDataException>(() => HelperLaunchTicket.Parse(args));
        }

        [Fact]
        public void Helper_main_stops_at_the_build_switch_with_78_and_refuses_a_malformed_ticket_with_64() {
            var main = typeof(HelperLaunchTicket).Assembly.EntryPoint;
            var ticket = new[] { "--job", Guid.NewGuid().ToString("N"), "--request", Sha, "--pipe", Guid.NewGuid().ToString("N") };
            // The helper's entry point is invoked by reflection: a well-formed ticket returns 78
            // and a ticket with a missing value returns 64.
            Assert.Equal(78, main.Invoke(null, new object[] { ticket }));
            Assert.Equal(64, main.Invoke(null, new object[] { new[] { "--job" } }));
        }

        [Fact]
        public void Request_digest_binds_every_field_and_validate_refuses_incomplete_handoffs() {
            var request = NewRequest(Process(5151));
            request.Validate();
            // The digest is 64 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{64}$", request.Digest);
            var download = request.Download;
            // Rebuilds the request with at most one field replaced. The job id feeds both the
            // Request and its handoff, so the two stay consistent.
            Request With(string job = null, string approval = null, string generation = null, InstallationIdentity installation = null,
                    DownloadedUpdate update = null, ProcessIdentity parent = null, ProcessIdentity[] workers = null) {
                job = job ?? request.JobId;
                return new Request(job, new TrustedHandoff(job, installation ?? request.Installation, update ?? download, null,
                    approval ?? request.Approval), parent ?? request.Parent, workers ?? request.Workers, generation ?? request.Generation);
            }
            // An unchanged rebuild gives the same digest, so the digest depends only on field
            // values; each single-field change below alters it.
            Assert.Equal(request.Digest, With().Digest);
            foreach (var changed in new[] {
                With(job: Guid.NewGuid().ToString("N")), With(approval: "approval-2"), With(generation: "generation-2"),
                With(installation: new InstallationIdentity("lorvidex-store-v1:4:" + Sha, request.Installation.Directory, request.Installation.Version)),
                With(update: new DownloadedUpdate("d2", download.CandidatePath, download.StageDirectory, download.Metadata)),
                With(parent: Process(4343)), With(workers: new[] { Process(5152) }),
            }) Assert.NotEqual(request.Digest, changed.Digest);

            var handoff = new TrustedHandoff(request.JobId, request.Installation, download, null, request.Approval);
            // Each case breaks one rule, and Validate's message equals the key. The cases are a
            // malformed job id, 33 workers, a worker equal to the parent, a candidate other than
            // payload.candidate, and an install directory on a network share.
            var invalid = new Dictionary<string, Request> {
                { "invalid_job_id", new Request("not-a-job", handoff, Process(4242), new ProcessIdentity[0], "g") },
                { "incomplete_handoff", new Request(request.JobId, handoff, Process(4242), Enumerable.Range(1, 33).Select(Process).ToArray(), "g") },
                { "invalid_process_identity", new Request(request.JobId, handoff, Process(4242), new[] { Process(4242) }, "g") },
                { "unexpected_original_candidate", new Request(request.JobId, new TrustedHandoff(request.JobId, request.Installation,
                    new DownloadedUpdate("d1", Path.Combine(download.StageDirectory, "other.exe"), download.StageDirectory, download.Metadata), null, "a"),
                    Process(4242), new ProcessIdentity[0], "g") },
                { "local_absolute_directory_required", new Request(request.JobId, new TrustedHandoff(request.JobId,
                    new InstallationIdentity("i", @"\\server\share\Lorvidex", "0.65.0.0"), download, null, "a"), Process(4242), new ProcessIdentity[0], "g") },
            };
            foreach (var item in invalid)
                Assert.Equal(item.Key, Assert.Throws<InvalidDataException>(() => item.Value.Validate()).Message);
        }

        [Fact]
        public async Task Exit_wait_reports_all_exited_timeout_lost_identity_and_cancellation() {
            // Builds witnesses with fixed states and distinct pids 100, 101 and so on.
            Func<ProcessState[], IProcessWitness[]> witnesses = states =>
                states.Select((s, i) => (IProcessWitness)new Witness { Identity = Process(100 + i), State = s }).ToArray();
            // Results: all exited gives AllExited; one still running after 50 ms gives TimedOut;
            // Unknown gives IdentityLost even beside a Running process; a pre-cancelled token
            // gives Cancelled.
            Assert.Equal(WaitResult.AllExited, await NativeProcessExitWait.AllAsync(witnesses(new[] { ProcessState.Exited, ProcessState.Exited }), 50, CancellationToken.None));
            Assert.Equal(WaitResult.TimedOut, await NativeProcessExitWait.AllAsync(witnesses(new[] { ProcessState.Exited, ProcessState.Running }), 50, CancellationToken.None));
            Assert.Equal(WaitResult.IdentityLost, await NativeProcessExitWait.AllAsync(witnesses(new[] { ProcessState.Running, ProcessState.Unknown }), 50, CancellationToken.None));
            Assert.Equal(WaitResult.Cancelled, await NativeProcessExitWait.AllAsync(witnesses(new[] { ProcessState.Running }), 50, new CancellationToken(true)));
            var twice = new Witness { Identity = Process(7) };
            // Passing the same witness twice is an argument error, not a wait result.
            await Assert.ThrowsAsync<ArgumentException>(() => NativeProcessExitWait.AllAsync(new IProcessWitness[] { twice, twice }, 50, CancellationToken.None));
        }

        [Fact]
        public void Release_manifest_is_canonical_and_refuses_unsafe_or_incomplete_file_lists() {
            // Files are ordered ordinally: Lorvidex.exe starts with uppercase L (0x4C), which
            // sorts before the e (0x65) of engine. TotalBytes is 10 + 20 = 30.
            var files = new[] { new ReleaseFile("engine/Lorvidex.Core.exe", 20, Sha), new ReleaseFile("Lorvidex.exe", 10, Pin) };
            var manifest = new ReleaseManifest("0.65.0.0", files);
            Assert.Equal(new[] { "Lorvidex.exe", "engine/Lorvidex.Core.exe" }, manifest.Files.Select(f => f.Path));
            Assert.Equal(30, manifest.TotalBytes);
            // Parse requires the expected hash. A leading space is refused even with its own
            // correct hash, so only the canonical bytes parse.
            Assert.Equal(manifest.Sha256, ReleaseManifest.Parse(manifest.Bytes, manifest.Sha256).Sha256);
            Assert.Throws<InvalidDataException>(() => ReleaseManifest.Parse(manifest.Bytes, Sha));
            var spaced = new byte[] { 0x20 }.Concat(manifest.Bytes).ToArray();
            Assert.Throws<InvalidDataException>(() => ReleaseManifest.Parse(spaced, Codec.Hash(spaced)));
            // Each added name is refused: a parent escape, a backslash, a device name, a case-only
            // duplicate of Lorvidex.exe, a name equal to a used directory, a rooted path and a
            // trailing dot.
            foreach (var extra in new[] { "../escape.dll", "docs\\readme.txt", "CON.txt", "LORVIDEX.EXE", "engine", "/root.dll", "trail." })
                Assert.Throws<InvalidDataException>(() => new ReleaseManifest("0.65.0.0", files.Concat(new[] { new ReleaseFile(extra, 1, Sha) })));
            // The version needs four parts, and a list lacking engine/Lorvidex.Core.exe is
            // incomplete.
            Assert.Throws<InvalidDataException>(() => new ReleaseManifest("0.65.0", files));
            Assert.Throws<InvalidDataException>(() => new ReleaseManifest("0.65.0.0", new[] { files[1], new ReleaseFile("readme.txt", 1, Sha) }));
        }

        [Fact]
        public void PeFacts_reads_the_identity_the_window_expects_of_the_built_helper() {
            // The helper's own built assembly is read. 0x8664 is the PE machine value for x64, and
            // this build carries no embedded signature.
            byte[] image = File.ReadAllBytes(typeof(HelperLaunchTicket).Assembly.Location);
            var facts = PeFacts.Read(image);
            Assert.Equal((ushort)0x8664, facts.Machine);
            Assert.Equal("Lorvidex Update Helper", facts.ProductName);
            Assert.Equal(HelperBuildConfiguration.Version, facts.Version.ToString(4));
            Assert.False(facts.HasEmbeddedSignature);
            Assert.Equal("NotPortableExecutable", Assert.Throws<Refusal>(() => PeFacts.Read(new byte[256])).Code);
            // Offset 0x3c holds the PE header's offset, so zeroing the byte it points to breaks
            // the PE signature. A buffer of 256 zero bytes fails earlier as not a PE file at all.
            var broken = (byte[])image.Clone(); broken[BitConverter.ToInt32(image, 0x3c)] = 0;
            Assert.Equal("InvalidPeHeader", Assert.Throws<Refusal>(() => PeFacts.Read(broken)).Code);
        }
    }
}
