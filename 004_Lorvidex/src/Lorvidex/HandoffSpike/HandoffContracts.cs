/*
 * Holds the data passed when an admitted update handoff becomes an installer job: process
 * identities, a request with a content digest, receipt records, installer results, and the
 * admission used to launch the setup executable. Request copies its worker array both on
 * construction and on read, so later changes to the caller's array do not reach it. Validate
 * checks the job id, completeness, the directories, the candidate path and that PIDs are unique.
 * InstallerAdmission derives the executable path and the silent-install arguments from a Request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;
using Microsoft.Win32.SafeHandles;

namespace Lorvidex.HandoffSpike
{
    public sealed class ProcessIdentity
    {
        public readonly int Pid; public readonly long CreatedTicks;
        public readonly string ImagePath, OwnerSid, Session;
        public ProcessIdentity(int pid, long ticks, string image, string sid, string session)
        { Pid = pid; CreatedTicks = ticks; ImagePath = image; OwnerSid = sid; Session = session; }
        /// <summary>
        /// Compares all five fields, with strings compared ordinally; a null argument gives false.
        /// </summary>
        public bool Matches(ProcessIdentity p)
        {
            return p != null && Pid == p.Pid && CreatedTicks == p.CreatedTicks && ImagePath == p.ImagePath
                && OwnerSid == p.OwnerSid && Session == p.Session;
        }
    }
    public sealed class Request
    {
        public readonly string JobId, Approval, Generation;
        public readonly InstallationIdentity Installation;
        public readonly DownloadedUpdate Download;
        public readonly ProcessIdentity Parent;
        private readonly ProcessIdentity[] workers;
        /// <summary>
        /// Each read returns a new shallow copy, so callers cannot swap the request's elements; the
        /// identities themselves are shared.
        /// </summary>
        public ProcessIdentity[] Workers { get { return (ProcessIdentity[])workers.Clone(); } }
        public string ExecutablePath
        {
            get { return Path.Combine(Download.StageDirectory, "Lorvidex-Setup.exe"); }
        }
        public string Digest
        {
            get
            {
                // The parent comes first and the workers follow in their given order, so
                // reordering workers changes the digest.
                var processes = new[] { Parent }.Concat(workers).Select(p => new object[] {
                    p.Pid, p.CreatedTicks, p.ImagePath, p.OwnerSid, p.Session }).ToArray();
                // The position of each value in this array fixes the serialized JSON text.
                // Installation, Download and Metadata are dereferenced, so the nulls that Validate
                // rejects make this getter throw.
                object[] fields = new object[] { JobId, Approval, Generation, Installation.Identity,
                    Installation.Directory, Installation.Version, Download.Id, Download.CandidatePath,
                    Download.StageDirectory, Download.Metadata.Version, Download.Metadata.Length,
                    Download.Metadata.Sha256, processes };
                return FileReceiptStore.Hash(Encoding.UTF8.GetBytes(
                    new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(fields)));
            }
        }
        /// <summary>
        /// Cloning a null workers array, or reading fields from a null admitted, throws before any
        /// field is usable.
        /// </summary>
        public Request(string job, TrustedHandoff admitted, ProcessIdentity parent, ProcessIdentity[] workers, string generation)
        {
            JobId = job; Approval = admitted.CloseApprovalToken; Installation = admitted.Installation;
            Download = admitted.Download; Parent = parent; this.workers = (ProcessIdentity[])workers.Clone(); Generation = generation;
        }
        public void Validate()
        {
            Guid nonce;
            // Format "N" accepts only 32 hex digits without hyphens, and the all-zero GUID is
            // rejected.
            if (!Guid.TryParseExact(JobId, "N", out nonce) || nonce == Guid.Empty) throw new InvalidDataException("invalid_job_id");
            if (string.IsNullOrWhiteSpace(Approval) || string.IsNullOrWhiteSpace(Generation) ||
                Installation == null || Download == null || Download.Metadata == null || Parent == null ||
                workers.Length > 32) throw new InvalidDataException("incomplete_handoff");
            // Both return values are discarded here.
            Paths.LocalDirectory(Installation.Directory); Paths.LocalDirectory(Download.StageDirectory);
            // The comparison is ordinal, so a path that differs only in case or separators is
            // rejected.
            if (Download.CandidatePath != Path.Combine(Download.StageDirectory, "payload.candidate"))
                throw new InvalidDataException("unexpected_original_candidate");
            var pids = new HashSet<int>();
            foreach (var p in new[] { Parent }.Concat(workers))
            {
                // HashSet.Add returns false on a repeat, so a parent with PID 4100 and a worker
                // with PID 4100 throws here.
                if (p == null || p.Pid <= 0 || p.CreatedTicks <= 0 || string.IsNullOrWhiteSpace(p.OwnerSid) ||
                    string.IsNullOrWhiteSpace(p.Session) ||
                    string.IsNullOrWhiteSpace(p.ImagePath) || !pids.Add(p.Pid))
                    throw new InvalidDataException("invalid_process_identity");
            }
        }
    }
    public sealed class Receipt { public int Schema = 1; public int Sequence; public string JobId, RequestDigest, State, Reason, PreviousDigest;
        public int? InstallerExit; }
    public sealed class InstallerResult { public readonly InstallerState State; public readonly int? ExitCode;
        public InstallerResult(InstallerState state,int? exit=null){State=state;ExitCode=exit;} }
    public sealed class InstallerAdmission
    {
        public readonly string JobId;
        public readonly string ExecutablePath;
        public readonly string Arguments;
        public readonly InstallationIdentity Installation;
        public readonly IAuthenticatedUpdateLease HeldExecutable;
        /// <summary>
        /// Both flags are fixed: the installer is always elevated and never run through a command
        /// shell.
        /// </summary>
        public bool RequiresElevation { get { return true; } }
        public bool UseCommandShell { get { return false; } }
        internal InstallerAdmission(Request request, IAuthenticatedUpdateLease lease)
        {
            JobId = request.JobId; ExecutablePath = request.ExecutablePath; Installation = request.Installation; HeldExecutable = lease;
            // The directory goes in unquoted after /D=, for example "/S /D=C:\Apps\Lorvidex".
            Arguments = "/S /D=" + Paths.LocalDirectory(request.Installation.Directory);
        }
    }
}
