/*
 * Keeps up to 20 named groups of local PDF files in one JSON file inside a chosen local folder,
 * checking both the folder and every field. Read checks the location and the size and strict shape
 * of the file, allows only format version 1, and returns a snapshot with a revision number. Save,
 * Rename, Reorder and Remove all go through Change. Change checks the input, holds an exclusive
 * lock file, reads the store again, compares revisions and applies one edit. It then checks every
 * group again and writes the whole file through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Lorvidex {

internal sealed class SavedGroupPreferences
{
    /// <summary>
    /// These limits apply on both read and write; the JSON cap bounds the serializer, the open file
    /// handle and the bytes about to be written.
    /// </summary>
    internal const int GroupLimit=20, MemberLimit=20, MaximumJsonBytes=1024*1024;
    /// <summary>
    /// The fields stay null only in Empty, which is how Read returns nothing and ValidateLocation
    /// refuses to run.
    /// </summary>
    private readonly string folder,file,lockFile;
    /// <summary>
    /// RecursionLimit 10 matches the nesting depth that JsonShape allows.
    /// </summary>
    private readonly JavaScriptSerializer codec=new JavaScriptSerializer{MaxJsonLength=MaximumJsonBytes,RecursionLimit=10};
    /// <summary>The store before it is set up: it reads as empty and refuses changes.</summary>
    internal static readonly SavedGroupPreferences Empty=new SavedGroupPreferences();
    private SavedGroupPreferences(){}
    internal SavedGroupPreferences(string directory)
    {
        // Blank, relative, UNC-style and URL-style values are rejected before anything on disk is
        // touched.
        if(string.IsNullOrWhiteSpace(directory)||!Path.IsPathRooted(directory)||directory.StartsWith(@"\\")||directory.Contains("://"))throw new IOException("Choose local saved-group storage.");
        // The folder is checked at construction, and again before every read and write, because it
        // can change on disk in between.
        folder=Path.GetFullPath(directory);file=Path.Combine(folder,"groups.json");lockFile=Path.Combine(folder,"groups.lock");ValidateLocation();
    }
    /// <summary>
    /// A missing file or folder gives null, so callers treat it as not yet created rather than as
    /// an error.
    /// </summary>
    private static FileAttributes? Attributes(string path)
    {
        try{return File.GetAttributes(path);}
        catch(FileNotFoundException){return null;}
        catch(DirectoryNotFoundException){return null;}
    }
    private void ValidateLocation()
    {
        if(folder==null)throw new IOException("Saved groups are not available.");
        // A folder on a mapped network drive is rejected even though its path looks local.
        if(new DriveInfo(Path.GetPathRoot(folder)).DriveType==DriveType.Network)throw new IOException("Saved groups need local storage.");
        var parents=new List<string>();
        // The list is built from the folder up to the root and then reversed, so checking starts
        // at the root, e.g. C:\, then C:\Users, then C:\Users\me\prefs.
        for(string current=folder;!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))parents.Add(current);
        parents.Reverse();
        foreach(var path in parents){
            var attributes=Attributes(path);
            // The first missing folder ends the check, because nothing below it exists yet;
            // Directory.CreateDirectory creates those folders later.
            if(attributes==null)break;
            // Every existing folder in the chain must be a real directory, so a junction, a
            // symbolic link or a file standing in the chain is refused.
            if((attributes.Value&FileAttributes.ReparsePoint)!=0||(attributes.Value&FileAttributes.Directory)==0)throw new IOException("Use an ordinary local preference folder.");
        }
        // The store and the lock file may be absent, but when present each must be a plain file.
        foreach(var path in new[]{file,lockFile}){var state=Attributes(path);if(state!=null&&(state.Value&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0)throw new IOException("Linked or invalid saved-group files are not supported.");}
    }
    private static bool Utf8(string value)
    {
        if(value==null)return false;
        try{new UTF8Encoding(false,true).GetByteCount(value);return true;}catch(EncoderFallbackException){return false;}
    }
    /// <summary>
    /// Only lowercase hex is accepted, so an uppercase id fails.
    /// </summary>
    private static bool Id(string value){return value!=null&&value.Length==32&&value.All(ch=>(ch>='0'&&ch<='9')||(ch>='a'&&ch<='f'));}
    private static bool LocalPdf(string value)
    {
        if(!Utf8(value))return false;
        try{
            // The path must already be in full normalized form: "C:\a\..\b.pdf" becomes
            // "C:\b.pdf", does not match, and is rejected. A colon may appear only as the drive
            // colon, and any exception from GetFullPath makes the result false.
            return !string.IsNullOrWhiteSpace(value)&&value.Length<=1024&&!value.Any(char.IsControl)
                   &&Path.IsPathRooted(value)&&!value.StartsWith(@"\\")&&!value.Contains("://")&&value.IndexOf(':',2)<0
                   &&Path.GetFullPath(value).Equals(value,StringComparison.OrdinalIgnoreCase)
                   &&Path.GetExtension(value).Equals(".pdf",StringComparison.OrdinalIgnoreCase);
        }catch(Exception){return false;}
    }
    internal static void ValidateName(string name)
    {
        // Leading or trailing whitespace is rejected rather than trimmed, so the saved name is
        // exactly what was typed.
        if(!Utf8(name)||string.IsNullOrWhiteSpace(name)||name.Length>80||name!=name.Trim()||name.Any(char.IsControl))throw new InvalidDataException("Give this group a name of 1 to 80 characters.");
    }
    internal static void Validate(SavedPdfMember member)
    {
        // The hash must be 64 lowercase hex characters, the size 1 byte to 512 MiB, and the page
        // count 1 to 20000.
        if(member==null||!LocalPdf(member.Path)||member.Hash==null||member.Hash.Length!=64||member.Hash.Any(ch=>(ch<'0'||ch>'9')&&(ch<'a'||ch>'f'))||member.Bytes<=0||member.Bytes>512*1024*1024||member.Pages<1||member.Pages>20000)throw new InvalidDataException("A saved PDF group member is invalid.");
    }
    internal static void Validate(SavedPdfGroup group)
    {
        // Updated holds DateTime ticks and must lie between 0 and DateTime.MaxValue.Ticks.
        if(group==null||!Id(group.Id)||group.Members==null||group.Members.Length<1||group.Members.Length>MemberLimit||group.Updated<0||group.Updated>DateTime.MaxValue.Ticks)throw new InvalidDataException("This saved PDF group is invalid.");
        ValidateName(group.Name);foreach(var member in group.Members)Validate(member);
        // Paths are compared case-insensitively, so C:\A.pdf and c:\a.pdf count as the same
        // member.
        if(group.Members.Select(x=>x.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=group.Members.Length)throw new InvalidDataException("A PDF is listed more than once in this group.");
    }
    /// <summary>
    /// The deep copy is made after validation, so later changes to the caller's object cannot reach
    /// the stored group.
    /// </summary>
    private static SavedPdfGroup Clone(SavedPdfGroup group)
    {Validate(group);return new SavedPdfGroup{Id=group.Id,Name=group.Name,Updated=group.Updated,Members=group.Members.Select(x=>new SavedPdfMember{Path=x.Path,Hash=x.Hash,Bytes=x.Bytes,Pages=x.Pages}).ToArray()};}
    /// <summary>
    /// The key names here must match exactly what ParseMember and ParseGroup require, or written
    /// files would fail to read back.
    /// </summary>
    private static Dictionary<string,object> MemberData(SavedPdfMember member){return new Dictionary<string,object>{{"path",member.Path},{"sha256",member.Hash},{"bytes",member.Bytes},{"pages",member.Pages}};}
    private static Dictionary<string,object> GroupData(SavedPdfGroup group){return new Dictionary<string,object>{{"id",group.Id},{"name",group.Name},{"updated",group.Updated},{"members",group.Members.Select(MemberData).ToArray()}};}
    /// <summary>
    /// The key set must match exactly: a missing key, an extra key or a value that is not an object
    /// all fail.
    /// </summary>
    private static void Keys(Dictionary<string,object> data,params string[] names){if(data==null||data.Count!=names.Length||names.Any(name=>!data.ContainsKey(name)))throw new InvalidDataException("Saved groups use an unsupported format.");}
    private static SavedPdfMember ParseMember(object value)
    {
        var d=value as Dictionary<string,object>;Keys(d,"path","sha256","bytes","pages");
        // JavaScriptSerializer returns int for whole numbers that fit in it, so larger or
        // fractional values arrive as other types and fail here.
        if(!(d["path"] is string)||!(d["sha256"] is string)||!(d["bytes"] is int)||!(d["pages"] is int))throw new InvalidDataException("A saved PDF group member has invalid values.");
        var member=new SavedPdfMember{Path=(string)d["path"],Hash=(string)d["sha256"],Bytes=(int)d["bytes"],Pages=(int)d["pages"]};Validate(member);return member;
    }
    private static SavedPdfGroup ParseGroup(object value)
    {
        var d=value as Dictionary<string,object>;Keys(d,"id","name","updated","members");
        // Updated may also be long, because tick counts go beyond the int range.
        if(!(d["id"] is string)||!(d["name"] is string)||!(d["updated"] is int||d["updated"] is long)||!(d["members"] is object[]))throw new InvalidDataException("A saved PDF group has invalid values.");
        // The member count is checked before any member is parsed.
        var rawMembers=(object[])d["members"];if(rawMembers.Length<1||rawMembers.Length>MemberLimit)throw new InvalidDataException("A saved PDF group has an invalid number of members.");
        var group=new SavedPdfGroup{Id=(string)d["id"],Name=(string)d["name"],Updated=Convert.ToInt64(d["updated"]),Members=rawMembers.Select(ParseMember).ToArray()};Validate(group);return group;
    }
    internal SavedPdfGroupsSnapshot Read()
    {
        // An empty snapshot has revision 0, so the first change must pass 0.
        if(folder==null)return new SavedPdfGroupsSnapshot{Revision=0,Groups=new SavedPdfGroup[0]};
        ValidateLocation();
        if(!File.Exists(file))return new SavedPdfGroupsSnapshot{Revision=0,Groups=new SavedPdfGroup[0]};
        // FileShare.Delete lets a writer replace groups.json while this handle is still reading
        // it.
        using(var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete))
        {
            // The size cap is checked against the open handle, not the path.
            if(stream.Length>MaximumJsonBytes)throw new InvalidDataException("Saved-group storage is too large. Existing data has been kept.");
            // The strict decoder throws on invalid UTF-8 bytes, and encoding detection is off.
            using(var reader=new StreamReader(stream,new UTF8Encoding(false,true),false))
            {
                var text=reader.ReadToEnd();
                // Reject repeated keys before the serializer's dictionaries can silently overwrite them.
                new JsonShape(text,codec).Check();
                var data=codec.DeserializeObject(text) as Dictionary<string,object>;
                Keys(data,"version","revision","groups");
                // The version must be exactly 1, and the revision must be a non-negative int.
                if(!(data["version"] is int)||(int)data["version"]!=1||!(data["revision"] is int)||(int)data["revision"]<0||!(data["groups"] is object[]))throw new InvalidDataException("Saved groups use an unsupported format.");
                var rawGroups=(object[])data["groups"];if(rawGroups.Length>GroupLimit)throw new InvalidDataException("There are too many saved PDF groups.");
                var groups=rawGroups.Select(ParseGroup).ToArray();
                // Ids must match exactly to count as duplicates, while names are compared ignoring
                // case.
                if(groups.Select(x=>x.Id).Distinct().Count()!=groups.Length||groups.Select(x=>x.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=groups.Length)throw new InvalidDataException("Saved PDF groups contain duplicate names or identities.");
                return new SavedPdfGroupsSnapshot{Revision=(int)data["revision"],Groups=groups};
            }
        }
    }
    /// <summary>
    /// Scans the raw text as strict JSON, limits nesting to 10 levels and the total to 10000
    /// values, and throws on any object that repeats a key; it returns nothing.
    /// </summary>
    private sealed class JsonShape
    {
        /// <summary>
        /// Position is the single cursor shared by every scanning method, and nodes counts each
        /// value visited.
        /// </summary>
        private readonly string text;private readonly JavaScriptSerializer codec;private int position,nodes;
        internal JsonShape(string value,JavaScriptSerializer serializer){text=value;codec=serializer;}
        private static void Invalid(){throw new InvalidDataException("Saved groups contain invalid or repeated JSON keys. Existing data has been kept.");}
        private void Space(){while(position<text.Length&&" \r\n\t".IndexOf(text[position])>=0)position++;}
                private bool Take(char value){Space();if(position<text.Length&&text[position]==value){position++;return true;}return false;}
        private void Need(char value){if(!Take(value))Invalid();}
        private string Quoted()
        {
            // Start keeps the opening quote, so the returned substring is a complete JSON string
            // literal the serializer can decode.
            Space();if(position>=text.Length||text[position]!='"')Invalid();int start=position++;
            while(position<text.Length)
            {
                char ch=text[position++];
                if(ch=='"')return text.Substring(start,position-start);
                // RFC 8259 rejects raw control characters inside strings.
                if(ch<' ')Invalid();
                if(ch=='\\')
                {
                    if(position>=text.Length)Invalid();char e=text[position++];
                    if(e=='u'){for(int i=0;i<4;i++){if(position>=text.Length||!Uri.IsHexDigit(text[position]))Invalid();position++;}}
                    else if("\"\\/bfnrt".IndexOf(e)<0)Invalid();
                }
            }
            // Running off the end of the text means the string was never closed.
            Invalid();return null;
        }
        private void Value(int depth)
        {
            // Depth above 10 is rejected, matching the serializer's RecursionLimit.
            if(depth>10||++nodes>10000)Invalid();Space();if(position>=text.Length)Invalid();
            // The 128-character key limit counts the raw literal, quotes and escapes included.
            if(Take('{')){if(Take('}'))return;var seen=new HashSet<string>(StringComparer.Ordinal);while(true){var raw=Quoted();if(raw.Length>128)Invalid();
                // Compare the actual JSON key after escapes, e.g. "\u0076ersion".
                var key=codec.Deserialize<string>(raw);
                if(!seen.Add(key))Invalid();Need(':');Value(depth+1);if(Take('}'))return;Need(',');}}
            if(Take('['))
            {
                if(Take(']'))return;
                while(true){Value(depth+1);if(Take(']'))return;Need(',');}
            }
            // String values are only scanned; repeated keys matter only inside objects.
            if(text[position]=='"'){Quoted();return;}
            // A bare token runs until whitespace or a comma, bracket or brace.
            int start=position;while(position<text.Length&&" \r\n\t,]}".IndexOf(text[position])<0)position++;
            var token=text.Substring(start,position-start);
            // Only true, false, null and JSON numbers pass: "01", "+1" and ".5" fail, while
            // "-0.5e3" is accepted.
            if(token.Length==0||token.Length>128||(token!="true"&&token!="false"&&token!="null"&&!Regex.IsMatch(token,@"^-?(0|[1-9][0-9]*)(\.[0-9]+)?([eE][+-]?[0-9]+)?$")))Invalid();
        }
        /// <summary>
        /// Any content after the top-level value makes the whole text invalid.
        /// </summary>
        internal void Check(){Value(0);Space();if(position!=text.Length)Invalid();}
    }

    /// <summary>
    /// Each public change passes only the arguments its action reads and leaves the rest null.
    /// </summary>
    internal SavedPdfGroupsSnapshot Save(int expectedRevision,SavedPdfGroup group){return Change(expectedRevision,"save",group,null,null,null);}
    internal SavedPdfGroupsSnapshot Rename(int expectedRevision,string id,string name){return Change(expectedRevision,"rename",null,id,name,null);}
    internal SavedPdfGroupsSnapshot Reorder(int expectedRevision,string id,string[] paths){return Change(expectedRevision,"reorder",null,id,null,paths);}
    internal SavedPdfGroupsSnapshot Remove(int expectedRevision,string id){return Change(expectedRevision,"remove",null,id,null,null);}
    private SavedPdfGroupsSnapshot Change(int expectedRevision,string action,SavedPdfGroup group,string id,string name,string[] order)
    {
        // Input is checked before the disk is touched or the lock is taken, and a saved group is
        // replaced by a checked copy.
        if(expectedRevision<0)throw new ArgumentException("Invalid group revision.");if(action=="save")group=Clone(group);else if(!Id(id))throw new InvalidDataException("The selected PDF group is invalid.");
        // The order array is copied after checking, so later edits by the caller cannot change it.
        if(action=="rename")ValidateName(name);if(action=="reorder"){if(order==null||order.Length<1||order.Length>MemberLimit||order.Any(x=>!LocalPdf(x))||order.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=order.Length)throw new InvalidDataException("Choose every group member once in the new order.");order=(string[])order.Clone();}
        // The second check covers the folders that CreateDirectory has just made.
        ValidateLocation();Directory.CreateDirectory(folder);ValidateLocation();
        // The lock file is opened with FileShare.None for the whole read-modify-write, so any
        // other attempt to open it fails until this one is done; the file is never deleted.
        using(var lock_=new FileStream(lockFile,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
        {
            // The store is read again inside the lock, so the revision compared below is current.
            var current=Read();
            // For example, a caller that read revision 4 passes 4; if another window has already
            // written revision 5, this throws and nothing is written.
            if(current.Revision!=expectedRevision)throw new InvalidOperationException("Saved groups changed in another window. Reload before saving; your draft is still here.");
            // This stops the Revision+1 below from overflowing.
            if(current.Revision==int.MaxValue)throw new InvalidDataException("This saved-group history cannot accept another update.");
            var groups=current.Groups.ToList();
            if(action=="save"){
                // Save matches on Id: an existing group is replaced in place, and a new one is
                // added at the end.
                int index=groups.FindIndex(x=>x.Id==group.Id);
                if(index<0){if(groups.Count>=GroupLimit)throw new InvalidDataException("Up to 20 groups can be kept. Remove a group before adding another.");groups.Add(group);}
                else groups[index]=group;
            }else{
                // Read built new objects, so editing target changes only this list.
                var target=groups.FirstOrDefault(x=>x.Id==id);
                if(target==null)throw new InvalidOperationException("This saved group is no longer available. Reload the list.");
                if(action=="remove")groups.Remove(target);
                else if(action=="rename"){target.Name=name;target.Updated=DateTime.UtcNow.Ticks;}
                else{
                    // A reordered list must be a complete permutation of the saved members.
                    if(order.Length!=target.Members.Length||order.Any(path=>!target.Members.Any(x=>x.Path.Equals(path,StringComparison.OrdinalIgnoreCase))))throw new InvalidDataException("Choose every group member once in the new order.");
                    // Members come from the saved entries, so their hash, size, page count and
                    // path casing are kept.
                    target.Members=order.Select(path=>target.Members.First(x=>x.Path.Equals(path,StringComparison.OrdinalIgnoreCase))).ToArray();target.Updated=DateTime.UtcNow.Ticks;
                }
            }
            // Names are checked after the edit, so a save or a rename that clashes with another
            // group's name fails.
            if(groups.Select(x=>x.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=groups.Count)throw new InvalidDataException("Choose a different group name; that name is already used.");
            foreach(var item in groups)Validate(item);
            var updated=new SavedPdfGroupsSnapshot{Revision=current.Revision+1,Groups=groups.ToArray()};
            var bytes=Encoding.UTF8.GetBytes(codec.Serialize(new Dictionary<string,object>{{"version",1},{"revision",updated.Revision},{"groups",updated.Groups.Select(GroupData).ToArray()}}));
            if(bytes.Length>MaximumJsonBytes)throw new InvalidDataException("Saved-group storage is full. Existing groups have been kept.");
            // The temporary name is random and in the same folder, and CreateNew fails rather than
            // overwrite an existing file.
            var temp=Path.Combine(folder,Guid.NewGuid().ToString("N")+".group-tmp");
            // The finally block removes the temporary file if the write or the swap failed.
            try
            {
                // Flush(true) pushes the bytes to disk before the file is swapped in.
                using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
                // The location is checked once more just before the new file is published.
                ValidateLocation();
                // File.Replace is used without a backup when the store exists, and File.Move when
                // it does not.
                if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);
            }
            finally{if(File.Exists(temp))File.Delete(temp);}
            // The caller passes this new revision to its next change.
            return updated;
        }
    }
}
}
