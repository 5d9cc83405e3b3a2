/*
 * Keeps an install store where each release is copied into its own versions folder, checked
 * against its manifest, and then selected by adding a numbered, hash-chained record under
 * activation. While a VersionStore instance lives it holds an exclusive lock file, so a second
 * instance on the same root cannot open. The static ReadSelection and OpenVersion rebuild all
 * state from disk. Stage copies and hashes files, writes the manifest last and reopens the folder
 * through OpenVersion; Activate takes that PreparedRelease, checks the history, publishes a record
 * by rename and reads the selection back to confirm it. Named checkpoints between steps go to an
 * optional callback.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Lorvidex.UpdateVerifierSpike;

namespace Lorvidex.InstallStorePrototype
{
public sealed class VersionStore:IDisposable
{
const string LockName=".lorvidex-install.lock",ManifestName=".lorvidex-release.json";
/// <summary>
/// Caps: manifests up to 4194304 bytes (4 MiB), at most 4096 activation records of up to 8192 bytes
/// each, and record schema 1.
/// </summary>
const int MaxManifestBytes=4194304,ActivationLimit=4096,ActivationMaxBytes=8192,ActivationSchema=1;
/// <summary>
/// Win32 values: GENERIC_READ|GENERIC_WRITE, OPEN_ALWAYS, FILE_FLAG_OPEN_REPARSE_POINT and
/// MOVEFILE_WRITE_THROUGH.
/// </summary>
const uint GenericReadWrite=0xC0000000,OpenAlways=4,OpenReparsePoint=0x200000,MoveWriteThrough=8;
/// <summary>
/// PreviousSha256 for record 1, which has no earlier record to hash.
/// </summary>
static readonly string ZeroHash=new string('0',64);
readonly StoreRoot root;readonly FileStream writerLock;readonly Action<string> checkpoint;bool disposed;
[DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool MoveFileExW(string from,string to,uint flags);
public VersionStore(StoreRoot root):this(root,null)
{
}

internal VersionStore(StoreRoot root,Action<string> faultCheckpoint)
{
if(root==null)throw new ArgumentNullException("root");
this.root=root;checkpoint=faultCheckpoint;
root.RequireInstallationAuthority();
var lockPath=root.Resolve(LockName);
// Share mode 0 refuses every other open of the lock file while this handle lives, and
// OpenReparsePoint opens a link at that path itself instead of following it.
var nativeLock=Native.CreateFileW(lockPath,GenericReadWrite,0,System.IntPtr.Zero,OpenAlways,OpenReparsePoint,System.IntPtr.Zero);
if(nativeLock.IsInvalid){int error=Marshal.GetLastWin32Error();nativeLock.Dispose();throw new IOException("Installation writer already active or unavailable: "+error);}
try
{
// The FileStream now owns the handle; clearing nativeLock stops the finally block from closing it
// under the stream.
writerLock=new FileStream(nativeLock,FileAccess.ReadWrite);nativeLock=null;
// A fresh or reused lock file must be empty, so any content is refused.
root.CheckCreatedFile(writerLock,lockPath);if(writerLock.Length!=0)throw new InvalidDataException("Unexpected installation lock content");
root.EnsureDirectory(root.Resolve("versions"));
root.EnsureDirectory(root.Resolve("activation"));
}
catch{if(writerLock!=null)writerLock.Dispose();throw;}
finally{if(nativeLock!=null)nativeLock.Dispose();}
}
void Check()
{
root.CheckAlive();if(disposed)throw new ObjectDisposedException("VersionStore");
}
void Point(string name,System.Threading.CancellationToken token)
{
// Cancellation is checked on both sides of the callback, so a callback that cancels stops the
// operation before its next step.
token.ThrowIfCancellationRequested();if(checkpoint!=null)checkpoint(name);token.ThrowIfCancellationRequested();
}
/// <summary>
/// Breadth-first walk that returns files only, as slash-separated paths relative to folder, and
/// refuses any reparse point. Example: folder X and entry X\bin\app.dll give "bin/app.dll".
/// </summary>
static string[] Tree(StoreRoot root,string folder)
{
var result=new List<string>();var pending=new Queue<string>();
pending.Enqueue(folder);
int visited=0;
while(pending.Count>0)
{
string path=pending.Dequeue();
root.HoldExisting(path);
// Counts directories visited; pending plus found files are capped at 10000 below.
if(++visited>5000)throw new InvalidDataException("Release directory count limit");
foreach(string entry in Directory.EnumerateFileSystemEntries(path))
{
FileAttributes a=File.GetAttributes(entry);
if((a&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Linked release entry");
if((a&FileAttributes.Directory)!=0)pending.Enqueue(entry);else result.Add(entry.Substring(folder.Length+1).Replace('\\','/'));
if(result.Count+pending.Count>10000)throw new InvalidDataException("Release entry count limit");
}
}
return result.ToArray();
}
static bool ValidDirectory(string name,string version)
{
string prefix="v"+version+"-";
if(name==null||!name.StartsWith(prefix,StringComparison.Ordinal)||name.Length!=prefix.Length+8)return false;
string token=name.Substring(prefix.Length);
for(int i=0;i<token.Length;i++)
{
char c=token[i];if((c<'a'||c>'f')&&(c<'0'||c>'9'))return false;
}
return true;
}
internal static PreparedRelease OpenVersion(StoreRoot root,string directory,string expectedHash,string expectedVersion)
{
if(!ValidDirectory(directory,expectedVersion))throw new InvalidDataException("Fixed release directory required");
string prefix="versions/"+directory+"/";
// Verified streams stay open and pass to the PreparedRelease; any failure before that closes every
// one of them.
string folder=root.Resolve("versions/"+directory);root.HoldExisting(folder);
var handles=new List<FileStream>();
try
{
FileStream manifestFile=root.OpenRead(root.Resolve(prefix+ManifestName),MaxManifestBytes);handles.Add(manifestFile);
ReleaseManifest manifest=ReleaseManifest.Parse(Codec.Read(manifestFile,MaxManifestBytes),expectedHash);
if(manifest.Version!=expectedVersion)throw new InvalidDataException("Selected release version differs");
// The manifest file itself belongs to the expected set, so the folder must hold exactly it plus
// the listed files.
ReleaseFile[] expected=new[]{new ReleaseFile(ManifestName,manifest.Bytes.Length,manifest.Sha256)}.Concat(manifest.Files).ToArray();
if(!new HashSet<string>(Tree(root,folder),StringComparer.Ordinal).SetEquals(expected.Select(f=>f.Path)))throw new InvalidDataException("Missing or extra release file");
foreach(var item in manifest.Files)
{
FileStream f=root.OpenRead(root.Resolve(prefix+item.Path),item.Length);handles.Add(f);
if(f.Length!=item.Length||Codec.Hash(f)!=item.Sha256)throw new InvalidDataException("Release file hash mismatch");
}
var release=new PreparedRelease(root,manifest,directory,handles,expected);release.Reverify();return release;
}
catch
{
foreach(var held in handles){FileStream f=held;f.Dispose();}throw;
}
}
/// <summary>
/// Copies an authorized file set into a new uniquely named folder, checking the length and hash of
/// each copy, and returns it only after OpenVersion has reverified the whole folder.
/// </summary>
public PreparedRelease Stage(StoreRoot authenticatedSource,ReleaseManifest authorizedManifest,CancellationToken cancellation)
{
Check();
if(authenticatedSource==null||authorizedManifest==null)throw new ArgumentNullException();
ReleaseManifest manifest=authorizedManifest;
// The source must hold exactly the manifest's files; the manifest file is written separately
// below.
if(!new HashSet<string>(Tree(authenticatedSource,authenticatedSource.PathName),StringComparer.Ordinal).SetEquals(manifest.Files.Select(f=>f.Path)))throw new InvalidDataException("Source does not match authorized file set");
// Guid "N" text is lowercase hex, so the 8-character suffix passes ValidDirectory.
string directory="v"+manifest.Version+"-"+Guid.NewGuid().ToString("N").Substring(0,8),prefix="versions/"+directory+"/";
string folder=root.Resolve("versions/"+directory);
// The results are discarded; every target and source path goes through Resolve before any folder
// is created.
foreach(var item in manifest.Files){root.Resolve(prefix+item.Path);authenticatedSource.Resolve(item.Path);}
root.Resolve(prefix+ManifestName);
Point("before-stage",cancellation);
if(Directory.Exists(folder)||File.Exists(folder))throw new IOException("Release folder already exists");
root.EnsureDirectory(folder);
foreach(var item in manifest.Files)
{
Point("before-copy:"+item.Path,cancellation);
string target=root.Resolve(prefix+item.Path);root.EnsureDirectory(Path.GetDirectoryName(target));
using(FileStream source=authenticatedSource.OpenRead(authenticatedSource.Resolve(item.Path),item.Length))
{
if(source.Length!=item.Length)throw new InvalidDataException("Source length differs");
// CreateNew fails if the target already exists, and WriteThrough with Flush(true) pushes the bytes
// to disk before they are hashed.
using(FileStream output=new FileStream(target,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.Read,65536,FileOptions.WriteThrough))
{
byte[] buffer=new byte[65536];long n=0;int r;
while((r=source.Read(buffer,0,buffer.Length))>0)
{
cancellation.ThrowIfCancellationRequested();output.Write(buffer,0,r);n+=r;
// Stops a source that grows mid-copy; a shorter one fails the n check after the loop.
if(n>item.Length)throw new InvalidDataException("Source grew during copy");
}
output.Flush(true);root.CheckCreatedFile(output,target);
if(n!=item.Length||Codec.Hash(output)!=item.Sha256)throw new InvalidDataException("Copied bytes differ from authorized manifest");
}
}
Point("copied:"+item.Path,cancellation);
}
// The manifest goes in last, after every file has matched its hash.
byte[] manifestBytes=manifest.Bytes;
string manifestFile=root.Resolve(prefix+ManifestName);
using(FileStream f=new FileStream(manifestFile,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough))
{
f.Write(manifestBytes,0,manifestBytes.Length);f.Flush(true);root.CheckCreatedFile(f,manifestFile);
}
Point("before-final-verify",cancellation);
PreparedRelease result=OpenVersion(root,directory,manifest.Sha256,manifest.Version);
// A fault or cancellation at the final checkpoint releases the handles that OpenVersion holds.
try{Point("ready",cancellation);return result;}catch{result.Dispose();throw;}
}
/// <summary>
/// Reads activation records in order, stopping at the first bad one, then selects the newest valid
/// record whose release still opens.
/// </summary>
public static StoreSelection ReadSelection(StoreRoot root)
{
root.RequireInstallationAuthority();
var records=new List<ActivationData>();var hashes=new List<string>();bool broken=false,incomplete=false;
string folder=root.Resolve("activation");
if(!Directory.Exists(folder))return new StoreSelection(records,hashes,null,0,false,false);
root.HoldExisting(folder);
// Taking one more than the allowed 8192 entries detects an oversized folder without listing all of
// it.
string[] entries=Directory.EnumerateFileSystemEntries(folder).Take(ActivationLimit*2+1).ToArray();
if(entries.Length>ActivationLimit*2)throw new InvalidDataException("Activation entry count limit");
string[] entries2=entries.Where(p=>p.EndsWith(".json",StringComparison.Ordinal)).OrderBy(p=>p,StringComparer.Ordinal).ToArray();
// Any entry other than .json, such as a leftover .partial, marks the history broken.
broken=entries.Length!=entries2.Length;if(entries2.Length>ActivationLimit)throw new InvalidDataException("Activation history bound");
foreach(string path in entries2)
{
try
{
int next=records.Count+1;
// Names must run 00000001.json, 00000002.json and so on with no gap; ordinal sorting matches
// numeric order for 8-digit names.
if(Path.GetFileName(path)!=next.ToString("D8",CultureInfo.InvariantCulture)+".json")throw new InvalidDataException("Activation sequence gap");
byte[] data;using(FileStream f=root.OpenRead(path,ActivationMaxBytes))data=Codec.Read(f,ActivationMaxBytes);
var record=Codec.Decode<ActivationData>(data);System.Version version;
// Re-encoding must reproduce the stored bytes exactly, and each record must carry the hash of the
// raw bytes of the record before it, forming a chain.
if(record==null||record.Schema!=ActivationSchema||record.Sequence!=next||!System.Version.TryParse(record.Version,out version)||!Verifier.FourPart(version)||record.Version!=version.ToString()||!ValidDirectory(record.Directory,record.Version)||!Verifier.IsHash(record.ManifestSha256)||record.PreviousSha256!=(hashes.Count==0?ZeroHash:hashes.Last())||!data.SequenceEqual(Codec.Encode(record)))throw new InvalidDataException("Activation identity or encoding refused");
// Equal versions are allowed here; only a decrease is refused.
if(records.Count>0&&version<new System.Version(records.Last().Version))throw new InvalidDataException("Activation version went backward");
records.Add(record);hashes.Add(Codec.Hash(data));
}
catch{broken=true;incomplete=true;break;}
}
// Walks back from the newest record; each release that fails to open marks the history broken, and
// the first that opens becomes the selection.
for(int i=records.Count-1;i>=0;i--)
{
ActivationData record=records[i];
try{return new StoreSelection(records,hashes,OpenVersion(root,record.Directory,record.ManifestSha256,record.Version),i+1,broken,incomplete);}
catch{broken=true;}
}
return new StoreSelection(records,hashes,null,0,broken,incomplete);
}
public void Activate(PreparedRelease release,CancellationToken cancellation)
{
Check();
if(release==null||!release.BelongsTo(root))throw new InvalidDataException("Release belongs to another store");
// Each PreparedRelease can start activation once, even across threads.
if(Interlocked.CompareExchange(ref release.ActivationStarted,1,0)!=0)throw new InvalidOperationException("Activation is single use");
release.Reverify();
using(var before=ReadSelection(root))
{
if(before.BrokenHistory||before.Records.Count>=ActivationLimit)throw new InvalidDataException("Activation history needs reconciliation");
// The new release must be strictly newer than the selected one and not older than the last record.
if(before.Version!=null&&new System.Version(release.Manifest.Version)<=new System.Version(before.Version))throw new InvalidDataException("Only a newer complete release can be activated");
if(before.Records.Count>0&&new System.Version(release.Manifest.Version)<new System.Version(before.Records.Last().Version))throw new InvalidDataException("Activation cannot downgrade attempted release");
var record=new ActivationData{Schema=ActivationSchema,Sequence=before.Records.Count+1,Version=release.Manifest.Version,Directory=release.DirectoryName,ManifestSha256=release.Manifest.Sha256,PreviousSha256=before.Hashes.Count==0?ZeroHash:before.Hashes.Last()};
byte[] data=Codec.Encode(record);
// The record is first written to a random .partial name, then renamed to its sequence name.
string folder=root.Resolve("activation"),partial=Path.Combine(folder,Guid.NewGuid().ToString("N")+".partial"),final=Path.Combine(folder,record.Sequence.ToString("D8",CultureInfo.InvariantCulture)+".json");
Point("before-activation-write",cancellation);
using(FileStream f=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough))
{
f.Write(data,0,data.Length);f.Flush(true);root.CheckCreatedFile(f,partial);
}
Point("before-publish",cancellation);
// Verifies the release again right before it becomes visible.
release.Reverify();
// Without MOVEFILE_REPLACE_EXISTING the rename fails if the sequence file already exists.
bool ok=MoveFileExW(partial,final,MoveWriteThrough);
// The .partial file stays behind, and ReadSelection then reports the history as broken.
if(!ok)throw new IOException("Activation rename outcome needs inspection: "+Marshal.GetLastWin32Error());
Point("published",cancellation);
// The published record must now be the one selected, carrying this manifest hash.
using(var after=ReadSelection(root))if(after.SelectedSequence!=record.Sequence||after.ManifestSha256!=release.Manifest.Sha256)throw new IOException("Published activation needs inspection");
}
}
/// <summary>
/// Releases only the lock file, after which another writer can open the store.
/// </summary>
public void Dispose(){if(disposed)return;disposed=true;writerLock.Dispose();}
}
}
