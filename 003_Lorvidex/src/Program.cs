/*
 * Starts the WPF application and keeps a small store of reading positions for PDF files. Main
 * fixes the thread culture, turns unhandled UI exceptions into a message box and opens the main
 * window. ReadingPlacePreferences keeps up to 20 ReadingPlace records, newest first, in
 * places.json inside one local folder. Read parses and validates the whole file, while Change
 * takes an exclusive lock file, rereads the list, edits it and writes a new file through a
 * temporary copy. Both recheck the folder before touching it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
namespace Lorvidex {
 /// <summary>
 /// Setting Handled keeps the application running after a failed action instead of ending it; the
 /// en-US culture fixes number and date formatting on the UI thread.
 /// </summary>
 public static class Program { [STAThread] public static void Main(string[] args){Thread.CurrentThread.CurrentCulture=CultureInfo.GetCultureInfo("en-US");var app=new Application();app.DispatcherUnhandledException+=(s,e)=>{MessageBox.Show("Lorvidex could not finish this action. Your original file is unchanged.\n\n"+e.Exception.Message,"Lorvidex");e.Handled=true;};app.Run(new MainWindow(args));}}
 internal sealed class ReadingPlace{internal string Path;internal string Hash;internal int Bytes,Page;internal double Zoom,X,Y;internal bool FitWidth,Continuous;internal long Updated;}
 internal sealed class ReadingPlacePreferences{
  const int Limit=20;
  const int MaximumJsonBytes=131072;
  readonly string folder,file,lockFile;
  readonly JavaScriptSerializer codec=new JavaScriptSerializer{MaxJsonLength=131072,RecursionLimit=8};
  /// <summary>The store before it is set up: it reads as empty and refuses changes.</summary>
  internal static readonly ReadingPlacePreferences Empty=new ReadingPlacePreferences();
  ReadingPlacePreferences(){}
  internal ReadingPlacePreferences(string directory){
   // Rejects blank, relative, UNC and URL-style folders before any disk access; ValidateLocation
   // then checks what actually exists.
   if(string.IsNullOrWhiteSpace(directory)||!Path.IsPathRooted(directory)||directory.StartsWith(@"\\")||directory.Contains("://"))throw new IOException("Choose local reading-place storage.");
   folder=Path.GetFullPath(directory);file=Path.Combine(folder,"places.json");lockFile=Path.Combine(folder,"places.lock");
   ValidateLocation();
  }
  static FileAttributes? Attributes(string path){try{return File.GetAttributes(path);}catch(FileNotFoundException){return null;}catch(DirectoryNotFoundException){return null;}}
  void ValidateLocation(){
   if(folder==null)throw new IOException("Reading places are not available.");
   if(new DriveInfo(Path.GetPathRoot(folder)).DriveType==DriveType.Network)throw new IOException("Reading places need local storage.");
   var parts=new List<string>();
   // Walks from the drive root downward and stops at the first component that does not exist yet,
   // so a folder not yet created passes; every existing level must be a plain directory, not a
   // reparse point.
   for(string current=folder;!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))parts.Add(current);
   parts.Reverse();
   foreach(string part in parts){
    var attributes=Attributes(part);
    if(attributes==null)break;
    if((attributes.Value&FileAttributes.ReparsePoint)!=0||(attributes.Value&FileAttributes.Directory)==0)throw new IOException("Use an ordinary local preference folder.");
   }
   foreach(string path in new[]{file,lockFile}){
    var attributes=Attributes(path);
    if(attributes!=null&&(attributes.Value&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0)throw new IOException("Linked or invalid reading-place files are not supported.");
   }
  }
  /// <summary>
  /// The strict encoder throws on unpaired surrogates, which counts as invalid. The path must also
  /// equal its own full path ignoring case, so it is drive-qualified and already normalized, with
  /// no colon after the drive letter and a .pdf extension; any exception from the path calls also
  /// yields false.
  /// </summary>
  static bool LocalName(string value){if(value==null)return false;try{new UTF8Encoding(false,true).GetByteCount(value);}catch(EncoderFallbackException){return false;}try{return!string.IsNullOrWhiteSpace(value)&&value.Length<=1024&&!value.Any(char.IsControl)&&Path.IsPathRooted(value)&&!value.StartsWith(@"\\")&&!value.Contains("://")&&value.IndexOf(':',2)<0&&Path.GetFullPath(value).Equals(value,StringComparison.OrdinalIgnoreCase)&&Path.GetExtension(value).Equals(".pdf",StringComparison.OrdinalIgnoreCase);}catch(Exception){return false;}}
  static bool Finite(double value){return!double.IsNaN(value)&&!double.IsInfinity(value);}
  internal static void Validate(ReadingPlace place){
   // Hash must be 64 lowercase hexadecimal characters; Bytes runs from 1 to 512 MiB, Page from 0
   // to 19999, Zoom from 0.5 to 3, X and Y from 0 to 1, and Updated within the tick range of
   // DateTime.
   if(place==null||!LocalName(place.Path)||place.Hash==null||place.Hash.Length!=64||place.Hash.Any(ch=>!((ch>='0'&&ch<='9')||(ch>='a'&&ch<='f')))||place.Bytes<=0||place.Bytes>512*1024*1024||place.Page<0||place.Page>=20000||!Finite(place.Zoom)||place.Zoom<.5||place.Zoom>3||!Finite(place.X)||!Finite(place.Y)||place.X<0||place.X>1||place.Y<0||place.Y>1||place.Updated<0||place.Updated>DateTime.MaxValue.Ticks)throw new InvalidDataException("A saved reading place is invalid.");
  }
  static Dictionary<string,object> Data(ReadingPlace p){return new Dictionary<string,object>{{"path",p.Path},{"sha256",p.Hash},{"bytes",p.Bytes},{"page",p.Page},{"zoom",p.Zoom},{"x",p.X},{"y",p.Y},{"fit_width",p.FitWidth},{"continuous",p.Continuous},{"updated",p.Updated}};}
  static bool Number(object value){return value is int||value is long||value is double||value is decimal;}
  static ReadingPlace Parse(Dictionary<string,object> d){
   string[] names={"path","sha256","bytes","page","zoom","x","y","fit_width","continuous","updated"};
   // Requires exactly the ten keys Data writes. JavaScriptSerializer picks the numeric type from
   // the text, so zoom, x and y may come back as whole or fractional types and a small updated
   // value as int, while bytes and page must be int.
   if(d==null||d.Count!=names.Length||names.Any(name=>!d.ContainsKey(name))||!(d["path"] is string)||!(d["sha256"] is string)||!(d["bytes"] is int)||!(d["page"] is int)||!Number(d["zoom"])||!Number(d["x"])||!Number(d["y"])||!(d["fit_width"] is bool)||!(d["continuous"] is bool)||!(d["updated"] is long||d["updated"] is int))throw new InvalidDataException("Saved reading places use an invalid format.");
   var place=new ReadingPlace{Path=(string)d["path"],Hash=(string)d["sha256"],Bytes=(int)d["bytes"],Page=(int)d["page"],Zoom=Convert.ToDouble(d["zoom"]),X=Convert.ToDouble(d["x"]),Y=Convert.ToDouble(d["y"]),FitWidth=(bool)d["fit_width"],Continuous=(bool)d["continuous"],Updated=Convert.ToInt64(d["updated"])};
   Validate(place);return place;
  }
  internal ReadingPlace[] Read(){
   if(folder==null)return new ReadingPlace[0];
   ValidateLocation();
   if(!File.Exists(file))return new ReadingPlace[0];
   using(var input=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete)){
    // The size cap is checked before any text is read, and strict UTF-8 turns invalid bytes into
    // an exception.
    if(input.Length>131072)throw new InvalidDataException("Saved reading places are too large.");
    using(var reader=new StreamReader(input,new UTF8Encoding(false,true))){
     var data=codec.DeserializeObject(reader.ReadToEnd()) as Dictionary<string,object>;
     if(data==null||data.Count!=2||!data.ContainsKey("version")||!(data["version"] is int)||(int)data["version"]!=1||!data.ContainsKey("places")||!(data["places"] is object[]))throw new InvalidDataException("Saved reading places use an unsupported format.");
     var rows=(object[])data["places"];if(rows.Length>Limit)throw new InvalidDataException("There are too many saved reading places.");
     // A row that is not an object reaches Parse as null and is rejected there, so one bad row
     // fails the whole read.
     var places=rows.Select(row=>Parse(row as Dictionary<string,object>)).ToArray();
     if(places.Select(p=>p.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=places.Length)throw new InvalidDataException("Saved reading places contain duplicate files.");
     return places;
    }
   }
  }
  internal ReadingPlace[] Change(string action,ReadingPlace place=null,string path=null){
   if(action!="keep"&&action!="remove"&&action!="clear")throw new ArgumentException("Unknown reading-place action.");
   if(action=="keep")Validate(place);
   if(action=="remove"&&!LocalName(path))throw new ArgumentException("Invalid reading-place path.");
   ValidateLocation();Directory.CreateDirectory(folder);ValidateLocation();
   // Opening the lock file with FileShare.None serializes writers across processes, and a second
   // writer gets an IOException instead of waiting. Rereading inside the lock keeps another
   // writer's latest change.
   using(var handle=new FileStream(lockFile,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
    var places=Read().ToList();
    if(action=="clear")places.Clear();
    else if(action=="remove")places.RemoveAll(p=>p.Path.Equals(path,StringComparison.OrdinalIgnoreCase));
    else{places.RemoveAll(p=>p.Path.Equals(place.Path,StringComparison.OrdinalIgnoreCase));places.Insert(0,place);if(places.Count>Limit)places.RemoveRange(Limit,places.Count-Limit);}
    byte[] body=Encoding.UTF8.GetBytes(codec.Serialize(new Dictionary<string,object>{{"version",1},{"places",places.Select(Data).ToArray()}}));
    if(body.Length>MaximumJsonBytes)throw new InvalidDataException("Saved reading places are too large.");
    // The random name with CreateNew never overwrites an existing file, and Flush(true) forces the
    // bytes to disk before the swap.
    string temporary=Path.Combine(folder,Guid.NewGuid().ToString("N").Substring(0,8)+".t");
    try{
     using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(body,0,body.Length);output.Flush(true);}
     ValidateLocation();
     // File.Replace swaps the new content over the existing file, and Move covers the first save;
     // the finally removes the temporary file if either step failed.
     if(File.Exists(file))File.Replace(temporary,file,null);else File.Move(temporary,file);
    }finally{if(File.Exists(temporary))File.Delete(temporary);}
    return places.ToArray();
   }
  }
 }
}
