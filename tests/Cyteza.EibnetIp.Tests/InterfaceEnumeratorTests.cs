/*
 * Runs the USB and serial interface enumerators, each test in its own temporary working folder.
 * The constructor writes a three-line HID device list and names it in CYTEZA_USB_DEVICES.
 * MakeFolder and WriteInf build the driver folders and INF files the USB enumerator scans. The
 * tests cover matching a listed device to an INF, the rules for copying INFs from the source
 * folder into the second folder, the log file switched through the registry, and the serial
 * enumerator's empty answers on a 64-bit system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Cyteza.EibnetIp.Enumerator;
using Xunit;

/// <summary>
/// The USB enumerator reads relative Windows paths ("WELROTRO sc\Baggage", copied into
/// "Welrotro sc\Falcon\USB"): each test makes them in a folder of its own, both as real folders
/// (where Mono's MONO_IOMAP puts created files) and as links named with the backslashes (what
/// the directory listing asks for), and runs there. USB devices come from the stand-in's list.
/// </summary>
public class InterfaceEnumeratorTests : IDisposable
{
    /// <summary>
    /// An INF must carry this class GUID to be copied and listed.
    /// </summary>
    private const string KnxUsbClass = "{01F95DC2-D064-47BC-83DD-19CE43587D2E}";
    private readonly string m_OldDirectory = Environment.CurrentDirectory;
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh folder from the new
    /// Guid.
    /// </summary>
    private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "usb-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// POSIX symlink creates a link at path that points to target and returns 0 on success.
    /// </summary>
    [DllImport("libc")]
    private static extern int symlink(string target, string path);

    public InterfaceEnumeratorTests()
    {
        Directory.CreateDirectory(m_Dir);
        Environment.CurrentDirectory = m_Dir;
        // Each line gives the vendor id, product id and version in hex, then the HID path.
        File.WriteAllText("devices", "0x1234 0x0001 0x0100 \\\\?\\hid#vid_1234&pid_0001#1\n0x135e 0x0023 0x0205 \\\\?\\hid#vid_135e&pid_0023#1\n0x135e 0x0000 0x0100 \\\\?\\hid#vid_135e#2\n");
        Environment.SetEnvironmentVariable("CYTEZA_USB_DEVICES", Path.Combine(m_Dir, "devices"));
    }

    public void Dispose()
    {
        // Restores the working directory the constructor changed.
        Environment.CurrentDirectory = m_OldDirectory;
    }

    private void MakeFolder(string windowsPath)
    {
        string real = Path.Combine(m_Dir, windowsPath.Replace('\\', '/'));
        Directory.CreateDirectory(real);
        // The real folder's path uses slashes, so it becomes nested folders. The link keeps the
        // backslashes as plain characters in one entry name in m_Dir and points at the real
        // folder.
        symlink(real, Path.Combine(m_Dir, windowsPath));
    }

    /// <summary>
    /// Writes an INF with CRLF line ends. It holds the class GUID and DriverVer (date, then
    /// version), and one model line whose hardware id gives vendor and product. It also sets a
    /// PersistsIndividualAddress entry with flags and value, by default 0x00010001 and 0, and the
    /// two strings the device info reports.
    /// </summary>
    private static void WriteInf(string folder, string name, string classGuid, string driverVer, string hardwareId, string persists = "0x00010001,0")
    {
        File.WriteAllText(folder + "/" + name,
            "[Version]\r\nClassGUID=" + classGuid + "\r\nDriverVer=" + driverVer + "\r\n" +
            "[Manufacturer]\r\n%ManufacturerName%=Models\r\n[Models]\r\n%DeviceDesc%=Install, " + hardwareId + "\r\n" +
            "[Install.AddReg]\r\nHKR,,PersistsIndividualAddress," + persists + "\r\n" +
            "[Strings]\r\nManufacturerName=\"Cyteza Test\"\r\nDeviceDesc=\"KNX USB Interface\"\r\n");
    }

    [Fact]
    public void UsbEnumerationFindsTheDeviceOfTheInf()
    {
        MakeFolder("WELROTRO sc\\Baggage");
        MakeFolder("Welrotro sc\\Falcon\\USB");
        // The INF goes only into the source folder. The run copies it into the second folder, as
        // the File.Exists check afterwards shows.
        WriteInf("WELROTRO sc/Baggage", "knx.inf", KnxUsbClass, "01/02/2020,1.0.0.1", "USB\\VID_135E&PID_0023");

        CytezaUsbEnumerator enumerator = new CytezaUsbEnumerator();
        // The hardware id names vendor 135E and product 23, which matches the second line of the
        // device list. The result carries that line's version 0x205 and path plus the INF's two
        // strings.
        List<CytezaUsbDeviceInfo> devices = enumerator.EnumerateCytezaUsbDevices();
        enumerator.Dispose();

        Assert.True(File.Exists("Welrotro sc/Falcon/USB/knx.inf"));
        CytezaUsbDeviceInfo device = Assert.Single(devices);
        Assert.Equal(0x135eu, device.VendorID);
        Assert.Equal(0x23u, device.ProductID);
        Assert.Equal(0x205u, device.VersionNumber);
        Assert.Equal("\\\\?\\hid#vid_135e&pid_0023#1", device.HidDevicePath);
        Assert.Equal("Cyteza Test", device.VendorName);
        Assert.Equal("KNX USB Interface", device.DeviceDescription);
        // The INF's PersistsIndividualAddress value is 0, and the device reports false.
        Assert.False(device.PersistsIndividualAddress);
        Assert.Equal(0u, device.HidDeviceIndex);
    }

    [Fact]
    public void UsbInfRules()
    {
        CytezaUsbEnumerator enumerator = new CytezaUsbEnumerator();
        // Before the folders exist, enumeration throws DirectoryNotFoundException.
        Assert.Throws<DirectoryNotFoundException>(() => enumerator.EnumerateCytezaUsbDevices());

        MakeFolder("WELROTRO sc\\Baggage");
        MakeFolder("Welrotro sc\\Falcon\\USB");
        // another class is neither copied nor listed; an INF without product id is not listed
        WriteInf("WELROTRO sc/Baggage", "other.inf", "{00000000-0000-0000-0000-000000000001}", "01/02/2020,1.0.0.1", "USB\\VID_1234&PID_0001");
        WriteInf("WELROTRO sc/Baggage", "novid.inf", KnxUsbClass, "01/02/2020,1.0.0.1", "USB\\VID_135E");
        // a newer source replaces the copy, an older one does not; flags may be written short
        WriteInf("WELROTRO sc/Baggage", "newer.inf", KnxUsbClass, "03/01/2021,1.0.0.2", "USB\\VID_135E&PID_0023", "0x10001,0");
        WriteInf("Welrotro sc/Falcon/USB", "newer.inf", KnxUsbClass, "01/02/2020,1.0.0.1", "USB\\VID_135E&PID_0099");
        WriteInf("WELROTRO sc/Baggage", "older.inf", KnxUsbClass, "01/02/2019,1.0.0.0", "USB\\VID_135E&PID_0099");
        WriteInf("Welrotro sc/Falcon/USB", "older.inf", KnxUsbClass, "01/02/2020,1.0.0.1", "USB\\VID_1234&PID_0001");

        // The listed devices follow the INFs now in the copy folder: newer.inf gives 135E:23, the
        // kept older.inf copy gives 1234:1, and novid.inf adds nothing.
        List<CytezaUsbDeviceInfo> devices = new CytezaUsbEnumerator().EnumerateCytezaUsbDevices();

        Assert.False(File.Exists("Welrotro sc/Falcon/USB/other.inf"));
        Assert.Contains("1.0.0.2", File.ReadAllText("Welrotro sc/Falcon/USB/newer.inf"));
        Assert.Contains("1.0.0.1", File.ReadAllText("Welrotro sc/Falcon/USB/older.inf"));
        devices.Sort((a, b) => a.VendorID.CompareTo(b.VendorID));
        Assert.Equal(new[] { "1234:1", "135E:23" }, devices.ConvertAll(d => d.VendorID.ToString("X") + ":" + d.ProductID.ToString("X")));
        // The short flag form 0x10001 with value 0 reads like the long form, so the value stays
        // false.
        Assert.False(devices[1].PersistsIndividualAddress);
    }

    [Fact]
    public void LogFileFollowsTheRegistrySwitch()
    {
        MakeFolder("WELROTRO sc\\Baggage");
        MakeFolder("Welrotro sc\\Falcon\\USB");
        WriteInf("WELROTRO sc/Baggage", "novid.inf", KnxUsbClass, "01/02/2020,1.0.0.1", "USB\\VID_135E");
        const string key = @"Software\Welrotro s.c.\EibaLog";
        string[] logs = new string[4];
        try
        {
            // Option 0 writes no registry key. Options 1 to 3 each point LogfileDir at their own
            // folder, so each log can be checked separately afterwards.
            for (int options = 0; options < 4; options++)
            {
                string dir = Path.Combine(m_Dir, "log" + options);
                Directory.CreateDirectory(dir);
                logs[options] = Path.Combine(dir, "CytezaUsbEnumerator.hlg");
                if (options > 0)
                {
                    RegistryKey logKey = Registry.LocalMachine.CreateSubKey(key);
                    logKey.SetValue("LogfileDir", dir);
                    logKey.SetValue("DefaultOptions", options);
                    logKey.Close();
                }
                // Each run meets novid.inf, which yields the "no product- or vendor- id" line.
                new CytezaUsbEnumerator().EnumerateCytezaUsbDevices();
            }
        }
        finally
        {
            // The key is deleted even when a run throws, and false lets deletion pass when it is
            // already gone.
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
        }

        // Without the key no log is written. Option 3 logs both the found-device line and the INF
        // error, each stamped in UTC as yyyy-MM-dd HH:mm:ssZ. Option 2 logs only the error, and
        // option 1 logs lines other than the error.
        Assert.False(File.Exists(logs[0]));
        string[] both = File.ReadAllLines(logs[3]);
        Assert.All(both, line => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\dZ ", line));
        Assert.Contains(both, line => line.Contains("device #0 found"));
        Assert.Contains(both, line => line.Contains("has no product- or vendor- id"));
        string[] errors = File.ReadAllLines(logs[2]);
        Assert.True(Array.TrueForAll(errors, line => line.Contains("has no product- or vendor- id")));
        Assert.NotEmpty(errors);
        Assert.False(Array.Exists(File.ReadAllLines(logs[1]), line => line.Contains("has no product- or vendor- id")));
    }

    [Fact]
    public void SerialEnumeratorAnswersNoneOnA64BitOs()
    {
        // The 64-bit check must hold. On such a system the serial enumerator lists no ports and no
        // PEI driver ports, fails the communication check, and returns an info with null PortName
        // and SerialPortUndefined.
        Assert.True(Environment.Is64BitOperatingSystem);
        CytezaSerialEnumerator enumerator = new CytezaSerialEnumerator();
        Assert.Empty(enumerator.EnumerateCytezaSerialPorts());
        Assert.Empty(enumerator.GetSerialPortsWithPeiDriversInstalled(CytezaPeiType.Pei16));
        Assert.False(enumerator.TryCheckCommunication("COM1"));
        CytezaSerialPortInfo info = enumerator.GetCytezaSerialPortInfo("COM1");
        Assert.Null(info.PortName);
        Assert.Equal(CytezaSerialPortState.SerialPortUndefined, info.SerialPortState);
    }
}
