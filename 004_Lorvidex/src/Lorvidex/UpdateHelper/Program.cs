/*
 * Parses the launch ticket, then opens the request session, checks the installed state, verifies
 * the running helper and accepts the control channel, in that order, disposing each in reverse. It
 * then binds control ownership over the channel and runs the post-exit install only when the
 * helper gains ownership. Draining the retained installer always follows, even when binding or
 * execution throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lorvidex.HandoffSpike;

namespace Lorvidex.UpdateHelper
{
    // Lorvidex.UpdateHelper.exe: started by the window with one launch ticket, it installs the verified
    // update after the approved window has exited. Every step is recorded in the job's receipts.
    internal static class Program
    {
        /// <summary>
        /// Exit codes: 64 for an unparsable ticket, 74 for any exception from the run, 0 when the
        /// protocol reaches Installed, and 1 otherwise.
        /// </summary>
        private static int Main(string[] args)
        {
            HelperLaunchTicket ticket;
            try { ticket = HelperLaunchTicket.Parse(args); }
            catch (Exception) { return 64; }
            // Deliberately not reported as a success when nothing ran.
            if (!HelperBuildConfiguration.Enabled) return 78;
            // Main is synchronous, so it blocks on the async run.
            try { return RunAsync(ticket).GetAwaiter().GetResult(); }
            catch (Exception) { return 74; }
        }

        private static async Task<int> RunAsync(HelperLaunchTicket ticket)
        {
            string jobs = HelperBuildConfiguration.PrivateRoot("UpdateJobs");
            string stages = HelperBuildConfiguration.PrivateRoot("Updates");
            string receipts = HelperBuildConfiguration.PrivateRoot("UpdateReceipts");
            using (var session = new HelperRequestSession(ticket, jobs, stages))
            using (var installed = new HelperInstalledState(session.Request))
            using (installed.VerifyRunningHelper(session.HeldRequest, new HelperImagePolicy(HelperBuildConfiguration.PublisherPins)))
            using (NativeControlChannel channel = await session.AcceptAsync(5000, CancellationToken.None).ConfigureAwait(false))
            {
                Request request = session.Request;
                var cancellation = new HandoffCancellation(session.HeldRequest);
                var journal = new FileReceiptStore(receipts, request.JobId, request.Digest);
                var services = new NativeHelperServices(request, channel, installed, stages,
                    HelperBuildConfiguration.InstallerTrust(request.Installation.Version), cancellation);
                var protocol = HelperProtocol.WithPublishers(request, HelperBuildConfiguration.PublisherPins, services, journal);
                try
                {
                    ControlCommitResult commit = await ControlCommitBinding.HelperAsync(channel, request, protocol, journal,
                        5000, CancellationToken.None).ConfigureAwait(false);
                    // Without helper ownership nothing executes, and the result is 1 unless the
                    // state is already Installed.
                    if (commit.Ownership == ControlOwnership.Helper)
                        await protocol.ExecuteAfterExitAsync(300000, 1800000, CancellationToken.None).ConfigureAwait(false);
                }
                finally { await services.DrainRetainedInstallerAsync(journal).ConfigureAwait(false); }
                return protocol.State == Phase.Installed ? 0 : 1;
            }
        }
    }
}
