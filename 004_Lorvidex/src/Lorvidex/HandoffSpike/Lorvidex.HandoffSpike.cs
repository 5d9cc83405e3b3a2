using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Pipes;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;
namespace Lorvidex.HandoffSpike {
	static class Paths { internal static string LocalDirectory(string value) {
		if (string.IsNullOrWhiteSpace(value) || value.Length < 4 || !char.IsLetter(value[0]) || value[0] > 127 || value[1] != ':' || value[2] != 92 && value[2] != 47) throw new InvalidDataException("local_absolute_directory_required");
		string path = value.Replace('/', '\\');
		for (int i = 2; i < path.Length; i++) if (path[i] == ':' || path[i] < 32 || "\"<>|?*".IndexOf(path[i]) >= 0) throw new InvalidDataException("invalid_directory_character");
		string[] parts = path.Substring(3).TrimEnd('\\').Split('\\');
		foreach (string part in parts) {
			if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal)) throw new InvalidDataException("ambiguous_directory");
			string name = part.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
			if (new[] { "NUL", "CON", "PRN", "AUX", "CLOCK$", "CONIN$", "CONOUT$" }.Contains(name) || ((name.StartsWith("COM", StringComparison.Ordinal) || name.StartsWith("LPT", StringComparison.Ordinal)) && name.Length == 4 && "123456789¹²³".IndexOf(name[3]) >= 0)) throw new InvalidDataException("reserved_directory");
		}
		return System.IO.Path.GetFullPath(path);
	} internal static void LocalExistingAncestors(string path) {
		path = LocalDirectory(path);
		switch (new DriveInfo(System.IO.Path.GetPathRoot(path)).DriveType) { case DriveType.Fixed: case DriveType.Removable: case DriveType.Ram: break; default: throw new InvalidDataException("nonlocal_journal"); }
		var chain = new System.Collections.Generic.List<string>();
		for (string current = path; !string.IsNullOrEmpty(current); current = System.IO.Path.GetDirectoryName(current)) chain.Add(current);
		chain.Reverse();
		foreach (string item in chain) { string current = item; FileAttributes attrs; try { attrs = File.GetAttributes(current); } catch (FileNotFoundException) { break; } catch (DirectoryNotFoundException) { break; } if ((attrs & FileAttributes.ReparsePoint) != 0 || (attrs & FileAttributes.Directory) == 0) throw new InvalidDataException("linked_or_invalid_journal"); }
	}
}
	/// <summary>Receipts-first forward-only lifecycle with one atomic file and one prior-hash per state.</summary>
	public sealed class FileReceiptStore : IReceiptStore {
		[DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern bool MoveFileEx(string a,string b,uint flags);
		public string DirectoryPath { get { return folder; } }
		readonly string folder, job, digest;
		readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength=64*1024, RecursionLimit = 12 };
		int sequence; string previous = "";
		public FileReceiptStore(string root, string jobId, string requestDigest) { Guid id; if (!Guid.TryParseExact(jobId,"N",out id) || id == Guid.Empty || requestDigest == null || requestDigest.Length != 64) throw new InvalidDataException("journal_identity_invalid"); root = Paths.LocalDirectory(root); Paths.LocalExistingAncestors(root); Directory.CreateDirectory(root); Paths.LocalExistingAncestors(root);
                folder = Path.Combine(root, jobId); job = jobId; digest = requestDigest;
                try { File.GetAttributes(folder); throw new IOException("Journal already exists; do not replay an old job"); }
                catch (FileNotFoundException) {} catch (DirectoryNotFoundException) {}
                Directory.CreateDirectory(folder); Paths.LocalExistingAncestors(folder); }
		public void Append(Phase phase,string reason,int? exit) {
                    if (sequence >= 32) throw new IOException("journal_record_bound");
                    Paths.LocalExistingAncestors(folder);
			var r=new Receipt{Sequence=sequence+1,JobId=job,RequestDigest=digest,State=phase.ToString(),Reason=reason,InstallerExit=exit,PreviousDigest=previous};
			byte[] b=new UTF8Encoding(false,true).GetBytes(json.Serialize(r)); if (b.Length>64*1024) throw new IOException("journal_size_bound");
			string n=(sequence+1).ToString("D4"),partial=Path.Combine(folder,n+".partial"),final=Path.Combine(folder,n+".json");
			using(var f=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){f.Write(b,0,b.Length);f.Flush(true);}
			if(!MoveFileEx(partial,final,8))throw new IOException("journal_commit_failed"); previous=Hash(b); sequence++; }
		internal static string Hash(byte[] bytes){using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
                public static Receipt InspectLast(string folder,string expectedJob,string expectedDigest) {
                    Paths.LocalExistingAncestors(folder);
                    var names = Directory.EnumerateFiles(folder, "*.json").Take(32 + 1).OrderBy(p => p, StringComparer.Ordinal).ToArray();
                    if (names.Length == 0 || names.Length > 32 || Directory.EnumerateFiles(folder, "*.partial").Take(1).Any()) throw new InvalidDataException("journal_incomplete_or_out_of_bounds");
                    var json=new JavaScriptSerializer{MaxJsonLength=64*1024,RecursionLimit=12}; string previous=""; Receipt last=null;
                    for(int i=0;i<names.Length;i++) {
                        int expected=i+1; if (Path.GetFileName(names[i])!=expected.ToString("D4")+".json" || (File.GetAttributes(names[i])&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("journal_sequence_or_link_invalid");
						byte[] b;using(var f=new FileStream(names[i],FileMode.Open,FileAccess.Read,FileShare.Read)){if(f.Length<1||f.Length>64*1024)throw new InvalidDataException("journal_size_invalid");b=new byte[(int)f.Length];int read=0;while(read<b.Length){int n=f.Read(b,read,b.Length-read);if(n==0)throw new EndOfStreamException();read+=n;}}
						string text=new UTF8Encoding(false,true).GetString(b);last=json.Deserialize<Receipt>(text);
                        if(json.Serialize(last)!=text ||last.Schema!=1 || last.Sequence!=expected ||last.JobId!=expectedJob || last.RequestDigest!=expectedDigest ||last.PreviousDigest!=previous || !Enum.IsDefined(typeof(Phase),last.State)) throw new InvalidDataException("journal_identity_or_chain_invalid"); previous=Hash(b);
                    }
                    return last; }
		/// <summary>No current phase may resume automatically after process restart.</summary>
		public static bool MayReplayAfterRestart(Receipt ignored){return false;}
	}
	/// <summary>Removes only a fully resolved owned stage whose exact regular files still match the verified identity.</summary>
	public static class ExactStageCleaner {
		public static void Remove(string ownedRoot, Lorvidex.UpdatePrototype.DownloadedUpdate download, string executable) {
			ownedRoot = Paths.LocalDirectory(ownedRoot).TrimEnd(Path.DirectorySeparatorChar); string stage = Paths.LocalDirectory(download.StageDirectory).TrimEnd(Path.DirectorySeparatorChar);
			if (!string.Equals(Path.GetDirectoryName(stage), ownedRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("stage_outside_owned_root");
			string name = Path.GetFileName(stage); Guid id; if (!name.StartsWith("download-", StringComparison.Ordinal) || !Guid.TryParseExact(name.Substring(9),"N",out id) || id == Guid.Empty) throw new InvalidDataException("stage_ownership_name_invalid");
			if(download.CandidatePath!=Path.Combine(stage,"payload.candidate")||executable!=Path.Combine(stage,"Lorvidex-Setup.exe")) throw new InvalidDataException("unexpected_cleanup_path"); Paths.LocalExistingAncestors(stage);
			if(!Directory.Exists(stage)) return;
			foreach (var file in new[]{download.CandidatePath,executable}) { FileAttributes attrs; try { attrs=File.GetAttributes(file); } catch (FileNotFoundException) { continue; } catch (DirectoryNotFoundException) { continue; } if((attrs&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0)throw new InvalidDataException("linked_cleanup_file"); using(var f=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read))using(var sha=SHA256.Create()) if(f.Length!=download.Metadata.Length || BitConverter.ToString(sha.ComputeHash(f)).Replace("-","").ToLowerInvariant()!=download.Metadata.Sha256) throw new InvalidDataException("cleanup_content_changed"); File.Delete(file); }
			Directory.Delete(stage,false);
		}
	}
	public sealed class NativeProcessWitness : IProcessWitness, IDisposable {
		KernelHandle process;
		readonly ProcessIdentity identity;
		public ProcessIdentity Identity { get { return identity; } }
		readonly object sync = new object();
		NativeProcessWitness(KernelHandle handle, ProcessIdentity identity) { process = handle; this.identity = identity; }
		public static NativeProcessWitness Capture(int pid) { return Bind(pid, null); }

		public static NativeProcessWitness Bind(ProcessIdentity expected) {
			if (expected == null) throw new ArgumentNullException("expected");
			return Bind(expected.Pid, expected);
		}

		static NativeProcessWitness Bind(int pid, ProcessIdentity expected) {
			if (pid <= 0) throw new ArgumentOutOfRangeException("pid");
			const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000, SYNCHRONIZE = 0x00100000;
			var handle = ProcessNative.OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | SYNCHRONIZE, false, pid);
			if (handle.IsInvalid) { int error = Marshal.GetLastWin32Error(); handle.Dispose(); throw new Win32Exception(error, "Process identity unavailable"); }
			KernelHandle tokenHandle;
			try {
				long creation, exit, kernel, user;
				if ((int)ProcessNative.GetProcessId(handle) != pid || !ProcessNative.GetProcessTimes(handle, out creation, out exit, out kernel, out user)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Process timing identity unavailable");
				var path = new System.Text.StringBuilder(32768); uint size = (uint)path.Capacity;
				if (!ProcessNative.QueryFullProcessImageNameW(handle, 0, path, ref size)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Process image identity unavailable");
				if (!ProcessNative.OpenProcessToken(handle, 0x0008, out tokenHandle)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Process token identity unavailable");
				string sid;
				string sequence;
				using (tokenHandle) {
					sid = ReadToken(tokenHandle, 1, delegate(IntPtr buffer) { return new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value; });
					sequence = ReadToken(tokenHandle, 12, delegate(IntPtr buffer) { return ((uint)Marshal.ReadInt32(buffer)).ToString(System.Globalization.CultureInfo.InvariantCulture); });
				}
				var actual = new ProcessIdentity(pid, creation, path.ToString(), sid, sequence);
				if (creation <= 0 || string.IsNullOrWhiteSpace(actual.ImagePath) || string.IsNullOrWhiteSpace(sid)) throw new InvalidDataException("Incomplete native process identity");
				if (expected != null && !expected.Matches(actual)) throw new InvalidDataException("Process identity mismatch");
				var witness = new NativeProcessWitness(handle, actual); handle = null; return witness;
			} finally { if (handle != null) handle.Dispose(); }
		}

		static string ReadToken(KernelHandle token, int info, Func<IntPtr, string> decode) {
			int needed;
			bool failed = ProcessNative.GetTokenInformation(token, info, IntPtr.Zero, 0, out needed);
			int sizeError = Marshal.GetLastWin32Error();
			int minimum = info == 1 ? IntPtr.Size + 4 : 4;
			if (failed || sizeError != 122 || needed < minimum || needed > 65536) throw new Win32Exception(sizeError, "Token information size refused");
			IntPtr buffer = Marshal.AllocHGlobal(needed);
			try {
				int returned;
				if (!ProcessNative.GetTokenInformation(token, info, buffer, needed, out returned) || returned < minimum || returned > needed) throw new Win32Exception(Marshal.GetLastWin32Error(), "Token information unavailable");
				return decode(buffer);
			} finally { Marshal.FreeHGlobal(buffer); }
		}

		public ProcessState Observe() {
			const uint WAIT_OBJECT_0 = 0, WAIT_TIMEOUT = 258;
			lock (sync) {
				// Closed or invalid process handle is an error, not an exited-process signal.
				if (process == null || process.IsClosed || process.IsInvalid) return ProcessState.Unknown;
				uint result = ProcessNative.WaitForSingleObject(process, 0);
				if (result == WAIT_OBJECT_0) return ProcessState.Exited;
				return result == WAIT_TIMEOUT ? ProcessState.Running : ProcessState.Unknown;
			}
		}
		public void Dispose() { lock (sync) { if (process != null) { process.Dispose(); process = null; } } }
	}
    internal sealed class KernelHandle : SafeHandleZeroOrMinusOneIsInvalid {
        internal KernelHandle() : base(true) {}
        protected override bool ReleaseHandle(){return ProcessNative.CloseHandle(handle);}
    }
public sealed class NativeControlServer : IDisposable {
    NamedPipeServerStream pipe;
    public readonly string Name;
    int accepted;
    public NativeControlServer(Guid id) { if (id == Guid.Empty) throw new ArgumentException("Nonempty pipe identity required"); Name = "Lorvidex.Update." + id.ToString("N"); var security=new PipeSecurity(); security.SetAccessRuleProtection(true, false); using (var owner = WindowsIdentity.GetCurrent()) { security.SetOwner(owner.User); security.AddAccessRule(new PipeAccessRule(owner.User,PipeAccessRights.ReadData|PipeAccessRights.WriteData|PipeAccessRights.ReadAttributes|PipeAccessRights.WriteAttributes|PipeAccessRights.ReadExtendedAttributes|PipeAccessRights.WriteExtendedAttributes|PipeAccessRights.ReadPermissions|PipeAccessRights.Synchronize,AccessControlType.Allow)); }
            byte[] descriptor=security.GetSecurityDescriptorBinaryForm(); GCHandle pinnedSecurity=GCHandle.Alloc(descriptor,GCHandleType.Pinned); SafePipeHandle handle=null; try { var attrs=new PipeNative.Attributes{Length=Marshal.SizeOf(typeof(PipeNative.Attributes)),Descriptor=pinnedSecurity.AddrOfPinnedObject(),Inherit=0};
            handle=PipeNative.CreateNamedPipeW("\\\\.\\pipe\\"+Name,0x40080003,8,1,4096,4096,1000,ref attrs); if(handle.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error(),"Private control pipe could not be created"); pipe = new NamedPipeServerStream(PipeDirection.InOut,true,false,handle); handle=null; }
            finally { if(handle!=null)handle.Dispose(); pinnedSecurity.Free(); }
        }

        public async Task<NativeControlChannel> AcceptAsync(ProcessIdentity expected, string job, string digest,
                                                           int timeout, CancellationToken cancellation) {
            NativeControlChannel.ValidateAnchor(expected, job, digest, timeout);
            if (Interlocked.CompareExchange(ref accepted, 1, 0) != 0) throw new InvalidOperationException("Single-use server");
            var current = pipe;
            if (current == null) throw new ObjectDisposedException("NativeControlServer");
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                deadline.CancelAfter(timeout);
                using (deadline.Token.Register(() => current.Dispose())) {
                    try {
                        deadline.Token.ThrowIfCancellationRequested();
                        await current.WaitForConnectionAsync(deadline.Token).ConfigureAwait(false);
                        deadline.Token.ThrowIfCancellationRequested();
                        var channel = NativeControlChannel.Authenticate(current, true, expected, job, digest);
                        pipe = null;
                        return channel;
                    } catch { Dispose(); throw; }
                }
            }
        }
        public void Dispose() { var current = Interlocked.Exchange(ref pipe, null); if (current != null) current.Dispose(); }
    }
}
