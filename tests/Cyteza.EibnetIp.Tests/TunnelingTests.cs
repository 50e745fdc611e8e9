/*
 * Drives tunnelling connections against knxd through their whole life: connect, write,
 * acknowledgements, confirmations, heartbeats, and the three states a connection can end in.
 * ReadFrames drains the buffer behind Read, and a connection with an OnReceiveData handler leaves
 * that buffer empty. One test plays the gateway itself with a UdpClient so it can send input that
 * knxd never sends. The hook tests rely on the pre-request and pre-transmit delegates taking their
 * frame by ref, so a handler can inspect the frame, replace it, or null out a heartbeat before it
 * goes on the wire.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Cyteza.cEMI;
using Cyteza.EibnetIp.CoreImpl;
using Cyteza.EibnetIp.Types;
using Xunit;

public class TunnelingTests
{
    // L_Data.req: group write of 1 to 1/2/3
    private static readonly byte[] GroupWrite = Net.Hex("11 00 bc e0 00 00 0a 03 01 00 81");

    /// <summary>
    /// Reads the buffered frames until the given number came, within 5 s.
    /// </summary>
    private static List<byte[]> ReadFrames(CEibnetIpConnection connection, int count)
    {
        // Frames collected in earlier polls are kept, and each poll reads until Read returns null.
        // The WaitFor result is ignored, so after 5 s the caller simply gets fewer frames and its
        // own count assertion fails.
        List<byte[]> frames = new List<byte[]>();
        Net.WaitFor(() =>
        {
            for (cEmiData data = connection.Read(); data != null; data = connection.Read()) frames.Add(data.Data);
            return frames.Count >= count;
        });
        return frames;
    }

    [Fact]
    public void ConnectWriteReceiveDisconnect()
    {
        CTunnelingConnection connection = new CTunnelingConnection(Net.GatewayEP);
        List<byte> acked = new List<byte>();
        List<CEibnetIpConnection.ConnectionState> disconnects = new List<CEibnetIpConnection.ConnectionState>();
        connection.OnReceiveTunnelingAck += (source, tack) => acked.Add(tack.Body.ConnectionHeader.SequenceCounter.Value);
        connection.OnDisconnect += (source, state) => disconnects.Add(state);
        // Connect returns only after the handshake, so the state is already Connected on the next
        // line.
        connection.Connect();
        Assert.Equal(CEibnetIpConnection.ConnectionState.Connected, connection.State);
        Assert.InRange(connection.IndividualAddress, 0x0002, 0x0009);

        connection.Write(GroupWrite);
        connection.Write(new cEmiTelegram { Data = GroupWrite });
        connection.Write(new cEmiData { Data = GroupWrite });
        // The acknowledgements are checked without waiting, so each Write returns only after its
        // ack has arrived. The sequence counter starts at 0 and rises by one per request,
        // whichever overload was used.
        Assert.Equal(new byte[] { 0, 1, 2 }, acked);

        // knxd confirms each request with an L_Data.con, kept for Read while no handler is attached
        List<byte[]> frames = ReadFrames(connection, 3);
        Assert.Equal(3, frames.Count);
        // Each confirmation must equal the request byte for byte, except that message code 0x2e
        // replaces 0x11.
        Assert.All(frames, frame => Assert.Equal(Net.Hex("2e 00 bc e0 00 00 0a 03 01 00 81"), frame));
        Assert.Null(connection.Read());

        Assert.True(connection.Disconnect());
        Assert.Equal(CEibnetIpConnection.ConnectionState.Disconnected, connection.State);
        // A Disconnect started by the client raises OnDisconnect once, with Disconnected. Compare
        // the ServerDisconnected and AutoDisconnected ends tested below.
        Assert.Equal(CEibnetIpConnection.ConnectionState.Disconnected, Assert.Single(disconnects));
        // CheckCommunication on a closed connection returns false rather than throwing.
        Assert.False(connection.CheckCommunication());

        // The same object can connect again after a disconnect, and its heartbeat check then
        // succeeds.
        connection.Connect();
        Assert.True(connection.CheckCommunication());
        Assert.True(connection.Disconnect());
    }

    [Fact]
    public void EveryConstructorFormConnects()
    {
        CDeviceEnumerator enumerator = new CDeviceEnumerator();
        enumerator.Enumerate();
        // GetDeviceInfo(0) takes the first enumerated device. The forms built from it must show
        // the gateway name and address in ToString, while the others show only the endpoint.
        DeviceInfo device = enumerator.GetDeviceInfo(0);
        uint address = (uint)IpFam.v4(Net.Gateway);
        ushort port = Constants.EibnetMCPort;
        string toEndpoint = "Tunneling Connection to " + Net.GatewayEP;
        string toDevice = "Tunneling Connection to " + Net.GatewayName + " (" + Net.Gateway + ")";

        // Two forms are configured after construction: one by a string address and port, the other
        // by the Config properties.
        CTunnelingConnection bySetter = new CTunnelingConnection();
        bySetter.SetIPAddressAndPort(Net.Gateway.ToString(), port.ToString());
        CTunnelingConnection byProperties = new CTunnelingConnection();
        byProperties.ConfigIpAddress = IpFam.v4(Net.Gateway);
        byProperties.ConfigPortNumber = port;

        var forms = new List<Tuple<CTunnelingConnection, string>>
        {
            Tuple.Create(new CTunnelingConnection(Net.GatewayEP), toEndpoint),
            Tuple.Create(new CTunnelingConnection(Net.Client, Net.GatewayEP), toEndpoint),
            Tuple.Create(new CTunnelingConnection(Net.Client, device), toDevice),
            Tuple.Create(new CTunnelingConnection(Net.Client, address, port), toEndpoint),
            Tuple.Create(new CTunnelingConnection(Net.GatewayEP, false), toEndpoint),
            Tuple.Create(new CTunnelingConnection(device, false), toDevice),
            Tuple.Create(new CTunnelingConnection(address, port), toEndpoint),
            Tuple.Create(bySetter, toEndpoint),
            Tuple.Create(byProperties, toEndpoint),
        };
        // Each form connects, is checked, and is disconnected before the next one connects.
        foreach (var form in forms)
        {
            CTunnelingConnection connection = form.Item1;
            connection.Connect();
            Assert.Equal(CEibnetIpConnection.ConnectionState.Connected, connection.State);
            Assert.NotEqual(0, connection.CommunicationChannelId);
            Assert.InRange(connection.IndividualAddress, 0x0002, 0x0009);
            // Every form, with or without an explicit local address, must bind its local endpoint
            // to the client address.
            Assert.Equal(Net.Client, connection.LocalConfigEP.IpAddress);
            Assert.Equal(form.Item2, connection.ToString());
            Assert.True(connection.Disconnect());
        }
    }

    [Fact]
    public void WhatOneConnectionWritesReachesTheOther()
    {
        CTunnelingConnection writer = new CTunnelingConnection(Net.GatewayEP);
        CTunnelingConnection listener = new CTunnelingConnection(Net.GatewayEP);
        List<byte[]> received = new List<byte[]>();
        // Only the listener has a handler, so its incoming frames go to the handler and its Read
        // stays empty.
        listener.OnReceiveData += (source, telegram) => { lock (received) received.Add(telegram.Data); };
        writer.Connect();
        listener.Connect();
        try
        {
            writer.Write(GroupWrite);
            Assert.True(Net.WaitFor(() => { lock (received) return received.Count > 0; }));
            byte[] indication = received[0];
            Assert.Equal(0x29, indication[0]);
            // The source field in bytes 4 and 5 carries the writer's individual address, which
            // shows the frame came through the other tunnel.
            Assert.Equal(writer.IndividualAddress, indication[4] << 8 | indication[5]);
            Assert.Null(listener.Read());
        }
        finally
        {
            writer.Disconnect();
            listener.Disconnect();
        }
    }

    [Fact]
    public void ADatagramThatIsNoFrameEndsNoReceiving()
    {
        // a gateway of the test's own, for what knxd never sends: it takes the connection, sends the
        // client's data endpoint a datagram that is no KNXnet/IP frame, then a tunnelling request
        using (UdpClient gateway = new UdpClient(new IPEndPoint(Net.Client, 0)))
        {
            // The gateway socket was given a free port, and the connection below is pointed at
            // that port.
            IPEndPoint gatewayEP = (IPEndPoint)gateway.Client.LocalEndPoint;
            Task fake = Task.Run(() =>
            {
                IPEndPoint client = null;
                // The first datagram is the client's connect request, and its sender becomes the
                // control endpoint for the replies.
                byte[] request = gateway.Receive(ref client);
                byte[] connected = Net.Hex("06 10 02 06 00 14 01 00 08 01 00 00 00 00 00 00 04 04 11 05");
                gateway.Send(connected, connected.Length, client);
                // The data endpoint's port is at bytes 20 and 21. The 6-byte header and the 8-byte
                // control endpoint come first, and the data endpoint's 8 bytes end with its port.
                // The address is taken from the datagram's sender instead.
                IPEndPoint data = new IPEndPoint(client.Address, request[20] << 8 | request[21]);
                byte[] tunneling = Net.Hex("06 10 04 20 00 15 04 01 00 00 29 00 bc e0 11 05 0a 03 01 00 81");
                // The three-byte datagram goes first, and the test passes only if the tunnelling
                // request after it still reaches OnReceiveData.
                gateway.Send(new byte[] { 1, 2, 3 }, 3, data);
                gateway.Send(tunneling, tunneling.Length, data);
                // Everything the client sends, such as its tunnelling ack, is read and dropped
                // until a frame arrives whose service low byte is 0x09, the disconnect request.
                // The reply after it lets Disconnect return true.
                while (gateway.Receive(ref client)[3] != 0x09) { }
                byte[] disconnected = Net.Hex("06 10 02 0a 00 08 01 00");
                gateway.Send(disconnected, disconnected.Length, client);
            });
            CTunnelingConnection connection = new CTunnelingConnection(new CIpv4Hpai(gatewayEP.Address, gatewayEP.Port));
            List<byte[]> received = new List<byte[]>();
            connection.OnReceiveData += (source, telegram) => { lock (received) received.Add(telegram.Data); };
            connection.Connect();
            Assert.True(Net.WaitFor(() => { lock (received) return received.Count == 1; }));
            Assert.True(connection.Disconnect());
            // The fake gateway finishing within 5 s confirms that it received the disconnect
            // request and replied.
            Assert.True(fake.Wait(5000));
        }
    }

    [Fact]
    public void HeartbeatKeepsTheLink()
    {
        CTunnelingConnection connection = new CTunnelingConnection(Net.GatewayEP);
        List<bool> beats = new List<bool>();
        // HeartbeatTime 1 must produce at least four heartbeats within the default 5 s wait.
        connection.HeartbeatTime = 1;
        connection.OnHeartbeat += (source, ok) => { lock (beats) beats.Add(ok); };
        connection.Connect();
        Assert.True(Net.WaitFor(() => { lock (beats) return beats.Count >= 4; }));
        // A false entry would mean an unanswered heartbeat, as the silent-gateway test shows.
        Assert.DoesNotContain(false, beats);
        Assert.Equal(CEibnetIpConnection.ConnectionState.Connected, connection.State);
        Assert.True(connection.Disconnect());
    }

    [Fact]
    public void GatewayDisconnectEndsAsServerDisconnected()
    {
        // This tunnel goes to the gateway at IdlePort rather than the standard port, and the test
        // makes no further calls on it.
        CTunnelingConnection connection = new CTunnelingConnection(new CIpv4Hpai(Net.Gateway, Net.IdlePort));
        List<CEibnetIpConnection.ConnectionState> disconnects = new List<CEibnetIpConnection.ConnectionState>();
        connection.OnDisconnect += (source, state) => { lock (disconnects) disconnects.Add(state); };
        connection.Connect();
        // that knxd drops a tunnel idle for 3 s with a DISCONNECT_REQUEST
        Assert.True(Net.WaitFor(() => connection.State == CEibnetIpConnection.ConnectionState.ServerDisconnected, 10000));
        Assert.True(Net.WaitFor(() => { lock (disconnects) return disconnects.Count > 0; }));
        Assert.Equal(CEibnetIpConnection.ConnectionState.ServerDisconnected, disconnects[0]);
        // Once the server has ended the connection, CheckCommunication reports false.
        Assert.False(connection.CheckCommunication());
    }

    [Fact]
    public void SilentGatewayEndsAsAutoDisconnected()
    {
        CTunnelingConnection connection = new CTunnelingConnection(Net.GatewayEP);
        List<CEibnetIpConnection.ConnectionState> disconnects = new List<CEibnetIpConnection.ConnectionState>();
        List<bool> beats = new List<bool>();
        connection.HeartbeatTime = 1;
        connection.OnHeartbeat += (source, ok) => { lock (beats) beats.Add(ok); };
        connection.OnDisconnect += (source, state) => { lock (disconnects) disconnects.Add(state); };
        // heartbeats of a service that knxd does not know: it stops answering them
        connection.OnPreTransmitHeartbeatRawData += (CEibnetIpConnection source, ref byte[] data) => data[3] = 0x7f;
        connection.Connect();
        // four connectionstate requests, 10 s each, go unanswered
        Assert.True(Net.WaitFor(() => { lock (disconnects) return disconnects.Count > 0; }, 60000));
        Assert.Equal(CEibnetIpConnection.ConnectionState.AutoDisconnected, disconnects[0]);
        Assert.Equal(CEibnetIpConnection.ConnectionState.AutoDisconnected, connection.State);
        // At least one heartbeat reported false before the connection gave up.
        Assert.Contains(false, beats);
    }

    [Fact]
    public void ConnectionRulesThrow()
    {
        CTunnelingConnection connection = new CTunnelingConnection(Net.GatewayEP);
        // Write before Connect throws the connect exception instead of sending.
        Assert.Throws<EibnetIpConnectException>(() => connection.Write(GroupWrite));
        connection.Connect();
        try
        {
            // While connected, a second Connect and a change of NatMode are both refused, and
            // NatMode keeps its old value.
            Assert.Throws<EibnetIpConnectException>(() => connection.Connect());
            Assert.ThrowsAny<Exception>(() => connection.NatMode = true);
            Assert.False(connection.NatMode);
        }
        finally
        {
            connection.Disconnect();
        }

        CTunnelingConnection refused = new CTunnelingConnection(Net.GatewayEP);
        refused.TunnelingLayer = TunnelingCytezaLayer.RawLayer;
        // Status carries the gateway's refusal code, here 0x29 for a raw-layer request.
        Assert.Equal(0x29, Assert.Throws<EibnetIpConnectException>(() => refused.Connect()).Status);

        CTunnelingConnection nobody = new CTunnelingConnection(new CIpv4Hpai(Net.Gateway, 3699));
        // No reply comes from port 3699, so Connect throws and the state stays Disconnected.
        Assert.Throws<EibnetIpConnectException>(() => nobody.Connect());
        Assert.Equal(CEibnetIpConnection.ConnectionState.Disconnected, nobody.State);
    }

    [Fact]
    public void NatModeUsesTheControlSocketAlone()
    {
        CTunnelingConnection connection = new CTunnelingConnection(Net.GatewayEP, true);
        List<CEibnetIpConnection.ReceiveSocketType> sockets = new List<CEibnetIpConnection.ReceiveSocketType>();
        connection.OnReceiveRawData += (source, ep, data, socket) => { lock (sockets) sockets.Add(socket); };
        connection.Connect();
        Assert.Equal("0.0.0.0:0", connection.LocalConfigEP.ToString());
        connection.Write(GroupWrite);
        Assert.Single(ReadFrames(connection, 1));
        Assert.True(connection.Disconnect());
        // Every raw datagram, control or data, must arrive on the config socket.
        Assert.All(sockets, socket => Assert.Equal(CEibnetIpConnection.ReceiveSocketType.socketConfig, socket));
    }

    [Fact]
    public void CloseBrokenConnectionClosesAChannelKnxdStillHolds()
    {
        CTunnelingConnection connection = new CTunnelingConnection(Net.GatewayEP);
        // With channel 0 and no endpoint, CloseBrokenConnection still returns true before any
        // connect.
        Assert.True(connection.CloseBrokenConnection(0, null));

        // a disconnect request for another channel leaves knxd holding this one
        connection.OnPreDisconnectRequest += (CEibnetIpConnection source, ref CDisconnectRequest dreq) => dreq.Body.ChannelId += 100;
        connection.Connect();
        byte channel = connection.CommunicationChannelId;
        Assert.False(connection.Disconnect());
        // After the failed disconnect, the channel id stays saved, along with SavedLocalConfigEP,
        // for a later CloseBrokenConnection.
        Assert.Equal(channel, connection.SavedCommunicationChannelId);

        // Using the saved channel and endpoint, CloseBrokenConnection closes the channel knxd
        // still holds, and the connection ends in Disconnected.
        Assert.True(connection.CloseBrokenConnection(connection.SavedCommunicationChannelId, connection.SavedLocalConfigEP));
        Assert.Equal(CEibnetIpConnection.ConnectionState.Disconnected, connection.State);
    }

    [Fact]
    public void HooksSeeAndChangeTheFrames()
    {
        CTunnelingConnection connection = new CTunnelingConnection(Net.GatewayEP);
        List<byte[]> configOut = new List<byte[]>(), acksOut = new List<byte[]>(), heartbeatsOut = new List<byte[]>(), rawIn = new List<byte[]>();
        List<byte> connectStatus = new List<byte>(), stateStatus = new List<byte>(), disconnectStatus = new List<byte>();
        // The ack and raw-receive lists are locked because they fill while the connection handles
        // incoming frames. The other hooks run inside the test's own calls.
        connection.OnPreTransmitConfigRawData += (CEibnetIpConnection source, ref byte[] data) => configOut.Add(data);
        connection.OnPreTransmitRawData += (CEibnetIpConnection source, ref byte[] data) => { lock (acksOut) acksOut.Add(data); };
        connection.OnPreTransmitHeartbeatRawData += (CEibnetIpConnection source, ref byte[] data) => heartbeatsOut.Add(data);
        connection.OnReceiveRawData += (source, ep, data, socket) => { lock (rawIn) rawIn.Add(data); };
        connection.OnConnectResponse += (source, ep, cresp) => connectStatus.Add(cresp.Body.Status);
        connection.OnConnectionstateResponse += (source, ep, csresp) => stateStatus.Add(csresp.Body.Status);
        connection.OnDisconnectResponse += (source, dresp) => disconnectStatus.Add(dresp.Body.Status);

        // a raw layer CRI put in by the hook is refused by knxd
        CEibnetIpConnection.PreConnectRequestHandler rawLayer = (CEibnetIpConnection source, ref CConnectRequest creq) =>
            creq.Body.ConnectRequestInformation = new CTunnelingCri { TunnelingLayer = TunnelingCytezaLayer.RawLayer };
        connection.OnPreConnectRequest += rawLayer;
        Assert.Throws<EibnetIpConnectException>(() => connection.Connect());
        // The last four bytes of the first connect request must be the CRI that the hook put in,
        // which shows the hook runs before the frame is encoded.
        Assert.Equal(Net.Hex("04 04 04 00"), Tail(configOut[0], 4));
        Assert.Equal(0x29, connectStatus[0]);
        connection.OnPreConnectRequest -= rawLayer;

        connection.Connect();
        // The refused attempt left its status 0x29 in the list, and this connect adds 0x00.
        Assert.Equal(new byte[] { 0x29, 0x00 }, connectStatus);
        // The tunnelling-request hook changes the payload's final byte from 0x81 to 0x80, and the
        // confirmation shows that the changed frame went out.
        connection.OnPreTransmitTunnelingRequest += (CEibnetIpConnection source, ref CTunnelingRequest treq) => 
            treq.Body.cEmiData.Data = Net.Hex("11 00 bc e0 00 00 0a 03 01 00 80");
        connection.Write(GroupWrite);
        Assert.Equal(Net.Hex("2e 00 bc e0 00 00 0a 03 01 00 80"), ReadFrames(connection, 1)[0]);
        // OnPreTransmitConfigData replaces the whole telegram, here with one addressed to 0a 04
        // instead of 0a 03, and the confirmation follows it.
        connection.OnPreTransmitConfigData += (CEibnetIpConnection source, ref cEmiTelegram telegram) =>
            telegram = new cEmiTelegram { Data = Net.Hex("11 00 bc e0 00 00 0a 04 01 00 81") };
        connection.Write(GroupWrite);
        Assert.Equal(Net.Hex("2e 00 bc e0 00 00 0a 04 01 00 81"), ReadFrames(connection, 1)[0]);
        // OnPreTransmitRawData sees the acks the client sends for knxd's two confirmations, and
        // the second ack must begin with the tunnelling ack header.
        Assert.True(Net.WaitFor(() => { lock (acksOut) return acksOut.Count == 2; }));
        Assert.Equal(Net.Hex("06 10 04 21 00 0a"), Head(acksOut[1], 6));
        lock (rawIn) Assert.Contains(rawIn, data => data[2] == 0x04 && data[3] == 0x20);

        Assert.True(connection.CheckCommunication());
        // The heartbeat hook saw the connectionstate request, and status 0 from its answer is the
        // only state response so far.
        Assert.Equal(Net.Hex("06 10 02 07"), Head(heartbeatsOut[0], 4));
        Assert.Equal(new byte[] { 0 }, stateStatus);
        // Setting the data to null stops the request from being sent, so no answer comes and
        // CheckCommunication returns false.
        CEibnetIpConnection.PreTransmitHeartbeatRawDataHandler suppress = (CEibnetIpConnection source, ref byte[] data) => data = null;
        connection.OnPreTransmitHeartbeatRawData += suppress;
        Assert.False(connection.CheckCommunication());
        connection.OnPreTransmitHeartbeatRawData -= suppress;

        Assert.True(connection.Disconnect());
        Assert.Equal(new byte[] { 0 }, disconnectStatus);
        // The last config frame sent must be the disconnect request.
        Assert.Equal(Net.Hex("06 10 02 09"), Head(configOut[configOut.Count - 1], 4));
    }

    private static byte[] Head(byte[] data, int count)
    {
        // Array.Copy throws if count exceeds the array length, so callers pass only counts within
        // the frame.
        byte[] part = new byte[count];
        Array.Copy(data, part, count);
        return part;
    }

    private static byte[] Tail(byte[] data, int count)
    {
        byte[] part = new byte[count];
        // The copy starts at data.Length - count: for a 20-byte frame and a count of 4, it copies
        // bytes 16 to 19.
        Array.Copy(data, data.Length - count, part, 0, count);
        return part;
    }
}
