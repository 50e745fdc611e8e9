/*
 * Holds one serial port's name, PEI type and port state as a mutable value type. Each property
 * reads and writes its matching public field, so the two can be used interchangeably.
 */
using Cyteza.EibnetIp.Types;
using Cyteza.EibnetIp.Enumerator;

namespace Cyteza.EibnetIp.Enumerator
{
	public struct CytezaSerialPortInfo
	{
		public string PortName;
		public CytezaPeiType PeiType;
		public CytezaSerialPortState SerialPortState;

		public CytezaSerialPortInfo(string sPortName, CytezaPeiType peiType, CytezaSerialPortState serialPortState)
		{
			PortName = sPortName;
			PeiType = peiType;
			SerialPortState = serialPortState;
		}

		/// <summary>
		/// Being a struct, a copy taken from a collection or return value is changed alone by these
		/// setters, leaving the original untouched.
		/// </summary>
		public string PortNameProperty
		{
		 get
		 {
			return PortName;
		 }
		 set
		 {
			PortName = value;
		 }
		}

		public CytezaPeiType PeiTypeProperty
		{
		 get
		 {
			return PeiType;
		 }
		 set
		 {
			PeiType = value;
		 }
		}

		public CytezaSerialPortState SerialPortStateProperty
		{
		 get
		 {
			return SerialPortState;
		 }
		 set
		 {
			SerialPortState = value;
		 }
		}
	}
}
