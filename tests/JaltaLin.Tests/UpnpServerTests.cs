/*
 * Runs the JaltaLin service under mono-service, each test in a throwaway folder from
 * ServiceFolders that holds its own registry, event log and lock file, and checks it from outside
 * over SSDP and its logs. The tests cover answering M-SEARCH for the rdcman device type only,
 * NOTIFY announcements, stopping through the PID in the lock file, the registry reader and the
 * installer. Disposing ServiceFolders kills any running service and deletes the folder, so nothing
 * from the registry or event log carries over to the next test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using Xunit;

// Each service binds UDP port 1900, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaltaLin.Tests
{
  public class UpnpServerTests
  {
    /// <summary>
    /// Discover resends every half second, so this covers the whole mono-service startup; Silence
    /// is the short window for cases where no reply is expected.
    /// </summary>
    static readonly TimeSpan StartTime = TimeSpan.FromSeconds(30);
    static readonly TimeSpan Silence = TimeSpan.FromSeconds(2);

    [Fact]
    public void AnswersDiscoveryOfRdcmanWithTheSelectedCard()
    {
      using (var folders = new ServiceFolders())
      {
        folders.Start("127.0.0.9");

        string reply = ServiceFolders.Discover(ServiceFolders.MSearch, StartTime);
        Assert.NotNull(reply);
        Assert.StartsWith("HTTP/1.1 200 OK\r\n", reply);
        Assert.Contains("LOCATION: http://127.0.0.9/ssdp/manager.xml\r\n", reply);
        // A request whose ST names another device type must get no reply, so the service matches
        // the search target rather than answering every M-SEARCH.
        Assert.Null(ServiceFolders.Discover(ServiceFolders.MSearch.Replace("device:rdcman", "device:other"), Silence));

        // The log sits beside the executable, outside the deleted folder, so it may hold lines
        // from earlier tests; only presence is checked.
        string log = File.ReadAllText(Path.Combine(ServiceFolders.Bin, "JaltaLin.log"));
        Assert.Contains("Selected Card: 127.0.0.9", log);
        Assert.Contains("[RECV] Discover From IP: 127.0.0.2", log);
        Assert.Contains("JaltaLin Start.", folders.EventLog);
        // The firewall step fails here, without COM; the service starts all the same.
        Assert.Contains("AuthorizeApplication", folders.EventLog);
      }
    }

    [Fact]
    public void StartsBeforeSelectedHostIsWritten()
    {
      using (var folders = new ServiceFolders())
      {
        folders.Start(null);

        string reply = ServiceFolders.Discover(ServiceFolders.MSearch, StartTime);
        Assert.NotNull(reply);
        Assert.DoesNotContain("LOCATION: http:///", reply);
      }
    }

    [Fact]
    public void AnnouncesItselfWithNotify()
    {
      using (var listener = new UdpClient())
      using (var folders = new ServiceFolders())
      {
        // ReuseAddress lets the service bind port 1900 as well, and the group is joined on
        // loopback before Start so the first NOTIFY is not missed.
        listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
        listener.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"), IPAddress.Loopback);
        listener.Client.ReceiveTimeout = 1000;
        folders.Start("127.0.0.9");

        string notify = null;
        var watch = Stopwatch.StartNew();
        // Other traffic on the group, such as M-SEARCH requests, is skipped until a NOTIFY arrives
        // or 15 seconds pass.
        while (notify == null && watch.Elapsed < TimeSpan.FromSeconds(15))
        {
          try
          {
            var from = new IPEndPoint(IPAddress.Any, 0);
            string message = Encoding.UTF8.GetString(listener.Receive(ref from));
            if (message.StartsWith("NOTIFY * HTTP/1.1\r\n"))
            {
              notify = message;
            }
          }
          catch (SocketException)
          {
          }
        }

        Assert.NotNull(notify);
        Assert.Contains("NTS: ssdp:alive\r\n", notify);
        Assert.Contains("NT: urn:schemas-upnp-org:device:rdcman:4\r\n", notify);
        Assert.Contains("LOCATION: http://127.0.0.9/ssdp/manager.xml\r\n", notify);
      }
    }

    [Fact]
    public void StopEndsTheService()
    {
      using (var folders = new ServiceFolders())
      {
        Process service = folders.Start("127.0.0.9");
        Assert.NotNull(ServiceFolders.Discover(ServiceFolders.MSearch, StartTime));
        // The listener answers while OnStart still runs; mono-service handles SIGTERM only after.
        System.Threading.Thread.Sleep(1000);

        // mono-service writes its PID to the lock file, and kill with no signal sends SIGTERM.
        Process.Start("kill", File.ReadAllText(folders.LockFile).Trim()).WaitForExit();

        Assert.True(service.WaitForExit(5000));
        Assert.Contains("JaltaLin Stop.", folders.EventLog);
        Assert.Null(ServiceFolders.Discover(ServiceFolders.MSearch, Silence));
      }
    }

    [Fact]
    public void ReadLocalMachineRegReadsHkeyLocalMachine()
    {
      using (var folders = new ServiceFolders())
      {
        // Mono takes the registry folder at this process's first registry access.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(folders.Folder, "registry"));
        const string SubKeyPath = @"Software\Wow6432Node\TordavoSmartClientSelectedNetworkCard";
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SubKeyPath))
        {
          key.SetValue("SelectedHost", "127.0.0.9");
        }

        Assert.Equal("127.0.0.9", UpnpServer.ReadLocalMachineReg(SubKeyPath, "SelectedHost"));
        // A missing value and a missing key both give an empty string rather than null or an
        // exception.
        Assert.Equal("", UpnpServer.ReadLocalMachineReg(SubKeyPath, "NoSuchValue"));
        Assert.Equal("", UpnpServer.ReadLocalMachineReg(@"Software\NoSuchKey", "SelectedHost"));
      }
    }

    [Fact]
    public void InstallerSucceedsAndLogsTheFirewallFailure()
    {
      using (var folders = new ServiceFolders())
      {
        // installutil takes an argument that starts with "/" as an option: the path is relative.
        Process installer = folders.Run("mono", "/usr/lib/mono/4.5/installutil.exe JaltaLin.exe", ServiceFolders.Bin);
        installer.WaitForExit();

        // Exit code 0 even though the firewall setup fails; that failure only shows in the event
        // log.
        Assert.Equal(0, installer.ExitCode);
        Assert.Contains("Source: Service1Installer", folders.EventLog);
        Assert.Contains("SetupWindowsFirewall", folders.EventLog);
      }
    }
  }
}
