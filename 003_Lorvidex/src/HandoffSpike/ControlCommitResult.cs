/*
 * Holds the outcome of a control commit: the ownership, whether it was acknowledged, and an
 * optional receipt digest, fixed at construction and defaulting to unacknowledged without a
 * digest.
 */
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Lorvidex.HandoffSpike
{
    public sealed class ControlCommitResult
    {
        public readonly ControlOwnership Ownership;
        public readonly bool Acknowledged;
        public readonly string ReceiptDigest;

        internal ControlCommitResult(ControlOwnership owner,
            bool acknowledged = false, string digest = null)
        {
            Ownership = owner;
            Acknowledged = acknowledged;
            ReceiptDigest = digest;
        }
    }
}
