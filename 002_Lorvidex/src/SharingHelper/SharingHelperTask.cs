using System;
using System.Security;
using System.Security.Principal;

namespace Lorvidex.SharingHelper {

  // What the scheduled task named "Lorvidex Connection Sharing" is to one account.
  internal sealed class SharingTaskVerdict {
    internal readonly SharingTaskOwnership Ownership;
    internal readonly string Detail;

    internal SharingTaskVerdict(SharingTaskOwnership ownership, string detail) {
      Ownership = ownership;
      Detail = detail;
    }
  }

  // The account's logon task: it starts the supervisor from the component folder when that person signs in.
  internal static class SharingHelperTask {
    // The supervisor takes no arguments; everything it needs is in the component folder.
    internal const string Arguments = null;

    internal static SharingTaskVerdict VerifyOwned(SharingHelperPaths paths, string sid) {
      using (SharingRetryWindows windows = new SharingRetryWindows()) {
        object task = windows.FindTask();
        if (task == null) {
          return new SharingTaskVerdict(SharingTaskOwnership.Absent, "no sharing task is registered");
        }
        try {
          return windows.ExactTask(task, paths, Arguments, sid, Account(sid))
            ? new SharingTaskVerdict(SharingTaskOwnership.Owned, "the task is this account's exact sharing task")
            : new SharingTaskVerdict(SharingTaskOwnership.ForeignOrUnverifiable,
              "its account, trigger, program or settings are not this account's exact sharing task");
        } finally {
          SharingRetryWindows.Release(task);
        }
      }
    }

    // The account name a logon trigger may carry instead of the SID.
    internal static string Account(string sid) {
      try {
        return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
      } catch (IdentityNotMappedException) {
        return sid;
      } catch (SystemException) {
        return sid;
      }
    }

    // The task definition registered for one account, the one SharingRetryPolicy.ExactTask accepts.
    internal static string Xml(SharingHelperPaths paths, string sid) {
      string user = SecurityElement.Escape(sid);
      return "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">"
        + "<Triggers><LogonTrigger><Enabled>true</Enabled><UserId>" + user + "</UserId></LogonTrigger></Triggers>"
        + "<Principals><Principal id=\"Author\"><UserId>" + user + "</UserId><LogonType>InteractiveToken</LogonType>"
        + "<RunLevel>HighestAvailable</RunLevel></Principal></Principals>"
        + "<Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>"
        + "<DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>"
        + "<AllowStartOnDemand>true</AllowStartOnDemand><IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd>"
        + "<RestartOnIdle>false</RestartOnIdle></IdleSettings><Enabled>true</Enabled><ExecutionTimeLimit>PT0S</ExecutionTimeLimit></Settings>"
        + "<Actions Context=\"Author\"><Exec><Command>" + SecurityElement.Escape(paths.PeerdExe) + "</Command>"
        + "<WorkingDirectory>" + SecurityElement.Escape(paths.ComponentRoot) + "</WorkingDirectory></Exec></Actions>"
        + "</Task>";
    }
  }
}
