/*
 * Declares the revocation modes and the reader that turns a held file into a trust observation.
 */
namespace Lorvidex.UpdateVerifierSpike
{
    public enum RevocationMode { RequireCachedRevocation = 1, OfflineWithoutFreshRevocation = 2 }

    internal interface ITrustReader
    {
        TrustObservation Read(HeldFile file, RevocationMode mode);
    }
}
