using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Lorvidex.SharingHelper {

  // Whether this build includes the sharing helper. Nothing switches it off; its own consent and caller
  // checks decide what it does.
  internal static class SharingHelperBuildConfiguration {
    internal static bool Enabled {
      get { return true; }
    }
  }

  // The component's files. The component folder is the helper's own folder, and every other path is a
  // fixed name under it; nothing in a request ever contributes to a path.
  internal sealed class SharingHelperPaths {
    internal readonly string ComponentRoot;
    internal readonly string PeerExe;
    internal readonly string PeerdExe;
    internal readonly string EnableFlag;
    internal readonly string ConsentFile;
    internal readonly string IdentityFile;

    internal SharingHelperPaths(string componentRoot) {
      ComponentRoot = componentRoot;
      PeerExe = Path.Combine(componentRoot, "Lorvidex.Peer.exe");
      PeerdExe = Path.Combine(componentRoot, "Lorvidex.Peerd.exe");
      EnableFlag = Path.Combine(componentRoot, "sharing-enabled.json");
      ConsentFile = Path.Combine(componentRoot, "sharing-consent.txt");
      IdentityFile = Path.Combine(componentRoot, "peer-identity.txt");
    }

    // The helper's own folder, which must be a canonical path on a local drive.
    internal static SharingHelperPaths FromOwnImage() {
      string image = typeof(SharingHelperPaths).Assembly.Location;
      string folder = string.IsNullOrEmpty(image) ? null : Path.GetDirectoryName(image);
      if (folder == null || !Regex.IsMatch(folder, @"\A[A-Za-z]:\\[^/:*?""<>|]*\z") || folder.EndsWith("\\", StringComparison.Ordinal)
        || !string.Equals(Path.GetFullPath(folder), folder, StringComparison.Ordinal)) {
        throw new InvalidOperationException("The sharing helper is not running from a folder on a local drive.");
      }
      return new SharingHelperPaths(folder);
    }
  }

  // The one reply line: verb, outcome and state, then the detail for a person to read.
  internal static class SharingHelperProtocol {
    internal static string Line(string verb, string outcome, string state, string detail) {
      string text = (detail ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
      return verb + " " + outcome + " " + state + " " + text + "\n";
    }
  }

  // Enabling was refused because no valid consent is on record.
  internal sealed class SharingNotPermittedException : Exception {
    internal SharingNotPermittedException(string message) : base(message) {
    }
  }

  // A retry found something it must not change: a task or firewall entry that is not this account's exact
  // one (Foreign), or one that changed while it looked.
  internal sealed class SharingRetryRefusal : Exception {
    internal readonly bool Foreign;

    internal SharingRetryRefusal(string message, bool foreign) : base(message) {
      Foreign = foreign;
    }
  }
}
