using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Cyteza.EibnetIp.Types
{
	/// <summary>
	/// Connection types of a CRI/CRD.
	/// </summary>
	public enum ConnType
	{
		DeviceManagement	=	0x03,
		Tunneling			=	0x04,
	}

	/// <summary>
	/// KNX layer asked for in a tunnelling CRI.
	/// </summary>
	public enum TunnelingCytezaLayer
	{
		LinkLayer			=	0x02,
		RawLayer			=	0x04,
		BusmonitorLayer		=	0x80,
	}

	/// <summary>
	/// Service family ids of the supported service families DIB.
	/// </summary>
	public enum SvcFamily
	{
		Core				=	0x02,
		DeviceManagement	=	0x03,
		Tunneling			=	0x04,
		Routing				=	0x05,
	}

	public static class IpFam
	{
		/// <summary>
		/// The IPv4 address as the number that new IPAddress(long) takes: first byte lowest.
		/// </summary>
		public static long v4(IPAddress address)
		{
			byte[] aby = address.GetAddressBytes();
			return (uint)(aby[0] | aby[1] << 8 | aby[2] << 16 | aby[3] << 24);
		}
	}

	/// <summary>
	/// Host protocol address information.
	/// </summary>
	public abstract class CHpai
	{
		internal abstract void Write(List<byte> buf);
	}

	/// <summary>
	/// HPAI for IPv4 over UDP: 0x08, 0x01, address (4), port (2).
	/// </summary>
	public class CIpv4Hpai : CHpai
	{
		public IPAddress IpAddress = IPAddress.Any;
		public ushort PortNumber;

		public CIpv4Hpai()
		{
		}

		public CIpv4Hpai(IPAddress ipAddress, int nPortNumber)
		{
			IpAddress = ipAddress;
			PortNumber = (ushort)nPortNumber;
		}

		public CIpv4Hpai(UInt32 nIpAddress, UInt16 nPortNumber) : this(new IPAddress(nIpAddress), nPortNumber)
		{
		}

		internal CIpv4Hpai(CFrameReader r)
		{
			r.Expect(0x08);
			r.Expect(0x01);
			IpAddress = new IPAddress(r.Bytes(4));
			PortNumber = r.UInt16();
		}

		internal override void Write(List<byte> buf)
		{
			buf.Add(0x08);
			buf.Add(0x01);
			buf.AddRange(IpAddress.GetAddressBytes());
			CFrameReader.AddUInt16(buf, PortNumber);
		}

		public override string ToString()
		{
			return IpAddress.ToString() + ":" + PortNumber.ToString();
		}
	}

	/// <summary>
	/// Connection request information: length, connection type, then the type's own data.
	/// Device management has no data of its own.
	/// </summary>
	public class CCri
	{
		private readonly ConnType m_ConnectionType;

		public CCri(ConnType connectionType)
		{
			m_ConnectionType = connectionType;
		}

		public ConnType ConnectionType
		{
			get { return m_ConnectionType; }
		}

		internal virtual void Write(List<byte> buf)
		{
			buf.Add(0x02);
			buf.Add((byte)m_ConnectionType);
		}

		internal static CCri Read(CFrameReader r)
		{
			byte byLength = r.Byte();
			ConnType connType = (ConnType)r.Byte();
			if (connType == ConnType.Tunneling && byLength == 4)
			{
				CTunnelingCri cri = new CTunnelingCri();
				cri.TunnelingLayer = (TunnelingCytezaLayer)r.Byte();
				r.Byte();
				return cri;
			}
			if (byLength != 2) throw new FormatException("CRI of length " + byLength);
			return new CCri(connType);
		}
	}

	/// <summary>
	/// Tunnelling CRI: 0x04, 0x04, KNX layer, reserved.
	/// </summary>
	public class CTunnelingCri : CCri
	{
		public TunnelingCytezaLayer TunnelingLayer = TunnelingCytezaLayer.LinkLayer;

		public CTunnelingCri() : base(ConnType.Tunneling)
		{
		}

		internal override void Write(List<byte> buf)
		{
			buf.Add(0x04);
			buf.Add((byte)ConnType.Tunneling);
			buf.Add((byte)TunnelingLayer);
			buf.Add(0x00);
		}
	}

	/// <summary>
	/// Connection response data block: length, connection type, then the type's own data.
	/// </summary>
	public class CCrd
	{
		public ConnType ConnectionType;

		internal virtual void Write(List<byte> buf)
		{
			buf.Add(0x02);
			buf.Add((byte)ConnectionType);
		}

		internal static CCrd Read(CFrameReader r)
		{
			byte byLength = r.Byte();
			ConnType connType = (ConnType)r.Byte();
			if (connType == ConnType.Tunneling && byLength == 4)
			{
				CTunnelingCrd crd = new CTunnelingCrd();
				crd.IndAddress = r.UInt16();
				return crd;
			}
			if (byLength != 2) throw new FormatException("CRD of length " + byLength);
			CCrd crdOther = new CCrd();
			crdOther.ConnectionType = connType;
			return crdOther;
		}
	}

	/// <summary>
	/// Tunnelling CRD: 0x04, 0x04, the individual address the gateway gives the tunnel.
	/// </summary>
	public class CTunnelingCrd : CCrd
	{
		public ushort IndAddress;

		public CTunnelingCrd()
		{
			ConnectionType = ConnType.Tunneling;
		}

		internal override void Write(List<byte> buf)
		{
			buf.Add(0x04);
			buf.Add((byte)ConnType.Tunneling);
			CFrameReader.AddUInt16(buf, IndAddress);
		}
	}

	/// <summary>
	/// Sequence counter of a connection header; counts 0..255 and wraps to 0.
	/// </summary>
	public class CSequenceCounter
	{
		private byte m_byValue;

		public CSequenceCounter()
		{
		}

		internal CSequenceCounter(byte byValue)
		{
			m_byValue = byValue;
		}

		public byte Value
		{
			get { return m_byValue; }
		}

		public void Inc()
		{
			m_byValue = (byte)(m_byValue + 1);
		}

		public void Reset()
		{
			m_byValue = 0;
		}
	}

	/// <summary>
	/// Connection header: 0x04, channel id, sequence counter, status.
	/// </summary>
	public class CConnectionHeader
	{
		public byte CommunicationChannelId;
		public CSequenceCounter SequenceCounter = new CSequenceCounter();
		public byte Status;

		internal void Read(CFrameReader r)
		{
			r.Expect(0x04);
			CommunicationChannelId = r.Byte();
			SequenceCounter = new CSequenceCounter(r.Byte());
			Status = r.Byte();
		}

		internal void Write(List<byte> buf)
		{
			buf.Add(0x04);
			buf.Add(CommunicationChannelId);
			buf.Add(SequenceCounter.Value);
			buf.Add(Status);
		}
	}

	public class CMacAddr
	{
		public byte[] Address;

		public CMacAddr(byte[] abyAddress)
		{
			Address = abyAddress;
		}

		/// <summary>
		/// True when the other address has the same bytes.
		/// </summary>
		public bool CompareTo(byte[] abyOther)
		{
			if (abyOther == null || abyOther.Length != Address.Length) return false;
			for (int i = 0; i < Address.Length; i++)
				if (abyOther[i] != Address[i]) return false;
			return true;
		}

		public override string ToString()
		{
			return BitConverter.ToString(Address).Replace('-', ':').ToLowerInvariant();
		}
	}

	/// <summary>
	/// Device information DIB, 54 bytes: 0x36, 0x01, medium, device status, individual address,
	/// project-installation id, serial number, routing multicast address, MAC address and the
	/// friendly name (30 bytes, Latin-1, NUL-padded).
	/// </summary>
	public class CDeviceInformationDib
	{
		private const int DIB_LENGTH = 54;
		private const int MAC_OFFSET = 18;
		private const int NAME_OFFSET = 24;
		private static readonly Encoding m_Latin1 = Encoding.GetEncoding(28591);
		private readonly byte[] m_abyDib;

		public CDeviceInformationDib()
		{
			m_abyDib = new byte[DIB_LENGTH];
			m_abyDib[0] = DIB_LENGTH;
			m_abyDib[1] = 0x01;
		}

		internal CDeviceInformationDib(CFrameReader r) : this()
		{
			r.Expect(DIB_LENGTH);
			r.Expect(0x01);
			r.Bytes(DIB_LENGTH - 2).CopyTo(m_abyDib, 2);
		}

		public byte DeviceStatus
		{
			get { return m_abyDib[3]; }
		}

		public CMacAddr MacAddress
		{
			get
			{
				byte[] abyMac = new byte[6];
				Array.Copy(m_abyDib, MAC_OFFSET, abyMac, 0, 6);
				return new CMacAddr(abyMac);
			}
		}

		public string DeviceFriendlyName
		{
			get { return m_Latin1.GetString(m_abyDib, NAME_OFFSET, DIB_LENGTH - NAME_OFFSET).Split('\0')[0]; }
			set
			{
				byte[] abyName = m_Latin1.GetBytes(value);
				Array.Clear(m_abyDib, NAME_OFFSET, DIB_LENGTH - NAME_OFFSET);
				Array.Copy(abyName, 0, m_abyDib, NAME_OFFSET, Math.Min(abyName.Length, DIB_LENGTH - NAME_OFFSET));
			}
		}

		internal void Write(List<byte> buf)
		{
			buf.AddRange(m_abyDib);
		}
	}

	/// <summary>
	/// Supported service families DIB: length, 0x02, then (family id, version) pairs.
	/// </summary>
	public class CSuppSvcFamiliesDib
	{
		private readonly byte[] m_abyFamilies;

		internal CSuppSvcFamiliesDib(CFrameReader r)
		{
			byte byLength = r.Byte();
			if (byLength < 2 || byLength % 2 != 0) throw new FormatException("Service families DIB of length " + byLength);
			r.Expect(0x02);
			m_abyFamilies = r.Bytes(byLength - 2);
		}

		public bool IsSvcFamilySupported(SvcFamily family)
		{
			for (int i = 0; i < m_abyFamilies.Length; i += 2)
				if (m_abyFamilies[i] == (int)family) return true;
			return false;
		}

		internal void Write(List<byte> buf)
		{
			buf.Add((byte)(m_abyFamilies.Length + 2));
			buf.Add(0x02);
			buf.AddRange(m_abyFamilies);
		}
	}
}
