using System;
using System.ServiceProcess;

namespace Lorvidex.SharingHelper {

  // The one entry point of the component. The same binary runs as a service when started by the service
  // control manager and serves directly when started in an interactive session.
  internal static class SharingHelperProgram {

    // Returns the process exit code. An unexpected failure is reported as an internal failure.
    private static int Main(string[] args) {
      if (!SharingHelperBuildConfiguration.Enabled) {
        // Deliberately not reported as a success when nothing ran.
        return 78;
      }
      if (args == null) {
        args = new string[0];
      }
      try {
        // Started by the service control manager: there is no interactive session.
        if (!Environment.UserInteractive) {
          ServiceBase.Run(new SharingHelperWindowsService());
          return 0;
        }
        return SharingHelperService.Run();
      } catch (Exception) {
        return 74;
      }
    }
  }
}
