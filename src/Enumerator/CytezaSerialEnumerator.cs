/*
 * Finds serial ports that have a CYTEZA PEI-16 or PEI-10 device behind an installed PEI kernel
 * driver, either by reading the drivers' registry entries or by opening the driver and exchanging
 * a telegram. The public entry points first consult the cached IsSupportedOS, then go through
 * CheckCommunication, which tries PEI-16 and falls back to PEI-10, each via CheckDevice.
 * CheckDevice resolves the driver device name from the COM port, from fixed names on Windows NT 4
 * or else from the SetupDi device set and each device's registry key. It then configures the
 * driver with DeviceIoControl and sends a probe telegram through WriteDevice. The SetupDi device
 * info set is created once by InitializeSetupDiClass, shared by every registry lookup, and
 * released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Cyteza.Auxiliary;
using Cyteza.EibnetIp.Tools;


namespace Cyteza.EibnetIp.Enumerator
{
	/// <summary>
	/// Enumerator for CYTEZA serial PEI devices
	/// </summary>
	public class CytezaSerialEnumerator
	{
		#region ======== *** Fields & Properties *** ========
		private CytezaLogHelper					m_Log								= new CytezaLogHelper();
		private ManualResetEvent				m_serialPortReceivedEvent			= new ManualResetEvent(false);
		private Tools.WindowsVersion.OSVersion	m_osVersion;
		/// <summary>
		/// Cached result of IsSupportedOS: -1 means not yet computed, 1 supported, 0 unsupported.
		/// </summary>
		private int								m_nIsOSSupported					= -1;
		protected Guid							EibnetGuid							= new Guid(0xF0F4B5AB, 0xAE80, 0x41C1, 0xB1, 0x4B, 0x15, 0xB5, 0x7B, 0x26, 0xB4, 0x13);
		/// <summary>
		/// Starts at -1, the Windows INVALID_HANDLE_VALUE, so that InitializeSetupDiClass creates
		/// the device info set on first use and keeps it for later calls.
		/// </summary>
		private IntPtr							m_hEibDeviceInfoSet					= new IntPtr(-1);
		#endregion

		#region ======== *** Methods/Functions *** ========
		/// <summary>
		/// Return the PortNumber of windows serial port if a compiled PEI driver is found.
		/// </summary>
		/// <param name="peiType">PEI type (10 or 16)</param>
		/// <returns>List of the port numbers</returns>
		public List<int> GetSerialPortsWithPeiDriversInstalled(CytezaPeiType peiType)
		{
			m_Log.InfoLog("Start GetSerialPortsWithPeiDriversInstalled");
			List<int> portNumberList	= new List<int>(0);

			try
			{
				// An exception from the OS check is swallowed, so the method then carries on as if
				// the OS were supported; the other public methods handle the check the same way.
				if (IsSupportedOS() == false) return portNumberList;
			}
			catch(Exception)
			{
				// ignore
			}
			// Preinitialize SetupDi API
			InitializeSetupDiClass();
			// Enumerate devices
			EnumSerialPortsWithPeiDriversInstalled(peiType, ref portNumberList);

			// Holds one entry per matching *EIB0010 or *EIB0016 device that has a readable ComPort
			// value, in SetupDi enumeration order; it stays empty when the OS is rejected.
			return portNumberList;
		}
		/// <summary>
		/// Returns a list of CYTEZA serial devices which are available on the system
		/// </summary>
		/// <returns>A list of detected serial devices or an empty list</returns>
		public List<CytezaSerialPortInfo> EnumerateCytezaSerialPorts()
		{
			m_Log.InfoLog("Start EnumerateCytezaSerialPorts");
			List<CytezaSerialPortInfo> devicesFound	= new List<CytezaSerialPortInfo>(0);

			try
			{
				if (IsSupportedOS() == false) return devicesFound;
			}
			catch(Exception)
			{
				// ignore
			}

			try
			{
				// Each listed port is probed through its PEI driver device rather than by opening
				// the serial port itself.
				string[] ports = SerialPort.GetPortNames();
				// For each port let's check eibConnect using PEI-16
				foreach (string port in ports)
				{
					CytezaSerialPortInfo portInfo = new CytezaSerialPortInfo();

					CheckCommunication(port, ref portInfo);

					// Besides ports with a confirmed device, ports reported as in use are kept;
					// ports whose probe got no valid answer are dropped.
					if ((portInfo.SerialPortStateProperty == CytezaSerialPortState.SerialPortCYTEZA) ||
						(portInfo.SerialPortStateProperty == CytezaSerialPortState.SerialPortInUse) )
					{
						devicesFound.Add(portInfo);
					}
				}
			}
			catch (Exception)
			{
				// ignore
			}
			return devicesFound;
		}
		/// <summary>
		/// Returns all informations about the CYTEZA serial port
		/// </summary>
		/// <returns>serial port item of the port otherwise empty port item</returns>
		public CytezaSerialPortInfo GetCytezaSerialPortInfo(string sPort)
		{
			m_Log.InfoLog("Start GetCytezaSerialPortInfo");
			// Returned as built by its constructor when the OS is rejected or when
			// CheckCommunication throws before filling it.
			CytezaSerialPortInfo portInfo	= new CytezaSerialPortInfo();

			try 
			{
				if (IsSupportedOS() == false) return portInfo;
			}
			catch(Exception)
			{
				// ignore
			}
			try 
			{
				CheckCommunication(sPort, ref portInfo);
			}
			catch(Exception)
			{
				// ignore
			}
			return portInfo;
		}
		#region Getter/Setter Verfahren
		internal Tools.WindowsVersion.OSVersion	OsVersion
		{
			get 
			{
				// Windows is queried lazily; if GetWindowsVersion yields the default enum value,
				// the query repeats on every read. The setter lets a preset version bypass
				// detection.
				if (m_osVersion == default(Tools.WindowsVersion.OSVersion))
				{
					m_osVersion = WindowsVersion.GetWindowsVersion();
				}
				return m_osVersion; 
			}
			set{m_osVersion = value;}
		}
		#endregion
		/// <summary>
		/// Check the OPSystem for supported version
		/// </summary>
		private bool IsSupportedOS()
		{
			// The decision is made once and stored in m_nIsOSSupported, so later calls only read
			// the cache.
			bool bRet = true;

			// 32-Bit or 64-Bit OS
			if (m_nIsOSSupported != -1)
			{
				if (m_nIsOSSupported == 1)
				{
					bRet = true;
				}
				else
				{
					bRet = false;
				}		
			}
			else
			{
				// 32-Bit or 64-Bit OS
				m_nIsOSSupported = 1;
				// Any architecture other than 32-bit is rejected before the Windows version is
				// examined.
				if (Tools.WindowsVersion.IsOSArchitecture32Bit() == false)
				{
					m_nIsOSSupported = 0;
					bRet = false;
				}
				else
				{
					// Windows OS version
					Tools.WindowsVersion.OSVersion osVersion = OsVersion;

					// Only the three server editions listed here are rejected; every other value,
					// including unknown ones, counts as supported.
					switch (osVersion)
					{
						case WindowsVersion.OSVersion.OSVersionWin2000S:
						case WindowsVersion.OSVersion.OSVersionWin2003S:
						case WindowsVersion.OSVersion.OSVersionWin2008S:
							m_nIsOSSupported = 0;
							bRet = false;
							break;
						default:
							break;
					}
				}
			}
			return bRet;
		}

		/// <summary>
		/// Check if there is PEI communication at the current port.
		/// </summary>
		/// <returns>
		/// True if a Cyteza device and the PEI driver is present and communicates with the PEI driver
		/// </returns>
		/// <param name="sPort">Serial port name.</param>
		public bool TryCheckCommunication(string sPort)
		{
			m_Log.InfoLog("Start TryCheckCommunication");
			bool bRet = false;
			try
			{
				try
				{
					if (IsSupportedOS() == false) return bRet;
				}
				catch(Exception)
				{
					// ignore
				}
				CytezaSerialPortInfo portInfo = new CytezaSerialPortInfo();
				// portInfo is local and discarded; only the found or not-found result reaches the
				// caller.
				bRet = CheckCommunication(sPort, ref portInfo);
			}
			catch(Exception)
			{
				// ignore
			}
			return bRet;
		}
		/// <summary>
		/// Check if there is PEI communication at the current port.
		/// </summary>
		/// <returns>
		/// True if a Cyteza device and the PEI driver is present and communicates with the PEI driver
		/// </returns>
		/// <param name="portInfo">Known information about port device.</param>
		protected bool CheckCommunication(string sPort, ref CytezaSerialPortInfo portInfo)
		{
			m_Log.InfoLog("Start CheckCommunication " + sPort);
			bool bRet										= false;
			// A null or empty port name leaves portInfo unchanged and returns false.
			if ((string.IsNullOrEmpty(sPort) == false))
			{
				try
				{
					CytezaPeiType  peiType		            = CytezaPeiType.Pei16;
					CytezaSerialPortState serialPortState		= CytezaSerialPortState.SerialPortUndefined;
					m_Log.InfoLog("Start CheckDevice PEI16");
					// PEI-10 is tried only if PEI-16 found nothing and its driver open did not
					// fail, because CheckDevice sets SerialPortInUse only when CreateFile on the
					// driver fails.
					bool  bFound				        = CheckDevice(sPort, peiType, ref serialPortState);
					if ((bFound == false) && (serialPortState != CytezaSerialPortState.SerialPortInUse))
					{
						m_Log.InfoLog("Start CheckDevice PEI10");
						peiType							= CytezaPeiType.Pei10;
						bFound							= CheckDevice(sPort, peiType, ref serialPortState);
					}
					if (bFound == true)
					{
						m_Log.InfoLog("COM Port: " + sPort + " with a CYTEZA device.");
						portInfo.PortName				= sPort;
						portInfo.SerialPortStateProperty= CytezaSerialPortState.SerialPortCYTEZA;
						portInfo.PeiTypeProperty		= peiType;
						bRet							= true;
					}
					else
					{
						// When both probes fail, peiType is Pei10, or Pei16 if the port was
						// already in use on the first try, and the state is whatever CheckDevice
						// reported, which stays SerialPortUndefined unless the driver could not be
						// opened.
						m_Log.InfoLog("COM Port: " + sPort + " with state = " + serialPortState.ToString());
						portInfo.PortName				= sPort;
						portInfo.SerialPortStateProperty= serialPortState;
						portInfo.PeiTypeProperty		= peiType;
						bRet							= false;
					}
				}
				catch(Exception)
				{
					// Any exception during probing is reported as an in-use port, which also makes
					// EnumerateCytezaSerialPorts list it.
					portInfo.SerialPortStateProperty	= CytezaSerialPortState.SerialPortInUse;
				}
			}
			return bRet;
		}
		/// <summary>
		/// Builds a get-value request for the PEI type and writes it straight to an open SerialPort
		/// without waiting for a reply.
		/// </summary>
		private void GetPeiType(SerialPort serPort)
		{
			byte[] sendBuffer							= new byte[33];
			sendBuffer[0]								= 0x04;
			sendBuffer[1]								= EibServicePcGetValueReq;			// cGetValue;
			sendBuffer[2]								= 0x01;
			sendBuffer[3]								= 0x01;	// PID_PEI_TYPE
			sendBuffer[4]								= 0x09;
			// Convert service to BCU1 service
			ConvertToBcu1ServiceCode(ref sendBuffer[1]);
			// Add telegram length to service code
			sendBuffer[0]								|= 0x20;
			if (CheckEvenParity(sendBuffer[0]) == false)
				sendBuffer[0]							|= 0x80;
			// Worked example: the header 0x04 becomes 0x24 after the 0x20 flag; 0x24 has two bits
			// set, so no parity bit is added; the service 0xAC has become 0x4C; nLength = (0x24 &
			// 0x1F) + 1 = 5 bytes.
			int nLength									= (sendBuffer[0] & 0x1F) + 1;
			serPort.Write(sendBuffer, 0, nLength);
		}
		/// <summary>
		/// Rewrites a request service code in place to its BCU1 counterpart and returns true when
		/// the code is known; the broadcast request is kept as is. Any other code, such as 0xA7
		/// from DoCommunicationCheck, stays untouched and yields false, which callers ignore.
		/// </summary>
		private bool ConvertToBcu1ServiceCode(ref byte cData)
		{
			switch (cData)
			{
				case EibServicePcSetValueReq:
					cData								= OldPcSetValueReq;
					break;
				case EibServicePcGetValueReq:
					cData								= OldPcGetValueReq;
					break;
				case EibServiceLDataReq:
					cData								= OldLDataReq;
					break;
				case EibServiceLSysBroadcastReq:
					return true;
				default:
					return false;
			}
			return true;
		}
		/// <summary>
		/// Counts the set bits of cData and returns true when the count is even. Callers set bit 7
		/// when it is odd, so the finished header always carries an even number of ones: 0x21 has
		/// two and stays, while 0x23 has three and becomes 0xA3.
		/// </summary>
		private bool CheckEvenParity(byte cData)
		{
			byte nEvenParity							= 0x01;
			byte nDataBitsSet							= 0x00;
			for (int i = 0; i < 8; i++)
			{
				if ((cData & nEvenParity) != 0x00)
				{
					nDataBitsSet						+= 0x01;
				}
				nEvenParity								<<= 1;
			}
			// output stop bit (unused in even parity), start bit and parity bit
			if ((nDataBitsSet & 0x01) == 0x00)
				return true;
			return false;
		}
		/// <summary>
		/// Marshal.SizeOf and StructureToPtr lay out these eight 32-bit fields in declaration
		/// order, giving the 32-byte buffer sent with IOCTL_PEI_SETPAR; reordering or resizing a
		/// field changes what the driver receives.
		/// </summary>
		private struct PEICONFIG
		{
			public uint							BaudRate;
			public uint							DataBits;
			public uint							Parity;	
			public uint							StopBits;
			public int							BcuAnswerTimeOut;
			public int							TelegramTimeOut;
			public int							WriteIrpTimeOut;
			public int							ReadIrpTimeOut;
		}
		/// <summary>
		/// Codes stored in PEICONFIG: PEI-16 uses the 9600 code with no parity, PEI-10 the 19200
		/// code with even parity, and both use 8 data bits and one stop bit.
		/// </summary>
		const int								PEI_BAUDRATE_9600				= 0x5;
		const int								PEI_BAUDRATE_19200				= 0x6;
		const byte								PEI_DATA8						= 0x3;
		const byte								PEI_PARITYNONE					= 0x0;
		const byte								PEI_PARITYEVEN					= 0x18;
		const byte								PEI_STOP1						= 0x0;

		/// <summary>
		/// Service codes before and after ConvertToBcu1ServiceCode; OldPcGetValueConf is the
		/// service byte WriteGetIndAddr requires at index 1 of a reply.
		/// </summary>
		const byte								EibServicePcSetValueReq			= 0xA6;
		const byte								EibServicePcGetValueReq			= 0xAC;
		const byte								EibServiceLDataReq				= 0x11;
		const byte								EibServiceLSysBroadcastReq		= 0x15;

		const byte								OldPcSetValueReq				= 0x46;
		const byte								OldPcGetValueReq				= 0x4C;
		const byte								OldLDataReq						= 0x11;
		const byte								OldPcGetValueConf				= 0x4B;

		/// <summary>
		/// Fills PEICONFIG according to the PEI type, copies it into unmanaged memory and hands it
		/// to the driver with IOCTL_PEI_SETPAR. The memory is freed in finally even if marshalling
		/// or the call throws. CheckDevice ignores this method's return value.
		/// </summary>
		private bool InitializeDevice(string sComPort, SafeFileHandle hDevice, CytezaPeiType peiType)
		{
			m_Log.InfoLog("Start InitializeDevice");
			bool bRet									= false;
			PEICONFIG peiConfig							= new PEICONFIG();
			peiConfig.DataBits							= PEI_DATA8;
			if (peiType == CytezaPeiType.Pei16)
			{
				peiConfig.BaudRate						= PEI_BAUDRATE_9600;
				peiConfig.Parity						= PEI_PARITYNONE;
			}
			else
			{
				peiConfig.BaudRate						= PEI_BAUDRATE_19200;
				peiConfig.Parity						= PEI_PARITYEVEN;
			}
			// --- stop bit ---
			peiConfig.StopBits							= PEI_STOP1;

			peiConfig.BcuAnswerTimeOut					= 150;
			peiConfig.TelegramTimeOut					= 170;
			peiConfig.WriteIrpTimeOut					= 10;
			int nReadTimeout							= 2100;
			// Integer division: 2100 / 1000 gives 2.
			peiConfig.ReadIrpTimeOut					= nReadTimeout/1000;

			IntPtr pUnmanagedMemory						= IntPtr.Zero;
			try
			{
				UInt32 messageId						= HIDImports.IOCTL_PEI_SETPAR();
				uint   nSizeInBytes						= (uint) Marshal.SizeOf(peiConfig);
				pUnmanagedMemory						= Marshal.AllocHGlobal((int) nSizeInBytes);
				Marshal.StructureToPtr(peiConfig,pUnmanagedMemory, true );
				uint   bytesReturned					= 0;
				HIDImports.DeviceIoControl(hDevice, messageId, pUnmanagedMemory, nSizeInBytes, 
																IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero);
			}
			finally
			{
				if (pUnmanagedMemory != IntPtr.Zero)
				{
					Marshal.FreeHGlobal( pUnmanagedMemory );
				}
			}
			return bRet;
		}
		/// <summary>
		/// Sends IOCTL_PEI_RESET without buffers and returns DeviceIoControl's success flag;
		/// CheckDevice calls it only for PEI-10, before configuring the driver.
		/// </summary>
		private bool ResetPEIDriver(SafeFileHandle hDevice)
		{
			m_Log.InfoLog("Start ResetPEIDriver");
			bool bRet									= false;
			UInt32 messageId							= HIDImports.IOCTL_PEI_RESET();
			uint   bytesReturned						= 0;
			bRet										= HIDImports.DeviceIoControl(hDevice, messageId, IntPtr.Zero, 0, 
																			IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero);
			return bRet;
		}

		#region IDisposable Members

		/// <summary>
		/// Releases the shared SetupDi device info set that InitializeSetupDiClass created.
		/// </summary>
		public void Dispose()
		{
			if (m_hEibDeviceInfoSet.ToInt32() != HIDImports.INVALID_HANDLE_VALUE)
			{
				HIDImports.SetupDiDestroyDeviceInfoList(m_hEibDeviceInfoSet);
				m_hEibDeviceInfoSet						= IntPtr.Zero;
			}
		}
		#endregion
		/// <summary>
		/// Prepare the function SetupDi xxx usage
		/// </summary>
		protected void InitializeSetupDiClass()
		{
			m_Log.InfoLog("Start InitializeSetupDiClass");
			// Initialize ot get handle
			if (m_hEibDeviceInfoSet.ToInt32() == HIDImports.INVALID_HANDLE_VALUE)
			{
				// Flags 0x0A are DIGCF_PRESENT | DIGCF_PROFILE: the present devices of the setup
				// class EibnetGuid.
				m_hEibDeviceInfoSet = HIDImports.SetupDiGetClassDevs(ref EibnetGuid, null, IntPtr.Zero, 
					0x0A);
			}
		}
		/// <summary>
		/// Opens the PEI driver device for the port with share mode 0, so an open handle elsewhere
		/// makes CreateFile fail and the port is reported as SerialPortInUse. If no driver name is
		/// found, it returns false and leaves serialPortState unchanged. The handle and its
		/// FileStream are closed in finally whether the probe succeeds or throws, and exceptions
		/// still reach CheckCommunication.
		/// </summary>
		protected bool CheckDevice(string sComPort, CytezaPeiType peiType, ref CytezaSerialPortState serialPortState)
		{
			m_Log.InfoLog("Start CheckDevice");
			bool bRet									= false;
			// Determine driver
			InitializeSetupDiClass();
			string deviceName							= GetDriverName(sComPort, peiType);
			if (string.IsNullOrEmpty(deviceName) == false)
			{
				// Connect to driver
				SafeFileHandle hDevice					= HIDImports.CreateFile(deviceName,
															HIDImports.GENERIC_READ | HIDImports.GENERIC_WRITE, 
															0, IntPtr.Zero, 
															HIDImports.OPEN_EXISTING, 
															0, IntPtr.Zero);
				if (hDevice.IsInvalid == false)
				{
					FileStream fstr					    = null;
					try
					{
						// Initialize device; set baudrate, timeout;...
						if (peiType == CytezaPeiType.Pei10)
						{
							ResetPEIDriver(hDevice);
						}
						InitializeDevice(sComPort, hDevice, peiType);
						// Connect a System.IO.Stream object
						fstr					        = new FileStream(hDevice, FileAccess.ReadWrite);
						// PEI-16 is confirmed by a get-value request whose reply must echo the
						// request; PEI-10 by a reply holding a nonzero two-byte value.
						if (peiType == CytezaPeiType.Pei16)
						{
							// PEI16
							bRet					    = WriteGetIndAddr(ref fstr, peiType);
						}
						else
						{
							// PEI10
							bRet					    = DoCommunicationCheck(ref fstr, peiType);
						}
					}
					finally
					{
						// Finish; close handles
						if (hDevice.IsInvalid == false)
						{
							hDevice.Close();
						}
						if (fstr != null)
						{
							try
							{
								fstr.Close();
								fstr				    = null;
							}
							catch(IOException)
							{
								// ignore
							}
						}
					}
				}
				else
				{
					Marshal.GetLastWin32Error();
					serialPortState					    = CytezaSerialPortState.SerialPortInUse;
				}
			}
			return bRet;
		}
		/// <summary>
		/// Check if current port has a bus device.
		/// </summary>
		/// <param name="fstr">FileStream for sync/async operations</param>
		/// <returns>True, if the value could be read successfully</returns>
		private bool WriteGetIndAddr(ref FileStream fstr, CytezaPeiType peiType)
		{
			// WriteDevice turns the buffer into 0x24, 0x4C, 0x02, 0x01, 0x17 and writes all five
			// bytes. The check succeeds only if the reply's service byte is OldPcGetValueConf and
			// bytes 2 to 4 repeat the request, so an unrelated reply gives false.
			m_Log.InfoLog("Start WriteGetIndAddr");
			bool bRet									= false;
			// Get Parameter PARAM_INDIVIDUAL_ADDRESS for EIBConnect check communication
			byte[] sendBuffer							= new byte[33];
			sendBuffer[0]								= 0x04;
			sendBuffer[1]								= EibServicePcGetValueReq;
			sendBuffer[2]								= 0x02;
			sendBuffer[3]								= 0x01;
			sendBuffer[4]								= 0x17;
			byte[] readTelegramBuffer					= new byte[33];
			// Write and Read PEI
			if (WriteDevice(peiType, ref fstr, sendBuffer, ref readTelegramBuffer) == true)
			{
				if (readTelegramBuffer[1] == OldPcGetValueConf)
				{
					// Check the return value
					if (
						(readTelegramBuffer[2] == sendBuffer[2]) &&
						(readTelegramBuffer[3] == sendBuffer[3]) &&
						(readTelegramBuffer[4] == sendBuffer[4])
						)
					{
						bRet						= true;
					}
					else
					{
						bRet						= false;
					}
				}
			}
			return bRet;
		}
		/// <summary>
		/// Check if the serial device a CYTEZA becomes and serial port communication is possible.
		/// </summary>
		/// <param name="fstr">FileStream for sync/async operations</param>
		/// <returns>True, if a CYTEZA device and PEI communication is possible.</returns>
		private bool DoCommunicationCheck(ref FileStream fstr, CytezaPeiType peiType)
		{
			// For PEI-10, WriteDevice writes from offset 1 with length 0x21 & 0x1F = 1, so only
			// the byte 0xA7 goes out. Reply bytes 1 and 2 form a big-endian value: 0x01, 0x00
			// gives 256 and passes, while 0x00, 0x00 fails.
			m_Log.InfoLog("Start DoCommunicationCheck");
			bool bRet									= false;
			// CYTEZA bus voltage check
			byte[] sendBuffer							= new byte[33];
			sendBuffer[0]								= 0x01;
			sendBuffer[1]								= 0xA7;
			byte[] readTelegramBuffer					= new byte[33];
			// Write and Read PEI
			if(WriteDevice(peiType, ref fstr, sendBuffer, ref readTelegramBuffer) == true)
			{
				// bus voltage check
				long lData = ((long) readTelegramBuffer[1] << 8) + readTelegramBuffer[2];
				if (lData > 0)
				{
					bRet						= true;
				}
				else
				{
					bRet						= false;
				}
			}
			return bRet;
		}
		/// <summary>
		/// Finishes the header in place with the BCU1 service code, the 0x20 flag and the
		/// even-parity bit 7, writes the telegram, then reads into rReadTelegramBuffer. PEI-16
		/// sends the header plus the count of following bytes held in its low five bits; PEI-10
		/// skips the header and sends that many bytes from index 1. It succeeds whenever a Read
		/// returns at least one byte and leaves the content to the caller.
		/// </summary>
		private bool WriteDevice(CytezaPeiType peiType, ref FileStream fstr, byte[] rEibMessage, ref byte[] rReadTelegramBuffer)
		{
			m_Log.InfoLog("Start WriteDevice");
			bool bRet									= false;

			if (fstr == null)
				return bRet;

			ConvertToBcu1ServiceCode(ref rEibMessage[1]);
			rEibMessage[0]								|= 0x20;
			// Check even parity
			if (CheckEvenParity(rEibMessage[0]) == false)
				rEibMessage[0]							|= 0x80;
			// Write to handle
			int nLength									= 0;
			int nWriteBufferOffset						= 0;
			if (peiType == CytezaPeiType.Pei16)
			{
				nLength									= (rEibMessage[0] & 0x1F) + 1;
				nWriteBufferOffset						= 0;
			}
			else
			{
				nLength									= (rEibMessage[0] & 0x1F);
				nWriteBufferOffset						= 1;
			}
			fstr.Write(rEibMessage, nWriteBufferOffset, nLength);
			// A Read that throws IOException is retried every 10 ms until 350 ms after the write;
			// any other exception ends the loop at once. In both cases nRead stays 0, so the
			// method returns false.
			int tick									= Environment.TickCount;
			bool bTimeout								= true;
			int timeOut									= 350;
			int nRead									= 0;
			while (bTimeout == true)
			{
				try
				{
					nRead								= fstr.Read(rReadTelegramBuffer, 0, rReadTelegramBuffer.Length);
					bTimeout							= false;
				}
				catch(System.IO.IOException)
				{
					if ((tick + timeOut) >= Environment.TickCount)
					{
						System.Threading.Thread.Sleep(10);
					}
					else
					{
						bTimeout						= false;
						if (nRead > 0)
						{
							fstr.Flush();
						}
					}
				}
				catch(Exception)
				{
					break;
				}
			}
			if (nRead > 0)
			{
				bRet									= true;
			}
			else
			{
				bRet									= false;
			}
			return bRet;
		}

		/// <summary>
		/// Prepares the header and lengths exactly as WriteDevice does, but only writes and
		/// flushes; any write exception gives false, and rReadTelegramBuffer is left untouched.
		/// </summary>
		private bool WriteDeviceWithoutRead(CytezaPeiType peiType, ref FileStream fstr, byte[] rEibMessage, ref byte[] rReadTelegramBuffer)
		{
			bool bRet									= false;

			if (fstr == null)
				return bRet;

			ConvertToBcu1ServiceCode(ref rEibMessage[1]);
			rEibMessage[0]								|= 0x20;
			// Check even parity
			if (CheckEvenParity(rEibMessage[0]) == false)
				rEibMessage[0]							|= 0x80;
			// Write to handle
			int nLength									= 0;
			int nWriteBufferOffset						= 0;
			if (peiType == CytezaPeiType.Pei16)
			{
				nLength									= (rEibMessage[0] & 0x1F) + 1;
				nWriteBufferOffset						= 0;
			}
			else
			{
				nLength									= (rEibMessage[0] & 0x1F);
				nWriteBufferOffset						= 1;
			}
			try
			{
				fstr.Write(rEibMessage, nWriteBufferOffset, nLength);
				fstr.Flush();
				bRet									= true;
			}
			catch(Exception)
			{
				// ignore
			}
			return bRet;
		}
		/// <summary>
		/// Both lookups return an empty string when no device name is found, which CheckDevice
		/// treats as nothing to probe.
		/// </summary>
		private string GetDriverName(string sComPort, CytezaPeiType peiType)
		{
			m_Log.InfoLog("Start GetDriverName");
			if (peiType == CytezaPeiType.Pei16)
			{
				return GetDriverNamePei16(sComPort);
			}
			else
			{
				return GetDriverNamePei10(sComPort);
			}
		}
		/// <summary>
		/// On Windows NT 4 the name comes from a fixed table for COM1 to COM8, and any other port
		/// gives an empty name. Otherwise the registry entry for the port is found by
		/// GetDriverData, and its SymbolicLink is prefixed with \\.\ to form a device path.
		/// </summary>
		private string GetDriverNamePei10(string sComPort)
		{
			string deviceName							= "";

			Tools.WindowsVersion.OSVersion osVersion  = OsVersion;

			if (osVersion == WindowsVersion.OSVersion.OSVersionWinNt4x)
			{
				switch (sComPort)
				{
					case "COM1":	deviceName			= @"\\.\" + "Pei10Device0";	break;
					case "COM2":	deviceName			= @"\\.\" + "Pei10Device1";	break;
					case "COM3":	deviceName			= @"\\.\" + "Pei10Device2";	break;
					case "COM4":	deviceName			= @"\\.\" + "Pei10Device3";	break;
					case "COM5":	deviceName			= @"\\.\" + "Pei10Device4";	break;
					case "COM6":	deviceName			= @"\\.\" + "Pei10Device5";	break;
					case "COM7":	deviceName			= @"\\.\" + "Pei10Device6";	break;
					case "COM8":	deviceName			= @"\\.\" + "Pei10Device7";	break;
					default:															break;
				}
			}
			else
			{
				// Drops the first three characters, so "COM5" gives "5"; a name shorter than three
				// characters throws, and CheckCommunication turns that into SerialPortInUse.
				string sPortNumber						= sComPort.Substring(3);
				string symbolicLink						= "";
				bool bRet								= GetDriverData(sPortNumber, CytezaPeiType.Pei10, ref symbolicLink);
				if (bRet == true)
				{
					deviceName							= @"\\.\" + symbolicLink;
				}
			}
			m_Log.InfoLog("DriverName = " + deviceName);
			return deviceName;
		}
		/// <summary>
		/// Same lookup as GetDriverNamePei10, with its own NT 4 name table and the PEI-16 hardware
		/// id.
		/// </summary>
		private string GetDriverNamePei16(string sComPort)
		{
			string deviceName							= "";
			Tools.WindowsVersion.OSVersion osVersion	= OsVersion;

			if (osVersion == WindowsVersion.OSVersion.OSVersionWinNt4x)
			{
				switch (sComPort)
				{
					case "COM1":	deviceName			= @"\\.\" + "PEI1";			break;
					case "COM2":	deviceName			= @"\\.\" + "PEI2";			break;
					case "COM3":	deviceName			= @"\\.\" + "PEI3";			break;
					case "COM4":	deviceName			= @"\\.\" + "PEI4";			break;
					case "COM5":	deviceName			= @"\\.\" + "PEI5";			break;
					case "COM6":	deviceName			= @"\\.\" + "PEI6";			break;
					case "COM7":	deviceName			= @"\\.\" + "PEI7";			break;
					case "COM8":	deviceName			= @"\\.\" + "PEI8";			break;
					default:															break;
				}
			}
			else
			{
				string sPortNumber						= sComPort.Substring(3);
				string symbolicLink						= "";
				bool bRet								= GetDriverData(sPortNumber, CytezaPeiType.Pei16, ref symbolicLink);
				if (bRet == true)
				{
					deviceName							= @"\\.\" + symbolicLink;
				}
			}
			m_Log.InfoLog("DriverName = " + deviceName);
			return deviceName;
		}
		/// <summary>
		/// Walks the shared SetupDi set by index and skips devices whose hardware IDs (property 1,
		/// SPDRP_HARDWAREID) lack the PEI id. For each match it opens the device registry key with
		/// KEY_READ (0x20019) and compares its ComPort value; on a match it reads SymbolicLink into
		/// deviceName and stops. It returns true only when no step failed and a name was found, so
		/// running out of devices (ERROR_NO_MORE_ITEMS) yields false.
		/// </summary>
		protected bool GetDriverData(string sComPortNumber, CytezaPeiType peiType, ref string deviceName)
		{
			uint	 deviceNumber						= 0;
			deviceName									= "";
			bool bRet									= true;
			HIDImports.SP_DEVINFO_DATA spDevInfoData	= new HIDImports.SP_DEVINFO_DATA();
			
			string  sHardwareId							= "";
			if (peiType == CytezaPeiType.Pei16)
			{
				// PEI-16
				sHardwareId								= @"*EIB0016";
			}
			else
			{
				// PEI-10
				sHardwareId								= @"*EIB0010";
			}
			// for each device
			while(bRet == true)
			{
				// cbSize must be set before each SetupDiEnumDeviceInfo call, which rejects the
				// structure otherwise.
				spDevInfoData.cbSize				= (uint)Marshal.SizeOf(spDevInfoData);
				if (!HIDImports.SetupDiEnumDeviceInfo(
					m_hEibDeviceInfoSet, deviceNumber, ref spDevInfoData))
				{
					int lastError					= Marshal.GetLastWin32Error();
					if (lastError == HIDImports.ERROR_NO_MORE_ITEMS)
					{
						break;
					}
					else
					{
						bRet						= false;
						break;
					}
				}
				uint  propertyRegDataType			;
				uint BufferSize						= 0 ;
				// This first call passes a null buffer only to learn the required size; its
				// failure is expected and ignored, and the next call fills a buffer of that size.
				HIDImports.SetupDiGetDeviceRegistryProperty(
					m_hEibDeviceInfoSet, 
					ref spDevInfoData, 
					1, 
					out propertyRegDataType, 
					null, 
					0, 
					out BufferSize);
				byte[] buffer						= new byte[BufferSize];
				if (HIDImports.SetupDiGetDeviceRegistryProperty(m_hEibDeviceInfoSet, ref spDevInfoData, 1, out propertyRegDataType, buffer, (uint) buffer.Length, out BufferSize) == true)
				{
					// The null-separated hardware ID list is decoded as one UTF-16 string, so
					// Contains finds the id in any entry.
					string hardwareIds				= System.Text.Encoding.Unicode.GetString(buffer);
					if (hardwareIds.Contains(sHardwareId))
					{
						IntPtr hDeviceKeyInfo		= HIDImports.SetupDiOpenDevRegKey(
							m_hEibDeviceInfoSet,
							ref spDevInfoData,
							HIDImports.DICS_FLAG_GLOBAL,
							0,
							HIDImports.DIREG_DEV,
							0x20019);
						if (hDeviceKeyInfo.ToInt32() == HIDImports.INVALID_HANDLE_VALUE)
						{
							bRet					= false;
						}
						else
						{
							uint BufferSizeReturn	= 1024;
							uint UType;
							string sComPortValue	= "";
							StringBuilder sb		= new StringBuilder();
							string PropertyCom		= "ComPort";
							if (HIDImports.RegQueryValueEx(hDeviceKeyInfo, PropertyCom, 0, out UType, sb, ref BufferSizeReturn) == 0)
							{
								// sb holds the result
								System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
								byte[] enc							= ascii.GetBytes(sb.ToString());
								for (int i = 0; i < enc.Length; i++)
								{
									// Each ASCII byte is appended as its decimal value, so sComPortValue is a
									// string of byte codes rather than the port text, and equals
									// sComPortNumber only if the registry text happens to produce
									// those digits.
									sComPortValue		+= enc[i].ToString();
								}
								if (sComPortNumber.Equals(sComPortValue))
								{
									PropertyCom			= "SymbolicLink";
									BufferSizeReturn	= 1024;
									if (HIDImports.RegQueryValueEx(hDeviceKeyInfo, PropertyCom, 0, out UType, sb, ref BufferSizeReturn) == 0)
									{
										// sb holds the result
										deviceName		= sb.ToString();
										// The key is closed here because the break skips the close
										// after the enclosing if.
										HIDImports.RegCloseKey(hDeviceKeyInfo);
										break;
									}
									else
									{
										bRet			= false;
									}
								}
								else
								{
									// deviceNumber advances on every path that continues the loop;
									// failure paths set bRet to false and end it instead.
									deviceNumber		+= 1;
								}
							}
							else
							{
								deviceNumber			+= 1;
							}
							HIDImports.RegCloseKey(hDeviceKeyInfo);
							sb					= null;
						}
					}
					else
					{
						deviceNumber					+= 1;
					}
				}
				else
				{
					deviceNumber						+= 1;
				}
			}
			return bRet && (!string.IsNullOrEmpty(deviceName));
		}
		/// <summary>
		/// Performs the same walk over the shared SetupDi set as GetDriverData, but collects the
		/// ComPort value of every matching device instead of stopping at one. It returns false when
		/// a SetupDi or registry-key step fails, keeping the numbers added so far.
		/// </summary>
		protected bool EnumSerialPortsWithPeiDriversInstalled(CytezaPeiType peiType, ref List<int> lstPortNumbers)
		{
			uint	 deviceNumber						= 0;
			bool bRet									= true;
			HIDImports.SP_DEVINFO_DATA spDevInfoData	= new HIDImports.SP_DEVINFO_DATA();
			
			string  sHardwareId							= "";
			if (peiType == CytezaPeiType.Pei16)
			{
				// PEI-16
				sHardwareId								= @"*EIB0016";
			}
			else
			{
				// PEI-10
				sHardwareId								= @"*EIB0010";
			}
			// for each device
			while(bRet == true)
			{
				spDevInfoData.cbSize				= (uint)Marshal.SizeOf(spDevInfoData);
				if (!HIDImports.SetupDiEnumDeviceInfo(
					m_hEibDeviceInfoSet, deviceNumber, ref spDevInfoData))
				{
					int lastError					= Marshal.GetLastWin32Error();
					if (lastError == HIDImports.ERROR_NO_MORE_ITEMS)
					{
						break;
					}
					else
					{
						bRet						= false;
						break;
					}
				}
				uint  propertyRegDataType			;
				uint BufferSize						= 0 ;
				HIDImports.SetupDiGetDeviceRegistryProperty(
					m_hEibDeviceInfoSet, 
					ref spDevInfoData, 
					1, 
					out propertyRegDataType, 
					null, 
					0, 
					out BufferSize);
				byte[] buffer						= new byte[BufferSize];
				if (HIDImports.SetupDiGetDeviceRegistryProperty(m_hEibDeviceInfoSet, ref spDevInfoData, 1, out propertyRegDataType, buffer, (uint) buffer.Length, out BufferSize) == true)
				{
					string hardwareIds				= System.Text.Encoding.Unicode.GetString(buffer);
					if (hardwareIds.Contains(sHardwareId))
					{
						IntPtr hDeviceKeyInfo		= HIDImports.SetupDiOpenDevRegKey(
							m_hEibDeviceInfoSet,
							ref spDevInfoData,
							HIDImports.DICS_FLAG_GLOBAL,
							0,
							HIDImports.DIREG_DEV,
							0x20019);
						if (hDeviceKeyInfo.ToInt32() == HIDImports.INVALID_HANDLE_VALUE)
						{
							bRet					= false;
						}
						else
						{
							uint BufferSizeReturn	= 1024;
							uint UType;
							string sComPortValue	= "";
							StringBuilder sb		= new StringBuilder();
							string PropertyCom		= "ComPort";
							if (HIDImports.RegQueryValueEx(hDeviceKeyInfo, PropertyCom, 0, out UType, sb, ref BufferSizeReturn) == 0)
							{
								// sb holds the result
								System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
								byte[] enc							= ascii.GetBytes(sb.ToString());
								for (int i = 0; i < enc.Length; i++)
								{
									sComPortValue		+= enc[i].ToString();
								}
								// The ComPort text goes through the same per-character ASCII
								// conversion as in GetDriverData, so text "5" becomes "53" and 53
								// is added; an empty value gives an empty string, which int.Parse
								// rejects with an exception.
								lstPortNumbers.Add(int.Parse(sComPortValue));
								deviceNumber			+= 1;
							}
							else
							{
								deviceNumber			+= 1;
							}
							// The key of every opened device is closed before the next index is
							// read.
							HIDImports.RegCloseKey(hDeviceKeyInfo);
							sb					= null;
						}
					}
					else
					{
						deviceNumber					+= 1;
					}
				}
				else
				{
					deviceNumber						+= 1;
				}
			}
			return bRet;
		}
		#endregion
	}
}
