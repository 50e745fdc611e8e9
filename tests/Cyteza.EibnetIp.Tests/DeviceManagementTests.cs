/*
 * Drives a device management connection against the gateway endpoint and checks the property-data
 * helpers. The first test attaches its hooks before Connect. It sends the same property read once
 * as raw bytes and once as a cEmiTelegram, then checks the frames the pre-transmit hook recorded.
 * The other two tests cover the big-endian views of PropertyData and PT_Converter with UInt32.
 */
using System;
using System.Collections.Generic;
using Cyteza.cEMI;
using Cyteza.EibnetIp.CoreImpl;
using Cyteza.EibnetIp.DeviceManagementImpl;
using Cyteza.EibnetIp.Types;
using Xunit;

public class DeviceManagementTests
{
    // M_PropRead.req: KNXnet/IP parameter object, instance 1, PID_KNX_INDIVIDUAL_ADDRESS, 1 element from 1
    private static readonly byte[] PropRead = Net.Hex("fc 00 0b 01 34 10 01");

    [Fact]
    public void PropertyReadIsAckedAndConfirmed()
    {
        // Every frame leaving the connection is recorded, including the one Connect sends, so the
        // two device configuration requests end up at sent[1] and sent[2].
        CDeviceManagementConnection connection = new CDeviceManagementConnection(Net.GatewayEP);
        List<byte[]> sent = new List<byte[]>(), configured = new List<byte[]>(), received = new List<byte[]>();
        connection.OnPreTransmitConfigRawData += (CEibnetIpConnection source, ref byte[] data) => sent.Add(data);
        connection.OnDeviceConfiguration += (source, telegram) => { lock (configured) configured.Add(telegram.Data); };
        connection.Connect();
        Assert.Equal(ConnType.DeviceManagement, connection.ConnectionType);
        Assert.NotEqual(0, connection.CommunicationChannelId);

        DateTime start = DateTime.Now;
        connection.Write(PropRead);
        // Write came back well before a full DEVICE_CONFIGURATION_REQUEST_TIMEOUT, because the
        // gateway's ack ended the wait.
        Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(Timeouts.DEVICE_CONFIGURATION_REQUEST_TIMEOUT));
        cEmiData confirmation = null;
        // With no OnReceiveData handler the confirmation waits for Read. Its first five bytes are
        // PropRead's bytes 1 to 4 behind the message code fb.
        Assert.True(Net.WaitFor(() => (confirmation = connection.Read()) != null));
        Assert.Equal(Net.Hex("fb 00 0b 01 34"), new ArraySegment<byte>(confirmation.Data, 0, 5));

        // Once OnReceiveData is attached, the second confirmation goes to that handler and Read
        // returns null. OnDeviceConfiguration still sees both.
        connection.OnReceiveData += (source, telegram) => { lock (received) received.Add(telegram.Data); };
        connection.Write(new cEmiTelegram { Data = PropRead });
        Assert.True(Net.WaitFor(() => { lock (received) return received.Count == 1; }));
        Assert.Null(connection.Read());
        lock (configured) Assert.Equal(2, configured.Count);

        // one request each (acked at once), the second with the next sequence counter
        Assert.Equal(3, sent.Count);
        Assert.Equal(Net.Hex("06 10 03 10"), new ArraySegment<byte>(sent[1], 0, 4));
        // Byte 8 is the sequence counter, after the 6-byte header and the 0x04 and channel id of
        // the connection header, so the two requests carry 0 and 1.
        Assert.Equal(0, sent[1][8]);
        Assert.Equal(1, sent[2][8]);

        Assert.True(connection.Disconnect());
        Assert.Equal(CEibnetIpConnection.ConnectionState.Disconnected, connection.State);
    }

    [Fact]
    public void PropertyDataReadsAndWritesBigEndianValues()
    {
        PropertyData data = new PropertyData();
        Assert.Equal(0, data._PT_UNSIGNED_INT);
        Assert.Null(data._PT_GENERIC_06);

        // Each view reads big-endian from the start of Data: 01 2c gives 300, all four bytes give
        // 0x012c0000, and the first byte gives 1.
        data.Data = new byte[] { 0x01, 0x2c, 0x00, 0x00 };
        Assert.Equal(300, data._PT_UNSIGNED_INT);
        Assert.Equal(0x012c0000, data._PT_UNSIGNED_LONG);
        Assert.Equal(1, data._PT_UNSIGNED_CHAR);

        // A setter replaces Data with a buffer of the view's width and keeps the low bytes: 70000
        // is 0x11170, so two bytes hold 11 70. The long view then reads 0 from the two-byte Data.
        data._PT_UNSIGNED_INT = 70000;
        Assert.Equal(new byte[] { 0x11, 0x70 }, data.Data);
        Assert.Equal(0, data._PT_UNSIGNED_LONG);
        data._PT_UNSIGNED_LONG = 0x1ffeeddccL;
        Assert.Equal(new byte[] { 0xff, 0xee, 0xdd, 0xcc }, data.Data);
        Assert.Equal(0xffeeddccL, data._PT_UNSIGNED_LONG);
        // 300 in one byte keeps 300 - 256 = 44.
        data._PT_UNSIGNED_CHAR = 300;
        Assert.Equal(new byte[] { 44 }, data.Data);

        byte[] mac = { 1, 2, 3, 4, 5, 6 };
        // A 6-byte array is kept as the same instance. A shorter array is padded with zeros to 6
        // bytes, and a longer one is cut to its first 6.
        data._PT_GENERIC_06 = mac;
        Assert.Same(mac, data._PT_GENERIC_06);
        data._PT_GENERIC_06 = new byte[] { 1, 2 };
        Assert.Equal(new byte[] { 1, 2, 0, 0, 0, 0 }, data._PT_GENERIC_06);
        data._PT_GENERIC_06 = new byte[] { 1, 2, 3, 4, 5, 6, 7 };
        Assert.Equal(mac, data._PT_GENERIC_06);

        DevicePropertyInfo info = new DevicePropertyInfo(CytezaInterfaceObjectType.KnxnetIpParameter, CytezaPropertyId.PID_MAC_ADDRESS,
            PropertyDataType.PT_GENERIC_06, EibnetIpDeviceClass.AllDevices, AccessMode.ReadOnly);
        data.Info = info;
        Assert.Same(info, data.Info);
        Assert.Equal(CytezaPropertyId.PID_MAC_ADDRESS, info.PID);
        Assert.Equal(PropertyDataType.PT_GENERIC_06, info.PDT);
    }

    [Fact]
    public void ConverterTakesUInt32BothWays()
    {
        // PT_Converter accepts UInt32 and hands 42u back unchanged in both directions.
        PT_Converter converter = new PT_Converter();
        Assert.True(converter.CanConvertFrom(typeof(UInt32)));
        Assert.Equal(42u, converter.ConvertFrom(42u));
        Assert.Equal(42u, converter.ConvertTo(42u, typeof(UInt32)));
    }
}
