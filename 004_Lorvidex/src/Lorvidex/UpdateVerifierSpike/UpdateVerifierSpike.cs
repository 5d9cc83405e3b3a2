/*
 * Checks a staged update file against a pinned trust policy and, only if every check passes, hands
 * back a lease that holds the open file. Verify opens the file once, checks its length and SHA-256
 * against the transfer metadata, and reads PE facts from those same bytes. It then asks an
 * ITrustReader for the Authenticode verdict and signer, and matches the signer's key, product,
 * machine and version. Last, it re-reads and re-hashes the file before the lease takes ownership.
 * NativeTrustReader gets the verdict from WinVerifyTrust and takes the pinned key from the signer
 * certificate's DER SubjectPublicKeyInfo.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace Lorvidex.UpdateVerifierSpike {
  public sealed class Verifier {
    private readonly ITrustReader trust;
    /// <summary>
    /// The public constructor uses the Windows trust API. The internal one lets another
    /// ITrustReader supply observations.
    /// </summary>
    public Verifier() : this(new NativeTrustReader()) { }
    internal Verifier(ITrustReader reader) { trust = reader; }

    public VerifiedFileLease Verify(string stageDirectory, string candidatePath, TransferExpectation transfer, TrustPolicy policy) {
      ValidatePolicy(policy, transfer);
      // Policy and transfer values are copied into locals right after validation, and the pin
      // array is cloned. Later changes to the caller's objects cannot affect the checks below.
      string[] signers=(string[])policy.PublisherSpkiSha256.Clone(); string product=policy.ProductName;
      string hash=transfer.Sha256; Version installed=policy.InstalledVersion; Version advertised=transfer.Version;
      long length=transfer.Length; ushort machine=policy.Machine; RevocationMode mode=policy.Revocation;
      HeldFile file=null;
      try {
        file = HeldFile.Open(stageDirectory, candidatePath);
        if(file.Length!=length) throw new Refusal("TransferLengthMismatch");
        byte[] bytesBeforeTrust=file.ReadAll();
        string hashBeforeTrust=VerifiedFileLease.Hash(bytesBeforeTrust);
        // The comparison is ordinal, and ValidatePolicy allows only lowercase hex for the expected
        // hash, so case must match exactly.
        if(!string.Equals(hashBeforeTrust,hash,StringComparison.Ordinal)) throw new Refusal("TransferHashMismatch");
        var facts=PeFacts.Read(bytesBeforeTrust);
        if(!facts.HasEmbeddedSignature) throw new Refusal("NoEmbeddedSignature");
        // The trust reader receives the held file, so the signature check runs on the file this
        // method has open.
        TrustObservation observed=trust.Read(file,mode);
        // The reader must report the same revocation mode that was asked for. Otherwise the
        // verdict was reached under a different policy.
        if(observed==null || observed.Revocation!=mode) throw new Refusal("TrustPolicyMismatch");
        if(observed.NativeStatus!=0) throw new Refusal(NativeTrustReader.Classify(observed.NativeStatus));
        // Any one of the up to eight pins may match. The loop does not stop early, and a null
        // observed key matches nothing because every pin is a validated non-null string.
        bool accepted=false; foreach(var signer in signers) if(string.Equals(signer,observed.PublisherSpkiSha256,StringComparison.Ordinal)) accepted=true;
        if(!accepted) throw new Refusal("PublisherKeyMismatch");
        if(!string.Equals(facts.ProductName,product,StringComparison.Ordinal)) throw new Refusal("ProductMismatch");
        if(facts.Machine!=machine) throw new Refusal("ArchitectureMismatch");
        if(facts.Version.CompareTo(installed)<=0) throw new Refusal("NotNewer");
        if(facts.Version!=advertised) throw new Refusal("AdvertisedVersionMismatch");
        file.AssertIdentity();
        // Runs after all trust checks. Re-hashing the current contents catches bytes that differ
        // from the ones hashed and parsed above.
        if(VerifiedFileLease.Hash(file.ReadAll())!=hashBeforeTrust) throw new Refusal("BytesChanged");
        // Clearing the local hands the open file to the lease, so the finally block does not
        // dispose it. Every refusal path still disposes it.
        var result=new VerifiedFileLease(file,facts,observed,hashBeforeTrust); file=null; return result;
      } finally { if(file!=null) file.Dispose(); }
    }
    private static void ValidatePolicy(TrustPolicy policy,TransferExpectation transfer){
      // At least one and at most eight pins. Each must be exactly 64 lowercase hex characters.
      if(policy==null||policy.PublisherSpkiSha256==null||policy.PublisherSpkiSha256.Length==0) throw new Refusal("SigningNotConfigured");
      if(policy.PublisherSpkiSha256.Length>8)throw new Refusal("InvalidPublisherPolicy");
      foreach(var pinned in policy.PublisherSpkiSha256) if(!IsHash(pinned)) throw new Refusal("InvalidPublisherPolicy");
      if(string.IsNullOrWhiteSpace(policy.ProductName)||policy.ProductName.Length>128||!FourPart(policy.InstalledVersion)||
        (policy.Machine!=0x8664&&policy.Machine!=0xaa64&&policy.Machine!=0x014c)) throw new Refusal("InvalidProductPolicy");
      if(policy.Revocation!=RevocationMode.RequireCachedRevocation&&policy.Revocation!=RevocationMode.OfflineWithoutFreshRevocation) throw new Refusal("RevocationPolicyRequired");
      // The transfer length must be between 1 and 0x10000000 bytes (268,435,456). The advertised
      // version must also be four-part.
      if(transfer==null||!IsHash(transfer.Sha256)||transfer.Length<1||transfer.Length>0x10000000L||!FourPart(transfer.Version))throw new Refusal("InvalidTransferMetadata");
    }
    /// <summary>
    /// System.Version reports missing components as -1, so "1.2" fails here. All four parts must be
    /// present and within 0 to 65535.
    /// </summary>
    internal static bool FourPart(Version version){return version!=null&&version.Major>=0&&version.Major<=65535&&version.Minor>=0&&version.Minor<=65535&&version.Build>=0&&version.Build<=65535&&version.Revision>=0&&version.Revision<=65535;}
    internal static bool IsHash(string value){if(value==null||value.Length!=64)return false;foreach(char c in value)if(!((c>='0'&&c<='9')||(c>='a'&&c<='f')))return false;return true;}
  }
  internal static class Native {
    /// <summary>
    /// Field order and types follow BY_HANDLE_FILE_INFORMATION, so the struct can be filled
    /// directly by GetFileInformationByHandle.
    /// </summary>
    internal struct FileInfo { public uint Attributes; public FileTime Created; public FileTime Accessed; public FileTime Written; public uint Volume; public uint SizeHigh; public uint SizeLow; public uint Links; public uint IndexHigh; public uint IndexLow; }
    internal struct FileTime { public uint Low; public uint High; }
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] internal static extern SafeFileHandle CreateFileW(string name,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
    [DllImport("kernel32.dll",SetLastError=true)] private static extern bool GetFileInformationByHandle(SafeFileHandle file,out FileInfo info);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file,StringBuilder path,uint size,uint flags);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] internal static extern uint GetDriveTypeW(string root);
    /// <summary>
    /// On failure the Win32Exception takes its code from the last Win32 error, which SetLastError
    /// on the import preserves.
    /// </summary>
    internal static FileInfo Information(SafeFileHandle file){FileInfo info;if(!GetFileInformationByHandle(file,out info))throw new Win32Exception();return info;}
    /// <summary>
    /// A return of 0 means failure, and a value at or above the capacity means the path did not
    /// fit. Only local \\?\ paths are accepted and UNC forms are refused. The four-character prefix
    /// is stripped, so \\?\C:\stage\a.exe becomes C:\stage\a.exe.
    /// </summary>
    internal static string FinalPath(SafeFileHandle file){StringBuilder path=new StringBuilder(1024);uint n=GetFinalPathNameByHandleW(file,path,(uint)path.Capacity,0);if(n==0||n>=path.Capacity)throw new Refusal("FinalPathUnavailable");string raw=path.ToString();if(!raw.StartsWith(@"\\?\",StringComparison.Ordinal)||raw.StartsWith(@"\\?\UNC\",StringComparison.OrdinalIgnoreCase))throw new Refusal("FinalPathNotLocal");return raw.Substring(4);}
  }
  internal sealed class NativeTrustReader : ITrustReader {
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] private struct FileInfo { public uint Size; public IntPtr Path,File,Subject; }
    private struct ProviderCertificatePrefix { public uint Size; public IntPtr Certificate; }
    /// <summary>
    /// Field order follows WINTRUST_DATA, and Size is filled in from this layout before each call.
    /// </summary>
    private struct TrustData { public uint Size; public IntPtr Policy,Sip; public uint UI,Revoke,Choice; public IntPtr FileInfo; public uint State; public IntPtr StateData,Url; public uint Flags,Context; public IntPtr SignatureSettings; }
    [DllImport("wintrust.dll",ExactSpelling=true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int WinVerifyTrust(IntPtr window,ref Guid action,ref TrustData data);
    [DllImport("wintrust.dll",ExactSpelling=true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
    [DllImport("wintrust.dll",ExactSpelling=true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provider,uint signer,[MarshalAs(UnmanagedType.Bool)]bool counterSigner,uint counter);
    [DllImport("wintrust.dll",ExactSpelling=true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer,uint certificate);
    /// <summary>
    /// Each allowed mode maps to its own flag set. Any other value is refused, as in
    /// ValidatePolicy.
    /// </summary>
    internal static uint FlagsFor(RevocationMode mode){if(mode==RevocationMode.RequireCachedRevocation)return 0x3080;if(mode==RevocationMode.OfflineWithoutFreshRevocation)return 0x3010;throw new Refusal("RevocationPolicyRequired");}
    /// <summary>
    /// Three specific statuses are reported as unavailable cached revocation data and every other
    /// nonzero status as a trust failure. The hex status is appended for diagnostics.
    /// </summary>
    internal static string Classify(int status){uint raw=unchecked((uint)status);if(raw==0x80092013||raw==0x80092012||raw==0x800b010e)return "CachedRevocationUnavailable:"+raw.ToString("X8");return "SignatureTrustFailed:"+raw.ToString("X8");}

    public TrustObservation Read(HeldFile file,RevocationMode mode){
      uint flags=FlagsFor(mode);
      IntPtr path=Marshal.StringToCoTaskMemUni(file.PathName),infoPtr=IntPtr.Zero; TrustData data=new TrustData();
      Guid action=new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}"); bool verified=false;
      // Both the path and the raw handle of the held file are passed. GC.KeepAlive at the end
      // keeps the owner alive while the handle is in native use.
      try{FileInfo info=new FileInfo{Size=(uint)Marshal.SizeOf(typeof(FileInfo)),Path=path,File=file.Handle.DangerousGetHandle()};
        infoPtr=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfo)));Marshal.StructureToPtr(info,infoPtr,false);
        // verified is set before the call, so the closing call in finally runs even if
        // WinVerifyTrust throws.
        data=new TrustData{Size=(uint)Marshal.SizeOf(typeof(TrustData)),UI=2,Revoke=0,Choice=1,FileInfo=infoPtr,State=1,Flags=flags,Context=1};verified=true;
        int result=WinVerifyTrust(new IntPtr(-1),ref action,ref data);var observed=new TrustObservation{NativeStatus=result,Revocation=mode};
        // A failing status is returned without a signer key. Verify turns it into a refusal
        // through Classify.
        if(result!=0)return observed;
        // Walks from the trust state to the first signer and then to that signer's first chain
        // certificate. Any null step leaves cert null.
        IntPtr provider=WTHelperProvDataFromStateData(data.StateData),signer=provider==IntPtr.Zero?IntPtr.Zero:WTHelperGetProvSignerFromChain(provider,0,false,0),cert=signer==IntPtr.Zero?IntPtr.Zero:WTHelperGetProvCertFromChain(signer,0);
        if(cert==IntPtr.Zero)throw new Refusal("VerifiedSignerUnavailable");
        ProviderCertificatePrefix prefix=(ProviderCertificatePrefix)Marshal.PtrToStructure(cert,typeof(ProviderCertificatePrefix));
        if(prefix.Size<Marshal.SizeOf(typeof(ProviderCertificatePrefix))||prefix.Certificate==IntPtr.Zero)throw new Refusal("VerifiedSignerUnavailable");
        using(var certificate=new X509Certificate2(prefix.Certificate)){
          // The pin is the SHA-256 of the signer certificate's DER SubjectPublicKeyInfo, so it
          // follows the key rather than the whole certificate.
          observed.PublisherSpkiSha256=VerifiedFileLease.Hash(DerSubjectPublicKeyInfo(certificate.RawData));
          observed.SubjectForDiagnosticsOnly=certificate.Subject;
        }
        return observed;
      }finally{try{if(verified){data.State=2;WinVerifyTrust(new IntPtr(-1),ref action,ref data);}}finally{if(infoPtr!=IntPtr.Zero)Marshal.FreeHGlobal(infoPtr);Marshal.FreeCoTaskMem(path);GC.KeepAlive(file);}}
    }
    internal static byte[] DerSubjectPublicKeyInfo(byte[] certificate){
      // ReadDer advances its ref argument to the element's content and returns the element's end.
      // The outer Certificate SEQUENCE must span the whole array, and the inner TBSCertificate
      // must fit inside it.
      int nested=0,functionEnd=ReadDer(certificate,ref nested,0x30),header=nested;
      int certificateEnd=ReadDer(certificate,ref header,0x30);
      if(functionEnd!=certificate.Length||certificateEnd>functionEnd||header>=certificateEnd)throw new Refusal("CertificateDerInvalid");
      int position=header;
      // The optional explicit [0] version element is skipped only when present.
      if(certificate[position]==0xa0){nested=position;position=ReadDer(certificate,ref nested,0xa0);}
      // Skips serialNumber (INTEGER) and then signature, issuer, validity and subject (all
      // SEQUENCEs), in X.509 order. The next element is SubjectPublicKeyInfo.
      foreach(byte tag in new byte[]{2,0x30,0x30,0x30,0x30}){
        nested=position;
        position=ReadDer(certificate,ref nested,tag);
        if(position>=certificateEnd)throw new Refusal("CertificateDerInvalid");
      }
      int subjectPublicKeyInfo=position,next=position;
      int end=ReadDer(certificate,ref next,0x30);if(end>certificateEnd)throw new Refusal("CertificateDerInvalid");
      // The copy keeps the SubjectPublicKeyInfo tag and length bytes, so the full DER element is
      // hashed.
      byte[] result=new byte[end-subjectPublicKeyInfo];Buffer.BlockCopy(certificate,subjectPublicKeyInfo,result,0,result.Length);return result;
    }
    private static int ReadDer(byte[] bytes,ref int content,byte tag){
      // Needs at least a tag and a length byte at the position, and the tag must match.
      if(content<0||content>bytes.Length-2||bytes[content++]!=tag)throw new Refusal("CertificateDerInvalid");
      int length=bytes[content++];
      // Long form allows 1 to 4 length bytes with no leading zero byte. The check before each
      // shift keeps the int from overflowing.
      if((length&0x80)!=0){int n=length&0x7f;length=0;if(n<1||n>4||content>bytes.Length-n||bytes[content]==0)throw new Refusal("CertificateDerInvalid");
        // Long form must encode at least 128, since smaller lengths must use the short form. For
        // example, 30 82 01 0A at offset 0 gives length 266, content at 4 and end at 270.
        for(int i=0;i<n;i++){if(length>0x7fffff)throw new Refusal("CertificateDerInvalid");length=(length<<8)+bytes[content++];}if(length<128)throw new Refusal("CertificateDerInvalid");}
      if(length>bytes.Length-content)throw new Refusal("CertificateDerInvalid");return content+length;
    }
  }
}
