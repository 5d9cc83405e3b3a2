using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace Lorvidex.SharingHelper {

  // Writes and removes the single firewall entry this feature uses, through netsh.
  //
  // The only variable part of a command is the sharing program's path, which is refused if it contains
  // a quote character.
  internal static class SharingHelperFirewall {
    internal const string RuleName = "Lorvidex Connection Sharing";
    internal const string CoordinatorEndpoint = "203.0.113.10";

    private const int NetshTimeoutMilliseconds = 15000;

    // Replaces any earlier rule of this name and creates exactly one entry covering the sharing program,
    // UDP in, from the one coordinator endpoint. Returns null on success and a short description of the
    // failure otherwise.
    //
    // Deleting first makes this safe to re-run without leaving an older rule behind.
    internal static string Apply(SharingHelperPaths paths) {
      if (paths == null || string.IsNullOrEmpty(paths.PeerExe)) {
        return "the sharing program's location could not be determined";
      }
      if (!File.Exists(paths.PeerExe)) {
        return "the sharing program is missing from this installation";
      }
      if (paths.PeerExe.IndexOf('"') >= 0) {
        return "the sharing program's location is not a valid firewall rule target";
      }

      string cleared = RunNetsh(
        "advfirewall firewall delete rule name=\"" + RuleName + "\"", true);
      if (cleared != null) {
        return "the previous firewall entry could not be cleared (" + cleared + ")";
      }

      string added = RunNetsh(
        "advfirewall firewall add rule name=\"" + RuleName
        + "\" dir=in action=allow program=\"" + paths.PeerExe
        + "\" protocol=UDP remoteip=" + CoordinatorEndpoint + " enable=yes", false);
      if (added != null) {
        return "Windows did not accept the firewall entry (" + added + ")";
      }
      return null;
    }

    // Removes the entry. Absence counts as success.
    internal static string Remove() {
      return RunNetsh(
        "advfirewall firewall delete rule name=\"" + RuleName + "\"", true);
    }

    private static string RunNetsh(string arguments, bool ignoreNoRule) {
      try {
        ProcessStartInfo start = new ProcessStartInfo("netsh.exe", arguments);
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;

        using (Process netsh = Process.Start(start)) {
          Task<string> output = netsh.StandardOutput.ReadToEndAsync();
          Task<string> error = netsh.StandardError.ReadToEndAsync();
          if (!netsh.WaitForExit(NetshTimeoutMilliseconds)) {
            try {
              netsh.Kill();
            } catch (Exception) {
            }
            return "the firewall command timed out";
          }
          output.Wait(NetshTimeoutMilliseconds);
          error.Wait(NetshTimeoutMilliseconds);

          if (netsh.ExitCode == 0) {
            return null;
          }
          // netsh reports a delete with nothing to delete as an error, which for this purpose is
          // already the state wanted.
          if (ignoreNoRule && netsh.ExitCode == 1) {
            return null;
          }
          string detail = (error.Result ?? "").Trim();
          if (detail.Length == 0) {
            detail = (output.Result ?? "").Trim();
          }
          if (detail.Length > 160) {
            detail = detail.Substring(0, 157) + "...";
          }
          return detail.Length == 0 ? "exit code " + netsh.ExitCode.ToString(CultureInfo.InvariantCulture) : detail;
        }
      } catch (System.ComponentModel.Win32Exception win32) {
        return win32.Message;
      } catch (IOException io) {
        return io.Message;
      } catch (InvalidOperationException invalid) {
        return invalid.Message;
      }
    }
  }
}
