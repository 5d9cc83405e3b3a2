/*
 * Turns connection sharing on, turns it off, and restarts it for the calling Windows account,
 * which is identified by its SID. Enable and Retry check the configuration files through
 * SharingHelperConfig before changing anything. All three look up the single scheduled task
 * through SharingRetryWindows and change it only when ExactTask matches it to this account. Enable
 * writes the enable flag, makes the firewall entry, then creates or reuses the task and asks it to
 * start. Disable deletes the task, the flag and the firewall entry, except when another account's
 * task is found. Retry rebuilds whatever part is missing and reports its outcome as a Result
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;

namespace Lorvidex.SharingHelper {

  // Turns connection sharing on for the calling account: the consent on record permits it, the enable flag
  // says so, the firewall admits the peer, and the account's logon task starts the supervisor.
  internal static class SharingHelperEnable {
    /// <summary>
    /// Enabled is false only when a foreign or unverifiable task blocks the change; a missing
    /// consent record or a firewall failure throws instead of returning a Result.
    /// </summary>
    internal sealed class Result {
      internal readonly bool Enabled;
      internal readonly string Detail;

      internal Result(bool enabled, string detail) {
        Enabled = enabled;
        Detail = detail;
      }
    }

    /// <summary>
    /// The order of steps matters: consent is checked and the task's ownership is settled before
    /// the flag, the firewall entry or the task is touched, so a refusal at either point leaves
    /// every file and entry as it was.
    /// </summary>
    internal static Result Enable(SharingHelperPaths paths, WindowsIdentity caller) {
      try {
        // The returned record is not used here; the call only proves the consent file parses and
        // matches ConsentVersion, because the enable flag that Read also demands does not exist
        // yet.
        SharingHelperConfig.Consent(paths);
      } catch (InvalidDataException missing) {
        throw new SharingNotPermittedException("Connection sharing needs the household's consent on record, but "
          + missing.Message + ". Nothing was changed.");
      }
      string sid = caller.User.Value;
      // VerifyOwned opens and releases its own SharingRetryWindows. The verdict is Absent, Owned
      // or ForeignOrUnverifiable, and only the last one stops Enable.
      SharingTaskVerdict verdict = SharingHelperTask.VerifyOwned(paths, sid);
      if (verdict.Ownership == SharingTaskOwnership.ForeignOrUnverifiable) {
        return new Result(false, "A scheduled task named \"Lorvidex Connection Sharing\" is registered, but "
          + verdict.Detail + ". It was left unchanged and sharing was not turned on.");
      }

      // The flag is written before the task can start. Retry's call to Read rejects a missing or
      // invalid flag, so the flag has to be in place first.
      WriteFlag(paths);
      string firewall = SharingHelperFirewall.Apply(paths);
      // Apply reports failure as a non-null message rather than by throwing, and that message is
      // turned into an IOException here.
      if (firewall != null) {
        throw new IOException("the firewall entry could not be made: " + firewall);
      }
      using (SharingRetryWindows windows = new SharingRetryWindows()) {
        // An Owned verdict reuses the registered task. Absent, the only other verdict that reaches
        // this line, registers a new one from Xml for this SID.
        object task = verdict.Ownership == SharingTaskOwnership.Owned
          ? windows.FindTask() : windows.CreateTask(SharingHelperTask.Xml(paths, sid), sid);
        // The task object is released even when RequestStart throws.
        try {
          windows.RequestStart(task);
        } finally {
          SharingRetryWindows.Release(task);
        }
      }
      return new Result(true, "Connection sharing is on for this account and starts when you sign in.");
    }

    /// <summary>
    /// The flag is written in full to a sibling ".partial" file, flushed to disk, and then moved
    /// over the real name, so a reader sees either the old flag or the complete new one and never a
    /// partial write.
    /// </summary>
    private static void WriteFlag(SharingHelperPaths paths) {
      byte[] flag = SharingRetryPolicy.NewFlag(DateTimeOffset.UtcNow);
      string partial = paths.EnableFlag + ".partial";
      try {
        using (FileStream output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None)) {
          output.Write(flag, 0, flag.Length);
          output.Flush(true);
        }
        // File.Move fails when the target exists, so an existing flag is swapped in with
        // File.Replace, with no backup file kept.
        if (File.Exists(paths.EnableFlag)) {
          File.Replace(partial, paths.EnableFlag, null);
        } else {
          File.Move(partial, paths.EnableFlag);
        }
      } finally {
        // After a successful move the partial file no longer exists. This branch only cleans up
        // after a write, flush or move that failed.
        if (File.Exists(partial)) {
          File.Delete(partial);
        }
      }
    }
  }

  // Turns connection sharing off: the calling account's task, the enable flag and the firewall entry go.
  // Another account's task is not this caller's to remove.
  internal static class SharingHelperDisable {
    internal sealed class Result {
      internal readonly bool Disabled;
      internal readonly string Detail;

      internal Result(bool disabled, string detail) {
        Disabled = disabled;
        Detail = detail;
      }
    }

    /// <summary>
    /// The task is handled first. The flag and firewall entry are removed only when no foreign task
    /// was seen, and every piece that survives is named in the Detail.
    /// </summary>
    internal static Result Disable(SharingHelperPaths paths, WindowsIdentity caller) {
      string sid = caller.User.Value;
      List<string> remaining = new List<string>();
      bool foreign = false;
      using (SharingRetryWindows windows = new SharingRetryWindows()) {
        // FindTask can return null. In that case the else branch leaves foreign false, because
        // foreign is set from task != null.
        object task = windows.FindTask();
        try {
          if (windows.ExactTask(task, paths, SharingHelperTask.Arguments, sid, SharingHelperTask.Account(sid))) {
            // DeleteTask takes no argument. A second FindTask confirms the task is really gone and
            // does not trust the delete alone.
            windows.DeleteTask();
            object after = windows.FindTask();
            if (after != null) {
              SharingRetryWindows.Release(after);
              remaining.Add("this account's sharing task");
            }
          } else {
            foreign = task != null;
          }
        } finally {
          SharingRetryWindows.Release(task);
        }
      }
      // When another account's task exists, the flag and firewall entry stay in place because that
      // account's sharing still uses them, and the caller is told its own sharing is off.
      if (foreign) {
        return new Result(true, "Connection sharing is off for this account. Another account's sharing was left unchanged.");
      }
      // Errors while deleting are swallowed on purpose. The existence check that follows is what
      // decides whether the flag is reported as still in place.
      try {
        if (File.Exists(paths.EnableFlag)) {
          File.Delete(paths.EnableFlag);
        }
      } catch (IOException) {
      } catch (UnauthorizedAccessException) {
      }
      if (File.Exists(paths.EnableFlag)) {
        remaining.Add("the enable flag");
      }
      // Like Apply, Remove returns null on success and a message on failure.
      string firewall = SharingHelperFirewall.Remove();
      if (firewall != null) {
        remaining.Add("the firewall entry (" + firewall + ")");
      }
      // Disabled is true only when nothing is left over, and the partial-failure text tells the
      // person that turning sharing off again retries.
      return remaining.Count == 0
        ? new Result(true, "Connection sharing is off for this account.")
        : new Result(false, "Sharing is only partly off; still in place: " + string.Join(", ", remaining)
          + ". Turning sharing off again retries.");
    }
  }

  // Restarts sharing that is on: it repairs this account's task and the exact firewall entry, then asks the
  // task to start. A task or entry that is not exactly this installation's is refused and left unchanged.
  internal static class SharingHelperRetry {
    internal sealed class Result {
      internal readonly string Outcome;
      internal readonly string State;
      internal readonly string Detail;

      internal Result(string outcome, string state, string detail) {
        Outcome = outcome;
        State = state;
        Detail = detail;
      }
    }

    /// <summary>
    /// Read is stricter than Consent: it also requires a valid enable flag and peer identity, so
    /// sharing that was never enabled ends here with state "off" and nothing changed.
    /// </summary>
    internal static Result Retry(SharingHelperPaths paths, WindowsIdentity caller) {
      try {
        SharingHelperConfig.Read(paths);
      } catch (InvalidDataException notReady) {
        return new Result("REFUSED", "off", "Sharing is not ready to start: " + notReady.Message + ". Nothing was changed.");
      }
      string sid = caller.User.Value;
      try {
        using (SharingRetryWindows windows = new SharingRetryWindows()) {
          object task = windows.FindTask();
          try {
            // A missing task is allowed and rebuilt below. A present task that is not exact is
            // refused with Foreign set, which becomes state "foreign".
            if (task != null && !windows.ExactTask(task, paths, SharingHelperTask.Arguments, sid, SharingHelperTask.Account(sid))) {
              throw new SharingRetryRefusal("A scheduled task named \"Lorvidex Connection Sharing\" is not this account's exact"
                + " sharing task. It was left unchanged.", true);
            }
            // The firewall is inspected before a task is created. Only the returned object needs
            // releasing here.
            SharingRetryWindows.Release(windows.InspectFirewall(paths));
            // changed starts true only when the task had to be created. EnsureFirewall can also
            // set it through the ref, which picks the "repaired" wording.
            bool changed = task == null;
            if (changed) {
              task = windows.CreateTask(SharingHelperTask.Xml(paths, sid), sid);
            }
            windows.EnsureFirewall(paths, ref changed);
            windows.RequestStart(task);
            return new Result("OK", "on", changed
              ? "Connection sharing was repaired and asked to start."
              : "Connection sharing was asked to start.");
          } finally {
            // task may by now hold the newly created task, and that one is released here as well.
            SharingRetryWindows.Release(task);
          }
        }
      } catch (SharingRetryRefusal refused) {
        return new Result("REFUSED", refused.Foreign ? "foreign" : "unknown", refused.Message);
      } catch (Exception error) {
        return new Result("FAILED", "unknown", "Sharing could not be restarted: " + error.Message);
      }
    }
  }
}
