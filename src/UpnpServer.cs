/*
 * Runs a Windows service that answers SSDP (UPnP discovery) searches and regularly multicasts
 * alive notices for one device type, each advertising a LOCATION URL built from the chosen host
 * address. OnStart opens the firewall for the executable, reads or creates the registry value that
 * holds the selected host, and resets a log file next to the executable. It then binds one UDP
 * socket to the SSDP group and port and shares it between a listener thread and an announcer
 * thread. The listener answers each non-loopback request that mentions both "ssdp:discover" and
 * "device:rdcman" with a unicast reply, and the announcer sends a NOTIFY every ten seconds. Both
 * threads loop until the process ends, and the static helpers wrap registry reads, firewall
 * changes and local address lookup.
 */
using System;
using System.Text;
using System.ServiceProcess;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.IO;
using NetFwTypeLib;
using Microsoft.Win32;
using System.Threading;

namespace JaltaLin
{
  public partial class UpnpServer : ServiceBase
  {
    /// <summary>
    /// InitializeComponent must run first, because it creates eventLog1 and timer1, which the rest
    /// of the class uses.
    /// </summary>
    public UpnpServer()
    {
      InitializeComponent();
      // With AutoLog off, ServiceBase writes no start or stop entries of its own, so the only
      // entries are the ones written to eventLog1.
      this.AutoLog = false;

      // The source is registered once per machine under the log "UpnpServer", so later
      // constructions find it and skip creating it.
      if (!System.Diagnostics.EventLog.SourceExists("TordavoSmartClinetUpnpServer"))
      {
        System.Diagnostics.EventLog.CreateEventSource(
            "TordavoSmartClinetUpnpServer", "UpnpServer");
      }
      // The source has to be set before the first WriteEntry on eventLog1, which comes in OnStart.
      eventLog1.Source = "TordavoSmartClinetUpnpServer";
    }

    /// <summary>
    /// Reads from HKEY_LOCAL_MACHINE. Every exception is swallowed, so a missing subkey or value, or
    /// any other failure, returns "".
    /// </summary>
    public static String ReadLocalMachineReg(string SubKeyPath, string keyName)
    {
      String rtValue = "";
      try
      {
        RegistryKey RK = Registry.LocalMachine;
        RegistryKey SK = RK.OpenSubKey(SubKeyPath);
        // Non-string values come back as text; for example, a DWORD value of 5 is returned as "5".
        rtValue = SK.GetValue(keyName).ToString();
        SK.Close();
        RK.Close();
      }
      catch (Exception)
      { }
      return rtValue;
    }

    /// <summary>
    /// Picks a firewall API from the OS product name. The XP path adds the executable to the legacy
    /// authorized-applications list. Every other OS sets the default outbound action to block for
    /// the private and public profiles and adds an outbound allow rule for the executable, so this
    /// program can still send while unruled outbound traffic is blocked there. The domain profile
    /// is not touched.
    /// </summary>
    public void UnAllowOpenFW(string sApplicationName, string sProcessImageFileName)
    {
      using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion"))
      {
        // No exception is caught here, so a missing key or ProductName value raises a
        // NullReferenceException to the caller.
        string sOsname = rk.GetValue("ProductName").ToString();

        // This is an ordinal, case-sensitive match, so "Windows XP Professional" takes this branch
        // and a product name without "XP" takes the other one.
        if (sOsname.Contains("XP"))
        {
          Type objFwAuthorizedApplication = Type.GetTypeFromProgID("HNetCfg.FwAuthorizedApplication");
          NetFwTypeLib.INetFwAuthorizedApplication objNetFwAuthorizedApplication = (NetFwTypeLib.INetFwAuthorizedApplication)System.Activator.CreateInstance(objFwAuthorizedApplication);
          objNetFwAuthorizedApplication.Name = sApplicationName;
          objNetFwAuthorizedApplication.ProcessImageFileName = sProcessImageFileName;
          objNetFwAuthorizedApplication.Enabled = true;

          Type objFwMgr = Type.GetTypeFromProgID("HNetCfg.FwMgr");
          NetFwTypeLib.INetFwMgr objFwpMgr = (NetFwTypeLib.INetFwMgr)System.Activator.CreateInstance(objFwMgr);
          //Add Authorize Application
          objFwpMgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Add(objNetFwAuthorizedApplication);
        }
        else
        {
          //For non-XP OS using new firewall API for Public Network
          Type objFwPolicy2 = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
          NetFwTypeLib.INetFwPolicy2 objNetFwPolicy2 = (NetFwTypeLib.INetFwPolicy2)System.Activator.CreateInstance(objFwPolicy2);
          objNetFwPolicy2.set_DefaultOutboundAction(NetFwTypeLib.NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE, NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_BLOCK);
          objNetFwPolicy2.set_DefaultOutboundAction(NetFwTypeLib.NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC, NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_BLOCK);

          // The rule's name is the application name, and AllowOpenFW removes the rule by that
          // name, so both calls must pass the same string.
          NetFwTypeLib.INetFwRule2 objFwRule = (NetFwTypeLib.INetFwRule2)System.Activator.CreateInstance(
          Type.GetTypeFromProgID("HNetCfg.FWRule"));
          objFwRule.Name = sApplicationName;
          objFwRule.Description = sApplicationName;
          objFwRule.ApplicationName = sProcessImageFileName;
          objFwRule.Direction = NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;
          objFwRule.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
          objFwRule.Enabled = true;
          objNetFwPolicy2.Rules.Add(objFwRule);
        }
      }


    }

    /// <summary>
    /// Undoes UnAllowOpenFW with the same OS test. The XP path drops the authorized-application
    /// entry. The other path sets the private and public default outbound actions back to allow and
    /// deletes the named rule.
    /// </summary>
    public void AllowOpenFW(string ApplicationName)
    {
      using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion"))
      {
        string sOsname = rk.GetValue("ProductName").ToString();

        //Check OS Version
        if (sOsname.Contains("XP"))
        {

          //XP Using old API
          Type objFwMgr = Type.GetTypeFromProgID("HNetCfg.FwMgr");
          NetFwTypeLib.INetFwMgr objFwpMgr = (NetFwTypeLib.INetFwMgr)System.Activator.CreateInstance(objFwMgr);

          // The legacy list is keyed by process image path, so on XP the argument must be the
          // executable path that was passed as sProcessImageFileName, not the display name.
          objFwpMgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Remove(ApplicationName);
        }
        else
        {
          //For non-XP OS using new firewall API for Public Network
          Type objFwPolicy2 = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
          NetFwTypeLib.INetFwPolicy2 objNetFwPolicy2 = (NetFwTypeLib.INetFwPolicy2)System.Activator.CreateInstance(objFwPolicy2);
          objNetFwPolicy2.set_DefaultOutboundAction(NetFwTypeLib.NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE, NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW);
          objNetFwPolicy2.set_DefaultOutboundAction(NetFwTypeLib.NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC, NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW);
          // Rules are removed by name, and the name matches the rule Name set in UnAllowOpenFW.
          objNetFwPolicy2.Rules.Remove(ApplicationName);
        }
      }
    }

    /// <summary>
    /// Adds the executable to the current profile's legacy authorized-applications list with the
    /// given scope and IP version. It returns true whenever it gets past the Add call. Any failure
    /// is thrown instead; for example, an unregistered ProgID yields a null type and CreateInstance
    /// then throws. OnStart catches these exceptions.
    /// </summary>
    private static bool AuthorizeApplication(string title, string applicationPath, NET_FW_SCOPE_ scope, NET_FW_IP_VERSION_ ipVersion)
    {
      // Create the type from prog id
      Type objFwAuthorizedApplication = Type.GetTypeFromProgID("HNetCfg.FwAuthorizedApplication", false);
      NetFwTypeLib.INetFwAuthorizedApplication objNetFwAuthorizedApplication = (NetFwTypeLib.INetFwAuthorizedApplication)System.Activator.CreateInstance(objFwAuthorizedApplication);
      objNetFwAuthorizedApplication.Name = title;
      objNetFwAuthorizedApplication.Enabled = true;
      objNetFwAuthorizedApplication.ProcessImageFileName = applicationPath;
      objNetFwAuthorizedApplication.Scope = scope;
      objNetFwAuthorizedApplication.IpVersion = ipVersion;
      // Get the type for the firewall manager
      Type objFwMgr = Type.GetTypeFromProgID("HNetCfg.FwMgr", false);
      NetFwTypeLib.INetFwMgr objFwpMgr = (NetFwTypeLib.INetFwMgr)System.Activator.CreateInstance(objFwMgr);
      objFwpMgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Add(objNetFwAuthorizedApplication);

      return true;
    }

    /// <summary>
    /// Does the same SSDP answering and announcing as OnStart, but the announce loop keeps the
    /// calling thread blocked. The using block closes the socket only if that loop ends with an
    /// exception.
    /// </summary>
    private static void UpnpService(IPAddress multicastAddress, int multicastPort)
    {

      OperatingSystem os = Environment.OSVersion;

      // The selection is read from a key under HKEY_CURRENT_USER, which is not the machine-wide
      // key that OnStart uses.
      string SelectedIP = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\TordavoSmartClientSelectedNetworkCard", "SelectedHost", "");
      string hostName = GetIPv4Address();
      if (hostName == string.Empty)
      {
        hostName = Dns.GetHostName();
      }
      else
      {
        // Unlike OnStart, the value read above replaces the first IPv4 address whenever one is
        // found, even when that value is empty.
        hostName = SelectedIP;
      }

      string sCurrentDirectory = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
      string sLogFileName = "JaltaLin.log";
      StreamWriter logWriter = null;

      // Delete Log File
      // The log is deleted on each run, so it only covers the current run.
      if (File.Exists(sCurrentDirectory + @"\" + sLogFileName))
      {
        File.Delete(sCurrentDirectory + @"\" + sLogFileName);
      }

      // The using block closes the socket only when the announce loop below exits by throwing.
      using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
      {
        EndPoint multicastEp = new IPEndPoint(multicastAddress, multicastPort);
        EndPoint localEp = new IPEndPoint(IPAddress.Any, multicastPort);
        Console.WriteLine(multicastEp.ToString());
        Console.WriteLine(localEp.ToString());
        // The socket is bound to port 1900 on all local addresses, so unicast searches on that
        // port arrive as well as multicast ones.
        socket.Bind(localEp);
        // Joining the group is what lets the socket receive searches sent to 239.255.255.250.
        // IPAddress.Any lets the OS choose the interface.
        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(multicastAddress, IPAddress.Any));

        // IsBackground is never set here, so this listener is a foreground thread and keeps the
        // process alive.
        new Thread(() =>
        {
          // Listening for responding discovery of Client
          string sResponse = "";
          sResponse += @"HTTP/1.1 200 OK" + "\r\n";
          sResponse += @"CACHE-CONTROL: max-age=100" + "\r\n";
          sResponse += @"HOST: " + multicastEp + "\r\n";
          sResponse += @"ST: urn:schemas-upnp-org:device:rdcman:4" + "\r\n";
          sResponse += @"USN: uuid:AST3200.1.0::urn:schemas-upnp-org:device:rdcman:4" + "\r\n";

          sResponse += @"SERVER: " + os.Platform + @"/" + os.Version.ToString() + @", UPnP/1.0 " + "\r\n";
          sResponse += @"DeviceId: uuid:AST3200.1.0" + "\r\n";
          sResponse += @"DeviceType: urn:schemas-upnp-org:device:rdcman:4" + "\r\n";
          sResponse += @"ServiceType:" + "\r\n";
          sResponse += @"ServiceVer:" + "\r\n";

          sResponse += @"LOCATION: http://" + hostName + "/ssdp/manager.xml" + "\r\n";

          sResponse += "OS: " + os.Platform + @"/" + os.Version.ToString() + @", UPnP/1.0, Portable SDK for UPnP devices/1.6.20" + "\r\n";
          sResponse += @"EXT:" + "\r\n";

          sResponse += "\r\n";          // OK hearder mark

          byte[] response = Encoding.UTF8.GetBytes(sResponse);
          int i = 0;
          while (true)
          {
            // The log is opened and closed on each pass, so the file is not held open while
            // ReceiveFrom blocks. The "s" format gives a sortable yyyy-MM-ddTHH:mm:ss stamp.
            logWriter = new StreamWriter(sCurrentDirectory + @"\" + sLogFileName, true);
            logWriter.WriteLine("--- Listening {0} ... {1}\r\n", i.ToString(), System.DateTime.Now.ToString("s"));
            logWriter.Close();

            byte[] data = new byte[8000];
            // ReceiveFrom blocks until a datagram arrives, then overwrites localEp with the
            // sender's endpoint. From then on, localEp is the reply address.
            socket.ReceiveFrom(data, ref localEp);

            // The buffer is newly zeroed on each pass and the received byte count is ignored.
            // Trimming the trailing NULs recovers the text; for example, a 300-byte request leaves
            // 7700 zero bytes to trim.
            string sReq = System.Text.Encoding.UTF8.GetString(data).TrimEnd('\0');

            // Both substrings may appear anywhere and in any case. A search whose ST is
            // "urn:schemas-upnp-org:device:rdcman:4" and whose MAN is "ssdp:discover" matches, but
            // a search for ssdp:all alone does not.
            if ((sReq.IndexOf("ssdp:discover", StringComparison.OrdinalIgnoreCase) >= 0) &&
            (sReq.IndexOf("device:rdcman", StringComparison.OrdinalIgnoreCase) >= 0))
            {
              if (!localEp.ToString().StartsWith("127.0.0.1:"))
              {
                logWriter = new StreamWriter(sCurrentDirectory + @"\" + sLogFileName, true);
                logWriter.WriteLine(System.DateTime.Now.ToString("s"));
                logWriter.WriteLine("[RECV] Discover From IP: {0}", localEp.ToString());
                logWriter.WriteLine(System.DateTime.Now.ToString("s"));
                logWriter.WriteLine("[RECV] String :\r\n{0}\r\n", sReq);

                logWriter.WriteLine(System.DateTime.Now.ToString("s"));
                logWriter.WriteLine("[SEND] Response To Unicast IP: {0}", localEp.ToString());
                // The reply goes back by unicast to the searcher's address and port, not to the
                // group.
                socket.SendTo(response, 0, response.Length, SocketFlags.None, localEp);
                logWriter.WriteLine("[SEND] Response String:\r\n{0}\r\n", System.Text.Encoding.UTF8.GetString(response));
                logWriter.Close();
              }
            }

            // The counter wraps from int.MaxValue to 0, going through -1, instead of overflowing
            // to int.MinValue.
            if (i == int.MaxValue)
            {
              i = -1;
            }
            i++;
          }
        }).Start();

        // Sending Upnp device to multicast Address
        string sNotify = "";
        sNotify += @"NOTIFY * HTTP/1.1" + "\r\n";
        sNotify += @"HOST: " + multicastEp + "\r\n";
        sNotify += @"CACHE-CONTROL: max-age=100" + "\r\n";
        sNotify += @"NT: urn:schemas-upnp-org:device:rdcman:4" + "\r\n";
        sNotify += @"NTS: ssdp:alive" + "\r\n";
        sNotify += @"USN: uuid:AST3200.1.0::urn:schemas-upnp-org:device:rdcman:4" + "\r\n";

        sNotify += @"SERVER: " + os.Platform + @"/" + os.Version.ToString() + @", UPnP/1.0 " + "\r\n";
        sNotify += @"DeviceId: uuid:AST3200.1.0" + "\r\n";
        sNotify += @"DeviceType: urn:schemas-upnp-org:device:rdcman:4" + "\r\n";
        sNotify += @"ServiceType:" + "\r\n";
        sNotify += @"ServiceVer:" + "\r\n";

        sNotify += @"LOCATION: http://" + hostName + "/ssdp/manager.xml" + "\r\n";

        sNotify += "OS: " + os.Platform + @"/" + os.Version.ToString() + @", UPnP/1.0, Portable SDK for UPnP devices/1.6.20" + "\r\n";

        sNotify += "\r\n";          // OK hearder mark

        byte[] notify = Encoding.UTF8.GetBytes(sNotify);
        while (true)
        {
          // With CACHE-CONTROL at max-age=100, one alive notice every ten seconds keeps the
          // advertisement fresh well within that lifetime.
          socket.SendTo(notify, 0, notify.Length, SocketFlags.None, multicastEp);

          // The predicate is never true, so SpinUntil simply waits out its 10000 ms timeout before
          // the next send.
          SpinWait.SpinUntil(() => false, 10000);
        }
      }
    }

    /// <summary>
    /// Returns the text of the first IPv4 address that DNS gives for the local host name, or ""
    /// when there is none, for example on an IPv6-only host. The callers then fall back to the host
    /// name.
    /// </summary>
    private static string GetIPv4Address()
    {
      string output = string.Empty;

      foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()))
      {
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
          output = ip.ToString();
          break;
        }
      }

      return output;
    }

    /// <summary>
    /// Returns every address of the local host as text, IPv4 and IPv6 alike, in resolver order. The
    /// array has exactly one slot per address.
    /// </summary>
    private static string[] GetAllIPv4Address()
    {
      int i = 0;
      IPHostEntry hostinfo = Dns.GetHostEntry(Dns.GetHostName());
      string[] sHosts = new string[hostinfo.AddressList.Length];
      foreach (IPAddress ip in hostinfo.AddressList)
      {
        sHosts[i] = ip.ToString();
        i++;
      }
      return sHosts;
    }

    // When service started.
    protected override void OnStart(string[] args)
    {
      // These are the SSDP multicast group and port. Searchers send to this pair, and the
      // announcer's NOTIFY messages go to it.
      IPAddress multicastAddress = IPAddress.Parse("239.255.255.250"); // http://www.iana.org/assignments/multicast-addresses
      int multicastPort = 1900;

      eventLog1.WriteEntry("JaltaLin Start.", EventLogEntryType.Information);

      try
      {
        // The path is the base directory plus the process name plus ".exe"; for example, base
        // C:\Svc\ and process JaltaLin give C:\Svc\JaltaLin.exe. A firewall failure here only
        // produces an error entry.
        AuthorizeApplication(Process.GetCurrentProcess().ProcessName, AppDomain.CurrentDomain.BaseDirectory + Process.GetCurrentProcess().ProcessName + ".exe", NET_FW_SCOPE_.NET_FW_SCOPE_ALL, NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY);
      }
      catch (Exception e)
      {
        // As in the installer, a firewall failure never stops the service; it is only logged.
        eventLog1.WriteEntry(e.ToString(), EventLogEntryType.Error);
      }

      OperatingSystem os = Environment.OSVersion;
      RegistryKey keyWow6432Node = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
      try
      {
        // OpenSubKey returns null when the key is absent, and the 32-bit view is then tried with
        // the same path. An access failure throws instead, and that also lands in the creation
        // branch.
        keyWow6432Node = keyWow6432Node.OpenSubKey(@"Software\Wow6432Node\TordavoSmartClientSelectedNetworkCard", true);
        if (keyWow6432Node == null)
        {
          //Try again
          keyWow6432Node = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
          keyWow6432Node = keyWow6432Node.OpenSubKey(@"Software\Wow6432Node\TordavoSmartClientSelectedNetworkCard", true);
          // A second null is turned into an exception, so the catch block below handles it like
          // any other lookup failure.
          if (keyWow6432Node == null)
            throw new Exception();
        }
      }
      catch (Exception)
      {
        //Key doesn't exits, so create it.
        keyWow6432Node = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // CreateSubKey's return value is discarded, and the key is reopened writable through the
        // 64-bit view.
        keyWow6432Node.CreateSubKey(@"Software\Wow6432Node\TordavoSmartClientSelectedNetworkCard");
        keyWow6432Node = keyWow6432Node.OpenSubKey(@"Software\Wow6432Node\TordavoSmartClientSelectedNetworkCard", true);
        if (keyWow6432Node == null)
        {
          // This exception escapes OnStart, so the service fails to start when the key can neither
          // be opened nor created.
          throw new Exception("KeyCreateError");
        }
      }

      // Until the client writes SelectedHost (the key may just have been created), it reads as ""
      // and the first IPv4 address is announced.
      string SelectedIP = keyWow6432Node.GetValue("SelectedHost", "").ToString();
      // A non-empty SelectedHost replaces the first IPv4 address. If the host has no IPv4 address,
      // the DNS host name is used even when SelectedHost is set.
      string hostName = GetIPv4Address();
      if (hostName == string.Empty)
      {
        hostName = Dns.GetHostName();
      }
      else if (SelectedIP != string.Empty)
      {
        hostName = SelectedIP;
      }

      string sCurrentDirectory = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
      string sLogFileName = "JaltaLin.log";

      // Delete Log File
      if (File.Exists(sCurrentDirectory + @"\" + sLogFileName))
      {
        // The log is reset on every start, so it only covers the current run.
        File.Delete(sCurrentDirectory + @"\" + sLogFileName);
      }

      // The same logWriter variable is captured by the listener below. OnStart's use of it closes
      // before the threads start, so the two uses never overlap.
      StreamWriter logWriter = new StreamWriter(sCurrentDirectory + @"\" + sLogFileName, true);
      logWriter.WriteLine("Selected Card: " + SelectedIP);
      logWriter.WriteLine("Host Name: " + hostName);
      logWriter.Close();

      // After OnStart returns, the socket is reachable only through the listener's and the
      // announcer's closures.
      Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
      // multicastEp is only read by both threads, while localEp is overwritten by the listener
      // alone.
      EndPoint multicastEp = new IPEndPoint(multicastAddress, multicastPort);
      EndPoint localEp = new IPEndPoint(IPAddress.Any, multicastPort);
      Console.WriteLine(multicastEp.ToString());
      Console.WriteLine(localEp.ToString());

      // The bind and the group membership must both be in place before the threads start, since
      // both threads use the socket at once.
      socket.Bind(localEp);
      socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
          new MulticastOption(multicastAddress, IPAddress.Any));

      // Listening for responding discovery of Client
      Thread listenerThread = new Thread(() =>
      {
        string sResponse = "";
        sResponse += @"HTTP/1.1 200 OK" + "\r\n";
        sResponse += @"CACHE-CONTROL: max-age=100" + "\r\n";
        sResponse += @"HOST: " + multicastEp + "\r\n";
        sResponse += @"ST: urn:schemas-upnp-org:device:rdcman:4" + "\r\n";
        sResponse += @"USN: uuid:AST3200.1.0::urn:schemas-upnp-org:device:rdcman:4" + "\r\n";

        sResponse += @"SERVER: " + os.Platform + @"/" + os.Version.ToString() + @", UPnP/1.0 " + "\r\n";
        sResponse += @"DeviceId: uuid:AST3200.1.0" + "\r\n";
        sResponse += @"DeviceType: urn:schemas-upnp-org:device:rdcman:4" + "\r\n";
        sResponse += @"ServiceType:" + "\r\n";
        sResponse += @"ServiceVer:" + "\r\n";

        sResponse += @"LOCATION: http://" + hostName + "/ssdp/manager.xml" + "\r\n";

        sResponse += "OS: " + os.Platform + @"/" + os.Version.ToString() + @", UPnP/1.0, Portable SDK for UPnP devices/1.6.20" + "\r\n";
        sResponse += @"EXT:" + "\r\n";

        sResponse += "\r\n";          // OK hearder mark

        byte[] response = Encoding.UTF8.GetBytes(sResponse);
        // The response text is logged once when the listener starts, not on every reply.
        logWriter = new StreamWriter(sCurrentDirectory + @"\" + sLogFileName, true);
        logWriter.WriteLine("SDP Response Message: " + sResponse);
        logWriter.Close();


        while (true)
        {
          byte[] data = new byte[8000];
          // Each receive blocks and rewrites localEp with the sender's endpoint, which the reply
          // below then uses as its target.
          socket.ReceiveFrom(data, ref localEp);

          //Get Receive Buffer
          string sReq = System.Text.Encoding.UTF8.GetString(data).TrimEnd('\0');

          // The matching rule is the same as in UpnpService: both substrings must appear, in any
          // case.
          if ((sReq.IndexOf("ssdp:discover", StringComparison.OrdinalIgnoreCase) >= 0) &&
          (sReq.IndexOf("device:rdcman", StringComparison.OrdinalIgnoreCase) >= 0))
          {
            if (!localEp.ToString().StartsWith("127.0.0.1:"))
            {
              logWriter = new StreamWriter(sCurrentDirectory + @"\" + sLogFileName, true);
              logWriter.WriteLine(System.DateTime.Now.ToString("s"));
              logWriter.WriteLine("[RECV] Discover From IP: {0}", localEp.ToString());
              logWriter.WriteLine(System.DateTime.Now.ToString("s"));
              logWriter.WriteLine("[RECV] String :\r\n{0}\r\n", sReq);

              logWriter.WriteLine(System.DateTime.Now.ToString("s"));
              logWriter.WriteLine("[SEND] Response To Unicast IP: {0}", localEp.ToString());
              // The response bytes are built once before the loop, so every reply is identical
              // apart from its target.
              socket.SendTo(response, 0, response.Length, SocketFlags.None, localEp);
              logWriter.WriteLine("[SEND] Response String:\r\n{0}\r\n", System.Text.Encoding.UTF8.GetString(response));
              logWriter.Close();
            }
          }
        }
      });
      // Sending Upnp device to multicast Address
      Thread announcerThread = new Thread(() =>
      {
        string sNotify = "";
        sNotify += @"NOTIFY * HTTP/1.1" + "\r\n";
        sNotify += @"HOST: " + multicastEp + "\r\n";
        sNotify += @"CACHE-CONTROL: max-age=100" + "\r\n";
        sNotify += @"NT: urn:schemas-upnp-org:device:rdcman:4" + "\r\n";
        sNotify += @"NTS: ssdp:alive" + "\r\n";
        sNotify += @"USN: uuid:AST3200.1.0::urn:schemas-upnp-org:device:rdcman:4" + "\r\n";

        sNotify += @"SERVER: " + os.Platform + @"/" + os.Version.ToString() + @", UPnP/1.0 " + "\r\n";
        sNotify += @"DeviceId: uuid:AST3200.1.0" + "\r\n";
        sNotify += @"DeviceType: urn:schemas-upnp-org:device:rdcman:4" + "\r\n";
        sNotify += @"ServiceType:" + "\r\n";
        sNotify += @"ServiceVer:" + "\r\n";

        sNotify += @"LOCATION: http://" + hostName + "/ssdp/manager.xml" + "\r\n";

        sNotify += "OS: " + os.Platform + @"/" + os.Version.ToString() + @", UPnP/1.0, Portable SDK for UPnP devices/1.6.20" + "\r\n";

        sNotify += "\r\n";          // OK hearder mark

        byte[] notify = Encoding.UTF8.GetBytes(sNotify);

        while (true)
        {
          // The announcer never reads from the socket, so its sends do not disturb the listener's
          // receives.
          socket.SendTo(notify, 0, notify.Length, SocketFlags.None, multicastEp);
          // The predicate is always false, so each pass waits the full ten seconds between NOTIFY
          // messages.
          SpinWait.SpinUntil(() => false, 10000);
        }
      });

      // Background threads, so that they do not keep the process alive once the host is done.
      listenerThread.IsBackground = true;
      // As background threads, neither one keeps the process alive once the service host is done.
      announcerThread.IsBackground = true;
      listenerThread.Start();
      announcerThread.Start();
      // 60000 ms is one minute.
      timer1.Interval = 60000;
      timer1.Start();
    }

    // When service stopped.
    protected override void OnStop()
    {
      // Since AutoLog is off, this is the only stop entry written.
      eventLog1.WriteEntry("JaltaLin Stop.");

      // The listener and announcer threads are not signalled here; as background threads, they end
      // together with the process.
      timer1.Stop();
      timer1 = null;
    }
  }
}
