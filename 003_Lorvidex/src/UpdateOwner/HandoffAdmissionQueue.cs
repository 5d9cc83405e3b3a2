/*
 * Admits at most one update handoff and runs a caller-supplied consumer for it on the thread pool.
 * Enqueue stores the first non-null handoff as owner and starts the background task, so every
 * later call is refused. The task waits for the handoff's own admission result and calls the
 * consumer only if it is Accepted. Any exception is captured into Failure rather than faulting
 * Completion.
 */
using System;
using System.Threading.Tasks;
using Lorvidex.Updates;
using Lorvidex.UpdatePrototype;

namespace Lorvidex.UpdateOwner {
    internal sealed class HandoffAdmissionQueue {
        private readonly Func<OwnedUpdateHandoff, Task> consume;
        private readonly object sync = new object();
        private OwnedUpdateHandoff owner;
        /// <summary>
        /// completion stays null until a handoff is accepted; failure holds the last exception
        /// caught from admission or consumption.
        /// </summary>
        private Task completion; private Exception failure;

        internal HandoffAdmissionQueue(Func<OwnedUpdateHandoff, Task> consume) {
            if (consume == null) throw new ArgumentNullException("consume");
            this.consume = consume;
        }

        internal QueueStatus Enqueue(OwnedUpdateHandoff value) {
            lock (sync) {
                // owner is cleared only when Task.Run throws, so after one acceptance the queue
                // refuses everything, even after consumption finishes.
                if (value == null || owner != null)
                    return QueueStatus.Refused;

                owner = value;
                try {
                    completion = Task.Run(() => ConsumeAfterAdmission(value));
                    return QueueStatus.Accepted;
                } catch {
                    owner = null;
                    return QueueStatus.Refused;
                }
            }
        }

        private async Task ConsumeAfterAdmission(OwnedUpdateHandoff value) {
            try {
                // A non-Accepted admission result ends the task quietly without calling the
                // consumer.
                if (await value.Admission.ConfigureAwait(false) == QueueStatus.Accepted)
                    await consume(value).ConfigureAwait(false);
            } catch (Exception exception) {
                lock (sync)
                    failure = exception;
            }
        }

        /// <summary>
        /// Before any acceptance this returns an already completed task, so waiters never block on
        /// a null.
        /// </summary>
        internal Task Completion { get { lock (sync) return completion ?? Task.FromResult(false); } }
        internal Exception Failure { get { lock (sync) return failure; } }
        internal bool RetainsOwner { get { lock (sync) return owner != null; } }
    }
}
