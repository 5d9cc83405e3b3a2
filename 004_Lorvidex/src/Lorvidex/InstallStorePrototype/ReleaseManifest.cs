/*
 * Keeps a prepared release as a set of open file streams that stay owned until disposal, and pairs
 * it with activation records in a selection. PreparedRelease matches each held stream to the
 * expected entry at the same index, so Reverify can re-check each file's identity, length and hash
 * through the StoreRoot it belongs to. StoreSelection takes its version, executable path and
 * manifest hash from the lease, returns null for all three when there is no lease, and disposes
 * the lease when it is disposed.
 */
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
    /// <summary>Still-locked prepared release whose every handle remains owned until final dispose.</summary>
    public sealed class PreparedRelease : IDisposable {
        internal readonly ReleaseManifest Manifest; internal readonly string DirectoryName;
        private readonly StoreRoot root; private readonly List<FileStream> held; private readonly ReleaseFile[] expected; private bool disposed;
        internal int ActivationStarted;
        internal PreparedRelease(StoreRoot root, ReleaseManifest manifest, string directory, List<FileStream> held, ReleaseFile[] expected) { this.root = root; Manifest = manifest; DirectoryName = directory; this.held = held; this.expected = expected; }
        internal bool BelongsTo(StoreRoot value) { return object.ReferenceEquals(root, value); }
        /// <summary>
        /// Entry i of held must describe the same file as entry i of expected. Each stream's
        /// identity is checked through the root, then its length and Codec.Hash result are compared
        /// with the manifest values, so any change throws.
        /// </summary>
        internal void Reverify() { root.CheckAlive(); if (disposed) throw new ObjectDisposedException("PreparedRelease"); for (var index = 0; index < held.Count; index++) { var path = root.Resolve("versions/" + DirectoryName + "/" + expected[index].Path); root.CheckCreatedFile(held[index], path); if (held[index].Length != expected[index].Length || Codec.Hash(held[index]) != expected[index].Sha256) throw new InvalidDataException("Held release bytes changed"); } }
        /// <summary>
        /// The flag is set before the streams close, so repeat calls return at once and a later
        /// Reverify throws ObjectDisposedException.
        /// </summary>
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
