/*
 * Holds caller-set update settings whose defaults leave updates off: OptIn is false, the feed,
 * packages and publishers are empty, and the limits are 128 MiB per package, 16 KiB per feed and
 * two minutes.
 */
namespace UpdateTransportSpike
{
    /// <summary>Unconfigured -> no network -> verified download.</summary>
    public sealed class UpdatePolicy
    {
        public bool OptIn;

        public string FeedUrl;

        public static UpdatePolicy Unconfigured()
        {
            return new UpdatePolicy();
        }

        public string[] PackageUrls = new string[0];

        public string[] AllowedPublisherSpkiSha256 = new string[0];

        public long MaximumPackageBytes = 134217728;

        public int MaximumFeedBytes = 16384;

        public int OperationTimeoutMilliseconds = 120000;
    }
}
