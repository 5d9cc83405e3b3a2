/*
 * Records the last update attempt in a small JSON file and, on a later start, turns it into a
 * notice about how that attempt ended. UpdateAttemptRecord validates the job id, digest,
 * installation fields and versions whenever a record is built, whether from a handoff request in
 * Remember or from disk in Decode. Remember writes the record under an exclusive lock file, using
 * a temporary file that is swapped into place; Read returns null when nothing was saved. Inspect
 * reads the record, reopens the matching helper request and last receipt, and lets Describe choose
 * a notice; any failure in Inspect yields the unavailable notice.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Lorvidex.UpdatePrototype;
using Lorvidex.Updates;
using Application = System.Windows.Application;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace Lorvidex.Updates
{
  /// <summary>
  /// Holds one attempt's identifying values; the constructor is the single place where they are
  /// validated.
  /// </summary>
  internal sealed class UpdateAttemptRecord
  {
    internal readonly string Job;
    internal readonly string Digest;
    internal readonly string InstallationIdentity;
    internal readonly string InstallationDirectory;
    internal readonly string InstalledVersion;
    internal readonly string TargetVersion;

    internal UpdateAttemptRecord(string job, string digest, string identity,
      string directory, string installed, string target)
    {
      Guid guid;
      // The job must be a non-empty GUID written exactly as ToString("N") writes it, 32 lowercase
      // hex digits, so an uppercase form fails the round-trip comparison.
      if (!Guid.TryParseExact(job, "N", out guid) || guid == Guid.Empty || guid.ToString("N") != job ||
          !UpdateVerifierSpike.Verifier.IsHash(digest))
        throw new InvalidDataException("Update history identity is invalid");
      if (string.IsNullOrWhiteSpace(identity) || identity.Length > 256)
        throw new InvalidDataException("Update history installation is invalid");
      // The directory must equal the value CanonicalLocalPath returns for it, so only paths
      // already in that form are stored.
      if (directory !=
          UpdateVerifierSpike.HeldFile.CanonicalLocalPath(directory))
        throw new InvalidDataException("Update history path is invalid");
      // A record only describes an upgrade: a target of 1.3.0 over an installed 1.2.0 passes,
      // while an equal or lower target is refused.
      if (UpdateTransportSpike.Rules.Version(target) <=
          UpdateTransportSpike.Rules.Version(installed))
        throw new InvalidDataException("Update history version is invalid");
      Job = job; Digest = digest; InstallationIdentity = identity;
      InstallationDirectory = directory; InstalledVersion = installed;
      TargetVersion = target;
    }
    internal bool Matches(Lorvidex.HandoffSpike.Request request)
    {
      // All six fields must agree with the request under ordinal string comparison, so any
      // difference makes the record unusable for that request.
      return request != null && request.JobId == Job && request.Digest == Digest &&
        request.Installation.Identity == InstallationIdentity &&
        request.Installation.Directory == InstallationDirectory &&
        request.Installation.Version == InstalledVersion &&
        request.Download.Metadata.Version == TargetVersion;
    }
  }

  internal sealed class UpdateOutcomeNotice
  {
    internal readonly string Kind;
    internal readonly string Title;
    internal readonly string Detail;
    internal UpdateOutcomeNotice(string kind, string title, string detail)
    {
      Kind = kind; Title = title; Detail = detail;
    }
    internal static UpdateOutcomeNotice Unavailable()
    {
      return new UpdateOutcomeNotice("unavailable",
        "Previous update details unavailable",
        "The earlier update record could not be checked. Lorvidex has not restarted "
        + "that update or removed any files.");
    }
  }

  internal static class UpdateAttemptHistory
  {
    private const string FileName = "last-attempt.json";
    private const int MaximumBytes = 16 * 1024;
    /// <summary>
    /// The JSON is assembled by hand with a fixed key order and schema 1, and each value goes
    /// through the serializer so quotes and control characters are escaped.
    /// </summary>
    private static byte[] Encode(UpdateAttemptRecord record)
    {
      var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
      return Encoding.UTF8.GetBytes("{\"schema\":1,\"job\":" + serializer.Serialize(record.Job) +
        ",\"digest\":" + serializer.Serialize(record.Digest) + ",\"installationIdentity\":" +
        serializer.Serialize(record.InstallationIdentity) + ",\"installationDirectory\":" +
        serializer.Serialize(record.InstallationDirectory) + ",\"installedVersion\":" +
        serializer.Serialize(record.InstalledVersion) + ",\"targetVersion\":" +
        serializer.Serialize(record.TargetVersion) + "}");
    }
    private static UpdateAttemptRecord Decode(byte[] bytes)
    {
      // Accepts 1 to 16 * 1024 bytes, refusing an empty file before any parsing.
      if (bytes == null || bytes.Length == 0 || bytes.Length > MaximumBytes)
        throw new InvalidDataException("Update history size limit");
      var values = UpdateTransportSpike.StrictFlatJson.Read(bytes);
      object schema;
      // Exactly seven keys are allowed, the schema plus six fields, and the schema must arrive as
      // the integer 1 parsed as a long.
      if (values.Count != 7 || !values.TryGetValue("schema", out schema) ||
          !(schema is long) || (long)schema != 1)
        throw new InvalidDataException("Update history schema is invalid");
      // Each field must be present as a string; the record constructor then applies the content
      // rules again.
      Func<string, string> field = key =>
      {
        object value;
        if (!values.TryGetValue(key, out value) || !(value is string))
          throw new InvalidDataException("Update history field is invalid");
        return (string)value;
      };
      return new UpdateAttemptRecord(
        field("job"), field("digest"), field("installationIdentity"),
        field("installationDirectory"), field("installedVersion"), field("targetVersion"));
    }
    /// <summary>
    /// A missing path passes; an existing directory or reparse point at the path is refused.
    /// </summary>
    private static void OrdinaryFile(string path)
    {
      try
      {
        FileAttributes attrs = File.GetAttributes(path);
        if ((attrs & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
          throw new InvalidDataException("Update history file is linked or invalid");
      }
      catch (FileNotFoundException) { }
      catch (DirectoryNotFoundException) { }
    }
    internal static void Remember(string directory, Lorvidex.HandoffSpike.Request request)
    {
      if (request == null) throw new ArgumentNullException("request");
      // Building the record first validates the request before any directory is created or file
      // written.
      UpdateAttemptRecord record = new UpdateAttemptRecord(request.JobId, request.Digest,
        request.Installation.Identity, request.Installation.Directory,
        request.Installation.Version, request.Download.Metadata.Version);
      directory = UpdateTransportSpike.StageFiles.ValidateRoot(directory);
      string target = Path.Combine(directory, FileName);
      string lockPath = Path.Combine(directory, "history.lock");
      byte[] bytes = Encode(record);
      if (bytes.Length > MaximumBytes) throw new InvalidDataException("Update history size limit");
      // The storage handle from OpenOrCreate stays open for the whole write.
      using (PrivateUpdateStorage.OpenOrCreate(directory))
      {
        OrdinaryFile(lockPath); OrdinaryFile(target);
        // The lock is opened without sharing, so a concurrent Remember fails here instead of
        // racing on the swap.
        using (FileStream ownership = new FileStream(lockPath, FileMode.OpenOrCreate,
          FileAccess.ReadWrite, FileShare.None))
        {
          var info = UpdateVerifierSpike.Native.Information(ownership.SafeFileHandle);
          // The lock must have a single link, none of the attribute bits in the tested mask, a
          // final path equal to the expected one ignoring case, and zero length.
          if (info.Links != 1u || (info.Attributes & 0x410u) != 0u ||
              !string.Equals(UpdateVerifierSpike.Native.FinalPath(ownership.SafeFileHandle),
                lockPath, StringComparison.OrdinalIgnoreCase) || ownership.Length != 0)
            throw new InvalidDataException("Unsafe update history lock");
          // The partial file gets a random name and is opened with CreateNew, then written through
          // and flushed before the swap.
          string partial = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".history-partial");
          using (FileStream output = new FileStream(partial, FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
          {
            output.Write(bytes, 0, bytes.Length); output.Flush(true);
          }
          // The target is checked again right before Replace or Move, because it may have appeared
          // or changed while the partial file was written.
          OrdinaryFile(target);
          if (File.Exists(target)) File.Replace(partial, target, null); else File.Move(partial, target);
        }
      }
    }
    internal static UpdateAttemptRecord Read(string directory)
    {
      // A missing directory or history file yields null, meaning no earlier attempt; a file that
      // exists but is oversized or malformed throws.
      directory = UpdateTransportSpike.StageFiles.ValidateRoot(directory); string target = Path.Combine(directory, FileName);
      try { File.GetAttributes(directory); }
      catch (FileNotFoundException) { return null; } catch (DirectoryNotFoundException) { return null; }
      using (PrivateUpdateStorage.OpenExisting(directory))
      {
        try { File.GetAttributes(target); } catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        // The file is read through a held handle, and the 16 * 1024 byte limit is checked before
        // its contents are read.
        using (UpdateVerifierSpike.HeldFile held = UpdateVerifierSpike.HeldFile.Open(directory, target))
        {
          if (held.Length > MaximumBytes) throw new InvalidDataException("Update history size limit");
          return Decode(held.ReadAll());
        }
      }
    }
    internal static UpdateOutcomeNotice Inspect(string receipts, string jobs, string stages,
      InstallationIdentity current)
    {
      try
      {
        // Any exception below turns into the unavailable notice, so a damaged history or request
        // yields a notice instead of an error.
        UpdateAttemptRecord record = Read(receipts);
        if (record == null) return null;
        // A record for another installation directory produces no notice.
        if (current != null && !string.Equals(current.Directory, record.InstallationDirectory,
          StringComparison.OrdinalIgnoreCase)) return null;
        using (var request = Lorvidex.UpdateHelper.HelperRequestStore.Open(jobs, stages, record.Job, record.Digest))
        {
          // The stored request must still match every field of the record; otherwise the attempt
          // cannot be described.
          if (!record.Matches(request.Declaration.Value)) return UpdateOutcomeNotice.Unavailable();
          // If the current version already reaches the target, the receipt is not consulted: with
          // a target of 1.3.0, a current 1.3.0 or 1.4.0 gives the running notice.
          if (current != null && UpdateTransportSpike.Rules.Version(current.Version) >=
              UpdateTransportSpike.Rules.Version(record.TargetVersion))
            return Describe(record, current, null);
          Lorvidex.HandoffSpike.Receipt receipt = null;
          // A receipt that cannot be read is treated like no receipt, which Describe reports as
          // uncertain.
          try
          {
            receipt = Lorvidex.HandoffSpike.FileReceiptStore.InspectLast(Path.Combine(receipts, record.Job),
              record.Job, record.Digest);
          }
          catch { return Describe(record, current, null); }
          return Describe(record, current, receipt);
        }
      }
      catch { return UpdateOutcomeNotice.Unavailable(); }
    }
    internal static UpdateOutcomeNotice Describe(UpdateAttemptRecord record, InstallationIdentity current,
      Lorvidex.HandoffSpike.Receipt receipt)
    {
      // Without a current installation, the outcome is reported as uncertain.
      if (record == null) return null;
      if (current == null)
        return new UpdateOutcomeNotice("uncertain", "Previous update needs review",
          "Lorvidex could not verify the selected installation. The earlier update has "
          + "not been restarted. Your document files have not been changed by this check.");
      // Describe is also callable directly, so it repeats the directory check and returns no
      // notice for another installation.
      if (!string.Equals(current.Directory, record.InstallationDirectory, StringComparison.OrdinalIgnoreCase))
        return null;
      Version now = UpdateTransportSpike.Rules.Version(current.Version);
      Version target = UpdateTransportSpike.Rules.Version(record.TargetVersion);
      // Equal and later versions get different detail text: with a target of 1.3.0, a current
      // 1.3.0 gives the first text and 1.4.0 the second.
      if (now >= target)
        return new UpdateOutcomeNotice("running", "Version " + current.Version + " is now running",
          now == target
            ? "The selected installation was checked when Lorvidex opened. This check does not restart earlier update jobs."
            : "A later version was selected when Lorvidex opened. This check does not restart earlier update jobs.");
      // The specific outcomes require that the installation still has the identity and version it
      // had when the attempt began, and that the receipt has schema 1 and names the same job and
      // digest.
      bool same = current.Identity == record.InstallationIdentity && current.Version == record.InstalledVersion;
      bool terminal = receipt != null && receipt.Schema == 1 && receipt.JobId == record.Job &&
        receipt.RequestDigest == record.Digest;
      // With installed 1.2.0 still current and a matching "Cancelled" or "Refused" receipt the
      // notice is "stopped"; a matching "Failed" receipt gives "failed".
      if (same && terminal && (receipt.State == "Cancelled" || receipt.State == "Refused"))
        return new UpdateOutcomeNotice("stopped", "Previous update was not completed",
          "The local helper record reports that the update was " +
          (receipt.State == "Cancelled" ? "cancelled" : "refused") + ". Version " +
          current.Version + " is still selected. Check for updates when you are ready.");
      if (same && terminal && receipt.State == "Failed")
        return new UpdateOutcomeNotice("failed", "Previous update did not finish",
          "Version " + current.Version + " is still selected. The local helper recorded "
          + "a failure. No earlier update job has been restarted.");
      // Every other case falls back to uncertain. That includes a receipt in any other state, and
      // a current version that changed but stays below the target, such as 1.2.1 against a target
      // of 1.3.0.
      return new UpdateOutcomeNotice("uncertain", "Previous update needs review",
        "Version " + current.Version + " is running, but completion of the earlier "
        + "update could not be confirmed. No earlier job has been restarted and no "
        + "update files have been removed.");
    }
  }
}
