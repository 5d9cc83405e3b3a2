/*
 * Stores a helper request as request.json in a per-job folder and reopens it for the helper.
 * Publish encodes the request, creates the job folder, writes and flushes request.partial, moves
 * it to request.json, and then reads it back through Open. Open refuses a folder still holding
 * request.partial, decodes the file against the expected job and digest, and returns a
 * HelperRequestFile holding the file and folder handles. HelperLaunchTicket carries the job,
 * digest and pipe id on the command line. HelperRequestSession uses the ticket to open the request
 * and a control pipe server for one client.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Lorvidex.HandoffSpike;
using Lorvidex.InstallStorePrototype;
using Lorvidex.UpdatePrototype;
using Lorvidex.Updates;
using Lorvidex.UpdateVerifierSpike;

namespace Lorvidex.UpdateHelper
{
    /// <summary>
    /// Owns a held request file and its folder handle until Dispose.
    /// </summary>
    internal sealed class HelperRequestFile : IDisposable
    {
        private HeldFile file;
        private IDisposable parents;
        internal readonly UntrustedHelperRequest Declaration;
        internal readonly string PathName;
        internal readonly string BytesSha256;

        internal HelperRequestFile(HeldFile held, IDisposable ancestors, UntrustedHelperRequest declaration)
        {
            file = held;
            parents = ancestors;
            Declaration = declaration;
            PathName = held.PathName;
            // The hash is taken from the bytes held at construction and is the baseline for
            // AssertUnchanged.
            BytesSha256 = FileReceiptStore.Hash(held.ReadAll());
        }

        /// <summary>
        /// Fails after Dispose, when HeldFile.AssertIdentity fails, or when a fresh read hashes
        /// differently from construction.
        /// </summary>
        internal void AssertUnchanged()
        {
            if (file == null) throw new ObjectDisposedException("HelperRequestFile");
            file.AssertIdentity();
            if (FileReceiptStore.Hash(file.ReadAll()) != BytesSha256) throw new InvalidDataException("Helper request bytes changed");
        }

        public void Dispose()
        {
            // The file is released before its folder handle, and each is nulled, so a second
            // Dispose does nothing.
            if (file != null) { file.Dispose(); file = null; }
            if (parents != null) { parents.Dispose(); parents = null; }
        }
    }

    internal static class HelperRequestStore
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateDirectoryW(string path, IntPtr attributes);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileExW(string from, string to, uint flags);

        private static string JobFolder(string trustedRoot, string job)
        {
            Guid parsed;
            // Same canonical GUID rule as the request codec; the folder is the canonical root
            // joined with the job id.
            if (!Guid.TryParseExact(job, "N", out parsed) || parsed == Guid.Empty || parsed.ToString("N") != job)
                throw new InvalidDataException("Canonical helper job required");
            trustedRoot = HeldFile.CanonicalLocalPath(trustedRoot);
            return HeldFile.CanonicalLocalPath(Path.Combine(trustedRoot, job));
        }

        // Durable request publication: exclusive same-volume partial, full flush, final
        // no-overwrite move, ancestor hold, and reopen/digest readback before it is usable.
        internal static HelperRequestFile Publish(string trustedRoot, string trustedStageRoot, Request request)
        {
            // Encoding first validates the request before anything touches disk.
            byte[] bytes = HelperRequestCodec.Encode(request, trustedStageRoot);
            string folder = JobFolder(trustedRoot, request.JobId);
            using (PrivateUpdateStorage.OpenOrCreate(trustedRoot))
            {
                // CreateDirectoryW fails if the folder already exists, so a job id can be
                // published only once; the Win32 error code is appended.
                if (!CreateDirectoryW(folder, IntPtr.Zero))
                    throw new IOException("Helper job already exists or cannot be created: " + Marshal.GetLastWin32Error());
                using (StoreRoot.OpenPayloadSource(folder))
                {
                    string partial = Path.Combine(folder, "request.partial");
                    string final = Path.Combine(folder, "request.json");
                    // CreateNew with no sharing refuses an existing partial file and keeps other
                    // writers out while writing.
                    using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                        4096, FileOptions.WriteThrough))
                    {
                        output.Write(bytes, 0, bytes.Length);
                        // Flush(true) pushes the bytes to disk before the rename.
                        output.Flush(true);
                    }
                    // A failed move leaves request.partial behind, which makes Open refuse this
                    // job afterwards.
                    if (!MoveFileExW(partial, final, 8))
                        throw new IOException("Helper request publication failed: " + Marshal.GetLastWin32Error());
                    // Reading back through Open puts the published bytes through the helper's own
                    // checks; on a hash mismatch the handle is disposed before throwing.
                    HelperRequestFile opened = Open(trustedRoot, trustedStageRoot, request.JobId, request.Digest);
                    if (opened.BytesSha256 != FileReceiptStore.Hash(bytes)) { opened.Dispose(); throw new InvalidDataException("Published helper request changed"); }
                    return opened;
                }
            }
        }

        internal static HelperRequestFile Open(string trustedRoot, string trustedStageRoot, string expectedJob, string expectedDigest)
        {
            string folder = JobFolder(trustedRoot, expectedJob);
            StoreRoot held = StoreRoot.OpenPayloadSource(folder);
            HeldFile file = null;
            try
            {
                // A leftover partial file marks an interrupted publication, and the job is
                // refused.
                if (File.Exists(Path.Combine(folder, "request.partial")))
                    throw new InvalidDataException("Helper request publication is incomplete");
                file = HeldFile.Open(folder, Path.Combine(folder, "request.json"));
                // The length is checked before ReadAll, so an oversized file is never read into
                // memory.
                if (file.Length > HelperRequestCodec.MaximumBytes) throw new InvalidDataException("Helper request size limit");
                byte[] bytes = file.ReadAll();
                UntrustedHelperRequest declaration = HelperRequestCodec.Decode(bytes, expectedJob, expectedDigest, trustedStageRoot);
                // Identity is checked again after decoding, so a file swapped during the read is
                // caught.
                file.AssertIdentity();
                HelperRequestFile opened = new HelperRequestFile(file, held, declaration);
                // Ownership passes to the result: nulling the locals stops finally from disposing
                // them, while any exception releases both.
                file = null; held = null;
                return opened;
            }
            finally
            {
                if (file != null) file.Dispose();
                if (held != null) held.Dispose();
            }
        }
    }

    // The one non-secret transport ticket a request launch may carry. No option names an
    // authority root or a byte expectation.
    internal sealed class HelperLaunchTicket
    {
        internal readonly string JobId;
        internal readonly string RequestDigest;
        internal readonly string PipeId;
        /// <summary>
        /// The pipe name is the fixed prefix plus the 32-digit pipe id.
        /// </summary>
        internal string PipeName { get { return "Lorvidex.Update." + PipeId; } }

        internal HelperLaunchTicket(string job, string digest, string pipe)
        {
            Guid parsedJob, parsedPipe;
            // Job and pipe must both be canonical non-empty N-form GUIDs, and the digest must pass
            // Verifier.IsHash.
            if (!Guid.TryParseExact(job, "N", out parsedJob) || parsedJob == Guid.Empty || parsedJob.ToString("N") != job ||
                !Guid.TryParseExact(pipe, "N", out parsedPipe) || parsedPipe == Guid.Empty || parsedPipe.ToString("N") != pipe ||
                !Verifier.IsHash(digest))
                throw new InvalidDataException("Canonical helper launch identifiers required");
            JobId = job; RequestDigest = digest; PipeId = pipe;
        }

        // Always the same fixed shape: job, digest, pipe.
        internal string[] Arguments { get { return new[] { "--job", JobId, "--request", RequestDigest, "--pipe", PipeId }; } }

        internal static HelperLaunchTicket Parse(string[] args)
        {
            // Exactly six arguments in the fixed order; swapping the --pipe and --request pairs,
            // or adding any argument, is refused.
            if (args == null || args.Length != 6 || args[0] != "--job" || args[2] != "--request" || args[4] != "--pipe")
                throw new InvalidDataException("Fixed helper launch arguments required");
            return new HelperLaunchTicket(args[1], args[3], args[5]);
        }
    }

    // Holds the request named by a launch ticket and the control pipe server for its one client.
    internal sealed class HelperRequestSession : IDisposable
    {
        private HelperRequestFile file;
        private NativeControlServer server;
        /// <summary>
        /// Both accessors throw ObjectDisposedException after Dispose.
        /// </summary>
        internal Request Request { get { if (file == null) throw new ObjectDisposedException("HelperRequestSession"); return file.Declaration.Value; } }
        internal HelperRequestFile HeldRequest { get { if (file == null) throw new ObjectDisposedException("HelperRequestSession"); return file; } }

        internal HelperRequestSession(HelperLaunchTicket ticket, string trustedJobsRoot, string trustedStageRoot)
        {
            if (ticket == null) throw new ArgumentNullException("ticket");
            // If opening the request or creating the server throws, Dispose releases whatever was
            // created and the exception is rethrown.
            try
            {
                file = HelperRequestStore.Open(trustedJobsRoot, trustedStageRoot, ticket.JobId, ticket.RequestDigest);
                // ParseExact cannot fail here because the ticket constructor already checked the
                // pipe id.
                server = new NativeControlServer(Guid.ParseExact(ticket.PipeId, "N"));
            }
            catch { Dispose(); throw; }
        }

        // Accept the one authenticated client against the request's parent process, job and
        // digest. The held request file is re-verified just before accepting.
        internal async System.Threading.Tasks.Task<NativeControlChannel> AcceptAsync(
            int timeout, System.Threading.CancellationToken token)
        {
            // Reading Request first throws if the session is disposed, before the held file is
            // re-checked.
            Request request = Request;
            file.AssertUnchanged();
            // The server receives the parent process, job and digest to check the connecting
            // client against.
            return await server.AcceptAsync(request.Parent, request.JobId, request.Digest, timeout, token).ConfigureAwait(false);
        }

        public void Dispose()
        {
            // The pipe server is released before the request file, and each is nulled so repeated
            // Dispose calls do nothing.
            if (server != null) { server.Dispose(); server = null; }
            if (file != null) { file.Dispose(); file = null; }
        }
    }
}
