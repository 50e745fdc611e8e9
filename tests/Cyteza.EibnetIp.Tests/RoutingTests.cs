/*
 * Exercises routing over the multicast group against the knxd gateway. Where a test needs to
 * inject a raw frame, a plain UdpClient bound to the client address acts as an outside sender. One
 * test links a routing connection and a tunnel so that a frame written to either comes out of the
 * other through knxd. The others check the lost-message indication, that Enable fails on loopback,
 * that Write throws while disabled, and that changing the multicast address while enabled moves
 * the listener to the new group. Handlers add to their lists under a lock because they are raised
 * off the test thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Cyteza.cEMI;
using Cyteza.EibnetIp.CoreImpl;
using Cyteza.EibnetIp.RoutingImpl;
using Cyteza.EibnetIp.Types;
using Xunit;

public class RoutingTests
{
    // L_Data.ind from 1.1.5: group write of 1 to 1/2/3
    private static readonly byte[] Indication = Net.Hex("29 00 bc e0 11 05 0a 03 01 00 81");

    /// <summary>
    /// The sender binds to the client address on a free port and is disposed after a single
    /// datagram to the group on the standard port.
    /// </summary>
    private static void SendToGroup(IPAddress group, byte[] frame)
    {
        using (UdpClient sender = new UdpClient(new IPEndPoint(Net.Client, 0)))
            sender.Send(frame, frame.Length, new IPEndPoint(group, Constants.EibnetMCPort));
    }

    [Fact]
    public void RoutesBothWaysThroughKnxd()
    {
        // This connection listens on IPAddress.Any, because the loopback case in the last test
        // shows that Enable refuses a loopback interface.
        CRoutingConnection routing = new CRoutingConnection(Constants.EibnetMCAddr, IPAddress.Any);
        CTunnelingConnection tunnel = new CTunnelingConnection(Net.GatewayEP);
        List<Tuple<IPEndPoint, byte[]>> routed = new List<Tuple<IPEndPoint, byte[]>>();
        List<byte[]> tunneled = new List<byte[]>();
        routing.OnRoutingInd += (ep, telegram) => { lock (routed) routed.Add(Tuple.Create(ep, telegram.Data)); };
        tunnel.OnReceiveData += (source, telegram) => { lock (tunneled) tunneled.Add(telegram.Data); };
        routing.Enable();
        tunnel.Connect();
        try
        {
            Assert.True(routing.Enabled);
            // what the tunnel client writes, knxd sends to the routing group
            tunnel.Write(Net.Hex("11 00 bc e0 00 00 0a 05 01 00 81"));
            // Only a frame whose sender is the gateway's address satisfies the wait, so other
            // traffic on the group cannot pass for knxd's copy.
            Assert.True(Net.WaitFor(() => { lock (routed) return routed.Exists(r => r.Item1.Address.Equals(Net.Gateway)); }));
            byte[] fromTunnel = routed.Find(r => r.Item1.Address.Equals(Net.Gateway)).Item2;
            Assert.Equal(0x29, fromTunnel[0]);
            // Bytes 4 and 5 of the cEMI frame hold the source address. The tunnel wrote 00 00
            // there, and the frame must now carry the tunnel's individual address: for example,
            // 0x00 0x05 gives 5.
            Assert.Equal(tunnel.IndividualAddress, fromTunnel[4] << 8 | fromTunnel[5]);

            // what is routed to the group, knxd passes to the tunnel
            routing.Write(new cEmiTelegram { Data = Indication });
            // The telegram overload and the raw-byte overload both send the same indication, so
            // the tunnel must see two frames with message code 0x29 and source high byte 0x11.
            routing.Write(Indication);
            Assert.True(Net.WaitFor(() => { lock (tunneled) return tunneled.FindAll(t => t[0] == 0x29 && t[4] == 0x11).Count == 2; }));
        }
        finally
        {
            tunnel.Disconnect();
            // Dispose must also disable routing, which Enabled confirms after the finally block.
            routing.Dispose();
        }
        Assert.False(routing.Enabled);
    }

    [Fact]
    public void LostMessageIsReported()
    {
        CRoutingConnection routing = new CRoutingConnection(Constants.EibnetMCAddr, IPAddress.Any);
        List<int> lost = new List<int>();
        routing.OnRoutingLostMessageInd += (ep, state, count) => { lock (lost) { lost.Add(state); lost.Add(count); } };
        routing.Enable();
        try
        {
            // The handler gets the state and the lost count from this hand-built frame. Its last
            // two bytes, 01 2c, give the count 300.
            SendToGroup(Constants.EibnetMCAddr, Net.Hex("06 10 05 31 00 0a 04 01 01 2c"));
            Assert.True(Net.WaitFor(() => { lock (lost) return lost.Count == 2; }));
            Assert.Equal(new[] { 1, 300 }, lost);
        }
        finally
        {
            routing.Disable();
        }
    }

    [Fact]
    public void EnableDisableAndGroupChange()
    {
        CRoutingConnection loopback = new CRoutingConnection(Constants.EibnetMCAddr, IPAddress.Loopback);
        // Enable throws on a loopback interface and leaves the connection disabled.
        Assert.Throws<ApplicationException>(() => loopback.Enable());
        Assert.False(loopback.Enabled);

        CRoutingConnection routing = new CRoutingConnection(Constants.EibnetMCAddr, IPAddress.Any);
        List<byte[]> routed = new List<byte[]>();
        routing.OnRoutingInd += (ep, telegram) => { lock (routed) routed.Add(telegram.Data); };
        ApplicationException disabled = Assert.Throws<ApplicationException>(() => routing.Write(Indication));
        Assert.Equal("Routing not enabled!", disabled.Message);
        routing.Enable();
        // A second Enable on a connection that is already enabled must not throw.
        routing.Enable();
        Assert.True(routing.Enabled);

        // a new group while enabled: the connection listens there at once
        IPAddress group = IPAddress.Parse("224.0.23.13");
        routing.RoutingMulticastAddress = group;
        Assert.True(routing.Enabled);
        // Byte 5 of the delivered cEMI frame is 0x07, the low source byte, which tells this frame
        // apart from the others used in these tests.
        SendToGroup(group, Net.Hex("06 10 05 30 00 11 29 00 bc e0 11 07 0a 03 01 00 81"));
        Assert.True(Net.WaitFor(() => { lock (routed) return routed.Exists(r => r[5] == 0x07); }));

        routing.Disable();
        // After Disable, Write throws again, just as it did before the first Enable.
        Assert.False(routing.Enabled);
        Assert.Throws<ApplicationException>(() => routing.Write(Indication));
        routing.Dispose();
    }
}
