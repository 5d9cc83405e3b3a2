/*
 * Copies the update helper executable and its fixed configuration out of the currently selected
 * installed version into the directory that holds a helper request, then keeps both copies held
 * for launch. Prepare checks the request, the installation binding, the parent process and the
 * store selection, reads the manifest entries, checks the bytes and PE identity, writes the copies
 * and wraps them in a TrustedHelperImage. Callers then use ReserveLaunch, which reverifies
 * everything under the lock. After a failed start or an observed exit,
 * ReleaseAfterFailedStartOrObservedExit clears the reservation and disposes the held files.
 * Dispose refuses to run while a launch is reserved.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Microsoft.Win32.SafeHandles;
using Lorvidex.HandoffSpike;
using Lorvidex.InstallStorePrototype;
using Lorvidex.Updates;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;
using UpdateTransportSpike;
using File = Lorvidex.UpdateVerifierSpike.HeldFile;
using Trust = Lorvidex.UpdateVerifierSpike.TrustPolicy;

namespace Lorvidex.UpdateHelper
{
  /// <summary>
  /// Owns the verified executable lease and the held configuration file; sync guards
  /// reverification, the reservation flag and disposal so they cannot interleave.
  /// </summary>
  internal sealed class TrustedHelperImage : IDisposable
  {
    private readonly object sync = new object();
    private readonly UpdateInstallationBinding binding; private readonly HelperRequestFile request;
    private readonly Trust policy; private readonly InstallationIdentity original;
    private VerifiedFileLease executable; private File configuration; private readonly string configHash;
    private bool reserved; internal readonly string ExecutablePath; internal readonly string DirectoryPath;
    /// <summary>
    /// Compares by reference, so only the exact request object passed to Prepare matches, not
    /// another object for the same file.
    /// </summary>
    internal bool BelongsTo(HelperRequestFile value) { return object.ReferenceEquals(request, value); }
    private TrustedHelperImage(UpdateInstallationBinding binding, HelperRequestFile request,
      VerifiedFileLease executable, File configuration, Trust policy)
    {
      this.binding = binding; this.request = request; this.executable = executable;
      // original snapshots the installation identity at construction, and every later reverify
      // compares against it.
      this.configuration = configuration; this.policy = policy; original = binding.Capture();
      ExecutablePath = executable.CandidatePath; DirectoryPath = executable.StageDirectory;
      // The configuration hash is taken from the held copy now, so any later change to its
      // contents makes ReverifyCore fail.
      configHash = FileReceiptStore.Hash(configuration.ReadAll());
    }
    internal static TrustedHelperImage Prepare(UpdateInstallationBinding binding,
      HelperRequestFile request, HelperImagePolicy policy, CancellationToken token)
    {
      // This entry point opens the per-machine store and requires the calling process to be the
      // declared parent.
      return PrepareCore(binding, request, policy, StoreRoot.OpenPerMachine, true, token);
    }
    private static TrustedHelperImage PrepareCore(UpdateInstallationBinding binding,
      HelperRequestFile request, HelperImagePolicy policy, Func<string, StoreRoot> open,
      bool currentParent, CancellationToken token)
    {
      if (binding == null || request == null || policy == null) throw new ArgumentNullException();
      // Cancellation and the request are checked here and again between the expensive steps below.
      token.ThrowIfCancellationRequested(); request.AssertUnchanged();
      if (!binding.Refresh()) throw new InvalidDataException("Installed application binding is stale");
      var identity = binding.Capture();
      Request declared = request.Declaration.Value;
      // The request must name the same installation that the binding currently reports.
      if (!declared.Installation.Matches(identity))
        throw new InvalidDataException("Helper request installation differs");
      if (currentParent)
      {
        // The running process must match the parent declared in the request; the witness is
        // disposed as soon as that comparison is made.
        using (NativeProcessWitness current = NativeProcessWitness.Capture(Process.GetCurrentProcess().Id))
        {
          if (!current.Identity.Matches(declared.Parent))
            throw new InvalidDataException("Only the actual approved parent can prepare its helper");
        }
      }
      using (StoreRoot root = open(identity.Directory))
      using (StoreSelection selection = VersionStore.ReadSelection(root))
      {
        // The store identity is rebuilt from the selection: with sequence 7 and manifest hash h it
        // reads "lorvidex-store-v1:7:h", and it must equal the installation's recorded identity.
        string storeIdentity = "lorvidex-store-v1:" + selection.SelectedSequence + ":" + selection.ManifestSha256;
        // An incomplete attempt, a broken history, or a version or identity other than the bound
        // one means the selection has moved since binding.
        if (selection.IncompleteAttempt || selection.BrokenHistory ||
            selection.Version != identity.Version || storeIdentity != identity.Identity)
          throw new InvalidDataException("Helper source selection changed");
        selection.Lease.Reverify();
        string relative = "versions/" + selection.Lease.DirectoryName + "/";
        // The parent's image path must resolve to the selected version's executable, compared
        // without regard to case.
        if (currentParent && !string.Equals(root.Resolve(selection.RelativeExecutable),
          declared.Parent.ImagePath, StringComparison.OrdinalIgnoreCase))
          throw new InvalidDataException("Parent is not the selected application");
        // SingleOrDefault throws if the manifest lists a path twice and yields null when the path
        // is missing; either case stops preparation.
        ReleaseFile executableEntry = selection.Lease.Manifest.Files.SingleOrDefault(f =>
          f.Path == "Lorvidex.UpdateHelper.exe");
        ReleaseFile configEntry = selection.Lease.Manifest.Files.SingleOrDefault(f =>
          f.Path == "Lorvidex.UpdateHelper.exe.config");
        // Accepts an executable of 1 to 8388608 bytes and a configuration of 1 to 65536 bytes
        // whose hash equals the fixed configuration hash from HelperImagePolicy.
        if (executableEntry == null || executableEntry.Length < 1 || executableEntry.Length > 8388608 ||
            configEntry == null || configEntry.Length < 1 || configEntry.Length > 65536 ||
            configEntry.Sha256 != HelperImagePolicy.ConfigurationHash)
          throw new InvalidDataException("Installed helper or fixed runtime configuration is unavailable");
        // The copies go beside the request file, under the file names the helper runs with.
        string destination = Path.GetDirectoryName(request.PathName);
        string image = Path.Combine(destination, "Lorvidex.UpdateHelper.exe");
        string config = image + ".config"; File copiedConfig = null; VerifiedFileLease copied = null;
        try
        {
          byte[] imageBytes = Read(root, relative, executableEntry);
          byte[] configBytes = Read(root, relative, configEntry);
          // The PE product name, machine and four-part version must match the trust policy and the
          // version that the policy derives from the installed version.
          PeFacts facts = PeFacts.Read(imageBytes); Trust trust = policy.Trust();
          string expected = policy.ExpectedVersion(identity.Version);
          if (facts.ProductName != trust.ProductName || facts.Machine != trust.Machine ||
              facts.Version.ToString(4) != expected) throw new InvalidDataException("Installed helper PE identity differs");
          token.ThrowIfCancellationRequested(); request.AssertUnchanged();
          // The configuration is written first, then reopened as a held file and rehashed, so the
          // bytes on disk are checked rather than the buffer.
          WriteNew(config, configBytes); copiedConfig = File.Open(destination, config);
          if (FileReceiptStore.Hash(copiedConfig.ReadAll()) != HelperImagePolicy.ConfigurationHash)
            throw new InvalidDataException("Copied helper configuration changed");
          // WriteNew uses CreateNew, so an existing file at either destination stops preparation
          // instead of being overwritten.
          WriteNew(image, imageBytes);
          token.ThrowIfCancellationRequested();
          // The verifier checks the copied executable against the manifest length and hash and the
          // expected version, under the same trust policy, and returns a lease.
          copied = new Verifier().Verify(destination, image, new TransferExpectation
          {
            Length = executableEntry.Length, Sha256 = executableEntry.Sha256, Version = new Version(expected)
          }, trust);
          token.ThrowIfCancellationRequested(); request.AssertUnchanged();
          // A final binding refresh catches installation changes made while the files were being
          // copied.
          if (!binding.Refresh() || !identity.Matches(binding.Capture()))
            throw new InvalidDataException("Installation changed during helper preparation");
          TrustedHelperImage result = new TrustedHelperImage(binding, request, copied, copiedConfig, trust);
          // Clearing the locals hands ownership to result, so the finally block disposes the lease
          // and the configuration only when preparation failed.
          copied = null; copiedConfig = null; return result;
        }
        finally { if (copied != null) copied.Dispose(); if (copiedConfig != null) copiedConfig.Dispose(); }
      }
    }
    private static byte[] Read(StoreRoot root, string relative, ReleaseFile file)
    {
      // Reads through the store root with the manifest length, capped at 8388608 bytes, and
      // refuses bytes whose length or hash differs from the manifest entry.
      using (FileStream stream = root.OpenRead(root.Resolve(relative + file.Path), file.Length))
      {
        byte[] bytes = Lorvidex.InstallStorePrototype.Codec.Read(stream, 8388608);
        if (bytes.LongLength != file.Length || Lorvidex.InstallStorePrototype.Codec.Hash(bytes) != file.Sha256)
          throw new InvalidDataException("Installed helper source bytes differ"); return bytes;
      }
    }
    private static void WriteNew(string path, byte[] bytes)
    {
      // Write-through plus Flush(true) push the bytes to disk before the file is reopened for
      // checking.
      using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
        65536, FileOptions.WriteThrough)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
    }
    internal void Reverify()
    {
      lock (sync) ReverifyCore();
    }
    private void ReverifyCore()
    {
      // A null executable marks an image that has already been disposed.
      if (executable == null) throw new ObjectDisposedException("TrustedHelperImage");
      // Checks in order: the request file, the installation binding against the original snapshot,
      // the configuration's identity and content hash, and finally the executable lease.
      request.AssertUnchanged();
      if (!binding.Refresh() || !original.Matches(binding.Capture()))
        throw new InvalidDataException("Helper installation binding changed");
      configuration.AssertIdentity();
      if (FileReceiptStore.Hash(configuration.ReadAll()) != configHash)
        throw new InvalidDataException("Helper configuration changed");
      executable.Reverify(policy);
    }
    internal void ReserveLaunch()
    {
      lock (sync)
      {
        // Only one launch can be reserved at a time; the flag is set only after reverification
        // succeeds, so a failed check leaves it clear.
        if (reserved) throw new InvalidOperationException("Helper launch already reserved");
        ReverifyCore(); reserved = true;
      }
    }
    internal void ReleaseAfterFailedStartOrObservedExit()
    {
      // Clearing the flag first lets Dispose release the held files instead of throwing.
      lock (sync) { reserved = false; Dispose(); }
    }
    public void Dispose()
    {
      lock (sync)
      {
        // While a launch is reserved the files stay held, because the outcome of the process is
        // not yet known.
        if (reserved)
          throw new InvalidOperationException("Retain helper image until native process outcome is known");
        if (executable != null) { executable.Dispose(); executable = null; }
        if (configuration != null) { configuration.Dispose(); configuration = null; }
      }
    }
  }
}
