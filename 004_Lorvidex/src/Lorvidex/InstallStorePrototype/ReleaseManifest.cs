using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;
using Lorvidex.UpdateVerifierSpike;

namespace Lorvidex.InstallStorePrototype {
    /// <summary>Content-addressed file list; the exact encoded bytes are its identity.</summary>
    public sealed class ReleaseManifest {
        internal const string ManifestName = ".lorvidex-release.json";
        internal const int MaximumBytes = 4 * 1024 * 1024; private readonly ReleaseFile[] files; private readonly byte[] encoded;
        public readonly string Version, Sha256; public readonly long TotalBytes;
        public ReleaseManifest(string version, IEnumerable<ReleaseFile> entries) {
            Version result; if (!System.Version.TryParse(version, out result) || !Verifier.FourPart(result) || result.ToString() != version) throw new InvalidDataException("Canonical four-part version required");
            if (entries == null) throw new ArgumentNullException("entries"); Version = version; files = entries.Take(5001).ToArray();
            if (files.Length < 2 || files.Length > 5000) throw new InvalidDataException("Manifest file count limit");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
            foreach (var item in files) {
                if (item == null || string.IsNullOrEmpty(item.Path) || item.Path.Length > 200 || item.Path.IndexOf('\\') >= 0 || item.Path.StartsWith("/", StringComparison.Ordinal) || string.Equals(item.Path, ManifestName, StringComparison.OrdinalIgnoreCase) || item.Length < 0 || item.Length > 256L * 1024 * 1024 || !Verifier.IsHash(item.Sha256) || !names.Add(item.Path)) throw new InvalidDataException("Invalid manifest entry");
                foreach (var part in item.Path.Split('/')) {
                    if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("Unsafe manifest filename");
                    var device = part.Split('.')[0].ToUpperInvariant(); if (device == "CON" || device == "PRN" || device == "AUX" || device == "NUL" || device == "CONIN$" || device == "CONOUT$" || ((device.StartsWith("COM", StringComparison.Ordinal) || device.StartsWith("LPT", StringComparison.Ordinal)) && device.Length == 4 && "123456789¹²³".IndexOf(device[3]) >= 0)) throw new InvalidDataException("Reserved manifest filename");
                }
                total = checked(total + item.Length); if (total > 1024L * 1024 * 1024) throw new InvalidDataException("Manifest total size limit");
            }
            if (!names.Contains("Lorvidex.exe") || !names.Contains("engine/Lorvidex.Core.exe")) throw new InvalidDataException("Fixed application and worker required");
            foreach (var name in names) { var current = name; while (current.Contains("/")) { current = current.Substring(0, current.LastIndexOf('/')); if (names.Contains(current)) throw new InvalidDataException("Manifest file/directory collision"); } }
            Array.Sort(files, delegate(ReleaseFile a, ReleaseFile b) { return StringComparer.Ordinal.Compare(a.Path, b.Path); }); TotalBytes = total;
            encoded = Codec.Encode(new ManifestData { Schema = 1, Version = Version, Files = files.Select(delegate(ReleaseFile f) { return new FileData { Path = f.Path, Length = f.Length, Sha256 = f.Sha256 }; }).ToArray() });
            if (encoded.Length > MaximumBytes) throw new InvalidDataException("Encoded manifest size limit"); Sha256 = Codec.Hash(encoded);
        }
        public ReleaseFile[] Files { get { return (ReleaseFile[])files.Clone(); } } public byte[] Bytes { get { return (byte[])encoded.Clone(); } }
        internal static ReleaseManifest Parse(byte[] bytes, string expectedHash) {
            if (bytes == null || bytes.Length < 1 || bytes.Length > MaximumBytes || !Verifier.IsHash(expectedHash) || Codec.Hash(bytes) != expectedHash) throw new InvalidDataException("Manifest identity mismatch");
            var data = Codec.Decode<ManifestData>(bytes); if (data == null || data.Schema != 1 || data.Files == null) throw new InvalidDataException("Manifest schema mismatch");
            var result = new ReleaseManifest(data.Version, data.Files.Select(delegate(FileData f) { return f == null ? null : new ReleaseFile(f.Path, f.Length, f.Sha256); })); if (!result.encoded.SequenceEqual(bytes)) throw new InvalidDataException("Noncanonical manifest"); return result;
        }
    }
    internal static class Codec {
        internal static byte[] Encode(object value) {
            var serializer = new JavaScriptSerializer { MaxJsonLength = ReleaseManifest.MaximumBytes, RecursionLimit = 12 };
            var manifest = value as ManifestData;
            var activation = value as ActivationData;
            string text;
            if (manifest != null) {
                var writer = new StringBuilder("{\"Schema\":").Append(Integer(manifest.Schema)).Append(",\"Version\":").Append(serializer.Serialize(manifest.Version)).Append(",\"Files\":");
                if (manifest.Files == null) writer.Append("null");
                else {
                    writer.Append('[');
                    for (var index = 0; index < manifest.Files.Length; index++) { if (index != 0) writer.Append(','); var file = manifest.Files[index]; if (file == null) { writer.Append("null"); continue; } writer.Append("{\"Path\":").Append(serializer.Serialize(file.Path)).Append(",\"Sha256\":").Append(serializer.Serialize(file.Sha256)).Append(",\"Length\":").Append(Integer(file.Length)).Append('}'); }
                    writer.Append(']');
                }
                text = writer.Append('}').ToString();
            }
            else if (activation != null) text = new StringBuilder("{\"Schema\":").Append(Integer(activation.Schema)).Append(",\"Sequence\":").Append(Integer(activation.Sequence)).Append(",\"Version\":").Append(serializer.Serialize(activation.Version)).Append(",\"Directory\":").Append(serializer.Serialize(activation.Directory)).Append(",\"ManifestSha256\":").Append(serializer.Serialize(activation.ManifestSha256)).Append(",\"PreviousSha256\":").Append(serializer.Serialize(activation.PreviousSha256)).Append('}').ToString();
            else text = serializer.Serialize(value);
            return new UTF8Encoding(false, true).GetBytes(text);
        }
        private static string Integer(long value) { return value.ToString(CultureInfo.InvariantCulture); }
        internal static T Decode<T>(byte[] bytes) { return new JavaScriptSerializer { MaxJsonLength = ReleaseManifest.MaximumBytes, RecursionLimit = 12 }.Deserialize<T>(new UTF8Encoding(false, true).GetString(bytes)); }
        internal static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        internal static string Hash(Stream file) { file.Position = 0; using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant(); }
        internal static byte[] Read(Stream file, int limit) {
            if (file.Length < 1 || file.Length > limit) throw new InvalidDataException("Metadata size limit"); var result = new byte[(int)file.Length]; var offset = 0;
            while (offset < result.Length) { var read = file.Read(result, offset, result.Length - offset); if (read == 0) throw new EndOfStreamException(); offset += read; }
            return result;
        }
    }
    /// <summary>Still-locked prepared release whose every handle remains owned until final dispose.</summary>
    public sealed class PreparedRelease : IDisposable {
        internal readonly ReleaseManifest Manifest; internal readonly string DirectoryName;
        private readonly StoreRoot root; private readonly List<FileStream> held; private readonly ReleaseFile[] expected; private bool disposed;
        internal int ActivationStarted;
        internal PreparedRelease(StoreRoot root, ReleaseManifest manifest, string directory, List<FileStream> held, ReleaseFile[] expected) { this.root = root; Manifest = manifest; DirectoryName = directory; this.held = held; this.expected = expected; }
        internal bool BelongsTo(StoreRoot value) { return object.ReferenceEquals(root, value); }
        internal void Reverify() { root.CheckAlive(); if (disposed) throw new ObjectDisposedException("PreparedRelease"); for (var index = 0; index < held.Count; index++) { var path = root.Resolve("versions/" + DirectoryName + "/" + expected[index].Path); root.CheckCreatedFile(held[index], path); if (held[index].Length != expected[index].Length || Codec.Hash(held[index]) != expected[index].Sha256) throw new InvalidDataException("Held release bytes changed"); } }
        public void Dispose() { if (disposed) return; disposed = true; foreach (var file in held) file.Dispose(); held.Clear(); }
    }
    /// <summary>Coherent generation of immutable records and the corresponding held executable.</summary>
    public sealed class StoreSelection : IDisposable {
        internal readonly List<ActivationData> Records; internal readonly List<string> Hashes; internal readonly PreparedRelease Lease;
        internal readonly bool BrokenHistory;
        public readonly bool IncompleteAttempt; public readonly int SelectedSequence;
        public string Version { get { return Lease == null ? null : Lease.Manifest.Version; } }
        public string RelativeExecutable { get { return Lease == null ? null : "versions/" + Lease.DirectoryName + "/Lorvidex.exe"; } }
        public string ManifestSha256 { get { return Lease == null ? null : Lease.Manifest.Sha256; } }
        internal StoreSelection(List<ActivationData> records, List<string> hashes, PreparedRelease lease, int sequence, bool incomplete, bool broken) { Records = records; Hashes = hashes; Lease = lease; SelectedSequence = sequence; IncompleteAttempt = incomplete; BrokenHistory = broken; }
        public void Dispose() { if (Lease != null) Lease.Dispose(); }
    }
}
