using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace JaltaLin.Tests
{
  /// <summary>
  /// A registry and an event log folder of a test's own, and the Mono programs run on them: the
  /// service on mono-service, as run.sh start does, and the installer.
  /// </summary>
  sealed class ServiceFolders : IDisposable
  {
    public static readonly string Exe = new Uri(typeof(UpnpServer).Assembly.CodeBase).LocalPath;
    public static readonly string Bin = Path.GetDirectoryName(Exe);
    public const string MSearch = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: urn:schemas-upnp-org:device:rdcman:4\r\n\r\n";

    public readonly string Folder = Path.Combine(Path.GetTempPath(), "jaltalin-" + Guid.NewGuid().ToString("N"));
    public string LockFile { get { return Path.Combine(Folder, "JaltaLin.lock"); } }
    Process service;

    public ServiceFolders()
    {
      Directory.CreateDirectory(Folder);
    }

    public string EventLog
    {
      get
      {
        string events = Path.Combine(Folder, "eventlog");
        return Directory.Exists(events) ? string.Concat(Directory.GetFiles(events, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText)) : "";
      }
    }

    /// <summary>Writes SelectedHost as the card-picking client would, then starts the service.</summary>
    public Process Start(string selectedHost)
    {
      if (selectedHost != null)
      {
        string script = Path.Combine(Folder, "select.cs");
        File.WriteAllText(script, "using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"Software\\Wow6432Node\\TordavoSmartClientSelectedNetworkCard\")) key.SetValue(\"SelectedHost\", \"" + selectedHost + "\");");
        Run("csharp", script, Folder).WaitForExit();
      }
      service = Run("mono-service", "--debug -d:" + Bin + " -l:" + LockFile + " " + Exe, Bin);
      return service;
    }

    public Process Run(string file, string arguments, string workingDirectory)
    {
      var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = workingDirectory };
      info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
      info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Folder, "eventlog");
      info.EnvironmentVariables["MONO_IOMAP"] = "all";
      return Process.Start(info);
    }

    /// <summary>
    /// Sends the request from 127.0.0.2 to the SSDP group every half second until a reply comes,
    /// and returns it, or null when none came within the given time.
    /// </summary>
    public static string Discover(string request, TimeSpan within)
    {
      using (var client = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
      {
        client.Client.ReceiveTimeout = 500;
        byte[] data = Encoding.UTF8.GetBytes(request);
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < within)
        {
          client.Send(data, data.Length, new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900));
          try
          {
            var from = new IPEndPoint(IPAddress.Any, 0);
            return Encoding.UTF8.GetString(client.Receive(ref from));
          }
          catch (SocketException)
          {
          }
        }
        return null;
      }
    }

    public void Dispose()
    {
      if (service != null && !service.HasExited)
      {
        service.Kill();
      }
      service?.WaitForExit();
      Directory.Delete(Folder, true);
    }
  }
}
