/*
 * Keeps a per-job, append-only journal of receipts on a local disk and verifies it later, and
 * removes a download stage only while its files still match their recorded size and SHA-256.
 * FileReceiptStore writes each receipt to a .partial file, flushes it to disk, then renames it to
 * a numbered .json file. Every receipt carries the hash of the one before it, so InspectLast can
 * replay the chain from 0001 and reject gaps, extra files, leftover partials, links or altered
 * bytes. Paths supplies the rules all of this relies on: a drive-letter absolute path without
 * ambiguous or reserved segments, on a local drive, whose existing ancestors are plain
 * directories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Lorvidex.UpdatePrototype;

namespace Lorvidex.HandoffSpike {
    public sealed class FileReceiptStore : IReceiptStore {
        /// <summary>
        /// Passed alone to MoveFileEx, this flag does not allow replacing an existing file, so a
        /// commit fails instead of overwriting a receipt with the same number; the rename also
        /// returns only after it reaches the disk.
        /// </summary>
        private const uint MOVEFILE_WRITE_THROUGH = 0x00000008u;
        private readonly string folder;
        private readonly string job;
        private readonly string digest;
        /// <summary>
        /// Count of committed receipts; the next record is numbered sequence + 1.
        /// </summary>
        private int sequence;

        [DllImport("kernel32.dll", EntryPoint = "MoveFileEx", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existing, string replacement, uint flags);

        public string DirectoryPath {
            get { return folder; }
        }

        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 12 };
        /// <summary>
        /// SHA-256 of the last committed receipt's bytes; empty before the first receipt, which is
        /// what InspectLast expects as the first PreviousDigest.
        /// </summary>
        private string previous = "";

        public FileReceiptStore(string root, string jobId, string requestDigest) {
            Guid parsed;
            // The job id must be 32 hex digits without separators and not Guid.Empty; the digest
            // is only checked for a length of 64 characters.
            if (!Guid.TryParseExact(jobId, "N", out parsed) || parsed == Guid.Empty
                || requestDigest == null || requestDigest.Length != 64) {
                throw new InvalidDataException("journal_identity_invalid");
            }
            root = Paths.LocalDirectory(root);
            // Ancestors are checked before the root is created and again afterwards, so a link or
            // non-directory that appears in the chain during creation is still caught before the
            // job folder is used.
            Paths.LocalExistingAncestors(root);
            Directory.CreateDirectory(root);
            Paths.LocalExistingAncestors(root);
            folder = Path.Combine(root, jobId);
            job = jobId;
            digest = requestDigest;
            bool exists;
            // File.GetAttributes succeeds for files and directories alike, so any existing entry
            // named after the job stops construction and every store starts a fresh journal.
            try {
                File.GetAttributes(folder);
                exists = true;
            } catch (FileNotFoundException) {
                exists = false;
            } catch (DirectoryNotFoundException) {
                exists = false;
            }
            if (exists) {
                throw new IOException("Journal already exists; do not replay an old job");
            }
            Directory.CreateDirectory(folder);
            Paths.LocalExistingAncestors(folder);
        }

        /// <summary>
        /// Writes the next receipt, chained to the previous one by hash, and publishes it only by
        /// rename; at most 32 records fit, the same bound InspectLast accepts.
        /// </summary>
        public void Append(Phase phase, string reason, int? exit) {
            if (sequence >= 32) {
                throw new IOException("journal_record_bound");
            }
            Paths.LocalExistingAncestors(folder);
            Receipt receipt = new Receipt {
                Sequence = sequence + 1, JobId = job, RequestDigest = digest, State = phase.ToString(),
                Reason = reason, InstallerExit = exit, PreviousDigest = previous
            };
            // Strict UTF-8 without BOM, the same decoder InspectLast uses, so the bytes hashed
            // here are the bytes hashed on read.
            byte[] bytes = new UTF8Encoding(false, true).GetBytes(json.Serialize(receipt));
            if (bytes.Length > 65536) {
                throw new IOException("journal_size_bound");
            }
            // With sequence 0 the record is 0001.partial, committed as 0001.json; four digits
            // cover the 32-record bound.
            string name = (sequence + 1).ToString("D4");
            string partial = Path.Combine(folder, name + ".partial");
            string committed = Path.Combine(folder, name + ".json");
            // CreateNew fails if a partial with this number already exists; write-through plus
            // Flush(true) puts the bytes on disk before the rename publishes them.
            using (FileStream stream = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    4096, FileOptions.WriteThrough)) {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (!MoveFileEx(partial, committed, MOVEFILE_WRITE_THROUGH)) {
                throw new IOException("journal_commit_failed");
            }
            // The chain hash and counter advance only after the rename succeeds, so a failed
            // commit leaves the in-memory state pointing at the last committed record.
            previous = Hash(bytes);
            sequence++;
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the exact bytes, 64 characters long.
        /// </summary>
        internal static string Hash(byte[] bytes) {
            using (SHA256 hash = SHA256.Create()) {
                return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Rebuilds the whole chain from disk and returns the last receipt. It throws if the folder
        /// holds no receipts, more than 32, or any .partial, or if it finds a numbering gap, a
        /// link, a file outside 1 to 65536 bytes, invalid UTF-8, or a receipt whose job, digest,
        /// sequence, state or previous hash does not match.
        /// </summary>
        public static Receipt InspectLast(string folder, string expectedJob, string expectedDigest) {
            Paths.LocalExistingAncestors(folder);
            // Taking 33 names is enough to detect more than 32 without enumerating a large folder;
            // ordinal order puts 0001 before 0002.
            string[] files = Directory.EnumerateFiles(folder, "*.json").Take(33)
                .OrderBy(path => path, StringComparer.Ordinal).ToArray();
            if (files.Length == 0 || files.Length > 32 || Directory.EnumerateFiles(folder, "*.partial").Take(1).Any()) {
                throw new InvalidDataException("journal_incomplete_or_out_of_bounds");
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 12 };
            string chain = "";
            Receipt last = null;
            for (int i = 0; i < files.Length; i++) {
                // Names must run 0001.json, 0002.json and so on with no gap, so the sorted index
                // fixes the expected name.
                if (Path.GetFileName(files[i]) != (i + 1).ToString("D4") + ".json"
                    || (File.GetAttributes(files[i]) & FileAttributes.ReparsePoint) != 0) {
                    throw new InvalidDataException("journal_sequence_or_link_invalid");
                }
                byte[] bytes;
                using (FileStream stream = new FileStream(files[i], FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    if (stream.Length < 1L || stream.Length > 65536L) {
                        throw new InvalidDataException("journal_size_invalid");
                    }
                    bytes = new byte[(int)stream.Length];
                    int offset = 0;
                    // Read may return fewer bytes than requested, so it loops until the buffer is
                    // full; a zero read before that means the file shrank.
                    while (offset < bytes.Length) {
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read == 0) {
                            throw new EndOfStreamException();
                        }
                        offset += read;
                    }
                }
                string text = new UTF8Encoding(false, true).GetString(bytes);
                last = serializer.Deserialize<Receipt>(text);
                // Re-serializing and comparing with the text requires the stored JSON to be
                // exactly in the serializer's own form, so extra whitespace, reordered fields or
                // unknown properties fail even though they would deserialize.
                if (serializer.Serialize(last) != text || last.Schema != 1 || last.Sequence != i + 1
                    || last.JobId != expectedJob || last.RequestDigest != expectedDigest
                    || last.PreviousDigest != chain || !Enum.IsDefined(typeof(Phase), last.State)) {
                    throw new InvalidDataException("journal_identity_or_chain_invalid");
                }
                // The next record must carry this record's hash, so editing any earlier file
                // breaks the check at the following record.
                chain = Hash(bytes);
            }
            return last;
        }

        /// <summary>
        /// Always returns false, whatever receipt it is given.
        /// </summary>
        public static bool MayReplayAfterRestart(Receipt ignored) {
            return false;
        }
    }

    public static class ExactStageCleaner {
        /// <summary>
        /// Deletes the candidate and the installer of one download stage, then the stage folder. It
        /// first checks that the stage sits directly under the owned root and has an owned name,
        /// and that each file still has the recorded length and hash.
        /// </summary>
        public static void Remove(string ownedRoot, DownloadedUpdate download, string executable) {
            ownedRoot = Paths.LocalDirectory(ownedRoot).TrimEnd(Path.DirectorySeparatorChar);
            string stage = Paths.LocalDirectory(download.StageDirectory).TrimEnd(Path.DirectorySeparatorChar);
            // The stage must be a direct child of the owned root, compared without regard to case.
            if (!string.Equals(Path.GetDirectoryName(stage), ownedRoot, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("stage_outside_owned_root");
            }
            string stageName = Path.GetFileName(stage);
            Guid parsed;
            // Substring(9) skips the nine characters of "download-"; the rest must be a
            // 32-hex-digit Guid other than Guid.Empty.
            if (!stageName.StartsWith("download-", StringComparison.Ordinal)
                || !Guid.TryParseExact(stageName.Substring(9), "N", out parsed) || parsed == Guid.Empty) {
                throw new InvalidDataException("stage_ownership_name_invalid");
            }
            // Both paths must be exactly these two names inside the stage, compared with case, so
            // this method can delete no other file.
            if (download.CandidatePath != Path.Combine(stage, "payload.candidate")
                || executable != Path.Combine(stage, "Lorvidex-Setup.exe")) {
                throw new InvalidDataException("unexpected_cleanup_path");
            }
            Paths.LocalExistingAncestors(stage);
            // A stage that is already gone counts as cleaned.
            if (!Directory.Exists(stage)) {
                return;
            }
            string[] paths = { download.CandidatePath, executable };
            foreach (string path in paths) {
                FileAttributes attributes;
                try {
                    attributes = File.GetAttributes(path);
                } catch (FileNotFoundException) {
                    continue;
                } catch (DirectoryNotFoundException) {
                    continue;
                }
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) {
                    throw new InvalidDataException("linked_cleanup_file");
                }
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 hash = SHA256.Create()) {
                    // Each of the two files is compared with the same Metadata length and hash;
                    // any difference throws before that file is deleted.
                    if (stream.Length != download.Metadata.Length
                        || BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant()
                            != download.Metadata.Sha256) {
                        throw new InvalidDataException("cleanup_content_changed");
                    }
                }
                File.Delete(path);
            }
            // The delete is not recursive, so it throws unless nothing else remains in the stage.
            Directory.Delete(stage, false);
        }
    }
}
namespace Lorvidex.HandoffSpike {
 /// <summary>
 /// Turns a drive-letter absolute path into a full path, refusing anything ambiguous or reserved.
 /// </summary>
 internal static class Paths { internal static string LocalDirectory(string value){
   // Requires an ASCII letter, a colon, a slash and at least one more character, so a bare drive
   // root such as C:\ is refused.
   if(string.IsNullOrWhiteSpace(value)||value.Length<4||!char.IsLetter(value[0])||value[0]>127||value[1]!=':'||(value[2]!='\\'&&value[2]!='/'))throw new InvalidDataException("local_absolute_directory_required");
   // Backslash becomes the only separator; from the third character on, colons, control characters
   // and the characters "<>|?* are refused.
   string path=value.Replace('/','\\'); for(int i=2;i<path.Length;i++)if(path[i]==':'||path[i]<' '||"\"<>|?*".IndexOf(path[i])>=0)throw new InvalidDataException("invalid_directory_character");
   // A segment is refused when it is empty (as with a doubled slash), is . or .., or ends in a dot
   // or space. Its part before the first dot, with trailing spaces removed, must not be a device
   // name. COM and LPT count only when followed by one digit 1 to 9 or a superscript digit, so
   // C:\data\nul.txt and C:\COM1 are refused while C:\COM10 passes.
   string root=path.Substring(3).TrimEnd('\\'); foreach(string raw in root.Split('\\')){if(raw.Length==0||raw=="."||raw==".."||raw.EndsWith(".",StringComparison.Ordinal)||raw.EndsWith(" ",StringComparison.Ordinal))throw new InvalidDataException("ambiguous_directory");string stem=raw.Split('.')[0],upper=stem.TrimEnd(' ').ToUpperInvariant();if(new[]{"NUL","CON","PRN","AUX","CLOCK$","CONIN$","CONOUT$"}.Contains(upper)||((upper.StartsWith("COM",StringComparison.Ordinal)||upper.StartsWith("LPT",StringComparison.Ordinal))&&upper.Length==4&&"123456789¹²³".IndexOf(upper[3])>=0))throw new InvalidDataException("reserved_directory");}
   return Path.GetFullPath(path); }
  /// <summary>
  /// Normalizes the path by the same rules, then requires a fixed, removable or RAM drive, so
  /// network and optical drives are refused.
  /// </summary>
  internal static void LocalExistingAncestors(string path){path=LocalDirectory(path);var drive=new DriveInfo(Path.GetPathRoot(path)).DriveType;if(drive!=DriveType.Fixed&&drive!=DriveType.Removable&&drive!=DriveType.Ram)throw new InvalidDataException("nonlocal_journal");
   // Lists the path and each ancestor, then reverses the list to go from the root down. For C:\a\b
   // the order is C:\, C:\a, C:\a\b; the loop ends when GetDirectoryName of the root returns null.
   var parts=new List<string>();for(string current=path;!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))parts.Add(current);parts.Reverse();
   // Stops at the first missing entry, since nothing below it can exist; every existing entry must
   // be a directory and not a reparse point.
   foreach(string part in parts){FileAttributes attributes;try{attributes=File.GetAttributes(part);}catch(FileNotFoundException){break;}catch(DirectoryNotFoundException){break;}if((attributes&FileAttributes.ReparsePoint)!=0||(attributes&FileAttributes.Directory)==0)throw new InvalidDataException("linked_or_invalid_journal");}
  }
 }
}
