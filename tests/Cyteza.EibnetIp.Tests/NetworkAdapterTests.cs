/*
 * Checks the adapter enumerator against the host's own interface list, where the test setup is
 * expected to leave exactly one Ethernet adapter that carries the client address. The same
 * enumerator is driven through three ways of reading it: filtered lists, the Load and FindNext
 * cursor, and FindNextInterface. Each must end after that one adapter. A temporary veth pair then
 * shows that interfaces without an IPv4 address are still listed but are marked invalid. The
 * second test checks that a connection's log counts as enabled only while a handler is attached,
 * and that attached handlers get both info and error lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using Cyteza.Auxiliary;
using Cyteza.EibnetIp.CoreImpl;
using Cyteza.EibnetIp.Enumerator;
using Xunit;

public class NetworkAdapterTests
{
    [Fact]
    public void ListsTheClientAdapter()
    {
        NetworkAdapterEnumerator enumerator = new NetworkAdapterEnumerator();
        // Assert.Single fails unless the three filter flags together yield exactly one adapter,
        // which the later checks compare field by field with the matching NetworkInterface.
        NetworkAdapterInfo adapter = Assert.Single(enumerator.GetNetworkAdapterInfos(true, true, true));
        NetworkInterface nic = Array.Find(NetworkInterface.GetAllNetworkInterfaces(), n => n.Name == adapter.InterfaceName);
        Assert.Equal(NetworkInterfaceType.Ethernet, adapter.InterfaceType);
        Assert.Equal(new[] { Net.Client }, adapter.IpAddresses);
        Assert.Equal(nic.GetPhysicalAddress(), adapter.MacAddress);
        Assert.Equal(nic.Id, adapter.InterfaceID);
        // NetworkInterface.Speed is in bits per second, so a 1 Gbit/s link reads 1000000000 and
        // the adapter must report 1000.
        Assert.Equal((uint)(nic.Speed / 1000000), adapter.InterfaceSpeed);
        Assert.Empty(enumerator.GetNetworkAdapterInfos(false, false, false));
        Assert.Equal(Net.Client, CEibnetIpConnection.GetDefaultLocalIpAddress());

        string address, name;
        enumerator.Load();
        // Load resets the cursor. The first FindNext returns the client address and the adapter
        // description, and the second returns false because only one adapter is present.
        Assert.True(enumerator.FindNext(out address, out name));
        Assert.Equal(Net.Client.ToString(), address);
        Assert.Equal(adapter.InterfaceDescription, name);
        Assert.False(enumerator.FindNext(out address, out name));
        enumerator.Load(true, false, false);
        Assert.Equal(Net.Client.ToString(), enumerator.FindNextInterface().IpAddress);
        Assert.Null(enumerator.FindNextInterface());
        Assert.Equal(nic.Id, ((NetworkInterface)Assert.Single(enumerator.GetNetworkInterfaces(true, true, true))).Id);

        // an adapter that is up and has no IPv4 address is not valid
        Process.Start("ip", "link add noaddr0 up type veth peer name noaddr1").WaitForExit();
        try
        {
            Process.Start("ip", "link set noaddr1 up").WaitForExit();
            // A count of 3 means the client adapter plus both veth ends. The poll allows time for
            // the host to report the new links to the enumerator.
            Assert.True(Net.WaitFor(() => enumerator.GetNetworkAdapterInfos(true, false, false).Count == 3));
            List<NetworkInterfaceInfo> interfaces = new List<NetworkInterfaceInfo>();
            for (NetworkInterfaceInfo info = enumerator.FindNextInterface(); info != null; info = enumerator.FindNextInterface()) interfaces.Add(info);
            Assert.Equal(3, interfaces.Count);
            // An entry must be valid exactly when it has an IP address, so both address-less veth
            // ends must report false.
            Assert.All(interfaces, info => Assert.Equal(info.IpAddress != null, info.IsValid));
        }
        finally
        {
            // Deleting one end of a veth pair removes its peer as well, so this single call cleans
            // up both interfaces.
            Process.Start("ip", "link del noaddr0").WaitForExit();
        }
    }

    [Fact]
    public void ConnectionLogGoesToAttachedHandlers()
    {
        CTunnelingConnection connection = new CTunnelingConnection(Net.GatewayEP);
        List<string> info = new List<string>(), errors = new List<string>();
        CytezaLogHelper.InfoLogHandler onInfo = line => { lock (info) info.Add(line); };
        // Info logging counts as enabled only while a handler is attached. The last assertion
        // checks this again after the handler is removed.
        Assert.False(connection.Log.IsInfoLogEnabled());
        connection.Log.OnInfoLog += onInfo;
        connection.Log.OnErrorLog += line => { lock (errors) errors.Add(line); };
        Assert.True(connection.Log.IsInfoLogEnabled());
        Assert.True(connection.Log.IsErrorLogEnabled());

        connection.Connect();
        connection.Disconnect();
        // The second Disconnect finds no connection and must write the error line checked below
        // rather than throw.
        connection.Disconnect();
        lock (info) Assert.Contains(info, line => line.StartsWith("(GetEibnetIpMsgFromRawData) Received telegram: 0x6 0x10 0x2 0x6 "));
        Assert.Contains("(Disconnect) Cannot disconnect: connection not established", errors);
        connection.Log.OnInfoLog -= onInfo;
        Assert.False(connection.Log.IsInfoLogEnabled());
    }
}
