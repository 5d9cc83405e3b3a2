/*
 * Opens a staged candidate file on a fixed local drive and keeps it pinned so its contents and
 * identity can be checked later. HeldFile.Open canonicalizes both paths, requires the file to sit
 * directly inside the stage, holds a handle on every directory from the drive root down to the
 * stage, checks the stage's owner and ACL, then opens the file without following reparse points
 * and records its identity. ReadAll and AssertIdentity work through that same handle, and Dispose
 * releases the file and directory handles.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Lorvidex.UpdateVerifierSpike {
/// <summary>
/// Carries a short machine-readable refusal code, also used as the exception message.
/// </summary>
public sealed class Refusal : Exception { public readonly string Code; public Refusal(string code) : base(code) { Code = code; } }
public sealed class TransferExpectation { public string Sha256; public long Length; public Version Version; }
public sealed class TrustPolicy { public string[] PublisherSpkiSha256 = new string[0]; public string ProductName; public Version InstalledVersion; public ushort Machine; public RevocationMode Revocation; }
internal sealed class HeldFile : IDisposable {
	/// <summary>
	/// 256 MiB, which also keeps Length within int range for ReadAll.
	/// </summary>
	internal const long MaxLength = 268435456L;
	private const uint GenericRead = 0x80000000;
	private const uint ReadAttributes = 0x80;
	private const uint ShareRead = 1, ShareWrite = 2;
	private const uint OpenExisting = 3;
	private const uint BackupSemantics = 0x02000000, OpenReparsePoint = 0x00200000;
	private const uint ReparsePoint = 0x400, DirectoryAttribute = 0x10;
	private const uint DriveFixed = 3;
	private FileStream stream;
	private Native.FileInfo original;
	private readonly List<SafeFileHandle> directories = new List<SafeFileHandle>();
	internal string PathName { get; private set; }
	internal long Length { get; private set; }
	/// <summary>
	/// Joins the volume field and both file index halves, each as eight hex digits, as
	/// volume:indexhighindexlow.
	/// </summary>
	internal string Identity { get { return original.Volume.ToString("X8") + ":" + original.IndexHigh.ToString("X8") + original.IndexLow.ToString("X8"); } }
	internal SafeFileHandle Handle { get { return stream.SafeFileHandle; } }
	internal static string CanonicalLocalPath(string path) {
		// Requires an absolute drive-letter path such as C:\dir of 4 to 240 characters; a bare
		// root like C:\ fails the length floor.
		if (String.IsNullOrEmpty(path) || path.Length > 240 || path.Length < 4 || !Char.IsLetter(path[0]) || path[1] != ':' || path[2] != '\\') throw new Refusal("UnsafePath");
		// The search starts at index 2 so the drive colon is skipped; any later colon, as in an
		// alternate data stream name, is refused.
		if (path.IndexOf(':', 2) >= 0 || path.IndexOf('/') >= 0 || path.IndexOf('\0') >= 0) throw new Refusal("UnsafePath");
		string full; try { full = Path.GetFullPath(path); } catch (Exception) { throw new Refusal("UnsafePath"); }
		// GetFullPath must return the input unchanged apart from case, so any input that
		// normalization would alter is refused.
		if (!String.Equals(full, path, StringComparison.OrdinalIgnoreCase)) throw new Refusal("UnsafePath");
		string[] parts = path.Substring(3).Split('\\');
		foreach (string part in parts) {
			if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal)) throw new Refusal("UnsafePath");
			// Device names are matched on the text before the first dot, so nul.txt and COM1.log
			// are refused like NUL and COM1.
			string stem = part.Split('.')[0].ToUpperInvariant();
			if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" || stem == "CONIN$" || stem == "CONOUT$" || ((stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && stem.Length == 4 && "123456789¹²³".IndexOf(stem[3]) >= 0)) throw new Refusal("UnsafePath");
			if (part.IndexOfAny(new char[] { '*', '?', '"', '<', '>', '|' }) >= 0) throw new Refusal("UnsafePath");
		}
		if (Native.GetDriveTypeW(path.Substring(0, 3)) != DriveFixed) throw new Refusal("NonFixedLocalVolume");
		return full;
	}
	internal static HeldFile Open(string stage, string path) {
		stage = CanonicalLocalPath(stage); path = CanonicalLocalPath(path);
		// The file must be a direct child of the stage.
		if (!String.Equals(Path.GetDirectoryName(path), stage, StringComparison.OrdinalIgnoreCase)) throw new Refusal("OutsideStage");
		HeldFile held = new HeldFile();
		try {
			string drive = stage.Substring(0, 3); held.HoldDirectory(drive);
			// Handles are taken from the root downward, e.g. C:\, C:\a, C:\a\stage, and each is
			// kept until Dispose.
			foreach (string part in stage.Substring(3).Split('\\')) { drive = Path.Combine(drive, part); held.HoldDirectory(drive); }
			held.CheckStageAcl(stage);
			// ShareRead alone denies other writers and deleters while the handle stays open, and
			// OpenReparsePoint opens a link itself so the attribute check below can refuse it.
			SafeFileHandle native = Native.CreateFileW(path, GenericRead, ShareRead, IntPtr.Zero, OpenExisting, OpenReparsePoint, IntPtr.Zero);
			if (native.IsInvalid) { native.Dispose(); throw new Refusal("FileOpenDenied:" + Marshal.GetLastWin32Error()); }
			try {
				held.original = Native.Information(native);
				if ((held.original.Attributes & (ReparsePoint | DirectoryAttribute)) != 0) throw new Refusal("FileReparseOrDirectory");
				if (held.original.Links != 1) throw new Refusal("HardLinkedCandidate");
				held.Length = ((long)held.original.SizeHigh << 32) | held.original.SizeLow;
				if (held.Length < 1 || held.Length > MaxLength) throw new Refusal("FileSizeLimit");
				if (!String.Equals(Native.FinalPath(native), path, StringComparison.OrdinalIgnoreCase)) throw new Refusal("FinalPathMismatch");
				held.PathName = path;
				// Setting native to null hands the handle to the FileStream so the finally does
				// not close it.
				held.stream = new FileStream(native, FileAccess.Read); native = null;
			} finally { if (native != null) native.Dispose(); }
			return held;
		} catch { held.Dispose(); throw; }
	}
	private void HoldDirectory(string path) {
		// The handle only permits attribute reads; deleting/renaming an ancestor cannot slip through.
		SafeFileHandle handle = Native.CreateFileW(path, ReadAttributes, ShareRead | ShareWrite, IntPtr.Zero, OpenExisting, BackupSemantics | OpenReparsePoint, IntPtr.Zero);
		if (handle.IsInvalid) { handle.Dispose(); throw new Refusal("DirectoryOpenDenied:" + Marshal.GetLastWin32Error()); }
		try {
			Native.FileInfo info = Native.Information(handle);
			if ((info.Attributes & ReparsePoint) != 0 || (info.Attributes & DirectoryAttribute) == 0) throw new Refusal("DirectoryReparse");
			// Trailing backslashes are trimmed on both sides so a root such as C:\ compares equal
			// to itself.
			string actual = Native.FinalPath(handle).TrimEnd('\\');
			if (!String.Equals(actual, path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new Refusal("DirectoryFinalPathMismatch");
			directories.Add(handle); handle = null;
		} finally { if (handle != null) handle.Dispose(); }
	}
	private void CheckStageAcl(string stage) {
		DirectorySecurity acl = Directory.GetAccessControl(stage, AccessControlSections.Access | AccessControlSections.Owner);
		string owner = acl.GetOwner(typeof(SecurityIdentifier)).Value;
		string current = WindowsIdentity.GetCurrent().User.Value;
		if (owner != current) throw new Refusal("StageNotOwnedByCurrentUser");
		const FileSystemRights dangerous = FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
		// Any Allow rule, inherited or explicit, granting a write, delete, permission or ownership
		// right to an identity other than the current user and the two listed SIDs refuses the
		// stage; Deny rules are not examined.
		foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
			if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & dangerous) != 0 && rule.IdentityReference.Value != current && rule.IdentityReference.Value != "S-1-5-18" && rule.IdentityReference.Value != "S-1-5-32-544") throw new Refusal("StageHasOtherWriters");
	}
	internal byte[] ReadAll() {
		// Rereads from offset 0 through the held handle; the checked cast would throw if Length
		// exceeded int range.
		stream.Position = 0; byte[] result = new byte[checked((int)Length)]; int offset = 0;
		while (offset < result.Length) { int count = stream.Read(result, offset, result.Length - offset); if (count == 0) throw new Refusal("UnexpectedEnd"); offset += count; }
		// A further byte beyond the recorded length means the file grew after Open.
		if (stream.ReadByte() != -1) throw new Refusal("FileSizeChanged"); return result;
	}
	internal void AssertIdentity() {
		Native.FileInfo now = Native.Information(Handle);
		// Compares volume, file index, size, link count, reparse attribute and final path, read
		// now through the held handle, with the values captured at Open.
		if (now.Volume != original.Volume || now.IndexHigh != original.IndexHigh || now.IndexLow != original.IndexLow || now.SizeHigh != original.SizeHigh || now.SizeLow != original.SizeLow || now.Links != 1 || (now.Attributes & ReparsePoint) != 0 || !String.Equals(Native.FinalPath(Handle), PathName, StringComparison.OrdinalIgnoreCase)) throw new Refusal("FileIdentityChanged");
	}
	/// <summary>
	/// Directory handles close in reverse order of acquisition, and clearing the list makes a
	/// second call harmless.
	/// </summary>
	public void Dispose() { if (stream != null) { stream.Dispose(); stream = null; } for (int i = directories.Count - 1; i >= 0; i--) directories[i].Dispose(); directories.Clear(); }
}
}
