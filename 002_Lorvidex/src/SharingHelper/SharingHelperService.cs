/*
 * Runs a single-instance named-pipe server that takes one connection at a time. For each
 * connection it reads one short ASCII verb, identifies the caller by impersonating the pipe
 * client, dispatches to the enable, disable, status or retry operation, and writes back one
 * protocol line. Serve loops through wait, ServeOne and disconnect. The stopping flag is shared
 * between that loop and RequestStop, Stop and Dispose, which may run on another thread.
 * SharingHelperWindowsService hosts the same server on a background thread and tears it down from
 * OnStop or OnShutdown.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvidex.SharingHelper {
  // The privileged component. It is reached over a named pipe that refuses network logons and grants
  // interactive users only what a connection needs.
  //
  // This class never trusts anything inside the request to say who the caller is. The caller's identity
  // comes from the operating system, by impersonating the connection.
  //
  // One request is served at a time on one thread, and every connection is bounded, so a client that
  // stalls cannot hang the helper.
  internal sealed class SharingHelperService : IDisposable {
    /// <summary>
    /// Same string as SharingHelperWindowsService.Name below.
    /// </summary>
    internal const string PipeName = "LorvidexSharingHelper";

    /// <summary>
    /// The longest verb, DISABLE plus CR LF, is 9 bytes. A read that fills all 64 bytes without a
    /// newline is refused as too long.
    /// </summary>
    private const int MaxRequestBytes = 64;
    /// <summary>
    /// One deadline covers the whole request, across every partial read, not each read separately.
    /// </summary>
    private const int RequestReadMilliseconds = 5000;
    /// <summary>
    /// Added to the wait on each read so that a read cancelled at the deadline can finish before it
    /// is counted as not arrived.
    /// </summary>
    private const int ReadGraceMilliseconds = 1000;
    private const int ReplyDrainMilliseconds = 5000;
    private const int InBufferBytes = 1024;
    private const int OutBufferBytes = 16384;

    private readonly SharingHelperPaths paths;
    private readonly NamedPipeServerStream pipe;
    private readonly SecurityIdentifier ownSid;
    /// <summary>
    /// 0 while running and 1 once stop is requested. It is written with Interlocked, read with
    /// Volatile, and never reset.
    /// </summary>
    private int stopping;

    // Returns a process exit code.
    internal static int Run() {
      // Repeats the build check that Main makes and returns the same 78.
      if (!SharingHelperBuildConfiguration.Enabled) {
        return 78;
      }
      SharingHelperPaths paths;
      try {
        // Failure to locate the component's paths becomes exit code 74. Only
        // InvalidOperationException is mapped here.
        paths = SharingHelperPaths.FromOwnImage();
      } catch (InvalidOperationException) {
        return 74;
      }
      // IOException and UnauthorizedAccessException, from creating the pipe or from serving, also
      // map to 74. Other exceptions propagate to the caller.
      try {
        using (SharingHelperService service = new SharingHelperService(paths)) {
          return service.Serve();
        }
      } catch (IOException) {
        return 74;
      } catch (UnauthorizedAccessException) {
        return 74;
      }
    }

    internal SharingHelperService(SharingHelperPaths componentPaths) {
      if (!SharingHelperBuildConfiguration.Enabled) {
        throw new InvalidOperationException("The sharing helper is not enabled in this build.");
      }
      if (componentPaths == null) {
        throw new ArgumentNullException("componentPaths");
      }
      paths = componentPaths;
      // The helper's own SID is captured once so that TryCaptureCaller can refuse requests made by
      // the helper's own account.
      using (WindowsIdentity me = WindowsIdentity.GetCurrent()) {
        ownSid = me.User;
      }
      // The pipe is created last, so a constructor that throws never leaves an open pipe behind.
      pipe = Create();
    }

    private static NamedPipeServerStream Create() {
      PipeSecurity rules = new PipeSecurity();
      // Leave nothing inherited. Network logons are refused explicitly and interactive users are
      // granted only what a connection needs.
      rules.SetAccessRuleProtection(true, false);
      // This Deny entry covers every right, so a token carrying the Network SID is refused
      // whatever the Allow entries grant.
      rules.AddAccessRule(new PipeAccessRule(
        new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
        PipeAccessRights.FullControl, AccessControlType.Deny));
      // Interactive users get read, write, attribute, instance-creation, read-permission and
      // synchronize rights. They get no right to change permissions or take ownership.
      rules.AddAccessRule(new PipeAccessRule(
        new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
        PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes
        | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes
        | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.CreateNewInstance
        | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
        AccessControlType.Allow));
      // Only the helper's own account owns the pipe and holds full control; the caller is never
      // offered the right to change its security descriptor.
      using (WindowsIdentity self = WindowsIdentity.GetCurrent()) {
        rules.SetOwner(self.User);
        rules.AddAccessRule(new PipeAccessRule(self.User, PipeAccessRights.FullControl, AccessControlType.Allow));
      }

      // At most one server instance exists, so a single client is served at a time. Asynchronous
      // mode lets ReadAsync be cancelled by the deadline token.
      return new NamedPipeServerStream(
        PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
        InBufferBytes, OutBufferBytes, rules);
    }

    internal int Serve() {
      while (true) {
        // The flag is checked only between connections, so a stop request takes effect once the
        // current wait or request returns.
        if (Volatile.Read(ref stopping) != 0) {
          return 0;
        }
        try {
          pipe.WaitForConnection();
        } catch (ObjectDisposedException) {
          return 0;
        } catch (IOException) {
          SafeDisconnect();
          continue;
        }

        try {
          ServeOne();
        } catch (Exception unhandled) {
          // A defect serving one request must not end the service. Say something if the pipe still
          // has a reader, and serve on.
          TryReplyLastResort(unhandled);
        } finally {
          // Every connection is disconnected so that the single instance can accept the next
          // client.
          SafeDisconnect();
        }
      }
    }

    private void ServeOne() {
      string request;
      string refusal;
      // Validation order matters: malformed input is refused before the verb is classified and
      // before any impersonation takes place. Refusals made before a verb is known reply with "-".
      if (!TryReadRequest(out request, out refusal)) {
        Reply("-", "REFUSED", "unknown", refusal);
        return;
      }

      string verb = Classify(request);
      if (verb == null) {
        Reply("-", "REFUSED", "unknown",
          "This helper accepts exactly one of ENABLE, DISABLE, STATUS or RETRY, with no arguments of any kind."
          + " The request was not one of those, so nothing was done and nothing was changed.");
        return;
      }

      WindowsIdentity caller = null;
      bool fatal;
      try {
        string refused = TryCaptureCaller(out caller, out fatal);
        if (refused != null) {
          Reply(verb, "REFUSED", "unknown", refused);
          // Stop is only flagged. The reply is already written, and Serve exits at its next check
          // after disconnecting.
          if (fatal) {
            RequestStop();
          }
          return;
        }
        Dispatch(verb, caller);
      } finally {
        // ServeOne owns the caller once TryCaptureCaller hands it over, and disposes it on every
        // path, including exceptions thrown by Dispatch.
        if (caller != null) {
          caller.Dispose();
        }
      }
    }

    // Identify the caller by impersonating this connection. The account returned is whatever Windows
    // logged in on the other end; the request text contributes nothing to it.
    private string TryCaptureCaller(out WindowsIdentity caller, out bool fatal) {
      caller = null;
      fatal = false;
      WindowsIdentity captured = null;
      string refused = null;
      try {
        // RunAsClient impersonates the client only for the delegate. GetCurrent(true) returns the
        // thread's impersonation token, or null if the thread is not impersonating.
        pipe.RunAsClient(delegate { captured = WindowsIdentity.GetCurrent(true); });
      } catch (IOException) {
        refused = "The connection could not be attributed to a signed-in user, so nothing was done."
          + " Sign out and back in, then try again.";
      } catch (UnauthorizedAccessException) {
        refused = "This helper was not allowed to identify the account that made the request, so nothing was done.";
      }

      // The thread must be back on the helper's own token whether or not the caller was refused. If it
      // still carries a thread token, the request is refused and the helper stops.
      using (WindowsIdentity restored = WindowsIdentity.GetCurrent(true)) {
        if (restored != null) {
          if (captured != null) {
            captured.Dispose();
          }
          fatal = true;
          return "This helper could not return to its own security context after identifying the caller"
            + " and has stopped for safety. Nothing was changed. Restart Lorvidex, and if it happens"
            + " again report it.";
        }
      }

      if (refused != null) {
        if (captured != null) {
          captured.Dispose();
        }
        return refused;
      }
      // No exception and no token means the delegate never captured an impersonating identity.
      if (captured == null) {
        return "The request arrived without an authenticated caller, so there is no household member to enable sharing"
          + " for and nothing was done.";
      }

      try {
        if (!captured.IsAuthenticated) {
          return "The account that made the request is not authenticated on this PC, so nothing was done.";
        }
        TokenImpersonationLevel level = captured.ImpersonationLevel;
        // Only these three levels are accepted. Anonymous and any other level are refused.
        if (level != TokenImpersonationLevel.Identification && level != TokenImpersonationLevel.Impersonation
          && level != TokenImpersonationLevel.Delegation) {
          return "The request was made in a way that hides who made it, so this helper cannot tell which household"
            + " member is consenting and nothing was done.";
        }
        if (captured.User == null || string.IsNullOrEmpty(captured.Name)) {
          return "The account that made the request has no usable identity, so nothing was done.";
        }
        // Accounts rejected here are the SYSTEM identity plus the four well-known SIDs checked in
        // IsMachineAccount.
        if (captured.IsSystem || IsMachineAccount(captured.User)) {
          return "The request came from a Windows service account rather than a signed-in person, so there is"
            + " nobody to record as having consented and nothing was done.";
        }
        if (ownSid != null && ownSid.Equals(captured.User)) {
          return "This helper was asked to enable sharing for itself rather than for a signed-in person."
            + " That is never correct, so nothing was done.";
        }
        // Ownership moves to the out parameter, and clearing the local stops the finally block
        // from disposing the token being returned.
        caller = captured;
        captured = null;
        return null;
      } finally {
        if (captured != null) {
          captured.Dispose();
        }
      }
    }

    /// <summary>
    /// Checks four well-known SIDs. Any other SID, including other service accounts, passes this
    /// check.
    /// </summary>
    private static bool IsMachineAccount(SecurityIdentifier sid) {
      return sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
        || sid.IsWellKnown(WellKnownSidType.LocalServiceSid)
        || sid.IsWellKnown(WellKnownSidType.NetworkServiceSid)
        || sid.IsWellKnown(WellKnownSidType.AnonymousSid);
    }

    /// <summary>
    /// Classify has already limited the verb to four values, so any verb other than STATUS, RETRY
    /// or ENABLE reaches Disable. Exceptions from Retry are not caught here and go to Serve's
    /// last-resort reply.
    /// </summary>
    private void Dispatch(string verb, WindowsIdentity caller) {
      if (string.Equals(verb, "STATUS", StringComparison.Ordinal)) {
        ReportStatus(caller);
        return;
      }
      if (string.Equals(verb, "RETRY", StringComparison.Ordinal)) {
        SharingHelperRetry.Result retried = SharingHelperRetry.Retry(paths, caller);
        Reply("RETRY", retried.Outcome, retried.State, retried.Detail);
        return;
      }
      if (string.Equals(verb, "ENABLE", StringComparison.Ordinal)) {
        Enable(caller);
        return;
      }
      Disable(caller);
    }

    /// <summary>
    /// Mapping: SharingNotPermittedException gives REFUSED/off, any other exception gives
    /// FAILED/unknown, a null result gives FAILED/unknown, and otherwise the reply follows
    /// result.Enabled.
    /// </summary>
    private void Enable(WindowsIdentity caller) {
      SharingHelperEnable.Result result;
      try {
        result = SharingHelperEnable.Enable(paths, caller);
      } catch (SharingNotPermittedException refused) {
        Reply("ENABLE", "REFUSED", "off", refused.Message);
        return;
      } catch (Exception error) {
        Reply("ENABLE", "FAILED", "unknown",
          "Connection sharing could not be turned on: " + Describe(error));
        return;
      }
      if (result == null) {
        Reply("ENABLE", "FAILED", "unknown",
          "Connection sharing returned no result, which is a defect. Nothing has been reported as changed; report this.");
        return;
      }
      Reply("ENABLE",
        result.Enabled ? "OK" : "REFUSED",
        result.Enabled ? "on" : "off",
        result.Detail);
    }

    /// <summary>
    /// Unlike Enable, a result whose Disabled is false is reported as INCOMPLETE, not REFUSED.
    /// </summary>
    private void Disable(WindowsIdentity caller) {
      SharingHelperDisable.Result result;
      try {
        result = SharingHelperDisable.Disable(paths, caller);
      } catch (Exception error) {
        Reply("DISABLE", "FAILED", "unknown",
          "Connection sharing could not be turned off: " + Describe(error));
        return;
      }
      if (result == null) {
        Reply("DISABLE", "FAILED", "unknown",
          "Turning sharing off returned no result, which is a defect. Do not assume sharing is off; report this.");
        return;
      }
      Reply("DISABLE",
        result.Disabled ? "OK" : "INCOMPLETE",
        result.Disabled ? "off" : "incomplete",
        result.Detail);
    }

    private void ReportStatus(WindowsIdentity caller) {
      SharingTaskVerdict verdict;
      try {
        // caller.User is non-null because TryCaptureCaller refuses identities without a User.
        verdict = SharingHelperTask.VerifyOwned(paths, caller.User.Value);
      } catch (Exception error) {
        Reply("STATUS", "FAILED", "unknown",
          "The sharing task could not be inspected, so the state of sharing is unknown: " + Describe(error));
        return;
      }
      if (verdict == null) {
        Reply("STATUS", "FAILED", "unknown", "The sharing task check returned no verdict, which is a defect. Report this.");
        return;
      }

      bool onFile = Exists(paths.EnableFlag);
      bool consented = Exists(paths.ConsentFile);
      bool identified = Exists(paths.IdentityFile);
      string knownState;
      try {
        // The returned configuration is discarded. Only whether Read throws matters, and an
        // InvalidDataException message becomes the readiness text as written.
        SharingHelperConfig.Read(paths);
        knownState = "the sharing configuration is present and valid";
      } catch (InvalidDataException bad) {
        knownState = bad.Message;
      } catch (Exception error) {
        knownState = "the sharing configuration could not be checked (" + Describe(error) + ")";
      }

      string state;
      string detail;
      // Decision table: a foreign task gives foreign whatever the flag says; Owned with the flag
      // gives on; Absent without the flag gives off. Any other combination, for example Owned
      // without the flag, gives incomplete.
      if (verdict.Ownership == SharingTaskOwnership.ForeignOrUnverifiable) {
        state = "foreign";
        detail = "A scheduled task named \"Lorvidex Connection Sharing\" exists but this account did not"
          + " register it (" + verdict.Detail + ")."
          + " On a PC shared by several people that is what someone else's sharing looks like from here."
          + " Nothing has been changed and nothing needs to be.";
      } else if (verdict.Ownership == SharingTaskOwnership.Owned && onFile) {
        state = "on";
        detail = "Connection sharing is on for this account and starts when you sign in.";
      } else if (verdict.Ownership == SharingTaskOwnership.Absent && !onFile) {
        state = "off";
        detail = "Connection sharing is off for this account.";
      } else {
        state = "incomplete";
        detail = onFile
          ? "Sharing is marked on for this PC but no task of this account's is registered, so nothing will start"
            + " when you sign in. Turning sharing on again repairs this."
          : "A sharing task of this account's is registered but sharing is not marked on, so the supervisor will"
            + " not start it. Turning sharing on again repairs this.";
      }

      // The readiness summary is appended to every state, including foreign.
      detail += " Readiness: "
        + (identified ? "peer identity present" : "NO peer identity") + "; "
        + (consented ? "consent record present" : "NO consent record") + "; "
        + knownState + ".";

      Reply("STATUS", "OK", state, detail);
    }

    /// <summary>
    /// IO and access errors while checking a file count as the file being absent.
    /// </summary>
    private static bool Exists(string path) {
      try {
        return File.Exists(path);
      } catch (IOException) {
        return false;
      } catch (UnauthorizedAccessException) {
        return false;
      }
    }

    // Reads exactly one bounded request. Returns false, with a reason, for anything that is not that.
    private bool TryReadRequest(out string request, out string refusal) {
      request = null;
      refusal = null;

      byte[] buffer = new byte[MaxRequestBytes];
      int total = 0;
      int terminator = -1;
      using (CancellationTokenSource deadline = new CancellationTokenSource()) {
        deadline.CancelAfter(RequestReadMilliseconds);
        // Reads until a newline is seen or the buffer is full. End of stream also stops the loop,
        // at the zero-byte check below.
        while (total < buffer.Length && terminator < 0) {
          Task<int> pending;
          try {
            pending = pipe.ReadAsync(buffer, total, buffer.Length - total, deadline.Token);
          } catch (Exception) {
            refusal = "The request could not be read from the connection, so nothing was done.";
            return false;
          }
          bool arrived;
          try {
            // A Wait that fails or throws is treated as not arrived, and the deadline is
            // cancelled.
            arrived = pending.Wait(RequestReadMilliseconds + ReadGraceMilliseconds);
          } catch (AggregateException) {
            arrived = false;
          } catch (ObjectDisposedException) {
            arrived = false;
          }
          if (!arrived) {
            try {
              deadline.Cancel();
            } catch (Exception) {
            }
            // The abandoned read may still fault later, so a continuation is attached to observe
            // it.
            Observe(pending);
            refusal = "No request arrived within the short time this helper waits, so nothing was done.";
            return false;
          }
          int got;
          try {
            got = pending.Result;
          } catch (AggregateException) {
            refusal = "The request could not be read from the connection, so nothing was done.";
            return false;
          }
          // Zero bytes means the client closed its end. What has arrived so far is validated as it
          // stands, so "ENABLE" with no newline is accepted.
          if (got <= 0) {
            break;
          }
          int before = total;
          total += got;
          // Only the newly read bytes are scanned, and the first newline wins.
          for (int i = before; i < total; i++) {
            if (buffer[i] == '\n') {
              terminator = i;
              break;
            }
          }
        }
      }

      if (total == 0) {
        refusal = "An empty request is not one of this helper's three verbs, so nothing was done.";
        return false;
      }
      // A full buffer with no newline is refused before its content is examined.
      if (terminator < 0 && total >= buffer.Length) {
        refusal = "The request is longer than any of this helper's three verbs, so it was refused without being examined.";
        return false;
      }
      // Nothing may follow the request. A second verb glued onto the first is refused in full.
      if (terminator >= 0 && terminator != total - 1) {
        refusal = "The request carried more than a single verb, so it was refused and nothing was done.";
        return false;
      }

      int count = terminator >= 0 ? terminator : total;
      for (int i = 0; i < count; i++) {
        byte b = buffer[i];
        // A CR is tolerated anywhere in the body, but only a trailing CR is stripped below. An
        // inner CR therefore survives into the text, and Classify rejects it.
        if (b == '\r') {
          continue;
        }
        // Every other byte must be printable ASCII, 0x20 through 0x7E.
        if (b < 0x20 || b > 0x7E) {
          refusal = "The request was not plain text, so it was refused and nothing was done.";
          return false;
        }
      }

      // The verb is compared as plain ASCII text. No request content is ever used to construct a path
      // or a command line.
      string text = Encoding.ASCII.GetString(buffer, 0, count);
      // Trace for "ENABLE\r\n" (8 bytes): terminator 7, count 7, the text is "ENABLE\r", and it is
      // trimmed to "ENABLE".
      if (text.Length > 0 && text[text.Length - 1] == '\r') {
        text = text.Substring(0, text.Length - 1);
      }
      request = text;
      return true;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "enable" or " ENABLE" returns null.
    /// </summary>
    private static string Classify(string request) {
      if (string.Equals(request, "ENABLE", StringComparison.Ordinal)) {
        return "ENABLE";
      }
      if (string.Equals(request, "DISABLE", StringComparison.Ordinal)) {
        return "DISABLE";
      }
      if (string.Equals(request, "STATUS", StringComparison.Ordinal)) {
        return "STATUS";
      }
      if (string.Equals(request, "RETRY", StringComparison.Ordinal)) {
        return "RETRY";
      }
      return null;
    }

    /// <summary>
    /// Falls back to the exception's type name when its message is empty.
    /// </summary>
    private static string Describe(Exception error) {
      if (error == null) {
        return "no reason was recorded, which is itself a defect - report it";
      }
      string message = error.Message;
      if (string.IsNullOrEmpty(message)) {
        return error.GetType().Name;
      }
      return message;
    }

    private void Reply(string verb, string outcome, string state, string detail) {
      // UTF-8 without a byte order mark, so the reply starts directly with protocol text.
      byte[] line = new UTF8Encoding(false).GetBytes(
        SharingHelperProtocol.Line(verb, outcome, state, detail));
      try {
        pipe.Write(line, 0, line.Length);
        pipe.Flush();
      } catch (IOException) {
        return;
      } catch (ObjectDisposedException) {
        return;
      } catch (InvalidOperationException) {
        return;
      }
      Drain();
    }

    // Waits a bounded time for the reply to be read, so a requester that never reads cannot hold the
    // helper.
    private void Drain() {
      Task drain;
      try {
        // WaitForPipeDrain blocks until the client reads, so it runs on a pool task that the
        // helper waits on for at most ReplyDrainMilliseconds.
        drain = Task.Factory.StartNew(DrainCore);
      } catch (Exception) {
        return;
      }
      // When the wait times out, the drain task is left running. Serve's disconnect follows, which
      // may end it with one of the exceptions DrainCore ignores.
      if (!drain.Wait(ReplyDrainMilliseconds)) {
        Observe(drain);
      }
    }

    private void DrainCore() {
      try {
        pipe.WaitForPipeDrain();
      } catch (IOException) {
      } catch (ObjectDisposedException) {
      } catch (InvalidOperationException) {
      }
    }

    private void TryReplyLastResort(Exception error) {
      // This may itself fail - the requester may already be gone - and that is expected and quiet.
      try {
        // Uses "-" as the verb because the failing request's verb is not known here.
        Reply("-", "FAILED", "unknown",
          "The request failed inside the sharing helper and nothing was reported as changed: " + Describe(error));
      } catch (Exception) {
      }
    }

    private void SafeDisconnect() {
      try {
        // Disconnect runs only on a connected pipe, and its exceptions are ignored so the loop can
        // continue.
        if (pipe.IsConnected) {
          pipe.Disconnect();
        }
      } catch (IOException) {
      } catch (ObjectDisposedException) {
      } catch (InvalidOperationException) {
      }
    }

    private static void Observe(Task task) {
      if (task == null) {
        return;
      }
      try {
        // The continuation runs only if the task faults, and reads its exception.
        task.ContinueWith(ObserveFault, TaskContinuationOptions.OnlyOnFaulted);
      } catch (Exception) {
      }
    }

    private static void ObserveFault(Task finished) {
      // Reading Exception marks the fault as observed. The local variable itself is unused.
      AggregateException unobserved = finished.Exception;
    }

    internal void RequestStop() {
      // Sets only the flag. It does not interrupt a blocked WaitForConnection.
      Interlocked.Exchange(ref stopping, 1);
    }

    internal void Stop() {
      RequestStop();
      // Disposing the pipe is what makes a blocked Serve see ObjectDisposedException and return.
      Dispose();
    }

    public void Dispose() {
      // Dispose also sets the flag, so a disposed server never returns to waiting.
      Interlocked.Exchange(ref stopping, 1);
      try {
        pipe.Dispose();
      } catch (IOException) {
      } catch (ObjectDisposedException) {
      }
    }
  }

  // The same component as a Windows service, started by its service control manager and stopped with it.
  internal sealed class SharingHelperWindowsService : ServiceBase {
    internal const string Name = "LorvidexSharingHelper";

    /// <summary>
    /// Swapped atomically by Work and StopWorker. Whichever of them takes the non-null value stops
    /// or disposes it, so only one of them acts on a given server.
    /// </summary>
    private SharingHelperService instance;
    private Thread worker;

    internal SharingHelperWindowsService() {
      ServiceName = Name;
      CanStop = true;
      CanPauseAndContinue = false;
      CanShutdown = true;
      AutoLog = true;
    }

    protected override void OnStart(string[] args) {
      // Serving runs on a background thread, so OnStart returns immediately and the thread does
      // not keep the process alive.
      worker = new Thread(Work);
      worker.IsBackground = true;
      worker.Name = Name;
      worker.Start();
    }

    private void Work() {
      try {
        SharingHelperPaths paths;
        try {
          paths = SharingHelperPaths.FromOwnImage();
        } catch (InvalidOperationException) {
          ExitCode = 74;
          Stop();
          return;
        }
        // Failures from the constructor or from Serve fall to the outer catch as 74. Serve's own
        // return value is not used.
        SharingHelperService service = new SharingHelperService(paths);
        Interlocked.Exchange(ref instance, service);
        service.Serve();
      } catch (Exception) {
        ExitCode = 74;
      } finally {
        // Only disposes the server if StopWorker has not already taken it.
        SharingHelperService last = Interlocked.Exchange(ref instance, null);
        if (last != null) {
          last.Dispose();
        }
      }
    }

    protected override void OnStop() {
      StopWorker();
    }

    protected override void OnShutdown() {
      StopWorker();
    }

    private void StopWorker() {
      SharingHelperService current = Interlocked.Exchange(ref instance, null);
      if (current != null) {
        try {
          current.Stop();
        } catch (Exception) {
        }
      }
      Thread served = worker;
      if (served != null) {
        // Waits at most ten seconds for the serving thread before the stop completes.
        served.Join(10000);
      }
    }
  }
}
