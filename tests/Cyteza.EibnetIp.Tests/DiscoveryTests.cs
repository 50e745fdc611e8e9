/*
 * Runs the device enumerator's search, description and endpoint lookups against the single gateway
 * that Net names by address, endpoint and friendly name. GetDeviceDescription throws until
 * Enumerate has filled the found-device list. GetEndPoint works on a fresh enumerator and leaves
 * the list filled for GetDeviceInfo. The static GetDeviceDescription overloads ask a given
 * endpoint directly. Further tests cover the asynchronous search, a required service family, the
 * raw hooks that see or replace outgoing and incoming frames, and the display forms of DeviceInfo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Cyteza.EibnetIp.CoreImpl;
using Cyteza.EibnetIp.Types;
using Xunit;

public class DiscoveryTests
{
    [Fact]
    public void EnumerateFindsKnxd()
    {
        CDeviceEnumerator enumerator = new CDeviceEnumerator();
        enumerator.Enumerate();

        // Exactly one gateway answers, so index 1 is past the end and throws
        // IndexOutOfRangeException.
        Assert.Equal(1, enumerator.Count);
        DeviceInfo info = enumerator.GetDeviceInfo(0);
        Assert.Equal(Net.GatewayName, info.DeviceFriendlyName);
        Assert.Equal(Net.Gateway, info.IpAddress);
        Assert.Equal(Constants.EibnetMCPort, info.PortNumber);
        Assert.Equal(Net.Gateway + ":3671", info.RemoteConfigEP.ToString());
        // IpAddressValue round-trips through new IPAddress(long), the number form IpFam.v4
        // produces.
        Assert.Equal(Net.Gateway, new IPAddress(info.IpAddressValue));
        Assert.Equal(6, info.MacAddress.Length);
        Assert.Equal(0, info.Status);
        Assert.True(info.ServiceFamilies.IsSvcFamilySupported(SvcFamily.Tunneling));
        Assert.True(info.ServiceFamilies.IsSvcFamilySupported(SvcFamily.Routing));
        Assert.Throws<IndexOutOfRangeException>(() => enumerator.GetDeviceInfo(1));

        List<string> names = new List<string>();
        foreach (DeviceInfo found in enumerator) names.Add(found.ToString());
        // Iterating the enumerator yields each DeviceInfo. The default display is the name with
        // the address in parentheses.
        Assert.Equal(new[] { Net.GatewayName + " (" + Net.Gateway + ")" }, names);

        string mac = info.DeviceInformation.MacAddress.ToString();
        string[] expected = { Net.GatewayName, Net.Gateway.ToString(), Net.GatewayName + " (" + Net.Gateway + ")", mac,
            Net.GatewayName + " (" + mac + ")", Net.GatewayName + " (" + mac + ", " + Net.Gateway + ":3671)", "undefined viewtype" };
        DeviceInfo.DispType[] types = { DeviceInfo.DispType.Name, DeviceInfo.DispType.IpAddress, DeviceInfo.DispType.NameAndIpAddress,
            DeviceInfo.DispType.MacAddress, DeviceInfo.DispType.NameAndMacAddress, DeviceInfo.DispType.NameAndMacAddressAndIpAddress, (DeviceInfo.DispType)99 };
        // Each DispType picks one ToString form. NameAndMacAddressAndIpAddress, for example, gives
        // the name followed by the MAC and the endpoint in parentheses. A value outside the enum,
        // here 99, gives "undefined viewtype".
        for (int i = 0; i < types.Length; i++)
        {
            info.DisplayType = types[i];
            Assert.Equal(expected[i], info.ToString());
        }
    }

    [Fact]
    public void RequiredServiceFamilyFiltersGateways()
    {
        // With a required family, only gateways whose families DIB lists it are kept. This gateway
        // lists tunnelling but not device management, so the second search finds none.
        CDeviceEnumerator tunneling = new CDeviceEnumerator(Net.Client, SvcFamily.Tunneling);
        tunneling.Enumerate();
        Assert.Equal(1, tunneling.Count);

        CDeviceEnumerator management = new CDeviceEnumerator(Net.Client, SvcFamily.DeviceManagement);
        management.Enumerate();
        Assert.Equal(0, management.Count);
    }

    [Fact]
    public void GetEndPointFindsOnlyTheGatewayAsked()
    {
        CDeviceEnumerator enumerator = new CDeviceEnumerator();
        // Lookup works by IP address or by MAC bytes. An address or MAC that no gateway reported
        // gives null instead of an exception.
        CIpv4Hpai byAddress = enumerator.GetEndPoint(Net.Gateway);
        Assert.Equal(Net.GatewayEP.ToString(), byAddress.ToString());
        byte[] mac = enumerator.GetDeviceInfo(0).MacAddress;

        Assert.Equal(Net.GatewayEP.ToString(), enumerator.GetEndPoint(mac).ToString());
        Assert.Null(enumerator.GetEndPoint(IPAddress.Parse("198.51.100.77")));
        Assert.Null(enumerator.GetEndPoint(new byte[] { 2, 0, 0, 0, 0, 1 }));
    }

    [Fact]
    public void GetDeviceDescriptionAsksTheGateway()
    {
        CDeviceEnumerator enumerator = new CDeviceEnumerator();
        // Before Enumerate, both the lookup by address and the lookup by MAC throw with this
        // message.
        ApplicationException notSearched = Assert.Throws<ApplicationException>(() => enumerator.GetDeviceDescription(Net.Gateway));
        Assert.Equal("Device list not initialized.", notSearched.Message);
        Assert.Throws<ApplicationException>(() => enumerator.GetDeviceDescription(new byte[6]));

        enumerator.Enumerate();
        CDescriptionResponseBody byAddress = enumerator.GetDeviceDescription(Net.Gateway);
        Assert.Equal(Net.GatewayName, byAddress.DeviceHardware.DeviceFriendlyName);
        Assert.True(byAddress.SupportedServiceFamilies.IsSvcFamilySupported(SvcFamily.Tunneling));
        byte[] mac = enumerator.GetDeviceInfo(0).MacAddress;
        Assert.True(byAddress.DeviceHardware.MacAddress.CompareTo(mac));
        Assert.Equal(Net.GatewayName, enumerator.GetDeviceDescription(mac).DeviceHardware.DeviceFriendlyName);
        Assert.Equal(Net.GatewayName, CDeviceEnumerator.GetDeviceDescription(Net.Client, Net.GatewayEP).DeviceHardware.DeviceFriendlyName);

        Assert.Null(enumerator.GetDeviceDescription(IPAddress.Parse("198.51.100.77")));
        Assert.Null(enumerator.GetDeviceDescription(new byte[] { 2, 0, 0, 0, 0, 1 }));
        // The static overload asks the endpoint it is given directly. A port that nothing answers
        // on yields null.
        Assert.Null(CDeviceEnumerator.GetDeviceDescription(Net.Client, Net.Gateway, 3699));

        // each query closes its socket
        int openFiles = Directory.GetFileSystemEntries("/proc/self/fd").Length;
        // Twenty direct queries may raise this process's descriptor count by at most 5, so a
        // socket left open by each query would fail the check.
        for (int i = 0; i < 20; i++) CDeviceEnumerator.GetDeviceDescription(Net.Client, Net.GatewayEP);
        Assert.InRange(Directory.GetFileSystemEntries("/proc/self/fd").Length, 0, openFiles + 5);
    }

    [Fact]
    public void AsyncSearchReportsEachDevice()
    {
        List<DeviceInfo> found = new List<DeviceInfo>();
        CDeviceEnumerator enumerator = new CDeviceEnumerator();
        // The callback runs on another thread, hence the lock. The timeout argument is 0 here,
        // unlike the later 1, and the search stays active until StopAsyncEnumerateDevices.
        enumerator.AsyncEnumerateDevices(info => { lock (found) found.Add(info); }, 0);
        Assert.True(Net.WaitFor(() => { lock (found) return found.Count == 1; }));
        Assert.Equal(Net.GatewayName, found[0].DeviceFriendlyName);
        // LokalIpAddress is the local address the answer arrived on, here Net.Client.
        Assert.Equal(Net.Client, found[0].LokalIpAddress);

        Stopwatch watch = Stopwatch.StartNew();
        // Stop returns within five seconds, and nothing more is reported during the following 2.5
        // seconds.
        enumerator.StopAsyncEnumerateDevices();
        Assert.True(watch.ElapsedMilliseconds < 5000);
        Thread.Sleep(2500);
        Assert.Single(found);

        // a later search with a timeout reports every answer: its request goes out twice here
        enumerator.OnPreTransmitConfigRawData += (ref byte[] data) =>
        {
            // Each outgoing search request is sent a second time from another socket to the
            // multicast endpoint, so the gateway answers twice.
            using (UdpClient again = new UdpClient(new IPEndPoint(Net.Client, 0)))
                again.Send(data, data.Length, new IPEndPoint(Constants.EibnetMCAddr, Constants.EibnetMCPort));
        };
        // The callback passed here is null, yet found must grow from 1 to 3. So the two answers of
        // this search reach the callback given to the first search.
        enumerator.AsyncEnumerateDevices(null, 1);
        Assert.True(Net.WaitFor(() => { lock (found) return found.Count == 3; }));
        enumerator.StopAsyncEnumerateDevices();
    }

    [Fact]
    public void RawHooksSeeAndReplaceWhatGoesOut()
    {
        List<byte[]> received = new List<byte[]>();
        CDeviceEnumerator enumerator = new CDeviceEnumerator();
        // The local address to search from is set as a string and reads back unchanged.
        enumerator.LocalIpAddressToSearchFrom = Net.Client.ToString();
        Assert.Equal(Net.Client.ToString(), enumerator.LocalIpAddressToSearchFrom);
        enumerator.OnReceiveConfigRawData += (ep, data) => { lock (received) received.Add(data); };
        enumerator.Enumerate();
        Assert.Equal(1, enumerator.Count);
        // Bytes 2 and 3 of the first received datagram hold the service type, 0x0202, which is the
        // search response.
        Assert.Equal(0x0202, received[0][2] << 8 | received[0][3]);

        // a datagram that is no KNXnet/IP frame, come before the response, does not end the search
        CDeviceEnumerator.PreTransmitConfigRawDataHandler stray = (ref byte[] data) =>
        {
            // Bytes 12 and 13 of the search request are the port of its HPAI. The junk datagram
            // therefore reaches the very socket that waits for the response.
            using (UdpClient stranger = new UdpClient(new IPEndPoint(Net.Client, 0)))
                stranger.Send(new byte[] { 1, 2, 3 }, 3, new IPEndPoint(Net.Client, data[12] << 8 | data[13]));
        };
        enumerator.OnPreTransmitConfigRawData += stray;
        enumerator.Enumerate();
        Assert.Equal(1, enumerator.Count);
        enumerator.OnPreTransmitConfigRawData -= stray;

        // a search request turned into a connectionstate request gets no search response
        enumerator.OnPreTransmitConfigRawData += (ref byte[] data) => { data = Net.Hex("06 10 02 07 00 10 01 00 08 01 00 00 00 00 00 00"); };
        // Through its ref parameter the hook swapped the frame for a connection state request. The
        // gateway answers that with no search response, so nothing is found.
        enumerator.Enumerate();
        Assert.Equal(0, enumerator.Count);
    }

    [Fact]
    public void DeviceInfoMadeByHandShowsNameAndEndpoint()
    {
        CIpv4Hpai endpoint = Net.GatewayEP;
        // A hand-made DeviceInfo keeps the endpoint instance and local address it was given, and
        // shows the name with the endpoint's address.
        DeviceInfo info = new DeviceInfo("manual", endpoint, Net.Client);
        Assert.Equal("manual (" + Net.Gateway + ")", info.ToString());
        Assert.Same(endpoint, info.RemoteConfigEP);
        Assert.Equal(Net.Client, info.LokalIpAddress);
    }
}
