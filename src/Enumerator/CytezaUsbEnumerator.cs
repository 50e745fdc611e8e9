/*
 * Finds which attached HID devices are described by driver INF files of the KnxnetGuid setup
 * class, and returns one CytezaUsbDeviceInfo for each match. EnumerateCytezaUsbDevices runs a
 * fixed sequence. It opens the SetupAPI device info sets, then copies matching INF files from the
 * source folder into the USB folder once per instance. It parses every INF there into vendor id,
 * product id, names and the persistence flag. It then walks the HID device interfaces to read each
 * device's path and attributes, and pairs the two lists on vendor and product id. The two set
 * handles and the copy flag are instance state that Dispose releases and resets, and log text goes
 * through the Log helper into a CytezaLogWriter file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Globalization;

using Cyteza.Auxiliary;
using Cyteza.EibnetIp.Tools;
using Microsoft.Win32.SafeHandles;
using  Cyteza.EibnetIp.CoreImpl;

namespace Cyteza.EibnetIp.Enumerator
{
    #region CytezaUsbDeviceInfo

    /// <summary>
    /// Detailled information about an available CYTEZA USB device
    /// </summary>
    public class CytezaUsbDeviceInfo
    {
        /// <summary>
        /// Vendor and product ids are parsed as hexadecimal from the INF hardware id text; a
        /// VendorID of 0 marks an INF that gave no usable ids.
        /// </summary>
        public UInt32 VendorID;
        public UInt32 ProductID;
        /// <summary>
        /// Filled from the HID attributes of the matched device, not from the INF file.
        /// </summary>
        public UInt32 VersionNumber;
        /// <summary>
        /// True unless the INF sets PersistsIndividualAddress to a value that parses as 0.
        /// </summary>
        public Boolean PersistsIndividualAddress;
        public String VendorName;
        /// <summary>
        /// Device interface path that is passed to CreateFile to open the device.
        /// </summary>
        public String HidDevicePath;
        public String DeviceDescription;
        /// <summary>
        /// In results this is the position among matched devices, counted from 0;
        /// SystemUsbDeviceInfo uses the same name for the SetupAPI index instead.
        /// </summary>
        public UInt32 HidDeviceIndex;

        /// <summary>
        /// C'tor
        /// </summary>
        public CytezaUsbDeviceInfo( )
        {
            // Numbers start at 0 so that EnumKnownKnxnetUsbDevices can spot an unparsed INF by its
            // VendorID; the string fields stay null.
            VendorID = 0;
            ProductID = 0;
            VersionNumber = 0;
            PersistsIndividualAddress = false;
            HidDeviceIndex = 0;
        }

        /// <summary>
        /// Deep-C'tor
        /// </summary>
        public CytezaUsbDeviceInfo( CytezaUsbDeviceInfo devInfo )
        {
            // Every field is a value type or an immutable string, so the copy can be changed
            // without touching the source, as FindKnownKnxnetUsbDevice does.
            VendorID = devInfo.VendorID;
            ProductID = devInfo.ProductID;
            VersionNumber = devInfo.VersionNumber;
            PersistsIndividualAddress = devInfo.PersistsIndividualAddress;
            VendorName = devInfo.VendorName;
            HidDevicePath = devInfo.HidDevicePath;
            DeviceDescription = devInfo.DeviceDescription;
            HidDeviceIndex = devInfo.HidDeviceIndex;
        }
    }
    #endregion CytezaUsbDeviceInfo

    /// <summary>
    /// Enumerates all known CYTEZA USB devices
    /// </summary>
    public class CytezaUsbEnumerator
    {
        // Constants
        private const string FALCON_COMMON_DIR_NAME = @"Welrotro sc\Falcon";
        /// <summary>
        /// Both the copy target and the scan in EnumKnownKnxnetUsbDevices resolve this under the
        /// common program files folder, so they always meet in the same place.
        /// </summary>
        private const string FALCON_COMMON_USB_DIR_NAME = @"Welrotro sc\Falcon\USB";
        /// <summary>
        /// Source folder searched recursively, under the common program files folder, for INF files
        /// to copy.
        /// </summary>
        private const string WELROTRO_COMMON_BAGGAGE_DIR_NAME = @"WELROTRO sc\Baggage";
        // section within inf-files
        private const string VERSION_SECTION = "Version";
        private const string MANUF_SECTION = "Manufacturer";
        private const string STRINGS_SECTION = "Strings";
        // keys within inf-files
        private const string CLASSGUID_KEY = "ClassGUID";
        private const string DRIVERVER_KEY = "DriverVer";
        /// <summary>
        /// Keys with percent signs are looked up literally, as they stand before the equals sign in
        /// the Manufacturer and models sections; the plain names are keys in the Strings sections.
        /// </summary>
        private const string MANUFNAME_KEY = "%ManufacturerName%";
        private const string DEVDESCR_KEY = "%DeviceDesc%";
        private const string DEVICEDESC_KEY = "DeviceDesc";
        private const string MANUFNAME_FULL_KEY = "ManufacturerName";
        // Device specific constants
        private const string VID = "VID_";
        private const string DEL = "&";
        private const string PID = "PID_";
        /// <summary>
        /// Searched as plain text in each INF line by CheckPersistsIndividualAddress.
        /// </summary>
        private const string PERSISTS_IA = "PersistsIndividualAddress";

        /// <summary>
        /// Set after the first copy so that repeated EnumerateCytezaUsbDevices calls skip it; only
        /// Dispose clears it.
        /// </summary>
        private bool m_bKnxnetUsbInfFilesEnumerated = false;
        
        /// <summary>
        /// Our identification in the inf-files
        /// </summary>
        protected Guid EibnetGuid = new Guid(0xF0F4B5AB, 0xAE80, 0x41C1, 0xB1, 0x4B, 0x15, 0xB5, 0x7B, 0x26, 0xB4, 0x13);
        /// <summary>
        /// Class- id of the CYTEZA USB device class in the inf-files 
        /// </summary>
        protected Guid KnxnetGuid = new Guid(0x01F95DC2, 0xD064, 0x47BC, 0x83, 0xDD, 0x19, 0xCE, 0x43, 0x58, 0x7D, 0x2E);

        // Members
        public CytezaLogHelper     Log = new CytezaLogHelper();

        /// <summary>
        /// Whether lines reach the file is decided once, in the writer's constructor, from its
        /// registry settings.
        /// </summary>
        private CytezaLogWriter    _logger = new CytezaLogWriter("CytezaUsbEnumerator");
        /// <summary>
        /// -1 means the set has not been opened; InitializeSetupDiClass opens a set only while its
        /// handle holds that value.
        /// </summary>
        private IntPtr		    m_hEibDeviceInfoSet = new IntPtr(-1);
        private IntPtr          m_hHidDeviceInfoSet = new IntPtr(-1);


        public CytezaUsbEnumerator()
        {
            // Log calls in this class raise these events, which forward the text to _logger.
            Log.OnErrorLog += new CytezaLogHelper.ErrorLogHandler(Log_OnErrorLog);
            Log.OnInfoLog += new CytezaLogHelper.InfoLogHandler(Log_OnInfoLog);
        }

        /// <summary>
        /// Detaches the handlers that the constructor added.
        /// </summary>
        ~CytezaUsbEnumerator()
        {
            Log.OnErrorLog -= new CytezaLogHelper.ErrorLogHandler(Log_OnErrorLog);
            Log.OnInfoLog -= new CytezaLogHelper.InfoLogHandler(Log_OnInfoLog);
        }


        private void Log_OnInfoLog(string sInfoLog)
        {
            _logger.LogInfo(sInfoLog);
        }

        private void Log_OnErrorLog(string sErrorLog)
        {
		    _logger.LogError(sErrorLog);
        }

        #region public interface

        /// <summary>
        /// Enumerate all CYTEZA USB devices for which the drivers are already installed
        /// </summary>
        /// <returns>Vector of <see cref="CytezaUsbDeviceInfo"/></returns>
        public List<CytezaUsbDeviceInfo> EnumerateCytezaUsbDevices()
        {
            // The steps must run in this order: EnumSystemUsbDevices reads the HID set opened by
            // InitializeSetupDiClass, and the INF scan reads the folder that CopyKnxnetUsbInfFiles
            // fills. A missing source or USB folder throws DirectoryNotFoundException out of this
            // method.
            List<CytezaUsbDeviceInfo> cytezaUsbDevices = new List<CytezaUsbDeviceInfo>(0);

            //
            // first, initialize class implementing SetupApi
            //
            InitializeSetupDiClass();

            //
            // copy all CYTEZA supported INF files
            //
            CopyKnxnetUsbInfFiles();

            //
            // enum CYTEZA USB inf files
            //
            List<CytezaUsbDeviceInfo> cytezaUsbInfFileDevices = new List<CytezaUsbDeviceInfo>();
            // Holds only INF entries whose vendor id parsed to a nonzero value.
            EnumKnownKnxnetUsbDevices(ref cytezaUsbInfFileDevices);

            //
            // enum available USB hid devices
            //
            List<SystemUsbDeviceInfo> foundUsbDevices = new List<SystemUsbDeviceInfo>();
            // Holds every HID device whose attributes could be read, of any vendor.
            EnumSystemUsbDevices(ref foundUsbDevices);

            //
            // find satisfied USB hid devices
            //
            FindKnownKnxnetUsbDevice(cytezaUsbInfFileDevices, foundUsbDevices, ref cytezaUsbDevices);

            //
            // return result
            //
            return cytezaUsbDevices;
        }
        #endregion public interface

        #region IDisposable Members

        public void Dispose()
        {
            // Resetting the flag makes the next enumeration copy the INF files again.
            m_bKnxnetUsbInfFilesEnumerated = false;

            // Before we close the process, we must
            // close the DeviceInfoSets we opened
            if (m_hEibDeviceInfoSet.ToInt64() != -1)
            {
                // Only a set whose handle is not -1 is destroyed.
                HIDImports.SetupDiDestroyDeviceInfoList(m_hEibDeviceInfoSet);
                m_hEibDeviceInfoSet = IntPtr.Zero;
            }
            if (m_hHidDeviceInfoSet.ToInt64() != -1)
            {
                HIDImports.SetupDiDestroyDeviceInfoList(m_hHidDeviceInfoSet);
                m_hHidDeviceInfoSet = IntPtr.Zero;
            }
        }

        #endregion

        /// <summary>
        /// Prepare SetupAPI to iterate over all WELROTRO USB interface devices
        /// </summary>
        protected void InitializeSetupDiClass()
        {
            //
            // First, open device info set for all devices belonging to our class
            //
            if (m_hEibDeviceInfoSet.ToInt64() == -1)
            {
                // Flags 0x0A are DIGCF_PRESENT | DIGCF_PROFILE: the present devices of the setup
                // class EibnetGuid.
                m_hEibDeviceInfoSet = HIDImports.SetupDiGetClassDevs(ref EibnetGuid,
                                                                    null,
                                                                    IntPtr.Zero,
                                                                    0x0A);
            }

            //
            // Second, open another device info set for all devices with HID interface
            // This is required so associate group- and individual address with 
            // the CYTEZA devices found above.
            //
            if (m_hHidDeviceInfoSet.ToInt64() == -1)
            {
                // Flags 0x1A add DIGCF_DEVICEINTERFACE to those, so the set holds the present
                // devices that expose the HID device interface.
                Guid GuidHid = new Guid();
                // The HID interface class GUID is fetched from the HID library at run time.
                HIDImports.HidD_GetHidGuid(ref GuidHid);
                m_hHidDeviceInfoSet = HIDImports.SetupDiGetClassDevs(ref GuidHid,
                                                                    null,
                                                                    IntPtr.Zero,
                                                                    0x1A);
            }
        }

        /// <summary>
        /// Copy CYTEZA USB INF files to known folder that is scanned by CYTEZA enumerator
        /// </summary>
        protected void CopyKnxnetUsbInfFiles()
        {
            // Copying happens at most once per instance until Dispose.
            if (m_bKnxnetUsbInfFilesEnumerated)
                return;

            //
            // read all INF files stored at the default location
            //
            string commonProg = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            string srcCommonUsbDir = Path.Combine(commonProg, WELROTRO_COMMON_BAGGAGE_DIR_NAME);
            string dstCommonUsbDir = Path.Combine(commonProg, FALCON_COMMON_USB_DIR_NAME);

            // Throws DirectoryNotFoundException when the source folder is missing; the flag then
            // stays unset, so the next call tries again.
            DirectoryInfCopy(srcCommonUsbDir, dstCommonUsbDir );
            m_bKnxnetUsbInfFilesEnumerated = true;
        }

        protected void DirectoryInfCopy( string sourceDirName, string destDirName)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            FileInfo[] files = dir.GetFiles("*.inf", SearchOption.AllDirectories);
            foreach (FileInfo file in files)
            {
                String destFileName = Path.Combine(destDirName, file.Name);
                // IsKnxnetUsbDeviceInfFile reads the ClassGUID from the Version section; a file of
                // another class is skipped.
                if (IsKnxnetUsbDeviceInfFile(file.FullName))
                {
                    Boolean doCopy = true;

                    // check if destination already exists
                    if (File.Exists(destFileName))
                    {
                        // no overwrite if there's a newer one already
                        if (CompareInfFileVersion( file.FullName, destFileName ) <= 0)
                        {
                            // Also taken when the source has no DriverVer, since
                            // CompareInfFileVersion then returns -1.
                            doCopy = false;
                        }
                        else
                        {
                            // remove every protection
                            FileAttributes attrib = File.GetAttributes(destFileName);
                            // CopyTo with overwrite throws on a hidden or read-only target, so
                            // both flags are cleared first.
                            if ((attrib & FileAttributes.Hidden) != 0
                                || (attrib & FileAttributes.ReadOnly) != 0)
                            {
                                attrib &= ~(FileAttributes.Hidden | FileAttributes.ReadOnly);
                            }
                            File.SetAttributes(destFileName, attrib);
                        }
                    }
                    if (doCopy)
                    {
                        // The true argument lets CopyTo replace the target file.
                        file.CopyTo(destFileName, true);
                    }
                }
            }
        }

        /// <summary>
        /// Parses every *.inf under the USB folder, subfolders included, into a CytezaUsbDeviceInfo
        /// and keeps those that yielded a vendor id. Files of another setup class or without ids
        /// leave VendorID at 0 and are dropped.
        /// </summary>
        protected void EnumKnownKnxnetUsbDevices(ref List<CytezaUsbDeviceInfo> cytezaUsbDevices)
        {
            //
            // first, locate the folder holding all CYTEZA supported INF files
            //
            string commonProg = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            string destDir = Path.Combine(commonProg, FALCON_COMMON_USB_DIR_NAME);

            DirectoryInfo dir = new DirectoryInfo(destDir);
            DirectoryInfo[] subDirs = dir.GetDirectories();

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + destDir);
            }

            FileInfo[] files = dir.GetFiles("*.inf", SearchOption.AllDirectories);
            foreach (FileInfo file in files)
            {
                CytezaUsbDeviceInfo device = new CytezaUsbDeviceInfo();
                ExtractKnownKnxnetUsbDeviceData( file.FullName, ref device);
                // VendorID stays 0 unless ParseKnxnetUsbDeviceDescription succeeded, since that
                // method resets both ids on any failure.
                if (device.VendorID != 0)
                {
                    cytezaUsbDevices.Add(device);
                }
            }
        }

        /// <summary>
        /// One HID device as SetupAPI and HidD_GetAttributes report it, before it is matched
        /// against the INF list.
        /// </summary>
        protected struct SystemUsbDeviceInfo
        {
            public UInt32 VendorID;
            public UInt32 ProductID;
            public String HidDevicePath;
            /// <summary>
            /// SetupAPI member index at which the device was found.
            /// </summary>
            public UInt32 HidDeviceIndex;
            public UInt32 VersionNumber;
        }

        /// <summary>
        /// Walks the members of the HID device info set by index. For each one it gets the HID
        /// interface and its path, opens the device, and reads its vendor id, product id and
        /// version. A member that fails at any step is logged and skipped. The walk ends on
        /// ERROR_NO_MORE_ITEMS or after 255 indices. It reads m_hHidDeviceInfoSet, so
        /// InitializeSetupDiClass must run first.
        /// </summary>
        protected void EnumSystemUsbDevices(ref List<SystemUsbDeviceInfo> systemUsbDevices)
        {
            UInt32 idx = 0;

            //
            // find out the GUID associated with the HID USB device driver
            // This is already defined in Windows header file hidclass.h but we use
            // another method of retrieving it. 
            //
            Guid Guid_Device_Hid = new Guid();
            HIDImports.HidD_GetHidGuid(ref Guid_Device_Hid);

            // Upper bound on the indices tried, so the loop ends even if SetupAPI never reports
            // ERROR_NO_MORE_ITEMS.
            const int MAX_USB_DEVICES = 255;

            //
            // Next, iterate over all HID USB devices on the system
            //
            HIDImports.SP_DEVICE_INTERFACE_DATA mySP_DEVICE_INTERFACE_DATA = new HIDImports.SP_DEVICE_INTERFACE_DATA();
            HIDImports.SP_DEVINFO_DATA mySP_DEVINFO_DATA = new HIDImports.SP_DEVINFO_DATA();
            HIDImports.SP_DEVICE_INTERFACE_DETAIL_DATA mySP_DEVICE_INTERFACE_DETAIL_DATA = 
                new HIDImports.SP_DEVICE_INTERFACE_DETAIL_DATA();

            // iterate over the list possible device info members until no more items are found
            idx -= 1;
            // idx starts one below 0, wrapping to UInt32.MaxValue, so the increment at the top of
            // each pass wraps it back to 0. That keeps idx equal to i in every pass, including
            // passes left early by continue.
            for (int i = 0; i < MAX_USB_DEVICES; i++)
            {
                idx += 1;

                //
                // before we can iterate over raw device, we must know the 
                // required buffer size
                //
                mySP_DEVICE_INTERFACE_DATA.cbSize = (uint)Marshal.SizeOf(mySP_DEVICE_INTERFACE_DATA);
                // cbSize is set on every pass because SetupAPI expects it to hold the struct size
                // on each call.
                mySP_DEVINFO_DATA.cbSize = (uint)Marshal.SizeOf(mySP_DEVINFO_DATA);
                mySP_DEVICE_INTERFACE_DETAIL_DATA.cbSize = (uint)Marshal.SizeOf(mySP_DEVICE_INTERFACE_DETAIL_DATA);

                // A failure other than ERROR_NO_MORE_ITEMS skips only this index.
                if (HIDImports.SetupDiEnumDeviceInfo(m_hHidDeviceInfoSet, idx, ref mySP_DEVINFO_DATA) == false)
                {
                    // Keep looping until we either find a device with matching GUID
                    // or we run out of devices to try.
                    int iLastError = Marshal.GetLastWin32Error();
                    if (iLastError == Win32Constants.ERROR_NO_MORE_ITEMS)
                        return;

                    Log.InfoLog(string.Format("Error {1} getting USB device info for index {0}, continueing with next one", idx, iLastError));
                    continue;
                }

                // Index 0 asks for the first HID interface of this device; a device without one is
                // skipped.
                if (HIDImports.SetupDiEnumDeviceInterfaces(m_hHidDeviceInfoSet,
                                                            ref mySP_DEVINFO_DATA,
                                                            ref Guid_Device_Hid,
                                                            0,
                                                            ref mySP_DEVICE_INTERFACE_DATA) == false)
                {
                    Log.InfoLog(string.Format("Error getting USB hid info for index {0}, continueing with next one", idx));
                    continue;
                }

                UInt32 nRequiredSize = 0;
                // This first call passes no buffer and only learns the size. The expected failure
                // is ERROR_INSUFFICIENT_BUFFER with nRequiredSize filled in; any other error skips
                // the device.
                if (HIDImports.SetupDiGetDeviceInterfaceDetail(m_hHidDeviceInfoSet,
                                                                   ref mySP_DEVICE_INTERFACE_DATA, 
                                                                   IntPtr.Zero, 
                                                                   0, 
                                                                   out nRequiredSize, 
                                                                   IntPtr.Zero) == false)
                {
                    int iLastError = Marshal.GetLastWin32Error();
                    if (iLastError != Win32Constants.ERROR_INSUFFICIENT_BUFFER)
                    {
                        Log.InfoLog(string.Format("Error {1} getting USB buffer for index {0}, continueing with next one", idx, iLastError));
                        continue;
                    }
                }

                //
                // Next, we get the device path which we need for CreatFile()
                //
                IntPtr detailDataBuffer = Marshal.AllocHGlobal((int)nRequiredSize);
                // cbSize must be the size of the fixed struct header rather than the buffer size:
                // 8 in a 64-bit process, else 4 + char size, 6 for Unicode. A wrong value makes the
                // call fail.
                Marshal.WriteInt32(detailDataBuffer, (IntPtr.Size == 8 ? 8 : 4 + Marshal.SystemDefaultCharSize));

                if (HIDImports.SetupDiGetDeviceInterfaceDetail(m_hHidDeviceInfoSet, 
                                                                    ref mySP_DEVICE_INTERFACE_DATA,
                                                                    detailDataBuffer,
                                                                    nRequiredSize,
                                                                    out nRequiredSize, 
                                                                    IntPtr.Zero) == false )
                {
                    // The buffer is freed on this path too, because continue skips the free
                    // further down.
                    Marshal.FreeHGlobal(detailDataBuffer);
                    int iLastError = Marshal.GetLastWin32Error();
                    Log.InfoLog(string.Format("Error {1} getting USB path for index {0}, continueing with next one", idx, iLastError));
                    continue;
                }

                // DevicePath follows the 4-byte cbSize field, so it starts 4 bytes into the
                // buffer; the string is read before the buffer is freed.
                IntPtr pDevicePathName = new IntPtr(detailDataBuffer.ToInt64() + 4);
                mySP_DEVICE_INTERFACE_DETAIL_DATA.DevicePath = Marshal.PtrToStringAuto(pDevicePathName);
                Marshal.FreeHGlobal(detailDataBuffer);

                //
                // now check VendorID and ProductID
                //
                HIDImports.HIDD_ATTRIBUTES Attributes = new HIDImports.HIDD_ATTRIBUTES();
                // Size must hold the struct size before HidD_GetAttributes fills the struct.
                Attributes.Size = Marshal.SizeOf(Attributes);
                Attributes.VendorID = 0;
                Attributes.ProductID = 0;

                // Access 0 opens the device for queries only, without read or write rights, and
                // the share flags let others keep the device open at the same time.
                SafeFileHandle hDeviceHandle = HIDImports.CreateFile(mySP_DEVICE_INTERFACE_DETAIL_DATA.DevicePath,
                                                0,
                                                HIDImports.FILE_SHARE_READ | HIDImports.FILE_SHARE_WRITE,
                                                IntPtr.Zero,
                                                HIDImports.FILE_OPEN_EXISTING,
                                                0,
                                                IntPtr.Zero);

                // A device that cannot be opened is logged and skipped.
                if (hDeviceHandle.IsInvalid)
                {
                    int iLastError = Marshal.GetLastWin32Error();
                    Log.InfoLog(string.Format("Error {1} opening USB device for index {0}, continueing with next one", idx, iLastError));
                    continue;
                }

                try
                {
                    if (HIDImports.HidD_GetAttributes(hDeviceHandle, ref Attributes) == false)
                    {
                        hDeviceHandle.Close();

                        int iLastError = Marshal.GetLastWin32Error();
                        Log.InfoLog(string.Format("Error {1} getting USB attributes for index {0}, continueing with next one", idx, iLastError));
                        continue;
                    }

                    // The SetupAPI index is stored here; FindKnownKnxnetUsbDevice replaces it with
                    // its own count.
                    SystemUsbDeviceInfo systemDeviceInfo = new SystemUsbDeviceInfo();
                    systemDeviceInfo.VendorID = (uint) Attributes.VendorID;
                    systemDeviceInfo.ProductID = (uint) Attributes.ProductID;
                    systemDeviceInfo.HidDevicePath = mySP_DEVICE_INTERFACE_DETAIL_DATA.DevicePath;
                    systemDeviceInfo.HidDeviceIndex = idx;
                    //copy the eventually known firmware version
                    systemDeviceInfo.VersionNumber = (uint)Attributes.VersionNumber;
                
                    // After the Add, systemUsbDevices.Count-1 is this device's position in the
                    // list, which the log shows as its device number.
                    systemUsbDevices.Add(systemDeviceInfo);
                    Log.InfoLog(string.Format("device #{3} found at HID idx {4}: vendor id = {0}, product id = {1}, path = \'{2}\'",
                        systemDeviceInfo.VendorID, systemDeviceInfo.ProductID, systemDeviceInfo.HidDevicePath, systemUsbDevices.Count-1, idx ));
                }
                finally
                {
                    // Runs on every path out of the try, continue included, so each device's
                    // handle is released before the next index.
                    hDeviceHandle.Close();
                }
            }
        }

        /// <summary>
        /// Pairs each system device, in enumeration order, with the first INF entry of equal vendor
        /// and product id. Each match appends a copy of that entry carrying the system device's
        /// path and version. For example, if system devices A, B and C are found and only B and C
        /// match, they get HidDeviceIndex 0 and 1. A device that matches no entry is left out, and
        /// later INF entries with the same ids are never used.
        /// </summary>
        protected void FindKnownKnxnetUsbDevice(List<CytezaUsbDeviceInfo> falconUsbDevices, List<SystemUsbDeviceInfo> systemUsbDevices, ref List<CytezaUsbDeviceInfo> cytezaUsbDevices)
        {
            UInt32 nCytezaIndex = 0;

            foreach(SystemUsbDeviceInfo systemDevice in systemUsbDevices)
            {
                // iterate over CYTEZA USB best knoen
                foreach( CytezaUsbDeviceInfo cytezaDevice in falconUsbDevices)
                {
                    if (systemDevice.VendorID == cytezaDevice.VendorID &&
                        systemDevice.ProductID == cytezaDevice.ProductID)
                    {
                        // create a deep copy
                        CytezaUsbDeviceInfo deviceInfo = new CytezaUsbDeviceInfo(cytezaDevice);

                        // overwrite, inf-files are per firmware id!
                        deviceInfo.HidDevicePath = systemDevice.HidDevicePath;
                        // Counts only matched devices, so indices run 0, 1, 2 without gaps.
                        deviceInfo.HidDeviceIndex = nCytezaIndex;
                        deviceInfo.VersionNumber = systemDevice.VersionNumber;

                        cytezaUsbDevices.Add(deviceInfo);

                        Log.InfoLog(string.Format("CYTEZA USB device #{3} identified: HID idx {4}: vendor id = {0}, product id = {1}, path = \'{2}\'",
                            systemDevice.VendorID, systemDevice.ProductID, systemDevice.HidDevicePath, cytezaUsbDevices.Count-1, nCytezaIndex ));

                        nCytezaIndex++;
                        // Stops at the first matching entry, so each system device yields at most
                        // one result.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Fills deviceInfo from one INF in two lookups. The Manufacturer section's
        /// %ManufacturerName% value names the models section, whose %DeviceDesc% value holds the
        /// hardware id text with VID_ and PID_. The method returns with deviceInfo unchanged if the
        /// file is of another class or either lookup is empty, and with ids 0 if the ids do not
        /// parse. Only after both ids parse are the persistence flag, description and vendor name
        /// filled in.
        /// </summary>
        protected void ExtractKnownKnxnetUsbDeviceData(string sInfFile, ref  CytezaUsbDeviceInfo deviceInfo)
        {
            if (IsKnxnetUsbDeviceInfFile(sInfFile))
            {
                //
                // extract device manufactorer
                //
                string sManuf = GetValueFromInfFile(sInfFile, MANUF_SECTION, MANUFNAME_KEY, "");

                if (!string.IsNullOrEmpty(sManuf))
                {
                    //
                    // extract device description
                    //
                    string sDeviceDesc = GetValueFromInfFile(sInfFile, sManuf, DEVDESCR_KEY, "");

                    if (!string.IsNullOrEmpty(sDeviceDesc))
                    {
                        if (ParseKnxnetUsbDeviceDescription(sDeviceDesc, ref deviceInfo.VendorID, ref deviceInfo.ProductID)==false)
                        {
                            Log.ErrorLog(string.Format("The {0} file has no product- or vendor- id", sInfFile));
                            return;
                        }

                        // Reads the INF as plain text, apart from the GetPrivateProfileString
                        // lookups.
                        deviceInfo.PersistsIndividualAddress = CheckPersistsIndividualAddress( sInfFile );

                        // extract description in corresponding language
                        deviceInfo.DeviceDescription = "";
                        ExtractKnxnetUsbDeviceDescription(sInfFile, ref deviceInfo.DeviceDescription);

                        deviceInfo.VendorName = "";
                        ExtractKnxnetUsbDeviceManufacturer(sInfFile, ref deviceInfo.VendorName);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the text after VID_ and after PID_, each up to the next &amp;, and parses it as
        /// hexadecimal. For "HID\VID_135E&amp;PID_0024" that gives vendor 0x135E = 4958 and product
        /// 0x24 = 36. On any failure both ids end as 0 and false is returned.
        /// </summary>
        protected bool ParseKnxnetUsbDeviceDescription(string sDesc, ref UInt32 uVendorId, ref UInt32 uProductId)
        {
            uVendorId = 0;
            uProductId = 0;

            if (string.IsNullOrEmpty(sDesc))
                return false;

            string sValue = "";

            if (ParseParameter(sDesc, VID, ref sValue) == false)
            {
                return false;
            }

            Int32 iValue = 0;
            // Text after the token that is not pure hex, such as trailing words when no & follows,
            // makes the parse fail.
            if (Int32.TryParse(sValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out iValue) == false)
            {
                return false;
            }
            uVendorId = (UInt32) iValue;

            if (ParseParameter(sDesc, PID, ref sValue) == false)
            {
                uVendorId = 0;
                return false;
            }
            if (Int32.TryParse(sValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out iValue) == false)
            {
                uVendorId = 0;
                return false;
            }
            uProductId = (UInt32)iValue;
            
            return true;
        }

        /// <summary>
        /// Finds the first case-sensitive occurrence of sToken and returns in sValue the text after
        /// it, up to but not including the next &amp;, or to the end when none follows. For "x
        /// VID_12AB&amp;PID_0003" and "PID_" the value is "0003"; a missing token gives "" and
        /// false.
        /// </summary>
        protected bool ParseParameter(string sDesc, string sToken, ref string sValue)
        {
            sValue = "";

            Int32 offset = sDesc.IndexOf(sToken);
            if (offset == -1)
            {
                return false;
            }

            sValue = sDesc.Substring(offset + sToken.Length);
            offset = sValue.IndexOf(DEL);
            if (offset >= 0)
            {
                sValue = sValue.Substring(0, offset);
            }
            return true;
        }

        /// <summary>
        /// True only when the Version section's ClassGUID equals KnxnetGuid. new Guid throws
        /// FormatException when the ClassGUID text is not a GUID, and that exception reaches the
        /// caller.
        /// </summary>
        protected bool IsKnxnetUsbDeviceInfFile(string sFile)
        {
            //
            // compare class id (GUID) of Knxnet USB in versionsection
            //
            string sClassGuid = GetValueFromInfFile(sFile, VERSION_SECTION, CLASSGUID_KEY, "{00000000-0000-0000-0000-000000000000}");

            Guid classGuid = new Guid(sClassGuid);
            if (KnxnetGuid.Equals(classGuid))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compare the firmware version of 2 inf files
        /// </summary>
        protected int CompareInfFileVersion( string sFile1, string sFile2 )
        {
            // Returns a value below 0, 0 or above 0 as sFile1 is older, equal or newer. A file
            // without DriverVer counts as older, and sFile1 is checked first, so two such files
            // give -1.
            string sVersion1 = "";
            string sVersion2 = "";

            if (GetInfFileVersion(sFile1, ref sVersion1 ) == false)
            {
                return -1;
            }
            if (GetInfFileVersion(sFile2, ref sVersion2 ) == false)
            {
                return +1;
            }

            // Note! DriverVer is "mm/dd/yyyy,w.x.y.z": the date decides, then the version, whose
            // parts are decimal numbers; what does not parse so is compared as text
            string[] asVersion1 = sVersion1.Split(','), asVersion2 = sVersion2.Split(',');
            DateTime date1, date2;
            Version version1, version2;
            // Dates decide only when both parse and differ; otherwise the version parts are tried.
            if (DateTime.TryParse(asVersion1[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out date1) &&
                DateTime.TryParse(asVersion2[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out date2) && date1 != date2)
                return date1.CompareTo(date2);
            if (asVersion1.Length > 1 && asVersion2.Length > 1 &&
                Version.TryParse(asVersion1[1].Trim(), out version1) && Version.TryParse(asVersion2[1].Trim(), out version2))
                return version1.CompareTo(version2);
            // The last resort is culture-sensitive string order of the whole DriverVer value.
            return sVersion1.CompareTo( sVersion2 );
        }

        /// <summary>
        /// Extract the driver version number  from the corresponding inf-file
        /// </summary>
        protected bool GetInfFileVersion(string sFile, ref string sVersion)
        {
            // sVersion becomes the raw DriverVer value, or "" with false when the Version section
            // has none.
            sVersion = "";

            string sValue = GetValueFromInfFile(sFile, VERSION_SECTION, DRIVERVER_KEY, "");
            if ( !string.IsNullOrEmpty(sValue) )
            {
                sVersion = sValue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scans lines in order for the first one that contains PersistsIndividualAddress and does
        /// not start with ';', then reads the number after its last comma. For
        /// "HKR,,PersistsIndividualAddress,0x00010001,0" the value is "0", so false is returned. No
        /// such line, or a value that is not a plain decimal number, leaves the default true.
        /// </summary>
        protected bool CheckPersistsIndividualAddress(string sInfFile)
        {
            bool bIsPersistantIa = true;

            using (TextReader reader = new StreamReader(sInfFile))
            {
                string line;

                while ((line = reader.ReadLine()) != null)
                {
                    Int32 iPos = line.IndexOf(PERSISTS_IA);
                    if (iPos >= 0 && line[0] != ';')
                    {
                        // The value is the last field of the AddReg line, after the flags, whatever
                        // the width of the flags field.
                        string sValue = line.Substring(line.LastIndexOf(',') + 1);
                        iPos = sValue.IndexOf('\r');
                        if (iPos >= 0)
                        {
                            sValue = sValue.Substring(0, iPos);
                        }
                        Int32 iValue = 0;
                        // Only leading white space is allowed, so trailing spaces or an inline
                        // comment make the parse fail and the default stays.
                        if (Int32.TryParse(sValue, NumberStyles.AllowLeadingWhite, CultureInfo.InvariantCulture, out iValue) == false)
                            break;

                        bIsPersistantIa = iValue != 0;
                        break;
                    }
                }
            }
            return bIsPersistantIa;
        }

        /// <summary>
        /// Looks up DeviceDesc first in the Strings section for the user's default LCID, written as
        /// four hex digits, so LCID 1031 gives "Strings.0407". If that is empty it falls back to
        /// the plain Strings section, and to the fixed default text when that section lacks the key
        /// too.
        /// </summary>
        protected void ExtractKnxnetUsbDeviceDescription(string sInfFile, ref string sDeviceDescription)
        {
            // extract description in corresponding language
            string sLCID = String.Format("{0}.{1:X4}",
                STRINGS_SECTION,
                HIDImports.GetUserDefaultLCID());

            sDeviceDescription = GetValueFromInfFile(sInfFile, sLCID, DEVICEDESC_KEY, "");
            if (string.IsNullOrEmpty(sDeviceDescription))
            {
                sDeviceDescription = GetValueFromInfFile(sInfFile, STRINGS_SECTION, DEVICEDESC_KEY, "CYTEZA Network Device");
            }
        }

        /// <summary>
        /// Same two-step lookup as ExtractKnxnetUsbDeviceDescription, for ManufacturerName, but the
        /// final fallback is the empty string.
        /// </summary>
        protected void ExtractKnxnetUsbDeviceManufacturer(string sInfFile, ref string sDeviceManufacturer)
        {
            // extract description in corresponding language
            string sLCID = String.Format("{0}.{1:X4}",
                STRINGS_SECTION,
                HIDImports.GetUserDefaultLCID());

            // try, if the device contains different texts for multi language environments
            sDeviceManufacturer = GetValueFromInfFile(sInfFile, sLCID, MANUFNAME_FULL_KEY, "");
            if (string.IsNullOrEmpty(sDeviceManufacturer))
            {
                sDeviceManufacturer = GetValueFromInfFile(sInfFile, STRINGS_SECTION, MANUFNAME_FULL_KEY, "");
            }
        }


        /// <summary>
        /// Reads one value with GetPrivateProfileString, passing sDefaultValue for a missing
        /// section or key and a 1024-character buffer of spaces.
        /// </summary>
        protected string GetValueFromInfFile(string sFile,
                                          string sSection,
                                          string sKey,
                                          string sDefaultValue)
        {
            // Build a string of spaces to hold the "Out" data.This method requires 
            // the buffer to be set to 1024 bytes to avoid overwriting outside the buffer.
            string sBuffer = new String(' ', 1024);
            // Specify the number of characters in the string.
            UInt32 size = 1024;
            // Get the string safely.
            HIDImports.GetPrivateProfileString(sSection, sKey, sDefaultValue, sBuffer, size, sFile);
            // The result is the part of sBuffer before the first NUL, or the whole buffer when it
            // holds none.
            return sBuffer.Split(new char[] { '\0' })[0];
        }
    }
}
