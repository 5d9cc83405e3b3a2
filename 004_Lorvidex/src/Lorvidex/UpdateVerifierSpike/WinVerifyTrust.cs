/*
 * Holds the outcome of checking a staged update file. TrustObservation carries the native status
 * code and publisher key hash from a trust check, and VerifiedFileLease keeps the file held
 * together with its product facts, hash and trust details, all captured at construction.
 * AssertUnchanged rechecks the held file's identity and rehashes its bytes against the recorded
 * SHA-256. Reverify runs a fresh Verifier pass over the same path and expected hash, length and
 * version, and requires every recorded identity field to match. Disposing the lease releases the
 * held file, after which both checks throw.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Lorvidex.UpdateVerifierSpike
{
    /// <summary>Non-certificate-producing observation. Never expose NativeStatus to UI or logs.</summary>
    public sealed class TrustObservation
    {
        public int NativeStatus;

        public string PublisherSpkiSha256;

        public string SubjectForDiagnosticsOnly;

        public RevocationMode Revocation;

        public string StatusHex
        {
            // Casting to uint first prints negative status values as their full 32-bit pattern,
            // zero-padded to eight uppercase digits; for example -1 becomes "0xFFFFFFFF".
            get { return "0x" + ((uint)NativeStatus).ToString("X8"); }
        }
    }

    /// <summary>Per-candidate opaque result. Install must still separately verify Helper/Core identities.</summary>
    public sealed class VerifiedFileLease : IDisposable
    {
        private HeldFile held;

        public readonly string ProductName;

        public readonly string PublisherSpkiSha256;

        public readonly string Sha256;

        public readonly string FileIdentity;

        public readonly string CandidatePath;

        public readonly string StageDirectory;

        public readonly System.Version Version;

        public readonly ushort Machine;

        public readonly long Length;

        public readonly RevocationMode Revocation;

        internal VerifiedFileLease(HeldFile file, PeFacts facts, TrustObservation trust, string hash)
        {
            held = file; ProductName = facts.ProductName; Version = facts.Version; Machine = facts.Machine;
            PublisherSpkiSha256 = trust.PublisherSpkiSha256; Sha256 = hash; Length = file.Length;
            FileIdentity = file.Identity; Revocation = trust.Revocation; CandidatePath = file.PathName;
            // Reverify passes this containing folder back to Verifier.Verify together with the
            // same candidate path.
            StageDirectory = System.IO.Path.GetDirectoryName(file.PathName);
        }

        /// <summary>Call immediately before Binder replacement execution as well; this is not a TOCTOU eliminator.</summary>
        public void AssertUnchanged()
        {
            if (held == null) throw new ObjectDisposedException("VerifiedFileLease");
            held.AssertIdentity();
            // Hash yields lowercase hex, so an ordinal comparison with the recorded value is
            // enough.
            if (!string.Equals(Hash(held.ReadAll()), Sha256, StringComparison.Ordinal)) throw new Refusal("BytesChanged");
        }

        /// <summary>Fresh WinVerifyTrust for the still-held candidate bytes before activation. Install Helper then
        /// performs its own Binder verification, manifest/sequence checks, and atomic final promotion.</summary>
        public void Reverify(TrustPolicy currentPolicy)
        {
            AssertUnchanged();
            // The revocation mode recorded at first verification must equal the current policy's,
            // and a null policy is refused the same way.
            if (currentPolicy == null || currentPolicy.Revocation != Revocation) throw new Refusal("VerificationPolicyChanged");
            TransferExpectation expected = new TransferExpectation { Sha256 = Sha256, Length = Length, Version = Version };
            using (VerifiedFileLease fresh = new Verifier().Verify(StageDirectory, CandidatePath, expected, currentPolicy))
            {
                // String == and Version != compare by value, so any differing publisher key,
                // product, version, machine or file identity refuses.
                if (fresh.FileIdentity != FileIdentity || fresh.PublisherSpkiSha256 != PublisherSpkiSha256 ||
                    fresh.ProductName != ProductName || fresh.Version != Version || fresh.Machine != Machine) throw new Refusal("ReverificationIdentityMismatch");
            }
            // A second check after the fresh pass covers bytes that changed while it ran.
            AssertUnchanged();
        }

        public void Dispose()
        {
            // Clearing held makes repeated Dispose calls harmless and makes later AssertUnchanged
            // calls throw ObjectDisposedException.
            if (held != null) { held.Dispose(); held = null; }
        }

        internal static string Hash(byte[] bytes)
        {
            using (SHA256 sha = new System.Security.Cryptography.SHA256CryptoServiceProvider())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}
