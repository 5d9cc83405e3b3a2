/*
 * Looks up, verifies, registers, deletes and starts a Windows logon task, and finds or creates one
 * inbound firewall rule, both under the fixed name "Lorvidex Connection Sharing", driving Task
 * Scheduler and Windows Firewall through late-bound COM. The constructor connects to the
 * scheduler's root folder and fetches the firewall rule collection. Those four objects are held
 * until Dispose releases them. Every object creation, property access and method call goes through
 * the reflection helpers at the bottom, and the exact-shape checks are handed to
 * SharingRetryPolicy. A COM object returned to a caller is the caller's to pass to Release.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Lorvidex.SharingHelper {
internal sealed class SharingRetryWindows:IDisposable {
object scheduler,folder,firewall,rules;
internal SharingRetryWindows(){
// If any step fails, Dispose releases the objects already obtained before the exception
// propagates, and Release skips the fields that are still null.
try{scheduler=Create("Schedule.Service");Call(scheduler,"Connect");folder=Call(scheduler,"GetFolder","\\");firewall=Create("HNetCfg.FwPolicy2");rules=Get(firewall,"Rules");}
catch{Dispose();throw;}
}
internal object FindTask(){
try{return Call(folder,"GetTask","Lorvidex Connection Sharing");}
catch(COMException e){if(SharingRetryPolicy.IsMissingTask(e.ErrorCode))return null;throw;}
}
internal bool ExactTask(object task,SharingHelperPaths paths,string arguments,string sid,string account){
return task!=null&&SharingRetryPolicy.ExactTask(Text(Get(task,"Xml")),paths,arguments,sid,account);
}
internal object CreateTask(string xml,string sid){
// Per the Task Scheduler API, flag 2 creates only, so registration fails if the name is already
// taken. Logon type 3 is an interactive token, matching the InteractiveToken logon type that
// ExactTask demands.
return Call(folder,"RegisterTask","Lorvidex Connection Sharing",xml,2,sid,null,3,null);
}
internal void DeleteTask(){Call(folder,"DeleteTask","Lorvidex Connection Sharing",0);}
internal void RequestStart(object task){
// The one-element array passes a single null parameter to Run. The returned running-task object
// serves only as acknowledgement and is released straight away.
object running=Call(task,"Run",new object[1]);
if(running==null)throw new InvalidOperationException("Windows returned no start-request acknowledgement.");
Release(running);
}
internal static bool Enabled(object rule){return Bool(Get(rule,"Enabled"));}
internal object InspectFirewall(SharingHelperPaths paths){
object found=null;int count=0;
try{
foreach(object rule in (IEnumerable)rules){
bool keep=false;
try{
// More than 4096 rules aborts the scan instead of returning an answer based on part of the list.
if(++count>4096)throw new InvalidOperationException("The Windows firewall rule list could not be checked within its limit.");
if(!string.Equals(Text(Get(rule,"Name")),"Lorvidex Connection Sharing",StringComparison.OrdinalIgnoreCase))continue;
// A second rule with this name, or one whose settings do not match exactly, throws a refusal, so
// the caller never edits a rule it cannot prove it owns.
if(found!=null||!ExactFirewall(rule,paths))throw new SharingRetryRefusal("A Windows firewall rule named Lorvidex Connection Sharing differs from this installation's exact scope, or that name is ambiguous. It was left unchanged.",true);
found=rule;keep=true;
}finally{if(!keep)Release(rule);}
}
return found;
}catch{Release(found);throw;}
}
internal void EnsureFirewall(SharingHelperPaths paths,ref bool changed){
object rule=InspectFirewall(paths);
try{
// An existing exact rule is only re-enabled, and changed is set only when something is actually
// written.
if(rule!=null){if(!Bool(Get(rule,"Enabled"))){changed=true;Set(rule,"Enabled",true);}}
else{
// A second scan right before creation catches a rule that appeared since the first scan, and
// finding one throws rather than adding a duplicate.
object race=InspectFirewall(paths);if(race!=null){Release(race);throw new SharingRetryRefusal("The Windows firewall entry changed during recovery. Check sharing status before retrying.",false);}
rule=Create("HNetCfg.FWRule");Set(rule,"Name","Lorvidex Connection Sharing");Set(rule,"ApplicationName",paths.PeerExe);
// Per the firewall API, protocol 17 is UDP, direction 1 is inbound, action 1 is allow, and
// int.MaxValue covers all profiles, which are the values ExactRule requires.
Set(rule,"Protocol",17);Set(rule,"Direction",1);Set(rule,"Action",1);Set(rule,"Profiles",int.MaxValue);
Set(rule,"LocalAddresses","*");Set(rule,"RemoteAddresses","203.0.113.10");Set(rule,"LocalPorts","*");
Set(rule,"RemotePorts","*");Set(rule,"InterfaceTypes","All");Set(rule,"EdgeTraversal",false);Set(rule,"Enabled",true);
changed=true;Call(rules,"Add",rule);
}
}finally{Release(rule);}
// Re-reads the collection, so success means Windows now holds exactly one matching rule and it is
// enabled.
object confirmed=InspectFirewall(paths);
try{if(confirmed==null||!Bool(Get(confirmed,"Enabled")))throw new InvalidOperationException("Windows did not confirm the exact sharing firewall entry as enabled.");}
finally{Release(confirmed);}
}
private static bool ExactFirewall(object rule,SharingHelperPaths paths){
object interfaces=Get(rule,"Interfaces");
// Only a null or empty Interfaces array counts as unrestricted, and any listed interface makes the
// rule non-exact.
if(interfaces!=null&&(!(interfaces is Array)||((Array)interfaces).Length!=0))return false;
return SharingRetryPolicy.ExactRule(paths,Text(Get(rule,"ApplicationName")),Number(Get(rule,"Protocol")),
Number(Get(rule,"Direction")),Number(Get(rule,"Action")),Number(Get(rule,"Profiles")),Text(Get(rule,"RemoteAddresses")),
Text(Get(rule,"LocalAddresses")),Text(Get(rule,"LocalPorts")),Text(Get(rule,"RemotePorts")),Text(Get(rule,"InterfaceTypes")),
Text(Get(rule,"ServiceName")),Bool(Get(rule,"EdgeTraversal")));
}
/// <summary>
/// Null becomes the empty string, which ExactRule's Any accepts as a wildcard and which SamePath
/// rejects.
/// </summary>
private static string Text(object value){return value==null?"":Convert.ToString(value,CultureInfo.InvariantCulture);}
private static int Number(object value){return Convert.ToInt32(value,CultureInfo.InvariantCulture);}
private static bool Bool(object value){return Convert.ToBoolean(value,CultureInfo.InvariantCulture);}
private static object Create(string id){Type type=Type.GetTypeFromProgID(id,true);return Activator.CreateInstance(type);}
private static object Get(object target,string name){return Invoke(target,name,BindingFlags.GetProperty,null);}
private static void Set(object target,string name,object value){Invoke(target,name,BindingFlags.SetProperty,new object[]{value});}
private static object Call(object target,string name,params object[] args){return Invoke(target,name,BindingFlags.InvokeMethod,args);}
private static object Invoke(object target,string name,BindingFlags flags,object[] args){
try{return target.GetType().InvokeMember(name,flags,null,target,args,CultureInfo.InvariantCulture);}
catch(TargetInvocationException e){if(e.InnerException!=null)throw e.InnerException;throw;}
}
internal static void Release(object value){if(value!=null&&Marshal.IsComObject(value))Marshal.ReleaseComObject(value);}
/// <summary>
/// Releases in reverse order of acquisition and nulls the fields, so a second Dispose does nothing.
/// </summary>
public void Dispose(){Release(rules);Release(firewall);Release(folder);Release(scheduler);rules=firewall=folder=scheduler=null;}
}
internal enum SharingTaskOwnership { Absent,Owned,ForeignOrUnverifiable }
}
