using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Lorvidex.HandoffSpike;
using Lorvidex.InstallStorePrototype;
using Lorvidex.Updates;
using Lorvidex.UpdateVerifierSpike;

namespace Lorvidex.UpdateHelper {
    internal static class HelperRequestStore {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateDirectoryW(string path, IntPtr attributes);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileExW(string from, string to, uint flags);
        private static string JobFolder(string trustedRoot, string job) {
            Guid parsed; if (!Guid.TryParseExact(job, "N", out parsed) || parsed == Guid.Empty || parsed.ToString("N") != job) throw new InvalidDataException("Canonical helper job required");
            trustedRoot = HeldFile.CanonicalLocalPath(trustedRoot);
            return HeldFile.CanonicalLocalPath(Path.Combine(trustedRoot, job));
        }
        internal static HelperRequestFile Publish(string trustedRoot, string trustedStageRoot, Request request) {
            var payload = HelperRequestCodec.Encode(request, trustedStageRoot); var folder = JobFolder(trustedRoot, request.JobId);
            using (PrivateUpdateStorage.OpenOrCreate(trustedRoot))
            {
                if (!CreateDirectoryW(folder, IntPtr.Zero)) throw new IOException("Helper job already exists or cannot be created: " + Marshal.GetLastWin32Error());
                using (StoreRoot.OpenPayloadSource(folder)) {
                    var partial = Path.Combine(folder, "request.partial"); var final = Path.Combine(folder, "request.json");
                    using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { output.Write(payload, 0, payload.Length); output.Flush(true); }
                    if (!MoveFileExW(partial, final, 8u)) throw new IOException("Helper request publication failed: " + Marshal.GetLastWin32Error());
                    var opened = Open(trustedRoot, trustedStageRoot, request.JobId, request.Digest); if (opened.BytesSha256 != FileReceiptStore.Hash(payload)) { opened.Dispose(); throw new InvalidDataException("Published helper request changed"); } return opened;
                }
            }
        }
        internal static HelperRequestFile Open(string trustedRoot, string trustedStageRoot, string expectedJob, string expectedDigest) {
            var folder = JobFolder(trustedRoot, expectedJob); var root = StoreRoot.OpenPayloadSource(folder); HeldFile file = null;
            try { if (File.Exists(Path.Combine(folder, "request.partial"))) throw new InvalidDataException("Helper request publication is incomplete"); file = HeldFile.Open(folder, Path.Combine(folder, "request.json"));
                if (file.Length > 32768) throw new InvalidDataException("Helper request size limit");
                var bytes = file.ReadAll(); var request = HelperRequestCodec.Decode(bytes, expectedJob, expectedDigest, trustedStageRoot); file.AssertIdentity(); var opened = new HelperRequestFile(file, root, request); file = null; root = null; return opened;
            } finally { if (file != null) file.Dispose(); if (root != null) root.Dispose(); }
        }
    }
}
