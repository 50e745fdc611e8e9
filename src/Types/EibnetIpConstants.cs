using System;
using System.Net;

namespace Cyteza.EibnetIp.Types
{
	public static class Constants
	{
		public static readonly IPAddress EibnetMCAddr = IPAddress.Parse("224.0.23.12");
		public const int EibnetMCPort = 3671;
		/// <summary>
		/// Connectionstate requests sent after the first one before a connection is given up.
		/// </summary>
		public const int ConnectionstateRequestRetries = 3;
	}

	/// <summary>
	/// KNXnet/IP timeouts in seconds.
	/// </summary>
	public static class Timeouts
	{
		public const int CONNECT_REQUEST_TIMEOUT = 10;
		public const int CONNECTIONSTATE_REQUEST_TIMEOUT = 10;
		public const int DEVICE_CONFIGURATION_REQUEST_TIMEOUT = 10;
		public const int TUNNELING_REQUEST_TIMEOUT = 1;
	}

	public class EibnetIpConnectException : Exception
	{
		private readonly byte m_byStatus;

		public EibnetIpConnectException(string sMessage) : base(sMessage)
		{
		}

		public EibnetIpConnectException(string sMessage, byte byStatus) : base(sMessage)
		{
			m_byStatus = byStatus;
		}

		/// <summary>
		/// Status code of the gateway's response, 0 when there was none.
		/// </summary>
		public byte Status
		{
			get { return m_byStatus; }
		}
	}

	public class CytezaIpException : Exception
	{
		public CytezaIpException(string sMessage, Exception inner) : base(sMessage, inner)
		{
		}
	}

	#region Device management

	/// <summary>
	/// KNX interface object types.
	/// </summary>
	public enum CytezaInterfaceObjectType
	{
		Device					=	0,
		AddressTable			=	1,
		AssociationTable		=	2,
		ApplicationProgram		=	3,
		CemiServer				=	8,
		KnxnetIpParameter		=	11,
	}

	/// <summary>
	/// KNX property identifiers.
	/// </summary>
	public enum CytezaPropertyId
	{
		PID_OBJECT_TYPE					=	1,
		PID_SERIAL_NUMBER				=	11,
		PID_MANUFACTURER_ID				=	12,
		PID_PROJECT_INSTALLATION_ID		=	51,
		PID_KNX_INDIVIDUAL_ADDRESS		=	52,
		PID_CURRENT_IP_ADDRESS			=	57,
		PID_MAC_ADDRESS					=	64,
		PID_FRIENDLY_NAME				=	76,
	}

	/// <summary>
	/// KNX property data types read by PropertyData.
	/// </summary>
	public enum PropertyDataType
	{
		PT_UNSIGNED_CHAR		=	0x02,
		PT_UNSIGNED_INT			=	0x04,
		PT_UNSIGNED_LONG		=	0x09,
		PT_GENERIC_06			=	0x16,
	}

	/// <summary>
	/// KNXnet/IP device classes a property can be mandatory for.
	/// </summary>
	public enum EibnetIpDeviceClass
	{
		AllDevices		=	0,
		Tunneling		=	1,
		Routing			=	2,
	}

	public enum AccessMode
	{
		ReadOnly		=	1,
		ReadWrite		=	3,
	}

	#endregion
}
