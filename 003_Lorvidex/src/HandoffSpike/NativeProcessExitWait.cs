/*
 * Polls a set of process witnesses until all report exited, one reports a state other than running
 * or exited, the timeout passes, or cancellation is requested. The input is copied and checked for
 * distinct pids first. Each round then observes every witness and sleeps at most 25 ms before the
 * next round.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvidex.HandoffSpike
{
    public static class NativeProcessExitWait
    {
        public static async Task<WaitResult> AllAsync(
            IProcessWitness[] input,
            int timeoutMilliseconds,
            CancellationToken cancellation)
        {
            // Accepts 1 to 33 witnesses and a timeout of 1 ms to 30 minutes.
            if (input == null || input.Length < 1 || input.Length > 33 ||
                timeoutMilliseconds < 1 || timeoutMilliseconds > 1800000)
                throw new ArgumentOutOfRangeException("input");
            // The shallow copy keeps later changes to the caller's array from altering the set
            // being polled.
            IProcessWitness[] witnesses = (IProcessWitness[])input.Clone();
            HashSet<int> pids = new HashSet<int>();
            foreach (IProcessWitness witness in witnesses)
            {
                // HashSet.Add returns false for a repeated pid, so two witnesses for one process
                // are rejected.
                if (witness == null || witness.Identity == null || !pids.Add(witness.Identity.Pid))
                    throw new ArgumentException("Distinct retained process witnesses required");
            }
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                if (cancellation.IsCancellationRequested)
                    return WaitResult.Cancelled;
                bool allExited = true;
                foreach (IProcessWitness witness in witnesses)
                {
                    ProcessState state = witness.Observe();
                    // Any other state ends the whole wait at once, even while other witnesses
                    // still run.
                    if (state != ProcessState.Exited && state != ProcessState.Running)
                        return WaitResult.IdentityLost;
                    if (state == ProcessState.Running)
                        allExited = false;
                }
                if (allExited)
                    return WaitResult.AllExited;
                long remaining = timeoutMilliseconds - clock.ElapsedMilliseconds;
                if (remaining <= 0)
                    return WaitResult.TimedOut;
                try
                {
                    // With 10 ms left the sleep is 10 ms, so the last check lands near the
                    // deadline.
                    await Task.Delay(
                        (int)Math.Min(25L, remaining),
                        cancellation).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return WaitResult.Cancelled;
                }
            }
        }
    }
}
