/*
 * Creates a single-use named pipe server that only the current Windows user can open, then waits
 * for one client that must pass authentication against an expected process, job and digest. The
 * constructor builds the pipe through a native call with an explicit security descriptor and wraps
 * the handle in a stream. AcceptAsync can run only once per instance. On success it hands the
 * stream to the returned channel; on any failure or timeout it disposes the server.
 */
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace Lorvidex.HandoffSpike {
    /// <summary>
    /// Only code in this assembly can construct frames, because the constructor is internal.
    /// </summary>
    public sealed class ControlFrame { public readonly ControlKind Kind; public readonly string ReceiptDigest; internal ControlFrame(ControlKind kind, string receipt) { Kind = kind; ReceiptDigest = receipt; } }
    public sealed class NativeControlServer : IDisposable {
        /// <summary>
        /// Name is fixed at construction. accepted goes from 0 to 1 on the first AcceptAsync call
        /// and never resets.
        /// </summary>
        NamedPipeServerStream pipe; public readonly string Name; int accepted;
        public NativeControlServer(Guid id) {
            if (id==Guid.Empty) throw new ArgumentException("Nonempty pipe identity required");
            // Protecting the rules and discarding inherited ones leaves the single explicit rule
            // below as the only grant.
            Name="Lorvidex.Update."+id.ToString("N"); var security=new PipeSecurity(); security.SetAccessRuleProtection(true,false);
            using(var identity=WindowsIdentity.GetCurrent()) { security.SetOwner(identity.User); security.AddAccessRule(new PipeAccessRule(identity.User, PipeAccessRights.ReadData|PipeAccessRights.WriteData|PipeAccessRights.ReadAttributes|PipeAccessRights.WriteAttributes|PipeAccessRights.ReadExtendedAttributes|PipeAccessRights.WriteExtendedAttributes|PipeAccessRights.ReadPermissions|PipeAccessRights.Synchronize, AccessControlType.Allow)); }
            // The descriptor bytes are pinned so the native call reads a stable address. The pin
            // is freed in the finally block whether creation succeeds or throws.
            var raw=security.GetSecurityDescriptorBinaryForm(); var pin=System.Runtime.InteropServices.GCHandle.Alloc(raw, System.Runtime.InteropServices.GCHandleType.Pinned);
            SafePipeHandle handle=null;
            try {
                var attributes=new PipeNative.Attributes{Length=System.Runtime.InteropServices.Marshal.SizeOf(typeof(PipeNative.Attributes)), Descriptor=pin.AddrOfPinnedObject(), Inherit=0};
                handle=PipeNative.CreateNamedPipeW(@"\\.\pipe\"+Name, 0x00080003|0x40000000, 8, 1, 4096, 4096, 1000, ref attributes);
                if (handle.IsInvalid) throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "Private control pipe could not be created");
                // Clearing handle hands ownership to the stream, so the finally block disposes the
                // raw handle only when wrapping never happened.
                pipe=new NamedPipeServerStream(PipeDirection.InOut, true, false, handle); handle=null;
            } finally { if (handle!=null) handle.Dispose(); pin.Free(); }
        }
        public async Task<NativeControlChannel> AcceptAsync(ProcessIdentity expected, string job, string digest, int timeout, CancellationToken cancellation) {
            // The flag is set before any await, so a second call throws even if the first one
            // failed or timed out.
            NativeControlChannel.ValidateAnchor(expected, job, digest, timeout); if (Interlocked.CompareExchange(ref accepted,1,0)!=0) throw new InvalidOperationException("Single-use server");
            var current=pipe; if (current==null) throw new ObjectDisposedException("NativeControlServer"); using(var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                // Disposing the pipe when the linked token fires (timeout or caller cancel) aborts
                // a pending wait. It also covers a client that connects just as the deadline
                // passes.
                deadline.CancelAfter(timeout); using(deadline.Token.Register(() => current.Dispose())) try {
                deadline.Token.ThrowIfCancellationRequested();
                await current.WaitForConnectionAsync(deadline.Token).ConfigureAwait(false); deadline.Token.ThrowIfCancellationRequested();
                // pipe is cleared so a later Dispose leaves alone the stream the channel now owns.
                var channel=NativeControlChannel.Authenticate(current, true, expected, job, digest); pipe=null; return channel;
                } catch { Dispose(); throw; }
            }
        }
        /// <summary>
        /// Exchange makes concurrent or repeated Dispose calls close the stream at most once.
        /// </summary>
        public void Dispose() { var current=Interlocked.Exchange(ref pipe,null); if (current!=null) current.Dispose(); }
    }
}
