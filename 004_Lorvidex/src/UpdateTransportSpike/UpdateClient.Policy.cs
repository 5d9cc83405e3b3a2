/*
 * Checks an UpdatePolicy and copies its values into a read-only snapshot. Updates must be opted
 * in, and at least one publisher key hash must be listed, each one 64 lowercase hex characters.
 * The feed and every package URL must pass Rules.Endpoint, and the three limits must lie in range.
 * Any failure throws Rejected with a reason code, so no partly filled snapshot is ever produced.
 */
namespace UpdateTransportSpike
{
    /// <summary>Immutable, canonical policy copy. No environment, proxy, file or embedded trust source.</summary>
    internal sealed class PolicySnapshot
    {
        public readonly System.Uri Feed;

        public readonly System.Collections.Generic.HashSet<string> Packages;

        public readonly long MaximumPackageBytes;

        public readonly int MaximumFeedBytes;

        public readonly int TimeoutMilliseconds;

        public PolicySnapshot(UpdatePolicy p)
        {
            if (p == null || !p.OptIn) throw new Rejected("updates_not_enabled");
            if (p.AllowedPublisherSpkiSha256 == null || p.AllowedPublisherSpkiSha256.Length == 0) throw new Rejected("publisher_not_configured");
            foreach (string i in p.AllowedPublisherSpkiSha256)
                if (!Rules.IsHash(i)) throw new Rejected("publisher_not_configured");
            Feed = Rules.Endpoint(p.FeedUrl);
            if (p.PackageUrls == null || p.PackageUrls.Length == 0) throw new Rejected("packages_not_configured");
            Packages = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            // Package URLs are stored in canonical absolute form under ordinal comparison, so
            // duplicate entries collapse into one.
            foreach (string i in p.PackageUrls) Packages.Add(Rules.Endpoint(i).AbsoluteUri);
            // Allowed ranges are 1 byte to 1 GiB for packages, 1 byte to 64 KiB for the feed, and
            // 1 ms to 5 minutes for the timeout.
            if (p.MaximumPackageBytes < 1 || p.MaximumPackageBytes > 1073741824 ||
                p.MaximumFeedBytes < 1 || p.MaximumFeedBytes > 65536 ||
                p.OperationTimeoutMilliseconds < 1 || p.OperationTimeoutMilliseconds > 300000) throw new Rejected("invalid_limits");
            MaximumPackageBytes = p.MaximumPackageBytes;
            MaximumFeedBytes = p.MaximumFeedBytes;
            TimeoutMilliseconds = p.OperationTimeoutMilliseconds;
        }
    }
}
