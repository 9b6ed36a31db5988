using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace JallaLor.Logic
{
  public static class RouteChangeState
  {
    //Reading and parsing route late, because we want to get the right ones
    private static List<string> _routeRawOutputLines;
    /// <summary>
    /// Maps the first unicast address of each interface in the interface list to its index text.
    /// </summary>
    private static Dictionary<string, string> _routeVpnInterfaceList;
    /// <summary>
    /// Raw lines of the active and persistent route sections that contain 0.0.0.0.
    /// </summary>
    private static List<string> _routeActiveTableOnStart;
    private static List<string> _routePersistentTableOnStart;
    private static string _internetGateway;
    private static string _internetInterfaceAddress;
    public static void GetRouteTableOnStart()
    {
      Program.Log("Get route table", null);
      // Runs before the gateway and interface address are read from VpnState. Both values are kept
      // here for the later add methods.
      VpnState.CheckConnection(true);
      _internetGateway = VpnState.InternetGateway;
      _internetInterfaceAddress = VpnState.InternetInterfaceAddress;
      
      _routeRawOutputLines = new List<string>();
      _routeVpnInterfaceList = new Dictionary<string, string>();
      _routeActiveTableOnStart = new List<string>();
      _routePersistentTableOnStart = new List<string>();

      using var routeGetter = new Process()
      {
        StartInfo =
        {
          FileName = "route",
          Arguments = "print 0.0.0.0",
          WindowStyle = ProcessWindowStyle.Hidden,
          UseShellExecute = false,
          CreateNoWindow = true,
          RedirectStandardOutput = true
        },
        EnableRaisingEvents = true
      };
      // Each output line is appended, including the final null that marks end of stream. The IPv4
      // look-ahead below stops at that null.
      routeGetter.OutputDataReceived += (s, e) =>
      {
        _routeRawOutputLines.Add(e.Data);
      };
      routeGetter.Start();
      routeGetter.BeginOutputReadLine();
      // The parameterless WaitForExit also waits for redirected output events to finish, so the
      // list is complete before parsing starts.
      routeGetter.WaitForExit();

      /*make tree of ip - interface
        let's expect that interface can be virtual machine gateway (like VMWare gateway - 192.168.52.254) or real computer interface (Wi-Fi, Ethernet)
        if we find a real ip, we get it interface number and say that it is our interface. we ignore others
        also we should take only ipv4 routes. but sometimes on 1 string there is IPv4 on the other there is IPv6, so we also
        stay app working4 without On-Link gateway (because it's bad and then there is no need in adding routes to all servers)*/
      for (int i = 0; i < _routeRawOutputLines.Count; i++)
      {
        // Interface-list lines use dot leaders. In a line such as '12...00 11 22 ......Wi-Fi', the
        // digits before the first dot give index '12'. A line whose first two characters are '1.'
        // is skipped.
        if (_routeRawOutputLines[i].Contains("..........................."))
        {
          var lineWithInterface = _routeRawOutputLines[i].Trim();
          var interfaceCheck = lineWithInterface.Substring(0, 2);
          string interfaceIndex = "";
          int index = 0;
          if (interfaceCheck != "1.")
          {
            while (!lineWithInterface[index].Equals('.'))
            {
              interfaceIndex += lineWithInterface[index];
              index++;
            }
            NetworkInterface tempNetworkInterface = VpnState.GetNetworkInterfaceByIndex(uint.Parse(interfaceIndex));
            _routeVpnInterfaceList.Add(tempNetworkInterface.GetIPProperties().UnicastAddresses[0].Address.ToString(), interfaceIndex);
          }
        }
        // At the IPv4 heading, scans forward to the first null for any line containing a dot. If
        // there is none, parsing stops with no routes recorded.
        if (_routeRawOutputLines[i].Contains("IPv4"))
        {
          var nextRouteHasIpv4 = false;
          for (var j = i; j < _routeRawOutputLines.Count; j++)
          {
            if (_routeRawOutputLines[j] == null)
            {
              break;
            }
            if (_routeRawOutputLines[j].Contains("."))
            {
              nextRouteHasIpv4 = true;
              break;
            }
          }
          if (!nextRouteHasIpv4)
          {
            break;
          }
          // Active rows start four lines after the heading and run to the next separator of '='
          // characters. Persistent rows start three lines after that separator.
          var routeLine = i + 4;
          for (; _routeRawOutputLines[routeLine] != "==========================================================================="; routeLine++)
          {
            if (_routeRawOutputLines[routeLine].Contains("0.0.0.0"))
            {
              _routeActiveTableOnStart.Add(_routeRawOutputLines[routeLine]);
            }
            // A single active row without 'On-link' clears _isAllOnLink. Nothing here sets it back
            // to true.
            if(!_routeRawOutputLines[routeLine].Contains("On-link") && _isAllOnLink) //check that all routes are on-link
            {
              _isAllOnLink = false;
            }
          }
          routeLine += 3;
          for (; _routeRawOutputLines[routeLine] != "==========================================================================="; routeLine++)
          {
            if (_routeRawOutputLines[routeLine].Contains("0.0.0.0"))
            {
              _routePersistentTableOnStart.Add(_routeRawOutputLines[routeLine]);
            }
          }
          break;
        }
      }
    }
    private static bool _isAllOnLink = true; //assume that first server has On-Link gateway until storage founds not-On-Link one 

    public static void AddRouteToServer()
    {
      using Process routeChanger = new Process()
      {
        StartInfo =
        {
          FileName = "route"
        }
      };
      Program.Log("Is PPP already connected: " + Ppp.IsNonJallaLorAlreadyConnected 
        + ", Is all routes On-link: " + _isAllOnLink, null);
      // Example: with no other PPP link and _isAllOnLink true, the server IP gets a host route to
      // the internet interface address rather than the gateway.
      if (Ppp.IsNonJallaLorAlreadyConnected || _isAllOnLink)
      {
        routeChanger.StartInfo.Arguments = "add " + ApiComm.CurrentSubscriptionData.Servers[ServerHandler.IncomingIndex].ExternalIp + " mask 255.255.255.255 " + _internetInterfaceAddress;
        Program.Log(routeChanger.StartInfo.Arguments, null);
      }
      else
      {
        routeChanger.StartInfo.Arguments = "add " + ApiComm.CurrentSubscriptionData.Servers[ServerHandler.IncomingIndex].ExternalIp + " mask 255.255.255.255 " + _internetGateway;
        Program.Log(routeChanger.StartInfo.Arguments, null);
      }
      routeChanger.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
      routeChanger.StartInfo.UseShellExecute = false;
      routeChanger.StartInfo.CreateNoWindow = true;
      routeChanger.Start();
      routeChanger.WaitForExit();
    }

    public static void AddRouteToApi()
    {
      // Fetches the alternate API address first if it is still null, since the route command needs
      // it.
      if (ApiComm.ApiAltAddress == null)
      {
        ApiComm.GetApiAltAddress();
      }
      using Process routeAPI = new Process()
      {
        StartInfo =
        {
          FileName = "route",
          WindowStyle = ProcessWindowStyle.Hidden,
          UseShellExecute = false,
          CreateNoWindow = true,
        }
      };
      Program.Log("Is PPP already connected: " + Ppp.IsNonJallaLorAlreadyConnected 
        + ", Is all routes On-link: " + _isAllOnLink, null);
      // The same choice as AddRouteToServer with the condition inverted. The gateway is used only
      // when no other PPP link exists and some default route is not On-link.
      if (!Ppp.IsNonJallaLorAlreadyConnected && !_isAllOnLink)
      {
        routeAPI.StartInfo.Arguments = "add " + ApiComm.ApiAltAddress + " mask 255.255.255.255 " + _internetGateway;
        Program.Log(routeAPI.StartInfo.Arguments, null);  
      }
      else
      {
        routeAPI.StartInfo.Arguments = "add " + ApiComm.ApiAltAddress + " mask 255.255.255.255 " + _internetInterfaceAddress;
        Program.Log(routeAPI.StartInfo.Arguments, null);
      }
      routeAPI.Start();
      routeAPI.WaitForExit();
    }

    /// <summary>
    /// Deletes by destination alone, using whatever ApiAltAddress holds at call time.
    /// </summary>
    public static void DeleteRouteToApi()
    {
      using Process routeAPI = new Process()
      {
          StartInfo =
        {
          FileName = "route",
          WindowStyle = ProcessWindowStyle.Hidden,
          UseShellExecute = false,
          CreateNoWindow = true,
          Arguments = "delete " + ApiComm.ApiAltAddress
        }
      };
      routeAPI.Start();
      routeAPI.WaitForExit();
    }

    /// <summary>
    /// Reads ServerHandler.IncomingIndex at call time, so it must still point at the server whose
    /// route was added.
    /// </summary>
    public static void DeleteRouteToServer()
    {
      using Process routeChanger = new Process()
      {
          StartInfo =
        {
          FileName = "route",
          WindowStyle = ProcessWindowStyle.Hidden,
          UseShellExecute = false,
          CreateNoWindow = true,
          Arguments = "delete " + ApiComm.CurrentSubscriptionData.Servers[ServerHandler.IncomingIndex].ExternalIp
        }
      };
      routeChanger.Start();
      routeChanger.WaitForExit();
    }
  }
}
