using System;
using System.Collections.Generic;
using System.Net;
using Cyteza.cEMI;

namespace Cyteza.EibnetIp.Types
{
	#region Discovery

	/// <summary>
	/// Search request body: the HPAI the responses go to.
	/// </summary>
	public class CSearchRequestBody : CEibnetIpBody
	{
		public CIpv4Hpai ControlEndpoint = new CIpv4Hpai();

		public override SvcType ServiceType
		{
			get { return SvcType.SearchRequest; }
		}

		internal override void Read(CFrameReader r)
		{
			ControlEndpoint = new CIpv4Hpai(r);
		}

		internal override void Write(List<byte> buf)
		{
			ControlEndpoint.Write(buf);
		}
	}

	/// <summary>
	/// Description request body: laid out as the search request.
	/// </summary>
	public class CDescriptionRequestBody : CSearchRequestBody
	{
		public override SvcType ServiceType
		{
			get { return SvcType.DescriptionRequest; }
		}
	}

	/// <summary>
	/// Description response body: device information DIB and supported service families DIB;
	/// further DIBs are passed over.
	/// </summary>
	public class CDescriptionResponseBody : CEibnetIpBody
	{
		public CDeviceInformationDib DeviceHardware;
		public CSuppSvcFamiliesDib SupportedServiceFamilies;

		public override SvcType ServiceType
		{
			get { return SvcType.DescriptionResponse; }
		}

		internal override void Read(CFrameReader r)
		{
			DeviceHardware = new CDeviceInformationDib(r);
			SupportedServiceFamilies = new CSuppSvcFamiliesDib(r);
			r.Bytes(r.Remaining);
		}

		internal override void Write(List<byte> buf)
		{
			DeviceHardware.Write(buf);
			SupportedServiceFamilies.Write(buf);
		}
	}

	/// <summary>
	/// Search response body: the control endpoint HPAI followed by the description DIBs.
	/// </summary>
	public class CSearchResponseBody : CDescriptionResponseBody
	{
		public CIpv4Hpai ControlEndpoint;

		public override SvcType ServiceType
		{
			get { return SvcType.SearchResponse; }
		}

		internal override void Read(CFrameReader r)
		{
			ControlEndpoint = new CIpv4Hpai(r);
			base.Read(r);
		}

		internal override void Write(List<byte> buf)
		{
			ControlEndpoint.Write(buf);
			base.Write(buf);
		}
	}

	public class CSearchRequest : CEibnetIpTypedMsg<CSearchRequestBody>
	{
		public CSearchRequest(IPAddress localAddress, int nPortNumber)
		{
			Body.ControlEndpoint = new CIpv4Hpai(localAddress, nPortNumber);
		}
	}

	public class CSearchResponse : CEibnetIpTypedMsg<CSearchResponseBody>
	{
		public CSearchResponse()
		{
		}

		public CSearchResponse(CEibnetIpMsg msg) : base(msg)
		{
		}
	}

	public class CDescriptionRequest : CEibnetIpTypedMsg<CDescriptionRequestBody>
	{
	}

	public class CDescriptionResponse : CEibnetIpTypedMsg<CDescriptionResponseBody>
	{
		public CDescriptionResponse(byte[] abyData) : base(abyData)
		{
		}
	}

	#endregion

	#region Connection management

	/// <summary>
	/// Connect request body: control HPAI, data HPAI, CRI.
	/// </summary>
	public class CConnectRequestBody : CEibnetIpBody
	{
		public CIpv4Hpai ControlEndpoint = new CIpv4Hpai();
		public CIpv4Hpai DataEndpoint = new CIpv4Hpai();
		public CCri ConnectRequestInformation = new CTunnelingCri();

		public override SvcType ServiceType
		{
			get { return SvcType.ConnectRequest; }
		}

		internal override void Read(CFrameReader r)
		{
			ControlEndpoint = new CIpv4Hpai(r);
			DataEndpoint = new CIpv4Hpai(r);
			ConnectRequestInformation = CCri.Read(r);
		}

		internal override void Write(List<byte> buf)
		{
			ControlEndpoint.Write(buf);
			DataEndpoint.Write(buf);
			ConnectRequestInformation.Write(buf);
		}
	}

	/// <summary>
	/// Connect response body: channel id, status, and with status 0 the data HPAI and the CRD.
	/// </summary>
	public class CConnectResponseBody : CEibnetIpBody
	{
		public byte ChannelId;
		public byte Status;
		public CIpv4Hpai DataEndpoint;
		public CCrd ResponseData;

		public override SvcType ServiceType
		{
			get { return SvcType.TunnelingConnection; }
		}

		internal override void Read(CFrameReader r)
		{
			ChannelId = r.Byte();
			Status = r.Byte();
			if (Status == 0)
			{
				DataEndpoint = new CIpv4Hpai(r);
				ResponseData = CCrd.Read(r);
			}
		}

		internal override void Write(List<byte> buf)
		{
			buf.Add(ChannelId);
			buf.Add(Status);
			if (Status == 0)
			{
				DataEndpoint.Write(buf);
				ResponseData.Write(buf);
			}
		}
	}

	/// <summary>
	/// Disconnect request body: channel id, reserved, control HPAI.
	/// </summary>
	public class CDisconnectRequestBody : CEibnetIpBody
	{
		public byte ChannelId;
		public CHpai ControlEndpoint = new CIpv4Hpai();

		public override SvcType ServiceType
		{
			get { return SvcType.TunnelingDisconnectRequest; }
		}

		internal override void Read(CFrameReader r)
		{
			ChannelId = r.Byte();
			r.Byte();
			ControlEndpoint = new CIpv4Hpai(r);
		}

		internal override void Write(List<byte> buf)
		{
			buf.Add(ChannelId);
			buf.Add(0x00);
			ControlEndpoint.Write(buf);
		}
	}

	/// <summary>
	/// Connectionstate request body: laid out as the disconnect request.
	/// </summary>
	public class CConnectionStateRequestBody : CDisconnectRequestBody
	{
		public byte CommunicationChannelId
		{
			get { return ChannelId; }
			set { ChannelId = value; }
		}

		public override SvcType ServiceType
		{
			get { return SvcType.ConnectionstateRequest; }
		}
	}

	/// <summary>
	/// Connectionstate response body: channel id, status.
	/// </summary>
	public class CConnectionStateResponseBody : CEibnetIpBody
	{
		public byte ChannelId;
		public byte Status;

		public override SvcType ServiceType
		{
			get { return SvcType.TunnelingConnectionstateResponse; }
		}

		internal override void Read(CFrameReader r)
		{
			ChannelId = r.Byte();
			Status = r.Byte();
		}

		internal override void Write(List<byte> buf)
		{
			buf.Add(ChannelId);
			buf.Add(Status);
		}
	}

	/// <summary>
	/// Disconnect response body: laid out as the connectionstate response.
	/// </summary>
	public class CDisconnectResponseBody : CConnectionStateResponseBody
	{
		public override SvcType ServiceType
		{
			get { return SvcType.TunnelingDisconnectResponse; }
		}
	}

	public class CConnectRequest : CEibnetIpTypedMsg<CConnectRequestBody>
	{
	}

	public class CConnectResponse : CEibnetIpTypedMsg<CConnectResponseBody>
	{
		public CConnectResponse(byte[] abyData) : base(abyData)
		{
		}
	}

	public class CConnectionStateRequest : CEibnetIpTypedMsg<CConnectionStateRequestBody>
	{
	}

	public class CConnectionStateResponse : CEibnetIpTypedMsg<CConnectionStateResponseBody>
	{
		public enum StatusCode
		{
			NoError				=	0x00,
			ConnectionID		=	0x21,
			NoMoreConnections	=	0x24,
			Inactive			=	0x27,
		}

		public CConnectionStateResponse(byte[] abyData) : base(abyData)
		{
		}
	}

	public class CDisconnectRequest : CEibnetIpTypedMsg<CDisconnectRequestBody>
	{
	}

	public class CDisconnectResponse : CEibnetIpTypedMsg<CDisconnectResponseBody>
	{
		public enum StatusCode
		{
			NoError				=	0x00,
		}

		public CDisconnectResponse(byte[] abyData) : base(abyData)
		{
		}
	}

	#endregion

	#region Tunnelling and device management

	/// <summary>
	/// Tunnelling request body: connection header and the cEMI frame.
	/// </summary>
	public class CTunnelingRequestBody : CEibnetIpBody
	{
		public CConnectionHeader ConnectionHeader = new CConnectionHeader();
		public cEmiData cEmiData = new cEmiData();

		public override SvcType ServiceType
		{
			get { return SvcType.TunnelingRequest; }
		}

		internal override void Read(CFrameReader r)
		{
			ConnectionHeader.Read(r);
			cEmiData.Data = r.Bytes(r.Remaining);
		}

		internal override void Write(List<byte> buf)
		{
			ConnectionHeader.Write(buf);
			buf.AddRange(cEmiData.Data);
		}
	}

	/// <summary>
	/// Device configuration request body: laid out as the tunnelling request.
	/// </summary>
	public class CDeviceConfigurationRequestBody : CTunnelingRequestBody
	{
		public override SvcType ServiceType
		{
			get { return SvcType.DeviceManagementRequest; }
		}
	}

	/// <summary>
	/// Tunnelling ack body: the connection header alone.
	/// </summary>
	public class CTunnelingAckBody : CEibnetIpBody
	{
		public CConnectionHeader ConnectionHeader = new CConnectionHeader();

		public override SvcType ServiceType
		{
			get { return SvcType.TunnelingAck; }
		}

		internal override void Read(CFrameReader r)
		{
			ConnectionHeader.Read(r);
		}

		internal override void Write(List<byte> buf)
		{
			ConnectionHeader.Write(buf);
		}

		/// <summary>
		/// Acks carry the request's channel and counter with status 0.
		/// </summary>
		internal void Acknowledge(CTunnelingRequestBody request)
		{
			ConnectionHeader.CommunicationChannelId = request.ConnectionHeader.CommunicationChannelId;
			ConnectionHeader.SequenceCounter = new CSequenceCounter(request.ConnectionHeader.SequenceCounter.Value);
		}
	}

	/// <summary>
	/// Device configuration ack body: laid out as the tunnelling ack.
	/// </summary>
	public class CDeviceConfigurationAckBody : CTunnelingAckBody
	{
		public override SvcType ServiceType
		{
			get { return SvcType.DeviceManagementAck; }
		}
	}

	public class CTunnelingRequest : CEibnetIpTypedMsg<CTunnelingRequestBody>
	{
	}

	public class CTunnelingAck : CEibnetIpTypedMsg<CTunnelingAckBody>
	{
		public CTunnelingAck(CTunnelingRequest request)
		{
			Body.Acknowledge(request.Body);
		}

		public CTunnelingAck(CEibnetIpMsg msg) : base(msg)
		{
		}
	}

	public class CDeviceConfigurationRequest : CEibnetIpTypedMsg<CDeviceConfigurationRequestBody>
	{
	}

	public class CDeviceConfigurationAck : CEibnetIpTypedMsg<CDeviceConfigurationAckBody>
	{
		public CDeviceConfigurationAck(CDeviceConfigurationRequest request)
		{
			Body.Acknowledge(request.Body);
		}
	}

	#endregion

	#region Routing

	/// <summary>
	/// Routing indication body: the cEMI frame.
	/// </summary>
	public class CRoutingIndicationBody : CEibnetIpBody
	{
		public cEmiData cEMIData = new cEmiData();

		public override SvcType ServiceType
		{
			get { return SvcType.ROUTING_INDICATION; }
		}

		internal override void Read(CFrameReader r)
		{
			cEMIData.Data = r.Bytes(r.Remaining);
		}

		internal override void Write(List<byte> buf)
		{
			buf.AddRange(cEMIData.Data);
		}
	}

	public class CLostMessageInfo
	{
		public byte DeviceState;
		public ushort LostMessageCount;
	}

	/// <summary>
	/// Routing lost message body: 0x04, device state, number of lost messages.
	/// </summary>
	public class CRoutingLostMessageBody : CEibnetIpBody
	{
		public CLostMessageInfo LostMessageInfo = new CLostMessageInfo();

		public override SvcType ServiceType
		{
			get { return SvcType.ROUTING_LOST_MESSAGE; }
		}

		internal override void Read(CFrameReader r)
		{
			r.Expect(0x04);
			LostMessageInfo.DeviceState = r.Byte();
			LostMessageInfo.LostMessageCount = r.UInt16();
		}

		internal override void Write(List<byte> buf)
		{
			buf.Add(0x04);
			buf.Add(LostMessageInfo.DeviceState);
			CFrameReader.AddUInt16(buf, LostMessageInfo.LostMessageCount);
		}
	}

	public class CRoutingIndication : CEibnetIpTypedMsg<CRoutingIndicationBody>
	{
		public CRoutingIndication()
		{
		}

		public CRoutingIndication(byte[] abyData) : base(abyData)
		{
		}
	}

	public class CRoutingLostMessage : CEibnetIpTypedMsg<CRoutingLostMessageBody>
	{
		public CRoutingLostMessage(byte[] abyData) : base(abyData)
		{
		}
	}

	#endregion
}
