/*
 * Describes an authenticated update executable, exposing its path, version, hashes and length,
 * plus ReverifyAsync to check it again; disposing the lease ends the hold.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvidex.UpdatePrototype
{
    /// <summary>An authenticated update executable, held open until disposed.</summary>
    public interface IAuthenticatedUpdateLease : IDisposable
    {
        string CandidatePath { get; }
        string Version { get; }
        string Sha256 { get; }
        string PublisherSpkiSha256 { get; }
        long Length { get; }
        Task<bool> ReverifyAsync(CancellationToken cancellation);
    }
}
