/*
 * Checks a user-chosen file or folder path and returns either its full local path or a user-facing
 * message explaining the rejection. TryFile and TryDirectory share TryPath. TryPath first checks
 * syntax: bad characters, network forms, stray colons and reserved or trailing-dot names. It then
 * resolves the path, requires a lettered local root and a listed extension, and asks the probe for
 * the drive type. Finally it walks every element from the root down, rejecting reparse points and
 * non-directory ancestors. The probe can be replaced so the file system checks can run against a
 * substitute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;

namespace Lorvidex {
    /// <summary>
    /// Default probe that reads the real drive type and attributes; used whenever callers pass no
    /// probe.
    /// </summary>
    internal sealed class LocalInputProbe : ILocalInputProbe {
        public DriveType Drive(string root) { return new DriveInfo(root).DriveType; }
        public FileAttributes Attributes(string path) { return File.GetAttributes(path); }
    }
    internal static class LocalInputPaths {
        private static readonly ILocalInputProbe system = new LocalInputProbe();
        /// <summary>
        /// Slashes are normalized first, so both "//server" and "\\server" count as UNC. Any "://"
        /// counts as a URL.
        /// </summary>
        private static bool NetworkSyntax(string value) {
            return value.Replace('/', '\\').StartsWith("\\\\") || value.Contains("://");
        }
        /// <summary>
        /// Only the text before the first dot is tested, with trailing spaces trimmed, so "con
        /// .txt" yields "CON" and is rejected.
        /// </summary>
        private static bool InvalidName(string value) {
            var stem = value.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
            if (new[] { "CON", "PRN", "AUX", "NUL" }.Contains(stem)) return true;
            // A four-letter COM or LPT stem is reserved only when its last character is 1 to 9 or
            // a superscript 1, 2 or 3. "LPT0" passes and "COM¹" fails.
            if (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT"))) return "123456789¹²³".Contains(stem[3]);
            return false;
        }
        internal static bool TryFile(string value, string[] extensions, out string path, out string message, ILocalInputProbe probe = null) {
            return TryPath(value, extensions, false, false, out path, out message, probe);
        }
        internal static bool TryDirectory(string value, bool allowMissing, out string path, out string message, ILocalInputProbe probe = null) {
            return TryPath(value, null, true, allowMissing, out path, out message, probe);
        }
        private static bool TryPath(string value, string[] extensions, bool directoryWanted, bool allowMissing, out string path, out string message, ILocalInputProbe probe) {
            path = null; message = "";
            try {
                // Rejects control characters and wildcard or redirection characters before any
                // path API can throw on them.
                if (string.IsNullOrWhiteSpace(value) || value.Any(c => c < ' ') || value.IndexOfAny(new[] { '<', '>', '"', '|', '?', '*' }) >= 0) {
                    message = "That filename is not valid. Choose the file again."; return false;
                }
                if (NetworkSyntax(value)) {
                    message = "Choose a file on this computer. Network and device paths are not supported."; return false;
                }
                var normalized = value.Replace('/', '\\');
                var colon = normalized.IndexOf(':');
                // The only colon allowed is a drive letter at index 1 followed by a backslash.
                // "C:file" (drive-relative) and "C:\a.txt:s" (extra colon) both fail.
                if (colon >= 0 && (colon != 1 || !char.IsLetter(normalized[0]) || normalized.Length < 3 || normalized[2] != '\\' || normalized.IndexOf(':', 2) >= 0)) {
                    message = "Choose a normal file using its full folder path."; return false;
                }
                foreach (var segment in normalized.Split('\\')) {
                    // Empty, "." and ".." segments are skipped here. ".." is later resolved by
                    // GetFullPath.
                    if (segment == "" || segment == "." || segment == "..") continue;
                    // Skips the drive segment such as "C:", which would otherwise trip the name
                    // checks.
                    if (segment.Length == 2 && segment[1] == ':') continue;
                    if (segment.EndsWith(".") || segment.EndsWith(" ") || InvalidName(segment)) {
                        message = "That filename is not supported. Choose a normally named file."; return false;
                    }
                }
                // A relative path would resolve against the current directory. When that directory
                // is a UNC share, the result would be a network path.
                if (!Path.IsPathRooted(normalized) && NetworkSyntax(Environment.CurrentDirectory)) {
                    message = "Choose a file using its full local folder path."; return false;
                }
                var full = Path.GetFullPath(normalized);
                var root = Path.GetPathRoot(full);
                // Rechecked after resolution, because the root must be exactly a letter, colon and
                // backslash such as "C:\".
                if (NetworkSyntax(full) || root.Length != 3 || root[1] != ':') {
                    message = "Choose a file on a local drive."; return false;
                }
                if (extensions != null && !extensions.Contains(Path.GetExtension(full), StringComparer.OrdinalIgnoreCase)) {
                    // The messages assume a one-entry list means PDF files and any longer list
                    // means images or text.
                    message = extensions.Length == 1 ? "Choose a PDF file." : "Choose images or UTF-8 text files. Use Open PDF for an existing PDF."; return false;
                }
                probe = probe ?? system;
                var drive = probe.Drive(root);
                if (drive == DriveType.Network) {
                    message = "Choose a file on this computer, not a mapped network drive."; return false;
                }
                if (drive == DriveType.Unknown || drive == DriveType.NoRootDirectory) {
                    message = "That drive is unavailable. Reconnect it or choose another file."; return false;
                }
                var chain = new List<string>();
                // For "C:\a\b.pdf" the loop collects "C:\a\b.pdf", "C:\a", "C:\" and stops when
                // GetDirectoryName returns null at the root. Reversing puts the root first.
                for (var current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) chain.Add(current);
                chain.Reverse();
                for (int index = 0; index < chain.Count; index++) {
                    FileAttributes attributes;
                    // When allowMissing is set, the first missing element ends the walk with
                    // success and the full path. Without it the exception reaches the outer
                    // handlers, which turn it into a not-found message.
                    try { attributes = probe.Attributes(chain[index]); }
                    catch (FileNotFoundException) { if (allowMissing) { path = full; return true; } throw; }
                    catch (DirectoryNotFoundException) { if (allowMissing) { path = full; return true; } throw; }
                    // Reparse points are refused at every level, including ancestors, so a linked
                    // folder cannot redirect the path elsewhere.
                    if ((attributes & FileAttributes.ReparsePoint) != 0) {
                        message = "Linked files or folders are not supported. Choose a copy in a normal local folder."; return false;
                    }
                    var isDirectory = (attributes & FileAttributes.Directory) != 0;
                    if (index < chain.Count - 1 && !isDirectory) {
                        message = "Part of that folder path is a file. Choose the file again."; return false;
                    }
                    // Only the last element is compared with the requested kind. All earlier
                    // elements must be directories.
                    if (index == chain.Count - 1 && isDirectory != directoryWanted) {
                        message = directoryWanted ? "Choose a folder, not a file." : "Choose a file, not a folder."; return false;
                    }
                }
                path = full; return true;
            }
            catch (FileNotFoundException) { message = "That file could not be found. Choose it again."; }
            catch (DirectoryNotFoundException) { message = "That folder could not be found. Choose the file again."; }
            catch (PathTooLongException) { message = "That path is too long for this Windows app. Choose a copy in a shorter folder path."; }
            catch (UnauthorizedAccessException) { message = "This file or its folder cannot be read. Choose a file you can access."; }
            catch (SecurityException) { message = "This file or its folder cannot be read. Choose a file you can access."; }
            catch (ArgumentException) { message = "That filename is not valid. Choose the file again."; }
            catch (NotSupportedException) { message = "That path is not supported. Choose a normal local file."; }
            catch (IOException) { message = "This file or its drive is unavailable. Reconnect the drive or choose another file."; }
            // Reached only after one of the handlers above has set the message.
            return false;
        }
    }
}
