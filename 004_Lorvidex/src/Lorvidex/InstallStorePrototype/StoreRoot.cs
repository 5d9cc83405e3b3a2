/*
 * Opens an installation directory by holding open handles on it and on every ancestor. Each held
 * directory must be a plain directory whose final path matches the requested one. Unless the root
 * is opened as a payload source, each directory's owner and write rules may name only SIDs in a
 * fixed trusted set. Resolve, EnsureDirectory, OpenRead and CheckCreatedFile keep paths strictly
 * below PathName and apply the same identity checks to files. The handles live until Dispose, and
 * most members first refuse a disposed root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Lorvidex.UpdateVerifierSpike;

namespace Lorvidex.InstallStorePrototype {
    public sealed class StoreRoot : IDisposable {
        internal readonly string PathName; private bool disposed;
        private readonly List<SafeFileHandle> directories = new List<SafeFileHandle>();
        /// <summary>
        /// Compared case-insensitively, so a directory spelled in different case is held only once.
        /// </summary>
        private readonly HashSet<string> heldPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the owner SIDs allowed to own or write store directories; the constructor may add
        /// more.
        /// </summary>
        private readonly HashSet<string> trustedOwners = new HashSet<string>(StringComparer.Ordinal) { "S-1-5-18", "S-1-5-32-544" };
        private readonly bool sourceOnly;

        private StoreRoot(string path, bool ownedFixture, bool sourceOnly = false) {
            this.sourceOnly = sourceOnly;
            PathName = HeldFile.CanonicalLocalPath(path);
            // If the account cannot be mapped, the set simply lacks that SID.
            try { trustedOwners.Add(new NTAccount("NT SERVICE", "TrustedInstaller").Translate(typeof(SecurityIdentifier)).Value); }
            catch (IdentityNotMappedException) { }
            // For an owned fixture the current user is trusted too, so directories that user
            // created pass the ACL check.
            if (ownedFixture) using (var identity = WindowsIdentity.GetCurrent()) trustedOwners.Add(identity.User.Value);
            // On any failure the constructor closes the handles it already holds, then rethrows.
            try { HoldExisting(PathName); if (!sourceOnly) CheckAcl(PathName, true); }
            catch { Dispose(); throw; }
        }

        public static StoreRoot OpenPerMachine(string existingDirectory) { return new StoreRoot(existingDirectory, false); }
        internal static StoreRoot OpenPayloadSource(string existingDirectory) { return new StoreRoot(existingDirectory, false, true); }
        /// <summary>
        /// Creates only the final directory component. The parent must already pass OpenPerMachine,
        /// and the child is named through parent.Resolve so it stays inside the parent. A directory
        /// that already exists is just opened.
        /// </summary>
        public static StoreRoot CreatePerMachine(string directory) {
            directory = HeldFile.CanonicalLocalPath(directory);
            if (Directory.Exists(directory)) return OpenPerMachine(directory);
            using (var parent = OpenPerMachine(Path.GetDirectoryName(directory))) {
                var path = parent.Resolve(Path.GetFileName(directory));
                // With no security descriptor, the new directory takes its security from its
                // parent, and the reopen then checks that ACL.
                if (!CreateDirectoryW(path, IntPtr.Zero)) throw new IOException("Installation directory creation refused: " + Marshal.GetLastWin32Error());
                return OpenPerMachine(path);
            }
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CreateDirectoryW(string path, IntPtr security);
        internal void CheckAlive() { if (disposed) throw new ObjectDisposedException("StoreRoot"); }
        internal void RequireInstallationAuthority() { CheckAlive(); if (sourceOnly) throw new InvalidOperationException("A payload input is not an installation root"); }
        private void CheckAcl(string path, bool leaf) { CheckSecurity(Directory.GetAccessControl(path, AccessControlSections.Owner | AccessControlSections.Access), leaf); }
        private void CheckFileAcl(string path) { CheckSecurity(File.GetAccessControl(path, AccessControlSections.Owner | AccessControlSections.Access), true); }
        /// <summary>
        /// Rejects an untrusted owner, then any Allow rule that is not inherit-only and grants an
        /// untrusted SID one of the listed rights. Leaf paths are also checked for data, delete and
        /// attribute rights, while ancestors are checked only for permission, ownership and
        /// child-deletion rights.
        /// </summary>
        private void CheckSecurity(FileSystemSecurity acl, bool leaf) {
            if (!trustedOwners.Contains(acl.GetOwner(typeof(SecurityIdentifier)).Value)) throw new InvalidDataException("Untrusted installation directory owner");
            var write = FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership | FileSystemRights.DeleteSubdirectoriesAndFiles;
            if (leaf) write |= FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.Delete | FileSystemRights.WriteAttributes | FileSystemRights.WriteExtendedAttributes;
            foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (rule.AccessControlType == AccessControlType.Allow && (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 && (rule.FileSystemRights & write) != 0 && !trustedOwners.Contains(rule.IdentityReference.Value)) throw new InvalidDataException("Untrusted installation directory writer");
        }

        internal void HoldExisting(string path) {
            // Walks from the drive root (the first three characters) down through each component.
            // For example, with PathName C:\Store, the path C:\Store\versions holds C:\ as a
            // non-leaf and C:\Store and C:\Store\versions as leaves.
            CheckAlive(); path = HeldFile.CanonicalLocalPath(path); var root = path.Substring(0, 3); Hold(root, false);
            foreach (var part in path.Substring(3).Split(new[] { '\\' })) { root = Path.Combine(root, part); Hold(root, string.Equals(root, PathName, StringComparison.OrdinalIgnoreCase) || root.StartsWith(PathName + "\\", StringComparison.OrdinalIgnoreCase)); }
        }
        private void Hold(string path, bool leaf) {
            if (heldPaths.Contains(path)) return; var handle = Native.CreateFileW(path, 0x81u, 0x3u, IntPtr.Zero, 3u, 0x02200000u, IntPtr.Zero);
            if (handle.IsInvalid) { var code = Marshal.GetLastWin32Error(); handle.Dispose(); throw new IOException("Directory identity unavailable: " + code); }
            try {
                // Within the 0x410 attribute mask only 0x10 may be set, and the handle's final
                // path must equal the requested path.
                var info = Native.Information(handle); if ((info.Attributes & 0x410u) != 0x10u || !string.Equals(Native.FinalPath(handle), path, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Linked or unexpected installation directory");
                if (!sourceOnly) CheckAcl(path, leaf);
                // Clearing the local hands the handle to the list, so the finally closes it only
                // when a check threw.
                directories.Add(handle); heldPaths.Add(path); handle = null;
            } finally { if (handle != null) handle.Dispose(); }
        }
        /// <summary>
        /// The input must use '/' separators, must not start with '/' and must not contain '\'.
        /// After canonicalising, the combined path must still lie strictly below PathName.
        /// </summary>
        internal string Resolve(string relative) { CheckAlive(); if (string.IsNullOrEmpty(relative) || relative.IndexOf('\\') >= 0 || relative.StartsWith("/", StringComparison.Ordinal)) throw new InvalidDataException("Canonical relative store path required"); var result = HeldFile.CanonicalLocalPath(Path.Combine(PathName, relative.Replace('/', Path.DirectorySeparatorChar))); if (!result.StartsWith(PathName + "\\", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Path outside owned installation"); return result; }
        internal void EnsureDirectory(string path) {
            RequireInstallationAuthority(); path = HeldFile.CanonicalLocalPath(path); if (!path.StartsWith(PathName + "\\", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Directory outside installation");
            // Walks each component in order, creating the missing ones. An existing component that
            // is a reparse point or not a directory stops the walk with an exception.
            var cursor = PathName; foreach (var part in path.Substring(PathName.Length + 1).Split(new[] { '\\' })) {
                cursor = Path.Combine(cursor, part); bool exists = true; FileAttributes attributes = default(FileAttributes);
                try { attributes = File.GetAttributes(cursor); } catch (FileNotFoundException) { exists = false; } catch (DirectoryNotFoundException) { exists = false; }
                if (exists && (attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory) throw new InvalidDataException("Linked or non-directory store path");
                // Each component is held as soon as it exists, before the next component is
                // created inside it.
                if (!exists) Directory.CreateDirectory(cursor); HoldExisting(cursor);
            }
        }
        internal FileStream OpenRead(string path, long limit) {
            CheckAlive(); path = HeldFile.CanonicalLocalPath(path); if (!path.StartsWith(PathName + "\\", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("File outside installation");
            // The file's directory chain is held and checked before the file itself is opened.
            HoldExisting(Path.GetDirectoryName(path));
            var handle = Native.CreateFileW(path, 0x80000000u, 0x1u, IntPtr.Zero, 3u, 0x00200000u, IntPtr.Zero);
            if (handle.IsInvalid) { var error = Marshal.GetLastWin32Error(); handle.Dispose(); throw new IOException("Store file open refused: " + error); }
            try {
                var info = Native.Information(handle); long length = ((long)info.SizeHigh << 32) | info.SizeLow;
                // Refuses a file that has any 0x410 attribute bit set, has more than one link, is
                // larger than limit, or has a final path different from the requested one.
                if ((info.Attributes & 0x410u) != 0 || info.Links != 1 || length < 0 || length > limit || !string.Equals(Native.FinalPath(handle), path, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsafe or oversized store file");
                if (!sourceOnly) CheckFileAcl(path);
                var stream = new FileStream(handle, FileAccess.Read);
                // The stream now owns the handle, so clearing the local stops the finally from
                // closing it.
                handle = null; return stream;
            } finally { if (handle != null) handle.Dispose(); }
        }
        /// <summary>
        /// Applies the attribute, single-link and final-path rules of OpenRead to a stream this
        /// root wrote, plus the file ACL check. Payload-source roots are refused.
        /// </summary>
        internal void CheckCreatedFile(FileStream file, string expected) { RequireInstallationAuthority(); var info = Native.Information(file.SafeFileHandle); if ((info.Attributes & 0x410u) != 0 || info.Links != 1 || !string.Equals(Native.FinalPath(file.SafeFileHandle), expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Created store file identity changed"); CheckFileAcl(expected); }
        /// <summary>
        /// Handles were added top-down, so closing them in reverse closes descendants before their
        /// ancestors.
        /// </summary>
        public void Dispose() { if (disposed) return; disposed = true; for (var index = directories.Count - 1; index >= 0; index--) directories[index].Dispose(); directories.Clear(); heldPaths.Clear(); }
    }
}
