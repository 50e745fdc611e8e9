using System;
using System.Threading;
using Cyteza.cEMI;
using Cyteza.EibnetIp.CoreImpl;

/// <summary>
/// Finds the KNXnet/IP gateways, writes one group value through the first one and prints the
/// frames that come back for a few seconds.
/// Usage: Example.exe GROUP_ADDRESS VALUE, e.g. Example.exe 1/2/3 1 (a value of 0 to 63).
/// </summary>
class Example
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Example.exe MAIN/MIDDLE/SUB VALUE");
            return 2;
        }
        string[] parts = args[0].Split('/');
        int group = int.Parse(parts[0]) << 11 | int.Parse(parts[1]) << 8 | int.Parse(parts[2]);
        byte value = byte.Parse(args[1]);

        CDeviceEnumerator enumerator = new CDeviceEnumerator();
        enumerator.Enumerate();
        foreach (DeviceInfo device in enumerator)
        {
            device.DisplayType = DeviceInfo.DispType.NameAndMacAddressAndIpAddress;
            Console.WriteLine("found " + device);
        }
        if (enumerator.Count == 0)
        {
            Console.Error.WriteLine("no gateway found");
            return 1;
        }

        CTunnelingConnection connection = new CTunnelingConnection(enumerator.GetDeviceInfo(0), false);
        connection.OnReceiveData += (source, telegram) => Console.WriteLine("received " + BitConverter.ToString(telegram.Data));
        connection.Connect();
        int address = connection.IndividualAddress;
        Console.WriteLine("connected as " + (address >> 12) + "." + ((address >> 8) & 0x0f) + "." + (address & 0xff));

        // L_Data.req to a group address, hop count 6, A_GroupValue_Write of a 6-bit value
        byte[] frame = { 0x11, 0x00, 0xbc, 0xe0, 0x00, 0x00, (byte)(group >> 8), (byte)group, 0x01, 0x00, (byte)(0x80 | (value & 0x3f)) };
        Console.WriteLine("writing " + BitConverter.ToString(frame));
        connection.Write(new cEmiTelegram { Data = frame });
        Thread.Sleep(3000);
        connection.Disconnect();
        Console.WriteLine("disconnected");
        return 0;
    }
}
