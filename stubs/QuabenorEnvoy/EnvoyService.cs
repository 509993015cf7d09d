// Stand-in for the "Quabenor Envoy" Windows service, outside code of the product that cannot be had here.
// Only its part in a delegated update: on custom command 128 it starts the installer that the BA staged
// in %ProgramData%\QuabenorBox\Stage, named in Stage\Context, with /Delegated /quiet.
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace QuabenorEnvoy
{
    sealed class EnvoyService : ServiceBase
    {
        const int UpdateServiceCommandCode = 128;

        EnvoyService()
        {
            ServiceName = "Quabenor Envoy";
        }

        protected override void OnCustomCommand(int command)
        {
            if (command != UpdateServiceCommandCode) { return; }

            string staging = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuabenorBox", "Stage");
            string installerName = File.ReadAllText(Path.Combine(staging, "Context")).Trim();
            Process.Start(Path.Combine(staging, installerName + ".exe"), "/Delegated /quiet");
        }

        static void Main() => Run(new EnvoyService());
    }
}
