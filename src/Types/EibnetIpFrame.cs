using System;
using System.Collections.Generic;

namespace Cyteza.EibnetIp.Types
{
	/// <summary>
	/// KNXnet/IP service type identifiers (KNXnet/IP 1.0).
	/// </summary>
	public enum SvcType
	{
		Undefined							=	0x0000,
		SearchRequest						=	0x0201,
		SearchResponse						=	0x0202,
		DescriptionRequest					=	0x0203,
		DescriptionResponse					=	0x0204,
		ConnectRequest						=	0x0205,
		TunnelingConnection					=	0x0206,
		ConnectionstateRequest				=	0x0207,
		TunnelingConnectionstateResponse	=	0x0208,
		TunnelingDisconnectRequest			=	0x0209,
		TunnelingDisconnectResponse			=	0x020A,
		DeviceManagementRequest				=	0x0310,
		DeviceManagementAck					=	0x0311,
		TunnelingRequest					=	0x0420,
		TunnelingAck						=	0x0421,
		ROUTING_INDICATION					=	0x0530,
		ROUTING_LOST_MESSAGE				=	0x0531,
	}

	public static class EibnetIpMsgHeaderVersion
	{
		/// <summary>
		/// Header length 0x06 followed by protocol version 0x10.
		/// </summary>
		public const int HEADER_10 = 0x0610;
	}

	public class CEibnetIpMsgHeader
	{
		public int MsgHeaderVersion = EibnetIpMsgHeaderVersion.HEADER_10;
	}

	public class CEibnetIpMsgHeader10 : CEibnetIpMsgHeader
	{
		public SvcType ServiceType;

		public CEibnetIpMsgHeader10(SvcType serviceType)
		{
			ServiceType = serviceType;
		}
	}

	public interface CMandatoryConversionMethods
	{
		byte[] ToProtocolRep();
	}

	/// <summary>
	/// Body of a KNXnet/IP frame: everything after the 6-byte header.
	/// </summary>
	public abstract class CEibnetIpBody
	{
		public abstract SvcType ServiceType { get; }
		internal abstract void Read(CFrameReader r);
		internal abstract void Write(List<byte> buf);
	}

	/// <summary>
	/// A KNXnet/IP frame. Parsing reads as many bytes as the header's total length gives and
	/// throws FormatException on a malformed or unknown frame.
	/// </summary>
	public class CEibnetIpMsg : CMandatoryConversionMethods
	{
		public CEibnetIpMsgHeader Header;
		public CEibnetIpBody Body;

		protected CEibnetIpMsg(CEibnetIpMsgHeader header, CEibnetIpBody body)
		{
			Header = header;
			Body = body;
		}

		public CEibnetIpMsg(byte[] abyData)
		{
			CFrameReader hdr = new CFrameReader(abyData, 0, abyData.Length);
			hdr.Expect(0x06);
			hdr.Expect(0x10);
			SvcType svcType = (SvcType)hdr.UInt16();
			int nTotalLength = hdr.UInt16();
			if (nTotalLength < 6 || nTotalLength > abyData.Length)
				throw new FormatException("EIBnet/IP total length " + nTotalLength + " does not fit " + abyData.Length + " bytes");

			Header = new CEibnetIpMsgHeader10(svcType);
			Body = CreateBody(svcType);
			CFrameReader r = new CFrameReader(abyData, 6, nTotalLength);
			Body.Read(r);
			if (r.Remaining != 0)
				throw new FormatException("EIBnet/IP frame has " + r.Remaining + " bytes after its body");
		}

		private static CEibnetIpBody CreateBody(SvcType svcType)
		{
			switch (svcType)
			{
				case SvcType.SearchRequest:						return new CSearchRequestBody();
				case SvcType.SearchResponse:					return new CSearchResponseBody();
				case SvcType.DescriptionRequest:				return new CDescriptionRequestBody();
				case SvcType.DescriptionResponse:				return new CDescriptionResponseBody();
				case SvcType.ConnectRequest:					return new CConnectRequestBody();
				case SvcType.TunnelingConnection:				return new CConnectResponseBody();
				case SvcType.ConnectionstateRequest:			return new CConnectionStateRequestBody();
				case SvcType.TunnelingConnectionstateResponse:	return new CConnectionStateResponseBody();
				case SvcType.TunnelingDisconnectRequest:		return new CDisconnectRequestBody();
				case SvcType.TunnelingDisconnectResponse:		return new CDisconnectResponseBody();
				case SvcType.DeviceManagementRequest:			return new CDeviceConfigurationRequestBody();
				case SvcType.DeviceManagementAck:				return new CDeviceConfigurationAckBody();
				case SvcType.TunnelingRequest:					return new CTunnelingRequestBody();
				case SvcType.TunnelingAck:						return new CTunnelingAckBody();
				case SvcType.ROUTING_INDICATION:				return new CRoutingIndicationBody();
				case SvcType.ROUTING_LOST_MESSAGE:				return new CRoutingLostMessageBody();
				default:
					throw new FormatException("Unknown EIBnet/IP service type 0x" + ((int)svcType).ToString("X4"));
			}
		}

		public byte[] ToProtocolRep()
		{
			List<byte> buf = new List<byte>(new byte[] { 0x06, 0x10, 0, 0, 0, 0 });
			Body.Write(buf);
			CFrameReader.SetUInt16(buf, 2, (int)Body.ServiceType);
			CFrameReader.SetUInt16(buf, 4, buf.Count);
			return buf.ToArray();
		}
	}

	/// <summary>
	/// A frame whose body is of one known class.
	/// </summary>
	public class CEibnetIpTypedMsg<TBody> : CEibnetIpMsg where TBody : CEibnetIpBody, new()
	{
		public CEibnetIpTypedMsg() : this(new TBody())
		{
		}

		private CEibnetIpTypedMsg(TBody body) : base(new CEibnetIpMsgHeader10(body.ServiceType), body)
		{
		}

		public CEibnetIpTypedMsg(byte[] abyData) : base(abyData)
		{
			CheckBody();
		}

		public CEibnetIpTypedMsg(CEibnetIpMsg msg) : base(msg.Header, msg.Body)
		{
			CheckBody();
		}

		private void CheckBody()
		{
			if (base.Body.GetType() != typeof(TBody))
				throw new FormatException("EIBnet/IP frame is " + base.Body.ServiceType + ", not " + typeof(TBody).Name);
		}

		public new TBody Body
		{
			get { return (TBody)base.Body; }
			set { base.Body = value; }
		}
	}

	/// <summary>
	/// Reads big-endian fields from one part of a frame; reading past its end throws.
	/// </summary>
	internal class CFrameReader
	{
		private readonly byte[] m_abyData;
		private int m_nPos;
		private readonly int m_nEnd;

		internal CFrameReader(byte[] abyData, int nPos, int nEnd)
		{
			m_abyData = abyData;
			m_nPos = nPos;
			m_nEnd = nEnd;
		}

		internal int Remaining
		{
			get { return m_nEnd - m_nPos; }
		}

		internal byte Byte()
		{
			if (m_nPos >= m_nEnd) throw new FormatException("EIBnet/IP frame too short");
			return m_abyData[m_nPos++];
		}

		internal ushort UInt16()
		{
			return (ushort)((Byte() << 8) | Byte());
		}

		internal byte[] Bytes(int nCount)
		{
			if (nCount < 0 || nCount > Remaining) throw new FormatException("EIBnet/IP frame too short");
			byte[] abyPart = new byte[nCount];
			Array.Copy(m_abyData, m_nPos, abyPart, 0, nCount);
			m_nPos += nCount;
			return abyPart;
		}

		internal void Expect(byte byValue)
		{
			byte byRead = Byte();
			if (byRead != byValue)
				throw new FormatException("EIBnet/IP frame has 0x" + byRead.ToString("X2") + " where 0x" + byValue.ToString("X2") + " belongs");
		}

		internal static void AddUInt16(List<byte> buf, int nValue)
		{
			buf.Add((byte)(nValue >> 8));
			buf.Add((byte)nValue);
		}

		internal static void SetUInt16(List<byte> buf, int nIndex, int nValue)
		{
			buf[nIndex] = (byte)(nValue >> 8);
			buf[nIndex + 1] = (byte)nValue;
		}
	}
}
