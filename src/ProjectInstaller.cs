using System;
using System.Configuration.Install;
using System.ComponentModel;
using System.Diagnostics;

namespace JaltaLin
{
  [RunInstaller(true)]
  public partial class ProjectInstaller : System.Configuration.Install.Installer
  {
    public ProjectInstaller()
    {
      InitializeComponent();
      // The firewall exceptions are added after an installation only, not on uninstall or rollback,
      // which create this installer object too.
      this.AfterInstall += (sender, e) => SetupWindowsFirewall();
    }

    private void SetupWindowsFirewall()
    {
      try
      {
        // Create the FwMgr type.
        Type typeMgr = Type.GetTypeFromProgID("HNetCfg.FwMgr", false);
        // With throwOnError false, a missing ProgID gives a null type and CreateInstance throws,
        // which the catch below only logs.
        NetFwTypeLib.INetFwMgr mgr = (NetFwTypeLib.INetFwMgr)Activator.CreateInstance(typeMgr);

        // Add the executable to the authorized application collection.
        Type typeFWApp = Type.GetTypeFromProgID("HNetCfg.FwAuthorizedApplication", false);
        NetFwTypeLib.INetFwAuthorizedApplication fwapp = (NetFwTypeLib.INetFwAuthorizedApplication)Activator.CreateInstance(typeFWApp);

        // The entry is named after the service and points at this assembly's file, and it applies
        // to the current firewall profile only.
        fwapp.Name = serviceInstaller1.ServiceName;
        fwapp.Enabled = true;
        fwapp.ProcessImageFileName = System.Reflection.Assembly.GetExecutingAssembly().Location;
        fwapp.Scope = NetFwTypeLib.NET_FW_SCOPE_.NET_FW_SCOPE_ALL;

        // Add the service as an authorized firewall exception
        mgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Add(fwapp);

        // Add another exception for the debugging host
        fwapp.Name = "vshost.exe";
        // The same COM object is reused and only its name and path change, for example
        // C:\Svc\JaltaLin.exe becomes C:\Svc\JaltaLin.vshost.exe. Every ".exe" in the path is
        // replaced.
        fwapp.ProcessImageFileName = fwapp.ProcessImageFileName.Replace(".exe", ".vshost.exe");

        // Add the debugging host as an authorized firewall exception
        mgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Add(fwapp);
      }
      catch (Exception e)
      {
        // Firewall failures never stop the installation. They are only recorded in the event log.
        EventLog.WriteEntry("Service1Installer", e.ToString());
      }
    }

    private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
    {

    }

    private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
    {

    }
  }
}
