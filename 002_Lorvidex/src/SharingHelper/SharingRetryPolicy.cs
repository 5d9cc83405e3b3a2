/*
 * Decides whether Task Scheduler XML and firewall rule settings match exactly what this
 * installation would create, and it builds and validates a small consent-flag JSON. ExactTask
 * parses the XML with DTDs and external resolution disabled, then checks element counts,
 * principal, trigger, action paths and settings against fixed values, rejecting anything missing
 * or extra. Paths match only as drive-rooted absolute paths without environment variables. The
 * flag must follow one rigid JSON layout, and its acceptance time must not lie in the future.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;

namespace Lorvidex.SharingHelper {
internal static class SharingRetryPolicy {
private const string TaskNamespace="http://schemas.microsoft.com/windows/2004/02/mit/task";
internal static bool ExactTask(string xml,SharingHelperPaths paths,string arguments,string sid,string account){
// Empty XML, or XML over 65536 characters, is rejected before parsing, and the reader enforces the
// same cap.
if(xml==null||xml.Length==0||xml.Length>65536)return false;
try{var doc=new XmlDocument();doc.XmlResolver=null;using(var reader=XmlReader.Create(new StringReader(xml),new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=65536})){doc.Load(reader);}
if(doc.DocumentElement==null||doc.DocumentElement.LocalName!="Task"||doc.DocumentElement.NamespaceURI!=TaskNamespace)return false;
var ns=new XmlNamespaceManager(doc.NameTable);ns.AddNamespace("t",TaskNamespace);
// Each section must occur exactly once with no extra children. The Principal must have exactly
// three child elements, so UserId, LogonType and RunLevel checked below are the only ones allowed.
if(
Count(doc,ns,"/t:Task/t:Principals")!=1||Count(doc,ns,"/t:Task/t:Actions")!=1||Count(doc,ns,"/t:Task/t:Triggers")!=1||Count(doc,ns,"/t:Task/t:Settings")!=1||
Count(doc,ns,"/t:Task/t:Principals/t:Principal")!=1||Count(doc,ns,"/t:Task/t:Principals/*")!=1||Count(doc,ns,"/t:Task/t:Principals/t:Principal/*")!=3||
Count(doc,ns,"/t:Task/t:Actions/*")!=1||Count(doc,ns,"/t:Task/t:Triggers/*")!=1)return false;

if(!Equal(doc,ns,"/t:Task/t:Principals/t:Principal/t:UserId",sid,true)||!Equal(doc,ns,"/t:Task/t:Principals/t:Principal/t:LogonType","InteractiveToken",false)||
!Equal(doc,ns,"/t:Task/t:Principals/t:Principal/t:RunLevel","HighestAvailable",false))return false;
var principal=doc.SelectSingleNode("/t:Task/t:Principals/t:Principal",ns);
var actions=doc.SelectSingleNode("/t:Task/t:Actions",ns);
// The action's Context must name this principal's id, which ties the command to the checked
// account and run level.
if(principal.Attributes["id"]==null||actions.Attributes["Context"]==null||principal.Attributes["id"].Value!=actions.Attributes["Context"].Value)return false;
var trigger=Value(doc,ns,"/t:Task/t:Triggers/t:LogonTrigger/t:UserId");
// The logon trigger's user may be given either as the SID or as the account name, compared
// case-insensitively.
if(!string.Equals(trigger,sid,StringComparison.OrdinalIgnoreCase)&&!string.Equals(trigger,account,StringComparison.OrdinalIgnoreCase))return false;
if(!Equal(doc,ns,"/t:Task/t:Triggers/t:LogonTrigger/t:Enabled","true",false)||Count(doc,ns,"/t:Task/t:Triggers/t:LogonTrigger/t:Repetition")!=0||
Count(doc,ns,"/t:Task/t:Triggers/t:LogonTrigger/t:Delay")!=0)return false;
// SamePath rejects any path containing '%', so a command written with environment variables fails
// even if it would expand to the right file.
if(!SamePath(Value(doc,ns,"/t:Task/t:Actions/t:Exec/t:Command"),paths.PeerdExe)||
!SamePath(Value(doc,ns,"/t:Task/t:Actions/t:Exec/t:WorkingDirectory"),paths.ComponentRoot)||
!Equal(doc,ns,"/t:Task/t:Actions/t:Exec/t:Arguments",arguments,false))return false;
string[] settings=new string[]{"AllowStartOnDemand","Enabled","MultipleInstancesPolicy","DisallowStartIfOnBatteries","StopIfGoingOnBatteries","ExecutionTimeLimit"};
string[] expected=new string[]{"true","true","IgnoreNew","false","false","PT0S"};
// Each setting must appear once with its paired value, for example MultipleInstancesPolicy must be
// IgnoreNew and ExecutionTimeLimit must be PT0S.
for(int i=0;i<settings.Length;i++)if(!Equal(doc,ns,"/t:Task/t:Settings/t:"+settings[i],expected[i],false))return false;
return Equal(doc,ns,"/t:Task/t:Settings/t:IdleSettings/t:StopOnIdleEnd","false",false)&&
Equal(doc,ns,"/t:Task/t:Settings/t:IdleSettings/t:RestartOnIdle","false",false);
}catch(Exception e){if(e is XmlException||e is ArgumentException||e is NotSupportedException)return false;throw;}
}
private static int Count(XmlDocument d,XmlNamespaceManager ns,string path){return d.SelectNodes(path,ns).Count;}
private static string Value(XmlDocument d,XmlNamespaceManager ns,string path){
// Zero matches or several matches both give null, so Equal treats absence and duplicates as a
// mismatch for any non-null expected value.
XmlNodeList values=d.SelectNodes(path,ns); return values.Count==1?values[0].InnerText:null;
}
private static bool Equal(XmlDocument d,XmlNamespaceManager ns,string path,string value,bool folded){
return string.Equals(Value(d,ns,path),value,folded?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal);
}
internal static bool SamePath(string actual,string expected){
if(!LocalAbsolute(actual)||!LocalAbsolute(expected)||actual.IndexOf('%')>=0)return false;
// For example, "C:/App/../App/peer.exe" and "c:\app\peer.exe" normalise to the same full path and
// compare equal.
try{return string.Equals(Path.GetFullPath(actual),Path.GetFullPath(expected),StringComparison.OrdinalIgnoreCase);}
catch(Exception e){if(e is ArgumentException||e is NotSupportedException||e is PathTooLongException)return false;throw;}
}
private static bool LocalAbsolute(string path){
// Requires a drive letter, a colon and a slash, so UNC, relative and drive-relative paths like
// "C:x" fail.
return path!=null&&path.Length>=3&&((path[0]>='A'&&path[0]<='Z')||(path[0]>='a'&&path[0]<='z'))&&path[1]==':'&&(path[2]=='\\'||path[2]=='/');
}
internal static bool ValidFlag(byte[] raw,DateTimeOffset now){
if(raw==null||raw.Length==0||raw.Length>2048)return false;
// The throwing UTF-8 decoder turns any invalid byte sequence into a false result instead of
// substituted characters.
string text; try{text=new UTF8Encoding(false,true).GetString(raw);}catch(DecoderFallbackException){return false;}
string expected="lorvidex-us-sharing-2026-09-11-v1";
// Whitespace is allowed only between tokens, the three keys must appear in this order, and no
// other fields may appear.
var match=Regex.Match(text,"\\A[ \\t\\r\\n]*\\{[ \\t\\r\\n]*\"enabled\"[ \\t\\r\\n]*:[ \\t\\r\\n]*true[ \\t\\r\\n]*,[ \\t\\r\\n]*\"consent_version\"[ \\t\\r\\n]*:[ \\t\\r\\n]*\""+Regex.Escape(expected)+"\"[ \\t\\r\\n]*,[ \\t\\r\\n]*\"accepted_at\"[ \\t\\r\\n]*:[ \\t\\r\\n]*\"([0-9TZ:-]+)\"[ \\t\\r\\n]*\\}[ \\t\\r\\n]*\\z",RegexOptions.CultureInvariant);
DateTimeOffset at;
// The captured text must be an exact second-precision UTC timestamp ending in Z, no later than now
// and with a year of at least 2020.
return match.Success&&DateTimeOffset.TryParseExact(match.Groups[1].Value,"yyyy-MM-ddTHH:mm:ss'Z'",CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out at)&&at<=now&&at.Year>=2020;
}
internal static byte[] NewFlag(DateTimeOffset now){
// Writes the layout ValidFlag matches, compact and followed by a newline, which the pattern's
// trailing whitespace allows.
return new UTF8Encoding(false).GetBytes("{\"enabled\":true,\"consent_version\":\"lorvidex-us-sharing-2026-09-11-v1\",\"accepted_at\":\""+now.ToString("yyyy-MM-ddTHH:mm:ss'Z'",CultureInfo.InvariantCulture)+"\"}\n");
}
/// <summary>
/// 0x80070002 is the HRESULT form of Win32 ERROR_FILE_NOT_FOUND.
/// </summary>
internal static bool IsMissingTask(int hresult){return hresult==unchecked((int)0x80070002);}
internal static bool ExactRule(SharingHelperPaths paths,string application,int protocol,int direction,int action,int profiles,
string remote,string local,string localPorts,string remotePorts,string interfaces,string service,bool edge){
const string relay="203.0.113.10";
// The remote address is accepted as a bare host or with a /32 or full-mask suffix. Local address
// and both port fields must be "*" or empty, and the service name must be empty.
return SamePath(application,paths.PeerExe)&&protocol==17&&direction==1&&action==1&&profiles==int.MaxValue&&
(remote==relay||remote==relay+"/32"||remote==relay+"/255.255.255.255")&&Any(local)&&Any(localPorts)&&Any(remotePorts)&&
string.Equals(interfaces,"All",StringComparison.OrdinalIgnoreCase)&&string.IsNullOrEmpty(service)&&!edge;
}
private static bool Any(string value){return value=="*"||value=="";}
}}
