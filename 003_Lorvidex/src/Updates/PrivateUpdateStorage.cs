/*
 * Opens or creates update-storage folders whose ACL lets only the current user, SYSTEM and the
 * Administrators group change them. Each call returns the handle object from
 * StoreRoot.OpenPayloadSource, and the caller must dispose it. OpenOrCreate finds the nearest
 * existing ancestor and opens the handle there. It then creates each missing level from the top
 * down with a protected ACL set at creation, registers each level with HoldExisting and checks it.
 * ValidatePrivate is the common gate: a wrong owner or a write-type allow rule for any other
 * account throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using UpdateTransportSpike;

namespace Lorvidex.Updates {
    internal static class PrivateUpdateStorage {
        private const int ERROR_ALREADY_EXISTS=183;
        private const int GenericWrite=0x40000000;
        private const int GenericAll=0x10000000;
        /// <summary>
        /// If the owner or ACL check fails, the handle is disposed and the exception rethrown;
        /// otherwise the caller owns it.
        /// </summary>
        internal static IDisposable OpenExisting(string directory){
            directory=StageFiles.ValidateRoot(directory);
            var held=Lorvidex.InstallStorePrototype.StoreRoot.OpenPayloadSource(directory);
            try{ValidatePrivate(directory);return held;}catch{held.Dispose();throw;}
        }
        internal static IDisposable OpenOrCreate(string directory){
            directory=StageFiles.ValidateRoot(directory);
            var missing=new Stack<string>();
            string existing=directory;
            // Missing names come back out parent first: for C:\a\b\c with only C:\a present, c
            // then b are pushed, so b is created before c.
            while(!Directory.Exists(existing)){
                if(File.Exists(existing))throw new IOException("Update storage is not a directory");
                missing.Push(Path.GetFileName(existing));
                existing=Path.GetDirectoryName(existing);
                if(string.IsNullOrEmpty(existing))throw new IOException("Local update storage parent is missing");
            }
            var held=Lorvidex.InstallStorePrototype.StoreRoot.OpenPayloadSource(existing);
            try{
                string current=existing;
                while(missing.Count>0){
                    current=Path.Combine(current,missing.Pop());
                    CreatePrivate(current);
                    held.HoldExisting(current);
                    ValidatePrivate(current);
                }
                // Runs even when nothing was created, so an existing target is checked too.
                ValidatePrivate(directory);
                var result=held;
                // Clearing held hands the handle to the caller; on any exception it stays set and
                // the finally disposes it.
                held=null;
                return result;
            } finally {if(held!=null)held.Dispose();}
        }
        struct SecurityAttributes {internal int Length;internal IntPtr Descriptor;internal int Inherit;}
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        private static extern bool CreateDirectoryW(string path,ref SecurityAttributes attributes);
        static void CreatePrivate(string directory){
            var security=new DirectorySecurity();
            using(var identity=WindowsIdentity.GetCurrent()){
                security.SetOwner(identity.User);
                // Protection drops inherited entries, so the three full-control rules below, which
                // inherit to subfolders and files, make up the whole list.
                security.SetAccessRuleProtection(isProtected:true,preserveInheritance:false);
                foreach(var sid in new[]{identity.User,new SecurityIdentifier("S-1-5-18"),new SecurityIdentifier("S-1-5-32-544")})
                    security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
            }
            var descriptor=security.GetSecurityDescriptorBinaryForm();
            IntPtr native=Marshal.AllocHGlobal(descriptor.Length);
            // Passing the descriptor to CreateDirectoryW applies the ACL as the folder is made
            // rather than afterwards. An already existing folder is accepted here and left to
            // ValidatePrivate.
            try {Marshal.Copy(descriptor,0,native,descriptor.Length);var attributes=new SecurityAttributes{Length=Marshal.SizeOf(typeof(SecurityAttributes)),Descriptor=native,Inherit=0};if(!CreateDirectoryW(directory,ref attributes)){int error=Marshal.GetLastWin32Error();if(error!=ERROR_ALREADY_EXISTS)throw new IOException("Private update folder creation failed: "+error);}}finally{Marshal.FreeHGlobal(native);}
        }
        static void ValidatePrivate(string directory){
            StageFiles.ValidateRoot(directory);
            var security=Directory.GetAccessControl(directory,AccessControlSections.Owner|AccessControlSections.Access);
            using(var identity=WindowsIdentity.GetCurrent()){
                if(security.GetOwner(typeof(SecurityIdentifier)).Value!=identity.User.Value)throw new InvalidDataException("Update storage is not owned by this user");
                var allowed=new HashSet<string>(StringComparer.Ordinal){identity.User.Value,"S-1-5-18","S-1-5-32-544"};
                const FileSystemRights mutating=FileSystemRights.Write|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership|FileSystemRights.CreateFiles|FileSystemRights.CreateDirectories|FileSystemRights.DeleteSubdirectoriesAndFiles|(FileSystemRights)(GenericWrite|GenericAll);
                // Inherited rules count too; deny rules and grants without any of the mutating
                // rights, such as read-only access for other accounts, are accepted.
                foreach(FileSystemAccessRule rule in security.GetAccessRules(true,true,typeof(SecurityIdentifier)))
                    if(rule.AccessControlType==AccessControlType.Allow&&(rule.FileSystemRights&mutating)!=0&&!allowed.Contains(rule.IdentityReference.Value))throw new InvalidDataException("Update storage is writable by another account");
            }
        }
    }
}
