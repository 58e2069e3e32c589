using System.ServiceProcess;

namespace JaltaLin
{
  static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    static void Main()
    {
      // ServiceBase.Run blocks until the services stop. It works only when the service control
      // manager starts the process.
      ServiceBase[] ServicesToRun;
      ServicesToRun = new ServiceBase[] 
			{ 
				new UpnpServer() 
			};
      ServiceBase.Run(ServicesToRun);
    }
  }
}
