/*
 * Checks the KNXnet/IP frame classes byte by byte. They parse gateway responses, serialise
 * requests with ToProtocolRep, and reject malformed frames with FormatException. Each frame is hex
 * and starts with 06 10, a two-byte service type and a two-byte total length. Its HPAIs carry
 * 198.51.100.x as c6 33 64 xx with a big-endian port. Parsing a frame and writing it again must
 * give the same bytes, which ties each reader to the Write methods of the structures it holds.
 */
using System;
using System.Net;
using System.Text;
using Cyteza.EibnetIp.Types;
using Xunit;

public class FrameTests
{
    private const string ConnectResponse = "06 10 02 06 00 14 01 00 08 01 c6 33 64 02 0e 57 04 04 00 02";

    /// <summary>
    /// Builds 76 (0x4c) bytes. The header and the control HPAI come first, then the 54-byte device
    /// DIB, whose first 24 bytes end with the MAC at DIB offset 18 and are followed by the 30-byte
    /// zero-padded name. Last comes the 8-byte families DIB listing families 2, 4 and 5 at version
    /// 1.
    /// </summary>
    private static byte[] SearchResponse()
    {
        byte[] head = Net.Hex("06 10 02 02 00 4c 08 01 c6 33 64 02 0e 57 36 01 02 00 00 01 00 00 01 02 03 04 05 06 e0 00 17 0c 72 a3 69 d8 d2 5a");
        byte[] name = new byte[30];
        Encoding.ASCII.GetBytes("testgw").CopyTo(name, 0);
        byte[] families = Net.Hex("08 02 02 01 04 01 05 01");
        byte[] frame = new byte[head.Length + name.Length + families.Length];
        head.CopyTo(frame, 0);
        name.CopyTo(frame, head.Length);
        families.CopyTo(frame, head.Length + name.Length);
        return frame;
    }

    [Fact]
    public void ParsesKnxdConnectResponse()
    {
        CConnectResponse resp = new CConnectResponse(Net.Hex(ConnectResponse));
        Assert.Equal(1, resp.Body.ChannelId);
        Assert.Equal(0, resp.Body.Status);
        Assert.Equal("198.51.100.2:3671", resp.Body.DataEndpoint.ToString());
        Assert.Equal(ConnType.Tunneling, resp.Body.ResponseData.ConnectionType);
        Assert.Equal(0x0002, ((CTunnelingCrd)resp.Body.ResponseData).IndAddress);
        // ToProtocolRep rebuilds the frame from the parsed fields and must equal the input.
        Assert.Equal(Net.Hex(ConnectResponse), resp.ToProtocolRep());
    }

    [Fact]
    public void ParsesConnectResponseWithErrorStatusWithoutEndpoint()
    {
        // With status 0x24 and a total length of 8, only the channel and the status are present,
        // so DataEndpoint stays null.
        CConnectResponse resp = new CConnectResponse(Net.Hex("06 10 02 06 00 08 00 24"));
        Assert.Equal(0x24, resp.Body.Status);
        Assert.Null(resp.Body.DataEndpoint);
    }

    [Fact]
    public void ParsesKnxdSearchResponseFromLongerBuffer()
    {
        // The enumerator hands over its whole 1024-byte receive buffer.
        byte[] buffer = new byte[1024];
        SearchResponse().CopyTo(buffer, 0);
        // Only the 76 bytes the header claims are parsed. The zeros after them in the 1024-byte
        // buffer do not raise the "bytes after the body" error.
        CEibnetIpMsg msg = new CEibnetIpMsg(buffer);
        Assert.Equal(SvcType.SearchResponse, msg.Body.ServiceType);
        CSearchResponse resp = new CSearchResponse(msg);

        Assert.Equal("198.51.100.2:3671", resp.Body.ControlEndpoint.ToString());
        Assert.Equal("testgw", resp.Body.DeviceHardware.DeviceFriendlyName);
        // The MAC prints in lower case with colons. CompareTo is true only when every byte is
        // equal, so a difference in the last byte fails.
        Assert.Equal("72:a3:69:d8:d2:5a", resp.Body.DeviceHardware.MacAddress.ToString());
        Assert.True(resp.Body.DeviceHardware.MacAddress.CompareTo(Net.Hex("72 a3 69 d8 d2 5a")));
        Assert.False(resp.Body.DeviceHardware.MacAddress.CompareTo(Net.Hex("72 a3 69 d8 d2 5b")));
        Assert.Equal(0, resp.Body.DeviceHardware.DeviceStatus);
        Assert.True(resp.Body.SupportedServiceFamilies.IsSvcFamilySupported(SvcFamily.Core));
        Assert.True(resp.Body.SupportedServiceFamilies.IsSvcFamilySupported(SvcFamily.Tunneling));
        Assert.True(resp.Body.SupportedServiceFamilies.IsSvcFamilySupported(SvcFamily.Routing));
        Assert.False(resp.Body.SupportedServiceFamilies.IsSvcFamilySupported(SvcFamily.DeviceManagement));
        Assert.Equal(SearchResponse(), resp.ToProtocolRep());
    }

    [Fact]
    public void DescriptionResponseHoldsTheTwoDibs()
    {
        byte[] search = SearchResponse();
        // A description response is the search response without the 8-byte control HPAI. It gets a
        // new header with length 0x44 = 68, and the two DIBs are copied from byte 14 on.
        byte[] description = new byte[search.Length - 8];
        Net.Hex("06 10 02 04 00 44").CopyTo(description, 0);
        Array.Copy(search, 14, description, 6, search.Length - 14);
        CDescriptionResponse resp = new CDescriptionResponse(description);
        Assert.Equal("testgw", resp.Body.DeviceHardware.DeviceFriendlyName);
        Assert.True(resp.Body.SupportedServiceFamilies.IsSvcFamilySupported(SvcFamily.Routing));
        // The search response, with its extra HPAI, cannot be read as a description response.
        Assert.Throws<FormatException>(() => new CDescriptionResponse(search));
    }

    [Fact]
    public void SerialisesRequestsAsLaidOut()
    {
        CIpv4Hpai control = new CIpv4Hpai(IPAddress.Parse("198.51.100.1"), 55800);
        CIpv4Hpai data = new CIpv4Hpai(IPAddress.Parse("198.51.100.1"), 47051);

        CConnectRequest creq = new CConnectRequest();
        creq.Body.ControlEndpoint = control;
        creq.Body.DataEndpoint = data;
        creq.Body.ConnectRequestInformation = new CTunnelingCri();
        // The layout is header, control HPAI (55800 = d9 f8), data HPAI (47051 = b7 cb) and the
        // CRI. The tunnelling CRI adds layer 02 and a reserved byte, giving 6+8+8+4 = 26 (0x1a)
        // bytes. The device management CRI gives 24 (0x18).
        Assert.Equal(Net.Hex("06 10 02 05 00 1a 08 01 c6 33 64 01 d9 f8 08 01 c6 33 64 01 b7 cb 04 04 02 00"), creq.ToProtocolRep());
        creq.Body.ConnectRequestInformation = new CCri(ConnType.DeviceManagement);
        Assert.Equal(Net.Hex("06 10 02 05 00 18 08 01 c6 33 64 01 d9 f8 08 01 c6 33 64 01 b7 cb 02 03"), creq.ToProtocolRep());

        CConnectionStateRequest csreq = new CConnectionStateRequest();
        csreq.Body.CommunicationChannelId = 1;
        csreq.Body.ControlEndpoint = control;
        // Connection state and disconnect requests share one layout: channel id, reserved 00, then
        // the control HPAI. Only the service type differs, 0207 against 0209.
        Assert.Equal(Net.Hex("06 10 02 07 00 10 01 00 08 01 c6 33 64 01 d9 f8"), csreq.ToProtocolRep());

        CDisconnectRequest dreq = new CDisconnectRequest();
        dreq.Body.ChannelId = 1;
        dreq.Body.ControlEndpoint = control;
        Assert.Equal(Net.Hex("06 10 02 09 00 10 01 00 08 01 c6 33 64 01 d9 f8"), dreq.ToProtocolRep());

        Assert.Equal(Net.Hex("06 10 02 01 00 0e 08 01 c6 33 64 01 d9 f8"), new CSearchRequest(control.IpAddress, 55800).ToProtocolRep());
    }

    [Fact]
    public void TunnelingRequestReadsItsCounterWhenSerialisedAndIsAcked()
    {
        CSequenceCounter counter = new CSequenceCounter();
        // The request holds the counter object itself. An Inc after assignment therefore shows at
        // byte 8 of the next ToProtocolRep.
        CTunnelingRequest treq = new CTunnelingRequest();
        treq.Body.ConnectionHeader.CommunicationChannelId = 1;
        treq.Body.ConnectionHeader.SequenceCounter = counter;
        treq.Body.cEmiData.Data = Net.Hex("11 00 bc e0 00 00 0a 03 01 00 81");
        Assert.Equal(Net.Hex("06 10 04 20 00 15 04 01 00 00 11 00 bc e0 00 00 0a 03 01 00 81"), treq.ToProtocolRep());

        counter.Inc();
        byte[] second = treq.ToProtocolRep();
        Assert.Equal(1, second[8]);
        CTunnelingRequest received = new CTunnelingRequest();
        received.Body = (CTunnelingRequestBody)new CEibnetIpMsg(second).Body;
        // The ack copies the channel id and counter from the received header, sets status 0, and
        // has service 0421 and 10 bytes.
        Assert.Equal(Net.Hex("06 10 04 21 00 0a 04 01 01 00"), new CTunnelingAck(received).ToProtocolRep());

        CDeviceConfigurationRequest dreq = new CDeviceConfigurationRequest();
        dreq.Body.ConnectionHeader.CommunicationChannelId = 2;
        dreq.Body.cEmiData.Data = Net.Hex("fc 00 0b 01 34 10 01");
        // Channel 2, counter 0 and the 7-byte cEMI give 6+4+7 = 17 (0x11) bytes.
        Assert.Equal(Net.Hex("06 10 03 10 00 11 04 02 00 00 fc 00 0b 01 34 10 01"), dreq.ToProtocolRep());
        Assert.Equal(Net.Hex("06 10 03 11 00 0a 04 02 00 00"), new CDeviceConfigurationAck(dreq).ToProtocolRep());
    }

    [Fact]
    public void SequenceCounterWrapsTo0()
    {
        CSequenceCounter counter = new CSequenceCounter();
        // 255 increments reach 255. The byte cast in Inc wraps the next step to 0, and Reset also
        // returns to 0.
        for (int i = 0; i < 255; i++) counter.Inc();
        Assert.Equal(255, counter.Value);
        counter.Inc();
        Assert.Equal(0, counter.Value);
        counter.Inc();
        counter.Reset();
        Assert.Equal(0, counter.Value);
    }

    [Fact]
    public void ParsesRoutingFrames()
    {
        CEibnetIpMsg ind = new CEibnetIpMsg(Net.Hex("06 10 05 30 00 11 29 00 bc e0 11 05 0a 03 01 00 81"));
        // The routing indication carries the cEMI frame straight after the header, with no
        // connection header.
        Assert.Equal(Net.Hex("29 00 bc e0 11 05 0a 03 01 00 81"), ((CRoutingIndicationBody)ind.Body).cEMIData.cEmiTel.Data);

        CRoutingLostMessage lost = new CRoutingLostMessage(Net.Hex("06 10 05 31 00 0a 04 01 01 2c"));
        Assert.Equal(1, lost.Body.LostMessageInfo.DeviceState);
        // Lost message info reads length 04, device state 01, then the count 01 2c = 300.
        Assert.Equal(300, lost.Body.LostMessageInfo.LostMessageCount);
    }

    /// <summary>
    /// Each frame breaks the single rule noted beside it. The first, for example, claims 0x14 = 20
    /// bytes but holds 19.
    /// </summary>
    [Theory]
    [InlineData("06 10 02 06 00 14 01 00 08 01 c6 33 64 02 0e 57 04 04 00")]        // shorter than its total length
    [InlineData("06 10 02 06 00 05 01 00")]                                           // total length below the header's
    [InlineData("05 10 02 06 00 08 01 00")]                                           // header length
    [InlineData("06 11 02 06 00 08 01 00")]                                           // protocol version
    [InlineData("06 10 02 ff 00 08 01 00")]                                           // unknown service
    [InlineData("06 10 02 06 00 14 01 00 07 01 c6 33 64 02 0e 57 04 04 00 02")]       // HPAI length
    [InlineData("06 10 02 08 00 09 01 00 00")]                                        // bytes after the body
    [InlineData("06 10 04 21 00 0a 05 01 00 00")]                                     // connection header length
    [InlineData("06 10 05 31 00 0a 05 01 00 01")]                                     // lost message length
    public void MalformedFramesThrow(string frame)
    {
        // The CEibnetIpMsg constructor alone must throw for every case.
        Assert.Throws<FormatException>(() => new CEibnetIpMsg(Net.Hex(frame)));
    }

    [Fact]
    public void TypedMessagesRefuseOtherServices()
    {
        // Typed messages check the service type: a frame of service 020a is refused as a
        // connection state response, and a device configuration ack (0311) is refused as a
        // tunnelling ack.
        Assert.Throws<FormatException>(() => new CConnectionStateResponse(Net.Hex("06 10 02 0a 00 08 01 00")));
        Assert.Throws<FormatException>(() => new CTunnelingAck(new CEibnetIpMsg(Net.Hex("06 10 03 11 00 0a 04 01 00 00"))));
    }

    [Fact]
    public void IpFamNumberRoundTripsAnAddress()
    {
        IPAddress address = IPAddress.Parse("198.51.100.2");
        // IpFam.v4 puts the first address byte lowest, the order new IPAddress(long) expects. The
        // address therefore round-trips, also through the UInt32 HPAI constructor.
        Assert.Equal(address, new IPAddress(IpFam.v4(address)));
        Assert.Equal(address, new CIpv4Hpai((uint)IpFam.v4(address), 3671).IpAddress);
    }
}
