/*
 * Adds the session recording trace module installer as a child, so it runs whenever this
 * RunInstaller class runs.
 */
using System.ComponentModel;
using System.Configuration.Install;
using Obrotro.Diagnostics.Tracing;

namespace SessionRecording
{
    [RunInstaller(true)]
    public class CdfTraceInstaller : Installer
    {
        public CdfTraceInstaller()
        {
            this.Installers.Add(new SREndPointTraceModuleInstaller());
        }
    }
}
