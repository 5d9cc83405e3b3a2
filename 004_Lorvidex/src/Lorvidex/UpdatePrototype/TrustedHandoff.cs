/*
 * Immutable records for an installed copy, update metadata, a downloaded package, and the handoff
 * that ties them to a lease and a close-approval token. The two Matches methods compare records
 * field by field. Code outside this assembly cannot construct the handoff record because its
 * constructor is internal.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security;
using Lorvidex.HandoffSpike;

namespace Lorvidex.UpdatePrototype
{
    public sealed class InstallationIdentity
    {
        public readonly string Identity;
        public readonly string Directory;
        public readonly string Version;

        public InstallationIdentity(string identity, string directory, string version)
        {
            Identity = identity;
            Directory = directory;
            Version = version;
        }

        /// <summary>
        /// Directory compares case-insensitively, so C:\App matches c:\app, while Identity and
        /// Version must match exactly with ordinal, case-sensitive comparison; a null argument
        /// yields false.
        /// </summary>
        public bool Matches(InstallationIdentity other)
        {
            return other != null &&
                Identity == other.Identity &&
                string.Equals(Directory, other.Directory, StringComparison.OrdinalIgnoreCase) &&
                Version == other.Version;
        }
    }

    public sealed class UpdateMetadata
    {
        public readonly string Version;
        public readonly string Sha256;
        public readonly string PackageUrl;
        public readonly long Length;

        public UpdateMetadata(string version, long length, string sha256, string packageUrl)
        {
            Version = version;
            Length = length;
            Sha256 = sha256;
            PackageUrl = packageUrl;
        }

        /// <summary>
        /// All four fields must be identical, and strings are compared ordinally and
        /// case-sensitively, so a digest that differs only in letter case does not match.
        /// </summary>
        public bool Matches(UpdateMetadata other)
        {
            return other != null && Version == other.Version && Length == other.Length &&
                Sha256 == other.Sha256 && PackageUrl == other.PackageUrl;
        }
    }

    public sealed class DownloadedUpdate
    {
        public readonly string Id;
        public readonly string CandidatePath;
        public readonly string StageDirectory;
        public readonly UpdateMetadata Metadata;
        public DownloadedUpdate(string id, string path, string stage, UpdateMetadata metadata)
        {
            Id = id;
            CandidatePath = path;
            StageDirectory = stage;
            Metadata = metadata;
        }
    }

    public sealed class TrustedHandoff
    {
        public readonly string Id;
        public readonly InstallationIdentity Installation;
        public readonly DownloadedUpdate Download;
        public readonly IAuthenticatedUpdateLease Lease;
        public readonly string CloseApprovalToken;
        /// <summary>
        /// Always reports true, whatever the constructor received.
        /// </summary>
        public bool MustWaitForApprovedAppExit { get { return true; } }

        /// <summary>
        /// Internal, so only this assembly creates handoffs; arguments are stored as given, with no
        /// null checks.
        /// </summary>
        internal TrustedHandoff(string id, InstallationIdentity installation,
            DownloadedUpdate download, IAuthenticatedUpdateLease lease, string approval)
        {
            Id = id;
            Installation = installation;
            Download = download;
            Lease = lease;
            CloseApprovalToken = approval;
        }
    }
}
