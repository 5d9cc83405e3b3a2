using System;
using Lorvidex.HandoffSpike;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;

namespace Lorvidex.UpdateHelper {
    internal sealed class HelperLaunchTicket {
        internal readonly string JobId;
        internal readonly string RequestDigest;
        internal readonly string PipeId;
        internal string PipeName { get { return "Lorvidex.Update." + PipeId; } }

        internal HelperLaunchTicket(string job, string digest, string pipe) {
            Guid jobId, pipeId;
            if (!Guid.TryParseExact(job, "N", out jobId) || jobId == Guid.Empty || jobId.ToString("N") != job
                || !Guid.TryParseExact(pipe, "N", out pipeId) || pipeId == Guid.Empty || pipeId.ToString("N") != pipe || !Verifier.IsHash(digest))
                throw new System.IO.InvalidDataException("Canonical helper launch identifiers required");
            JobId = job; RequestDigest = digest; PipeId = pipe;
        }

        internal string[] Arguments { get { return new[]{ "--job", JobId, "--request", RequestDigest, "--pipe", PipeId }; } }

        internal static HelperLaunchTicket Parse(string[] args) {
            if (args == null || args.Length != 6 || args[0] != "--job" || args[2] != "--request" || args[4] != "--pipe")
                throw new System.IO.InvalidDataException("Fixed helper launch arguments required");
            return new HelperLaunchTicket(args[1], args[3], args[5]);
        }
    }


    internal sealed class UntrustedHelperRequest {
        internal readonly Request Value;
        internal string Digest { get { return Value.Digest; } }
        internal UntrustedHelperRequest(Request request) { Value = request; }
    }

    internal static class HelperRequestCodec {
        internal const int MaximumBytes = 32768;

        private static System.Web.Script.Serialization.JavaScriptSerializer Serializer() {
            return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = MaximumBytes, RecursionLimit = 8 };
        }
        private sealed class ProcessData {
            public int Pid { get; set; } public long CreatedTicks { get; set; } public string Image { get; set; } public string Sid { get; set; } public string Session { get; set; }
        }
        private sealed class Data {
            public int Schema { get; set; } public string Job { get; set; } public string Approval { get; set; }
            public string Generation { get; set; } public string InstallationIdentity { get; set; } public string InstallationDirectory { get; set; }
            public string InstalledVersion { get; set; } public string DownloadId { get; set; } public string StageDirectory { get; set; }
            public string CandidatePath { get; set; } public string Version { get; set; } public long Length { get; set; } public string Sha256 { get; set; }
            public ProcessData Parent { get; set; } public ProcessData[] Workers { get; set; }
        }
        private static string Text(string value, int bound) {
            if (string.IsNullOrWhiteSpace(value) || value.Length > bound || Array.Exists(value.ToCharArray(), char.IsControl)) throw new System.IO.InvalidDataException("Invalid bounded request text");
            return value;
        }
        private static string GuidText(string value) { Guid parsed; if (!Guid.TryParseExact(value, "N", out parsed) || parsed == Guid.Empty || parsed.ToString("N") != value) throw new System.IO.InvalidDataException("Canonical request GUID required"); return value; }
        private static string LocalPath(string value) { if (value != HeldFile.CanonicalLocalPath(value)) throw new System.IO.InvalidDataException("Canonical local request path required"); return value; }
        private static string VersionText(string value) { System.Version parsed; if (!System.Version.TryParse(value, out parsed) || !Verifier.FourPart(parsed) || parsed.ToString(4) != value) throw new System.IO.InvalidDataException("Canonical request version required"); return value; }
        private static void Process(ProcessIdentity value) {
            if (value == null || value.Pid <= 0 || value.CreatedTicks <= 0) throw new System.IO.InvalidDataException("Incomplete process identity");
            LocalPath(value.ImagePath); Text(value.OwnerSid, 184);
            Text(value.Session, 10);
            uint session;
            if (!uint.TryParse(value.Session, out session) || session.ToString(System.Globalization.CultureInfo.InvariantCulture) != value.Session || new System.Security.Principal.SecurityIdentifier(value.OwnerSid).Value != value.OwnerSid)
                throw new System.IO.InvalidDataException("Canonical process SID/session required");
        }

        private static void Validate(Request request, string knownStageRoot) {
            if (request == null) throw new ArgumentNullException("request"); request.Validate();
            GuidText(request.JobId); Text(request.Approval, 256); Text(request.Generation, 256);
            Text(request.Installation.Identity, 256); Text(request.Download.Id, 128);
            LocalPath(request.Installation.Directory); VersionText(request.Installation.Version); VersionText(request.Download.Metadata.Version);
            if (new System.Version(request.Download.Metadata.Version) <= new System.Version(request.Installation.Version) || request.Download.Metadata.Length < 1
                || request.Download.Metadata.Length > 268435456L || !Verifier.IsHash(request.Download.Metadata.Sha256)) throw new System.IO.InvalidDataException("Invalid update byte expectation");
            knownStageRoot = LocalPath(knownStageRoot);
            string stage = LocalPath(request.Download.StageDirectory);
            LocalPath(request.Download.CandidatePath);
            if (!string.Equals(System.IO.Path.GetDirectoryName(stage), knownStageRoot, StringComparison.OrdinalIgnoreCase)) throw new System.IO.InvalidDataException("Request stage is outside the configured update root");
            string name = System.IO.Path.GetFileName(stage);
            if (!name.StartsWith("download-", StringComparison.Ordinal)) throw new System.IO.InvalidDataException("Fixed download stage required"); GuidText(name.Substring(9));
            Process(request.Parent); foreach (var worker in request.Workers) Process(worker);
        }
        private static ProcessData From(ProcessIdentity value) { return new ProcessData { Pid = value.Pid, CreatedTicks = value.CreatedTicks, Image = value.ImagePath, Sid = value.OwnerSid, Session = value.Session }; }
        private static ProcessIdentity To(ProcessData value) { if (value == null) throw new System.IO.InvalidDataException("Missing process identity"); return new ProcessIdentity(value.Pid, value.CreatedTicks, value.Image, value.Sid, value.Session); }

        internal static byte[] Encode(Request request, string knownStageRoot) {
            Validate(request, knownStageRoot);
            var data = new Data { Schema=1, Job=request.JobId, Approval=request.Approval, Generation=request.Generation,
                InstallationIdentity=request.Installation.Identity, InstallationDirectory=request.Installation.Directory, InstalledVersion=request.Installation.Version,
                DownloadId=request.Download.Id, StageDirectory=request.Download.StageDirectory, CandidatePath=request.Download.CandidatePath,
                Version=request.Download.Metadata.Version, Length=request.Download.Metadata.Length, Sha256=request.Download.Metadata.Sha256,
                Parent=From(request.Parent), Workers=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(request.Workers, From)) };
            byte[] bytes = new System.Text.UTF8Encoding(false, true).GetBytes(Serializer().Serialize(data));
            if (bytes.Length > MaximumBytes) throw new System.IO.InvalidDataException("Request size limit");
            return bytes;
        }
        internal static UntrustedHelperRequest Decode(byte[] bytes, string expectedJob, string expectedDigest, string knownStageRoot) {
            GuidText(expectedJob); if (!Verifier.IsHash(expectedDigest)) throw new System.IO.InvalidDataException("Expected request digest required");
            if (bytes == null || bytes.Length < 1 || bytes.Length > MaximumBytes) throw new System.IO.InvalidDataException("Request size limit");
            string encoded = new System.Text.UTF8Encoding(false, true).GetString(bytes);
            var data = Serializer().Deserialize<Data>(encoded);
            if (data == null || data.Schema != 1 || data.Workers == null || data.Workers.Length > 32) throw new System.IO.InvalidDataException("Request schema or process bound");
            var metadata = new UpdateMetadata(data.Version, data.Length, data.Sha256, "");
            var download = new DownloadedUpdate(data.DownloadId, data.CandidatePath, data.StageDirectory, metadata);
            var installation = new InstallationIdentity(data.InstallationIdentity, data.InstallationDirectory, data.InstalledVersion);
            var handoff = new TrustedHandoff(data.Job, installation, download, null, data.Approval);
            var request = new Request(data.Job, handoff, To(data.Parent), System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(data.Workers, To)), data.Generation);
            if (request.JobId != expectedJob || request.Digest != expectedDigest) throw new System.IO.InvalidDataException("Request does not match authenticated channel binding");
            if (!System.Linq.Enumerable.SequenceEqual(Encode(request, knownStageRoot), bytes)) throw new System.IO.InvalidDataException("Noncanonical request data");
            return new UntrustedHelperRequest(request);
        }
    }

}
