using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Lorvidex.HandoffSpike;
using Lorvidex.InstallStorePrototype;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;

namespace Lorvidex.UpdateHelper {
    internal sealed class HelperRequestSession : IDisposable {
        private HelperRequestFile file;
        private NativeControlServer server;

        internal Request Request { get { if (file == null) throw new ObjectDisposedException("HelperRequestSession"); return file.Declaration.Value; } }
        internal HelperRequestFile HeldRequest { get { if (file == null) throw new ObjectDisposedException("HelperRequestSession"); return file; } }

        internal HelperRequestSession(HelperLaunchTicket ticket, string trustedJobsRoot, string trustedStageRoot) {
            if (ticket == null) throw new ArgumentNullException("ticket");
            try { file = HelperRequestStore.Open(trustedJobsRoot, trustedStageRoot, ticket.JobId, ticket.RequestDigest);
                server = new NativeControlServer(Guid.ParseExact(ticket.PipeId, "N")); }
            catch { Dispose(); throw; }
        }

        internal async Task<NativeControlChannel> AcceptAsync(int timeout, CancellationToken token) {
            Request request = Request;
            file.AssertUnchanged();
            return await server.AcceptAsync(request.Parent, request.JobId, request.Digest, timeout, token).ConfigureAwait(false);
        }

        public void Dispose() {
            if (server != null) { server.Dispose(); server = null; }
            if (file != null) { file.Dispose(); file = null; }
        }
    }

    internal sealed class HelperRequestFile : IDisposable {
        private HeldFile file;
        private IDisposable parents;
        internal readonly UntrustedHelperRequest Declaration;
        internal readonly string PathName;
        internal readonly string BytesSha256;

        internal HelperRequestFile(HeldFile held, IDisposable ancestors, UntrustedHelperRequest declaration) {
            file = held; parents = ancestors; Declaration = declaration; PathName = held.PathName;
            BytesSha256 = FileReceiptStore.Hash(held.ReadAll());
        }

        internal void AssertUnchanged() {
            if (file == null) throw new ObjectDisposedException("HelperRequestFile");
            file.AssertIdentity();
            if (FileReceiptStore.Hash(file.ReadAll()) != BytesSha256) throw new InvalidDataException("Helper request bytes changed");
        }
        public void Dispose() {
            if (file != null) { file.Dispose(); file = null; }
            if (parents != null) { parents.Dispose(); parents = null; }
        }
    }
}
