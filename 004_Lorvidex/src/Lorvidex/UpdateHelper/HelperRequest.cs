/*
 * Converts a helper Request to and from bounded UTF-8 JSON and checks each field for canonical
 * form. Encode validates the request, copies it into private Data and ProcessData records and
 * serializes them. Decode checks the expected job and digest and rebuilds a Request from the
 * parsed records. It requires the job and digest to match the channel binding, then re-encodes and
 * accepts only bytes identical to the input. The result is wrapped in UntrustedHelperRequest,
 * which exposes the Request and its digest.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using Lorvidex.HandoffSpike;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;

namespace Lorvidex.UpdateHelper
{
    /// <summary>
    /// Marks a decoded request; Digest is read through the wrapped Request on each access.
    /// </summary>
    internal sealed class UntrustedHelperRequest
    {
        internal readonly Request Value;
        internal string Digest { get { return Value.Digest; } }
        internal UntrustedHelperRequest(Request request) { Value = request; }
    }

    internal static class HelperRequestCodec
    {
        /// <summary>
        /// One 32 KiB bound serves as the serializer's MaxJsonLength, the encoded output limit, the
        /// decode input limit, and the file length limit in HelperRequestStore.
        /// </summary>
        internal const int MaximumBytes = 32 * 1024;

        private static JavaScriptSerializer Serializer()
        {
            // A new serializer per call; RecursionLimit 8 caps the nesting depth of parsed JSON.
            return new JavaScriptSerializer { MaxJsonLength = MaximumBytes, RecursionLimit = 8 };
        }

        private sealed class ProcessData
        {
            public int Pid { get; set; }
            public long CreatedTicks { get; set; }
            public string Image { get; set; }
            public string Sid { get; set; }
            public string Session { get; set; }
        }

        /// <summary>
        /// Schema 1 wire shape: property names become the JSON keys, so renaming one changes the
        /// encoded bytes and makes existing request files fail Decode's byte-for-byte check.
        /// </summary>
        private sealed class Data
        {
            public int Schema { get; set; }
            public string Job { get; set; }
            public string Approval { get; set; }
            public string Generation { get; set; }
            public string InstallationIdentity { get; set; }
            public string InstallationDirectory { get; set; }
            public string InstalledVersion { get; set; }
            public string DownloadId { get; set; }
            public string StageDirectory { get; set; }
            public string CandidatePath { get; set; }
            public string Version { get; set; }
            public long Length { get; set; }
            public string Sha256 { get; set; }
            public ProcessData Parent { get; set; }
            public ProcessData[] Workers { get; set; }
        }

        private static string Text(string value, int bound)
        {
            // Rejects null, blank, over-long or control-character text; for example a
            // 257-character Approval fails against bound 256.
            if (string.IsNullOrWhiteSpace(value) || value.Length > bound || value.Any(char.IsControl))
                throw new InvalidDataException("Invalid bounded request text");
            return value;
        }

        private static string GuidText(string value)
        {
            Guid parsed;
            // Only the 32-digit lowercase N form round-trips: an uppercase GUID parses but its
            // ToString("N") differs, so it is refused, as is Guid.Empty.
            if (!Guid.TryParseExact(value, "N", out parsed) || parsed == Guid.Empty || parsed.ToString("N") != value)
                throw new InvalidDataException("Canonical request GUID required");
            return value;
        }

        private static string LocalPath(string value)
        {
            // A path passes only if CanonicalLocalPath returns it unchanged.
            if (value != HeldFile.CanonicalLocalPath(value))
                throw new InvalidDataException("Canonical local request path required");
            return value;
        }

        private static string VersionText(string value)
        {
            Version parsed;
            if (!Version.TryParse(value, out parsed) || !Verifier.FourPart(parsed) || parsed.ToString(4) != value)
                throw new InvalidDataException("Canonical request version required");
            return value;
        }

        private static void Process(ProcessIdentity value)
        {
            // Pid and creation ticks must be positive, the image path canonical, the session a
            // plain decimal uint ("07" fails the round-trip), and the SID exactly as
            // SecurityIdentifier prints it. A malformed SID makes the SecurityIdentifier
            // constructor throw its own exception.
            if (value == null || value.Pid <= 0 || value.CreatedTicks <= 0) throw new InvalidDataException("Incomplete process identity");
            LocalPath(value.ImagePath);
            Text(value.OwnerSid, 184);
            Text(value.Session, 10);
            uint session;
            if (!uint.TryParse(value.Session, out session) || session.ToString(CultureInfo.InvariantCulture) != value.Session || new SecurityIdentifier(value.OwnerSid).Value != value.OwnerSid)
                throw new InvalidDataException("Canonical process SID/session required");
        }

        private static void Validate(Request request, string knownStageRoot)
        {
            if (request == null) throw new ArgumentNullException("request");
            // Request.Validate runs before the field checks below.
            request.Validate();
            GuidText(request.JobId);
            Text(request.Approval, 256);
            Text(request.Generation, 256);
            Text(request.Installation.Identity, 256);
            Text(request.Download.Id, 128);
            LocalPath(request.Installation.Directory);
            VersionText(request.Installation.Version);
            VersionText(request.Download.Metadata.Version);
            if (new Version(request.Download.Metadata.Version) <= new Version(request.Installation.Version) ||
                request.Download.Metadata.Length < 1 || request.Download.Metadata.Length > 256L * 1024 * 1024 || !Verifier.IsHash(request.Download.Metadata.Sha256))
                throw new InvalidDataException("Invalid update byte expectation");
            knownStageRoot = LocalPath(knownStageRoot);
            string stage = LocalPath(request.Download.StageDirectory);
            LocalPath(request.Download.CandidatePath);
            // The stage must sit directly inside the known root, compared case-insensitively as
            // Windows paths are.
            if (!string.Equals(Path.GetDirectoryName(stage), knownStageRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Request stage is outside the configured update root");
            string stageName = Path.GetFileName(stage);
            if (!stageName.StartsWith("download-", StringComparison.Ordinal)) throw new InvalidDataException("Fixed download stage required");
            // Substring(9) skips the nine characters of "download-", so the rest must be a
            // canonical GUID.
            GuidText(stageName.Substring(9));
            Process(request.Parent);
            foreach (ProcessIdentity worker in request.Workers) Process(worker);
        }

        private static ProcessData From(ProcessIdentity value)
        {
            return new ProcessData { Pid = value.Pid, CreatedTicks = value.CreatedTicks, Image = value.ImagePath,
                                     Sid = value.OwnerSid, Session = value.Session };
        }

        private static ProcessIdentity To(ProcessData value)
        {
            // A missing parent or a null Workers entry fails here as InvalidDataException.
            if (value == null) throw new InvalidDataException("Missing process identity");
            return new ProcessIdentity(value.Pid, value.CreatedTicks, value.Image, value.Sid, value.Session);
        }

        internal static byte[] Encode(Request request, string knownStageRoot)
        {
            // Full validation runs before serializing, so Encode never produces bytes for an
            // invalid request.
            Validate(request, knownStageRoot);
            Data data = new Data {
                Schema = 1, Job = request.JobId, Approval = request.Approval, Generation = request.Generation,
                InstallationIdentity = request.Installation.Identity, InstallationDirectory = request.Installation.Directory,
                InstalledVersion = request.Installation.Version, DownloadId = request.Download.Id,
                StageDirectory = request.Download.StageDirectory, CandidatePath = request.Download.CandidatePath,
                Version = request.Download.Metadata.Version, Length = request.Download.Metadata.Length,
                Sha256 = request.Download.Metadata.Sha256, Parent = From(request.Parent),
                Workers = request.Workers.Select(From).ToArray()
            };
            // No byte order mark, and the encoder throws on invalid UTF-16 such as a lone
            // surrogate instead of substituting.
            byte[] bytes = new UTF8Encoding(false, true).GetBytes(Serializer().Serialize(data));
            // MaxJsonLength counts characters, while non-ASCII text takes more UTF-8 bytes, so the
            // byte length is checked again.
            if (bytes.Length > MaximumBytes) throw new InvalidDataException("Request size limit");
            return bytes;
        }

        internal static UntrustedHelperRequest Decode(byte[] bytes, string expectedJob, string expectedDigest, string knownStageRoot)
        {
            GuidText(expectedJob);
            if (!Verifier.IsHash(expectedDigest)) throw new InvalidDataException("Expected request digest required");
            // Size and UTF-8 validity are checked before parsing, and a strict decoder throws on
            // malformed bytes.
            if (bytes == null || bytes.Length < 1 || bytes.Length > MaximumBytes) throw new InvalidDataException("Request size limit");
            string text = new UTF8Encoding(false, true).GetString(bytes);
            Data data = Serializer().Deserialize<Data>(text);
            // At most 32 workers are accepted; a missing Workers array is refused rather than
            // treated as empty.
            if (data == null || data.Schema != 1 || data.Workers == null || data.Workers.Length > 32)
                throw new InvalidDataException("Request schema or process bound");
            UpdateMetadata metadata = new UpdateMetadata(data.Version, data.Length, data.Sha256, "");
            DownloadedUpdate download = new DownloadedUpdate(data.DownloadId, data.CandidatePath, data.StageDirectory, metadata);
            InstallationIdentity installation = new InstallationIdentity(data.InstallationIdentity, data.InstallationDirectory, data.InstalledVersion);
            TrustedHandoff handoff = new TrustedHandoff(data.Job, installation, download, null, data.Approval);
            Request request = new Request(data.Job, handoff, To(data.Parent), data.Workers.Select(To).ToArray(), data.Generation);
            // The rebuilt request's job and digest must equal the values the caller obtained
            // separately, so a file for another job or with other content is refused.
            if (request.JobId != expectedJob || request.Digest != expectedDigest)
                throw new InvalidDataException("Request does not match authenticated channel binding");
            // Re-encoding runs the full Validate and must reproduce the input exactly. Extra
            // whitespace, reordered or unknown keys, or non-canonical values are therefore refused
            // even when they parse to the same request.
            if (!Encode(request, knownStageRoot).SequenceEqual(bytes)) throw new InvalidDataException("Noncanonical request data");
            return new UntrustedHelperRequest(request);
        }
    }
}
