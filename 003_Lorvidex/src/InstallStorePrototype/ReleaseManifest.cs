/*
 * Defines the canonical release manifest for an App+Engine bundle and the byte codec it relies on.
 * The ReleaseManifest constructor validates the version and every file entry, sorts entries by
 * ordinal path, encodes them with Codec and hashes the encoding. Parse runs the reverse path: it
 * checks the SHA-256 of the raw bytes against an expected hash before decoding, rebuilds the
 * manifest through the same constructor and requires the bytes to equal the canonical re-encoding.
 * Codec writes manifest and activation records as fixed-order JSON in strict UTF-8, and supplies
 * lowercase hex SHA-256 and bounded stream reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Lorvidex.InstallStorePrototype {
/// <summary>One canonical App+Engine release file record.</summary>
public sealed class ReleaseFile
{ public readonly string Path, Sha256; public readonly long Length; public ReleaseFile(string path,long length,string sha256){Path=path;Length=length;Sha256=sha256;} }

/// <summary>The only complete exact bundle contract accepted by the store spike.</summary>
public sealed class ReleaseManifest
{ internal const string ManifestName=".lorvidex-release.json"; readonly ReleaseFile[] files; readonly byte[] encoded;
    /// <summary>
    /// MaximumBytes caps both the encoded manifest built here and the raw bytes accepted by Parse.
    /// </summary>
    public readonly string Version,Sha256; public readonly long TotalBytes; internal const int MaximumBytes=4194304;
    /// <summary>
    /// Both properties return clones of the arrays, so callers cannot reorder or overwrite the
    /// sorted entries or the bytes that Sha256 was computed from.
    /// </summary>
    public ReleaseFile[] Files { get{ return (ReleaseFile[])files.Clone(); } } public byte[] Bytes{ get{ return (byte[])encoded.Clone(); } }
    public ReleaseManifest(string version,IEnumerable<ReleaseFile> entries)
    { System.Version parsed; if(!System.Version.TryParse(version,out parsed) || !Lorvidex.UpdateVerifierSpike.Verifier.FourPart(parsed) || parsed.ToString()!=version) throw new InvalidDataException("Canonical four-part version required"); Version=version;
      // Take(5001) stops enumerating one past the limit, so an oversized sequence is caught
      // without reading all of it; at least two entries are needed for the two fixed executables.
      if(entries==null)throw new ArgumentNullException("entries"); files=entries.Take(5001).ToArray(); if(files.Length<2||files.Length>5000)throw new InvalidDataException("Manifest file count limit");
      var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total=0;
      // Paths are forward-slash relative, at most 200 characters, not the manifest's own name, and
      // unique ignoring case, so "A.dll" and "a.dll" collide.
      foreach(var f in files){ if(f==null||string.IsNullOrEmpty(f.Path)||f.Path.Length>200||f.Path.IndexOf('\\')>=0||f.Path.StartsWith("/",StringComparison.Ordinal)||string.Equals(f.Path,ManifestName,StringComparison.OrdinalIgnoreCase)
          ||f.Length<0||f.Length>268435456||!Lorvidex.UpdateVerifierSpike.Verifier.IsHash(f.Sha256)||!names.Add(f.Path)) throw new InvalidDataException("Invalid manifest entry");
        // Each segment must be non-empty, must not be . or .., must not end in a dot or a space,
        // and must hold no invalid filename character.
        foreach(string s in f.Path.Split('/')){ if(s.Length==0||s=="."||s==".."||s.EndsWith(".",StringComparison.Ordinal)||s.EndsWith(" ",StringComparison.Ordinal)||s.IndexOfAny(Path.GetInvalidFileNameChars())>=0) throw new InvalidDataException("Unsafe manifest filename");
          // Reserved device names are matched on the part before the first dot, so "aux.tar.gz"
          // and "com1.txt" are refused while "console.log" passes; COM and LPT count only with a
          // fourth character of 1–9 or a superscript 1–3.
          string root=s.Split('.')[0].ToUpperInvariant(); if(root=="CON"||root=="PRN"||root=="AUX"||root=="NUL"||root=="CONIN$"||root=="CONOUT$"||
              (root.StartsWith("COM",StringComparison.Ordinal)||root.StartsWith("LPT",StringComparison.Ordinal))&&root.Length==4&&"123456789¹²³".IndexOf(root[3])>=0) throw new InvalidDataException("Reserved manifest filename"); }
        // Checked arithmetic turns overflow into an OverflowException instead of a wrapped total.
        total=checked(total+f.Length); if(total>1073741824) throw new InvalidDataException("Manifest total size limit"); }
      if(!names.Contains("Lorvidex.exe")||!names.Contains("engine/Lorvidex.Core.exe")) throw new InvalidDataException("Fixed application and worker required");
      // Every ancestor of each path is looked up among the file names, so a file named "engine"
      // beside "engine/Lorvidex.Core.exe" is rejected.
      foreach(string path in names){ string parent=path; while(parent.Contains("/")){ parent=parent.Substring(0,parent.LastIndexOf('/')); if(names.Contains(parent)) throw new InvalidDataException("Manifest file/directory collision"); } }
      // Ordinal sorting makes the encoding independent of input order, which the byte comparison
      // in Parse depends on.
      Array.Sort(files,(a,b)=>StringComparer.Ordinal.Compare(a.Path,b.Path)); TotalBytes=total; encoded=Codec.Encode(new ManifestData { Schema=1, Version=Version,
          Files=files.Select(f=>new FileData { Path=f.Path,Length=f.Length,Sha256=f.Sha256 }).ToArray()}); if(encoded.Length>MaximumBytes) throw new InvalidDataException("Encoded manifest size limit"); Sha256=Codec.Hash(encoded); }
    /// <summary>
    /// The hash of the raw bytes is checked before any decoding, so content not matching
    /// expectedHash is never deserialized.
    /// </summary>
    internal static ReleaseManifest Parse(byte[] bytes, string expectedHash)
    { if(bytes==null||bytes.Length<1||bytes.Length>MaximumBytes||!Lorvidex.UpdateVerifierSpike.Verifier.IsHash(expectedHash)||Codec.Hash(bytes)!=expectedHash) throw new InvalidDataException("Manifest identity mismatch");
      var data=Codec.Decode<ManifestData>(bytes); if(data==null||data.Schema!=1||data.Files==null) throw new InvalidDataException("Manifest schema mismatch");
      // Null entries are passed through as null so the constructor rejects them, and every entry,
      // size and collision rule applies to parsed data as well.
      var manifest=new ReleaseManifest(data.Version,data.Files.Select(f=>f==null?null:new ReleaseFile(f.Path,f.Length,f.Sha256)));
      // Extra whitespace, a different key order or an unsorted file list makes the bytes differ
      // from the canonical encoding, and the manifest is rejected.
      if(!bytes.SequenceEqual(manifest.encoded)) throw new InvalidDataException("Noncanonical manifest"); return manifest; }
}
sealed class FileData { public string Path,Sha256; public long Length; }
sealed class ManifestData { public int Schema; public string Version; public FileData[] Files; }
sealed class ActivationData { public int Schema; public int Sequence; public string Version,Directory,ManifestSha256,PreviousSha256;}
internal static class Codec {
    internal static byte[] Encode(object value) {
        // Decode uses the same length and recursion limits.
        var serializer=new JavaScriptSerializer(){MaxJsonLength=4194304,RecursionLimit=12};
        string json;
        // Manifest JSON is built by hand so that key order and integer formatting are fixed, while
        // strings still go through the serializer for escaping.
        if(value is ManifestData data) {
            var text=new System.Text.StringBuilder("{\"Schema\":").Append(Integer(data.Schema)).Append(",\"Version\":")
                .Append(serializer.Serialize(data.Version)).Append(",\"Files\":");
            if(data.Files==null) text.Append("null");
            else {
                text.Append('[');
                for(var index=0;index<data.Files.Length;index++) {
                    if(index!=0) text.Append(',');
                    var file=data.Files[index];
                    if(file==null) text.Append("null");
                    else text.Append("{\"Path\":").Append(serializer.Serialize(file.Path)).Append(",\"Sha256\":")
                        .Append(serializer.Serialize(file.Sha256)).Append(",\"Length\":").Append(Integer(file.Length)).Append('}');
                }
                text.Append(']');
            }
            json=text.Append('}').ToString();
        } else if(value is ActivationData activation) json="{\"Schema\":"+Integer(activation.Schema)+",\"Sequence\":"+
            Integer(activation.Sequence)+",\"Version\":"+serializer.Serialize(activation.Version)+",\"Directory\":"+
            serializer.Serialize(activation.Directory)+",\"ManifestSha256\":"+serializer.Serialize(activation.ManifestSha256)+",\"PreviousSha256\":"+
            serializer.Serialize(activation.PreviousSha256)+"}";
        else json=serializer.Serialize(value);
        // The encoder writes strict UTF-8 without a BOM, and its throwing mode rejects strings
        // holding unpaired surrogates.
        return new UTF8Encoding(false,true).GetBytes(json);
    }
    /// <summary>
    /// Invariant culture keeps the text independent of the current locale.
    /// </summary>
    static string Integer(long value)
    { return value.ToString(CultureInfo.InvariantCulture); }
    /// <summary>
    /// The throwing decoder rejects invalid UTF-8 rather than substituting replacement characters.
    /// </summary>
    internal static T Decode<T>(byte[] bytes)
    { return new JavaScriptSerializer(){MaxJsonLength=4194304,RecursionLimit=12}.Deserialize<T>(new UTF8Encoding(false,true).GetString(bytes)); }
    /// <summary>
    /// Yields 64 lowercase hex characters, the form compared against manifest and expected hashes.
    /// </summary>
    internal static string Hash(byte[] bytes) { using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// Rewinds first, so the stream must be seekable, and the hash always covers it from the start.
    /// </summary>
    internal static string Hash(Stream file) { file.Position=0; using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// Rejects empty streams and streams longer than limit before allocating the buffer.
    /// </summary>
    internal static byte[] Read(Stream file, int limit) { if(file.Length<1||file.Length>limit)throw new InvalidDataException("Metadata size limit"); var bytes=new byte[(int)file.Length];
        // Read may return fewer bytes than asked, so it loops; a zero return before the buffer is
        // full means the stream ended early.
        for(int offset=0;offset<bytes.Length;){ int read=file.Read(bytes,offset,bytes.Length-offset); if(read==0)throw new EndOfStreamException(); offset+=read; } return bytes; }
}
}
