/*
 * Opens and authenticates a local named-pipe control link to one expected peer process, then
 * exchanges length-prefixed ASCII frames over it. ConnectAsync polls for the pipe until a
 * deadline, wraps the handle and passes it to Authenticate. Authenticate matches the pipe's peer
 * PID, binds a process witness, requires the current process's owner SID and session, and rechecks
 * before building the channel. SendAsync and ReceiveAsync each hold their own semaphore and
 * re-verify the peer around the I/O. Every frame is bound to the job, the digest and a
 * per-direction sequence number, and any failure or timeout disposes the whole channel.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvidex.HandoffSpike {
public sealed class NativeControlChannel:IDisposable {
 /// <summary>
 /// closed goes from 0 to 1 once, in Dispose; sent and received count frames in each direction and
 /// supply the next expected sequence number.
 /// </summary>
 PipeStream pipe;NativeProcessWitness peer;bool server;string job,digest;int closed,sent,received;
 /// <summary>
 /// Separate locks let one send and one receive run at once while keeping frames in the same
 /// direction from interleaving.
 /// </summary>
 readonly SemaphoreSlim reader=new SemaphoreSlim(1,1),writer=new SemaphoreSlim(1,1);
 NativeControlChannel(PipeStream p,bool isServer,NativeProcessWitness q,string j,string d){pipe=p;server=isServer;peer=q;job=j;digest=d;}
 /// <summary>
 /// A null expectedPeer skips the identity check, so then only job and digest must match.
 /// </summary>
 internal bool Binds(string expectedJob,string expectedDigest,ProcessIdentity expectedPeer=null){return job==expectedJob&&digest==expectedDigest&&(expectedPeer==null||peer.Identity.Matches(expectedPeer));}
 /// <summary>
 /// Accepts only lowercase hex of exactly the given length, so Hex("ABCD",4) is false.
 /// </summary>
 internal static bool Hex(string text,int length){if(text==null||text.Length!=length)return false;foreach(char c in text)if(!((c>='0'&&c<='9')||(c>='a'&&c<='f')))return false;return true;}
 /// <summary>
 /// Job must parse as a non-empty GUID in 32-digit N format, digest must be 64 lowercase hex
 /// characters, and timeout must lie between 1 and 120000 ms.
 /// </summary>
 internal static void ValidateAnchor(ProcessIdentity expected,string job,string digest,int timeout){Guid g;if(expected==null||!Guid.TryParseExact(job,"N",out g)||g==Guid.Empty||!Hex(digest,64)||timeout<1||timeout>120000)throw new ArgumentException("Exact peer, job, request digest and bounded timeout required");}
 /// <summary>
 /// The server side asks for the client's PID and the client side for the server's; zero and values
 /// above Int32.MaxValue are rejected.
 /// </summary>
 static uint PeerPid(PipeStream p,bool server){uint id;bool ok=server?PipeNative.GetNamedPipeClientProcessId(p.SafePipeHandle,out id):PipeNative.GetNamedPipeServerProcessId(p.SafePipeHandle,out id);if(!ok||id==0||id>Int32.MaxValue)throw new IOException("Control peer identity unavailable");return id;}
 internal static NativeControlChannel Authenticate(PipeStream p,bool server,ProcessIdentity expected,string job,string digest){
  NativeProcessWitness w=null;
  try{
   // The PID is compared before binding, so a wrong peer is refused without opening a witness.
   if(PeerPid(p,server)!=expected.Pid)throw new InvalidDataException("Unexpected control peer PID");
   w=NativeProcessWitness.Bind(expected);
   using(NativeProcessWitness self=NativeProcessWitness.Capture(Process.GetCurrentProcess().Id)){if(w.Identity.OwnerSid!=self.Identity.OwnerSid||w.Identity.Session!=self.Identity.Session)throw new InvalidDataException("Cross-account or cross-session control refused");}
   // Reading the PID again after binding catches a peer that exited or changed while the witness
   // was being bound.
   if(w.Observe()!=ProcessState.Running||PeerPid(p,server)!=expected.Pid)throw new InvalidDataException("Control peer changed during authentication");
   // Clearing w hands the witness to the channel, so the finally block does not dispose it.
   NativeControlChannel channel=new NativeControlChannel(p,server,w,job,digest);w=null;return channel;
  }finally{if(w!=null)w.Dispose();}
 }
 public static async Task<NativeControlChannel> ConnectAsync(string name,ProcessIdentity expected,string job,string digest,int timeout,CancellationToken cancellation){
  // The name is the 16-character prefix plus 32 lowercase hex characters, 48 in total.
  ValidateAnchor(expected,job,digest,timeout);if(name==null||name.Length!=48||!name.StartsWith("Lorvidex.Update.",StringComparison.Ordinal)||!Hex(name.Substring(16),32))throw new ArgumentException("Local generated pipe name required");
  Stopwatch clock=Stopwatch.StartNew();
  while(true){cancellation.ThrowIfCancellationRequested();if(clock.ElapsedMilliseconds>=timeout)throw new TimeoutException("Private pipe connection deadline");
   var h=PipeNative.CreateFileW(@"\\.\pipe\"+name,0x0012019Bu,0u,IntPtr.Zero,3u,0x40100000u,IntPtr.Zero);
   // Once the stream owns the handle, h is nulled, so the finally block disposes only whatever was
   // not handed on.
   if(!h.IsInvalid){PipeStream p=null;try{p=new NamedPipeClientStream(PipeDirection.InOut,true,true,h);h=null;cancellation.ThrowIfCancellationRequested();NativeControlChannel result=Authenticate(p,false,expected,job,digest);p=null;return result;}finally{if(p!=null)p.Dispose();if(h!=null)h.Dispose();}}
   // Only these two error codes are retried. Each wait is the remaining time clamped to between 1
   // and 20 ms, so 7 ms left gives a 7 ms delay.
   int code=Marshal.GetLastWin32Error();h.Dispose();if(code!=2&&code!=231)throw new Win32Exception(code,"Private pipe connection refused");await Task.Delay((int)Math.Min(20,Math.Max(1,timeout-clock.ElapsedMilliseconds)),cancellation).ConfigureAwait(false);
  }
 }
 /// <summary>
 /// Runs before and after each I/O, so a peer that exits or is replaced mid-exchange fails the
 /// operation.
 /// </summary>
 void CheckPeer(){if(Volatile.Read(ref closed)!=0)throw new ObjectDisposedException(GetType().Name);if(peer.Observe()!=ProcessState.Running||PeerPid(pipe,server)!=peer.Identity.Pid)throw new InvalidDataException("Control peer no longer authenticated");}
 /// <summary>
 /// The receipt is "-" or 64 hex characters, and Committed frames must carry a real receipt.
 /// </summary>
 static void ValidateKind(ControlKind kind,string receipt){if(!Enum.IsDefined(typeof(ControlKind),kind)||(receipt!="-"&&!Hex(receipt,64))||(kind==ControlKind.Committed&&receipt=="-"))throw new InvalidDataException("Invalid control frame");}
 public async Task SendAsync(ControlKind kind,string receipt,int timeout,CancellationToken cancellation){
  ValidateAnchor(peer.Identity,job,digest,timeout);ValidateKind(kind,receipt);
  // The deadline registration disposes the channel, which closes the pipe and ends any pending
  // I/O.
  using(var bound=CancellationTokenSource.CreateLinkedTokenSource(cancellation)){bound.CancelAfter(timeout);using(bound.Token.Register(Dispose)){
  bool writeHeld=false;
  // At most 64 frames are allowed in each direction.
  try{await writer.WaitAsync(bound.Token).ConfigureAwait(false);writeHeld=true;CheckPeer();if(sent>=64)throw new InvalidDataException("Control message bound");
   // The frame is a 4-byte length in platform byte order followed by six '|'-separated fields; the
   // first frame carries sequence 1.
   byte[] msg=Encoding.ASCII.GetBytes("PKU1|"+kind+"|"+job+"|"+digest+"|"+(sent+1).ToString(CultureInfo.InvariantCulture)+"|"+receipt);byte[] len=BitConverter.GetBytes(msg.Length);
   // sent is incremented only after the flush and the recheck both succeed.
   await pipe.WriteAsync(len,0,len.Length,bound.Token).ConfigureAwait(false);await pipe.WriteAsync(msg,0,msg.Length,bound.Token).ConfigureAwait(false);await pipe.FlushAsync(bound.Token).ConfigureAwait(false);CheckPeer();sent++;
  }catch{Dispose();throw;}finally{if(writeHeld)writer.Release();}
  }}
 }
 /// <summary>
 /// Loops because a pipe read may return fewer bytes than asked; a read of zero means the peer
 /// closed mid-frame.
 /// </summary>
 async Task ReadExactly(byte[] bytes,CancellationToken cancellation){int offset=0;while(offset<bytes.Length){int count=await pipe.ReadAsync(bytes,offset,bytes.Length-offset,cancellation).ConfigureAwait(false);if(count==0)throw new EndOfStreamException("Incomplete control frame");offset+=count;}}
 public async Task<ControlFrame> ReceiveAsync(int timeout,CancellationToken cancellation){
  ValidateAnchor(peer.Identity,job,digest,timeout);
  using(var bound=CancellationTokenSource.CreateLinkedTokenSource(cancellation)){bound.CancelAfter(timeout);using(bound.Token.Register(Dispose)){
   bool readHeld=false;
   try{await reader.WaitAsync(bound.Token).ConfigureAwait(false);readHeld=true;CheckPeer();if(received>=64)throw new InvalidDataException("Control message bound");
    // The length is limited to 1..512 bytes before the buffer is allocated.
    byte[] word=new byte[4];await ReadExactly(word,bound.Token).ConfigureAwait(false);int count=BitConverter.ToInt32(word,0);if(count<1||count>512)throw new InvalidDataException("Control frame length refused");
    byte[] data=new byte[count];await ReadExactly(data,bound.Token).ConfigureAwait(false);foreach(byte b in data)if(b<32||b>126)throw new InvalidDataException("Noncanonical control text");string[] parts=Encoding.ASCII.GetString(data).Split('|');ControlKind kind;
    // The round-trip comparison rejects numeric or differently cased kinds that Enum.TryParse
    // still accepts. The sequence must equal received+1, so the third frame must say 3.
    if(parts.Length!=6||parts[0]!="PKU1"||!Enum.TryParse(parts[1],out kind)||kind.ToString()!=parts[1]||parts[2]!=job||parts[3]!=digest||parts[4]!=(received+1).ToString(CultureInfo.InvariantCulture))throw new InvalidDataException("Control identity, command or sequence refused");ValidateKind(kind,parts[5]);CheckPeer();received++;return new ControlFrame(kind,parts[5]);
   }catch{Dispose();throw;}finally{if(readHeld)reader.Release();}
  }}
 }
 /// <summary>
 /// Interlocked.Exchange makes disposal run once even under concurrent calls, and the peer witness
 /// is disposed even if pipe disposal throws.
 /// </summary>
 public void Dispose(){if(Interlocked.Exchange(ref closed,1)==0){try{pipe.Dispose();}finally{peer.Dispose();}}}
}
}
