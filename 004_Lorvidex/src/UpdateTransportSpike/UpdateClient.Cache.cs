/*
 * Creates, validates, finalizes and removes per-download staging folders on local drives.
 * ValidatePath accepts only absolute drive-letter paths, rejects device names and odd segment
 * forms, and requires a fixed, removable or RAM drive. It then walks the existing components from
 * the root down and refuses reparse points and non-directories. Create makes a uniquely named
 * download folder and revalidates after each directory it creates. Complete renames a partial file
 * into place, and Cleanup deletes the two known payload names and then the folder.
 * DownloadedCandidate owns one such folder and cleans it up on Dispose.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace UpdateTransportSpike
{
    /// <summary>Opaque result. Requires Helper re-verification and atomic LocalAppData rename before activation.</summary>
    public sealed class DownloadedCandidate : IDisposable
    {
        public readonly string StageDirectory;

        public readonly string CandidatePath;

        public readonly UpdateMetadata Metadata;

        private bool disposed;

        internal DownloadedCandidate(string directory, string path, UpdateMetadata metadata)
        {
            StageDirectory = directory; CandidatePath = path; Metadata = metadata;
        }

        public void Dispose()
        {
            if (disposed) return;
            StageFiles.Cleanup(StageDirectory);
            // This is set only after Cleanup returns, so if Cleanup throws, a later Dispose tries
            // again.
            disposed = true;
        }
    }

    internal static class StageFiles
    {
        /// <summary>
        /// Counts calls to Attributes, incremented atomically; ValidatePath adds to it only when it
        /// is given Attributes as its probe.
        /// </summary>
        internal static int AttributeProbes;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string source, string destination, uint flags);

        /// <summary>
        /// Drive type and attribute lookups come in as delegates so the rules can run against
        /// substitute probes; ValidateRoot supplies the real ones.
        /// </summary>
        internal static string ValidatePath(string path, Func<string, System.IO.DriveType> driveType, Func<string, System.Nullable<System.IO.FileAttributes>> attributes)
        {
            // "C:\x" and "d:/x" pass this check, while a UNC path such as "\\server\share", or
            // "C:x" with no separator, is rejected.
            if (string.IsNullOrWhiteSpace(path) || path.Length < 3 || !(path[0] >= 'A' && path[0] <= 'Z' || path[0] >= 'a' && path[0] <= 'z') || path[1] != ':' || (path[2] != '\\' && path[2] != '/')) throw new Rejected("invalid_staging_path");
            string full = path.Replace('/', '\\');
            // The scan starts at index 2 so the drive colon is allowed, but any later colon, as in
            // "C:\a:b", is rejected along with control characters and wildcard or pipe characters.
            for (int i = 2; i < full.Length; i++) if (full[i] == ':' || full[i] < ' ' || "<>\"|?*".IndexOf(full[i]) >= 0) throw new Rejected("invalid_staging_path");
            // Substring(3) drops the "C:\" prefix and trailing separators are trimmed, so
            // "C:\stage\" yields "stage"; a doubled separator leaves an empty part, which is
            // rejected below.
            string relative = full.Substring(3).TrimEnd('\\');
            if (relative.Length > 0) foreach (string part in relative.Split('\\'))
            {
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal)) throw new Rejected("invalid_staging_path");
                // The stem is the text before the first dot, so "nul.txt" and "com1.log" reach the
                // test below as NUL and COM1.
                string stem = part.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
                // COM and LPT match only at exactly four characters with a digit from 1 to 9 or a
                // superscript digit, so "COM10" is not rejected.
                if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" || stem == "CLOCK$" || stem == "CONIN$" || stem == "CONOUT$" || (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && stem.Length == 4 && "123456789¹²³".IndexOf(stem[3]) >= 0) throw new Rejected("invalid_staging_path");
            }
            // Canonicalization runs only after all the textual checks, so the drive and ancestor
            // checks see the resolved path.
            string target = System.IO.Path.GetFullPath(full);
            System.IO.DriveType drive = driveType(System.IO.Path.GetPathRoot(target));
            if (drive != System.IO.DriveType.Fixed && drive != System.IO.DriveType.Removable && drive != System.IO.DriveType.Ram) throw new Rejected("nonlocal_staging_drive");
            // Drive type alone does not reject a local reparse point. Check each existing component between the
            // canonical drive root and the leaf.
            System.Collections.Generic.List<string> ancestors = new System.Collections.Generic.List<string>();
            // GetDirectoryName returns null at the root, which ends the loop; for "C:\a\b" the
            // list is C:\a\b, C:\a, C:\, and reversing it makes the walk start at the root.
            for (string current = target; !string.IsNullOrEmpty(current); current = System.IO.Path.GetDirectoryName(current)) ancestors.Add(current);
            ancestors.Reverse();
            foreach (string probe in ancestors)
            {
                System.Nullable<System.IO.FileAttributes> value = attributes(probe);
                // The walk stops at the first missing component, since nothing below it exists
                // yet.
                if (value == null) break;
                if ((value.Value & System.IO.FileAttributes.ReparsePoint) != 0) throw new Rejected("reparse_staging_path");
                // An existing file anywhere in the chain, including the leaf, rejects the path.
                if ((value.Value & System.IO.FileAttributes.Directory) == 0) throw new Rejected("invalid_staging_directory");
            }
            return target;
        }

        private static System.Nullable<System.IO.FileAttributes> Attributes(string path)
        {
            System.Threading.Interlocked.Increment(ref AttributeProbes);
            // Only not-found errors become null; any other exception from GetAttributes reaches
            // the caller.
            try { return System.IO.File.GetAttributes(path); }
            catch (System.IO.FileNotFoundException) { return null; }
            catch (System.IO.DirectoryNotFoundException) { return null; }
        }

        public static string ValidateRoot(string path)
        {
            return ValidatePath(path, delegate (string root) { return new System.IO.DriveInfo(root).DriveType; }, Attributes);
        }

        public static string Create(string root)
        {
            root = ValidateRoot(root);
            // The root is revalidated once it exists, because now its attributes are checked for
            // reparse points and directory type instead of the walk stopping early.
            System.IO.Directory.CreateDirectory(root); ValidateRoot(root);
            string path = System.IO.Path.Combine(root, "download-" + System.Guid.NewGuid().ToString("N"));
            // Null means nothing exists at that name yet.
            if (Attributes(path) != null) throw new Rejected("stage_collision");
            System.IO.Directory.CreateDirectory(path); ValidateRoot(path);
            return path;
        }

        public static void Complete(string partial, string complete)
        {
            // No overwrite and write-through; final LocalAppData verification atomically exposes the Stage path.
            if (!MoveFileEx(partial, complete, 8)) throw new System.IO.IOException("stage_rename_failed", new Win32Exception(Marshal.GetLastWin32Error()));
        }

        public static void Cleanup(string directory)
        {
            ValidateRoot(directory);
            // Validation comes first even for a missing folder, which then returns without error.
            if (!System.IO.Directory.Exists(directory)) return;
            foreach (string name in new[] { "payload.partial", "payload.candidate" })
            {
                string path = System.IO.Path.Combine(directory, name);
                System.IO.FileAttributes? attributes = Attributes(path);
                if (attributes != null)
                {
                    // A directory or reparse point under a payload name is refused instead of
                    // being deleted.
                    if ((attributes.Value & (System.IO.FileAttributes.Directory | System.IO.FileAttributes.ReparsePoint)) != 0) throw new Rejected("reparse_staging_file");
                    System.IO.File.Delete(path);
                }
            }
            // With recursive set to false, Directory.Delete throws if any other entry is left in
            // the folder.
            System.IO.Directory.Delete(directory, false);
        }
    }
}
