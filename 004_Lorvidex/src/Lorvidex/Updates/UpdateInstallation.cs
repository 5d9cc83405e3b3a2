using Lorvidex.InstallStorePrototype;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using UpdateTransportSpike;

namespace Lorvidex.Updates
{
// Validates the running versioned executable and the full selected release
// before exposing an opaque current-process identity.
internal sealed class UpdateInstallationBinding:IDisposable
{
const string LauncherPath="Lorvidex.exe",EnginePath="engine/Lorvidex.Core.exe",VersionsName="versions",ProductName="Lorvidex",SubjectPrefix="lorvidex-store-v1:";
const int Amd64=0x8664,MaximumFileBytes=268435456;
readonly string executable;readonly InstallationIdentity original;
StoreRoot root;StoreSelection selected;InstallationIdentity current;bool disposed;readonly object sync=new object();
UpdateInstallationBinding(StoreRoot root,StoreSelection selected,string executable,InstallationIdentity identity)
{
this.root=root;this.selected=selected;this.executable=executable;original=identity;current=identity;
}
internal static UpdateInstallationBinding OpenCurrent(string expectedVersion)
{
string exe;using(Process process=Process.GetCurrentProcess())exe=process.MainModule.FileName;
return Open(exe,expectedVersion,StoreRoot.OpenPerMachine);
}
static string InstallationDirectory(string executable)
{
if(executable!=HeldFile.CanonicalLocalPath(executable)||Path.GetFileName(executable)!=LauncherPath)throw new InvalidDataException("A versioned Lorvidex application is required");
string application=Path.GetDirectoryName(executable),versions=Path.GetDirectoryName(application);
if(versions==null||Path.GetFileName(versions)!=VersionsName)throw new InvalidDataException("Portable and legacy copies are not versioned installations");
string installation=Path.GetDirectoryName(versions);
if(string.IsNullOrEmpty(installation)||Path.GetPathRoot(installation)==installation)throw new InvalidDataException("Installation root is unavailable");
return installation;
}
static UpdateInstallationBinding Open(string executable,string expectedVersion,Func<string,StoreRoot> open)
{
Rules.Version(expectedVersion);string installation=InstallationDirectory(executable);
StoreRoot root=null;StoreSelection selected=null;
try
{
root=open(installation);selected=VersionStore.ReadSelection(root);
var identity=Validate(root,selected,executable,expectedVersion);
var result=new UpdateInstallationBinding(root,selected,executable,identity);root=null;selected=null;return result;
}
finally{if(selected!=null)selected.Dispose();if(root!=null)root.Dispose();}
}
static InstallationIdentity Validate(StoreRoot root,StoreSelection selected,string executable,string expectedVersion)
{
if(selected.IncompleteAttempt||selected.BrokenHistory)throw new InvalidDataException("Installation requires update reconciliation");
if(selected.Version==null)throw new InvalidDataException("No complete installed release");
if(!string.Equals(root.Resolve(selected.RelativeExecutable),executable,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The running release is no longer selected");
if(selected.Version!=expectedVersion)throw new InvalidDataException("Running and installed versions differ");
selected.Lease.Reverify();
foreach(string relative in new[]{LauncherPath,EnginePath})
{
ReleaseFile file=selected.Lease.Manifest.Files.Single(f=>f.Path==relative);
using(FileStream stream=root.OpenRead(root.Resolve(VersionsName+"/"+selected.Lease.DirectoryName+"/"+relative),file.Length))
{
byte[] bytes=Codec.Read(stream,MaximumFileBytes);
if(bytes.LongLength!=file.Length||Codec.Hash(bytes)!=file.Sha256)throw new InvalidDataException("Installed bytes changed");
PeFacts facts=PeFacts.Read(bytes);
if(facts.ProductName!=ProductName||facts.Machine!=Amd64||facts.Version.ToString(4)!=expectedVersion)throw new InvalidDataException("Installed application identity differs");
}
}
string scoped=SubjectPrefix+selected.SelectedSequence+":"+selected.ManifestSha256;
return new InstallationIdentity(scoped,root.PathName,selected.Version);
}
internal InstallationIdentity Capture(){return Volatile.Read(ref current);}
internal bool Refresh()
{
bool entered=false;object gate=sync;
try
{
Monitor.Enter(gate,ref entered);
if(disposed||current==null)return false;
try
{
StoreRoot candidateRoot=ReopenRoot();
try
{
using(StoreSelection candidate=VersionStore.ReadSelection(candidateRoot))
{
var refreshed=Validate(candidateRoot,candidate,executable,original.Version);
if(!original.Matches(refreshed)){current=null;return false;}
return true;
}
}
finally{if(candidateRoot!=null)candidateRoot.Dispose();}
}
catch{current=null;return false;}
}
finally{if(entered)Monitor.Exit(gate);}
}
StoreRoot ReopenRoot(){return StoreRoot.OpenPerMachine(root.PathName);}
public void Dispose()
{
bool entered=false;object gate=sync;
try
{
Monitor.Enter(gate,ref entered);
if(disposed)return;
disposed=true;current=null;selected.Dispose();selected=null;root.Dispose();root=null;
}
finally{if(entered)Monitor.Exit(gate);}
}
}

internal static class PrivateUpdateStorage
{
const int ErrorAlreadyExists=183;
[DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern bool CreateDirectoryW(string path,ref SecurityAttributes attributes);
[StructLayout(LayoutKind.Sequential)]struct SecurityAttributes{internal int Length;internal IntPtr Descriptor;internal int Inherit;}
internal static IDisposable OpenExisting(string directory)
{
directory=StageFiles.ValidateRoot(directory);
var root=StoreRoot.OpenPayloadSource(directory);
try{ValidatePrivate(directory);return root;}catch{root.Dispose();throw;}
}
internal static IDisposable OpenOrCreate(string directory)
{
directory=StageFiles.ValidateRoot(directory);
// Build only the absent suffix with a protected DACL.
var missing=new Stack<string>();string existing=directory;
while(!Directory.Exists(existing))
{
if(File.Exists(existing))throw new IOException("Update storage is not a directory");
missing.Push(Path.GetFileName(existing));existing=Path.GetDirectoryName(existing);
if(string.IsNullOrEmpty(existing))throw new IOException("Local update storage parent is missing");
}
StoreRoot root=StoreRoot.OpenPayloadSource(existing);
try
{
string current=existing;
while(missing.Count!=0){current=Path.Combine(current,missing.Pop());CreatePrivate(current);root.HoldExisting(current);ValidatePrivate(current);}
ValidatePrivate(directory);StoreRoot result=root;root=null;return result;
}
finally{if(root!=null)root.Dispose();}
}
static void CreatePrivate(string directory)
{
DirectorySecurity security=new DirectorySecurity();using(var identity=WindowsIdentity.GetCurrent())
{
security.SetOwner(identity.User);security.SetAccessRuleProtection(true,false);
foreach(var account in new[]{identity.User,new SecurityIdentifier("S-1-5-18"),new SecurityIdentifier("S-1-5-32-544")})security.AddAccessRule(new FileSystemAccessRule(account,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
}
byte[] descriptor=security.GetSecurityDescriptorBinaryForm();IntPtr pointer=Marshal.AllocHGlobal(descriptor.Length);
try{Marshal.Copy(descriptor,0,pointer,descriptor.Length);SecurityAttributes attributes=new SecurityAttributes{Length=Marshal.SizeOf(typeof(SecurityAttributes)),Descriptor=pointer,Inherit=0};if(!CreateDirectoryW(directory,ref attributes)){int code=Marshal.GetLastWin32Error();if(code!=ErrorAlreadyExists)throw new IOException("Private update folder creation failed: "+code);}}
finally{Marshal.FreeHGlobal(pointer);}
}
static void ValidatePrivate(string directory)
{
StageFiles.ValidateRoot(directory);DirectorySecurity security=Directory.GetAccessControl(directory,AccessControlSections.Owner|AccessControlSections.Access);
using(var identity=WindowsIdentity.GetCurrent())
{
if(security.GetOwner(typeof(SecurityIdentifier)).Value!=identity.User.Value)throw new InvalidDataException("Update storage is not owned by this user");
var allowedWriters=new HashSet<string>(StringComparer.Ordinal){identity.User.Value,"S-1-5-18","S-1-5-32-544"};
const FileSystemRights GenericWrite=(FileSystemRights)0x40000000,GenericAll=(FileSystemRights)0x10000000;
const FileSystemRights WriteAccess=FileSystemRights.WriteData|FileSystemRights.AppendData|FileSystemRights.WriteExtendedAttributes|FileSystemRights.WriteAttributes|FileSystemRights.Delete|FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership|GenericWrite|GenericAll;
foreach(FileSystemAccessRule rule in security.GetAccessRules(true,true,typeof(SecurityIdentifier)))if(rule.AccessControlType==AccessControlType.Allow&&(rule.FileSystemRights&WriteAccess)!=0&&!allowedWriters.Contains(rule.IdentityReference.Value))throw new InvalidDataException("Update storage is writable by another account");
}
}
}
}
