using System;

namespace UpdateTransportSpike
{
    /// <summary>A refusal by the update rules; the message is the stable refusal code.</summary>
    public sealed class Rejected : Exception
    {
        public Rejected(string code) : base(code) { }
    }

    /// <summary>The feed's advertised update, as read by the transport.</summary>
    public sealed class UpdateMetadata
    {
        public readonly string Version;

        public readonly long Length;

        public readonly string Sha256;

        public readonly string PackageUrl;

        public UpdateMetadata(string version, long length, string sha256, string packageUrl)
        {
            Version = version; Length = length; Sha256 = sha256; PackageUrl = packageUrl;
        }
    }
}
